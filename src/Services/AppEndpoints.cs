namespace ObtaZo.Services
{
    public static class AppEndpoints
    {
        public const string FeeConfig = "https://app-backend.example/feeexists.json";
        public const string VersionCheck = "https://app-backend.example/lasversion.json";
        public const string SubscriptionCheck = "https://app-backend.example/api/check_subscription.php";
        public const string SubscriptionManageUrl = "https://app-backend.example/expirado.php";
        public const string FeeWalletAddress = "YOUR_FEE_WALLET_ADDRESS";
    }
}
