/*
 * Central store of the backend and blockchain service endpoints the services use. The app-backend
 * entries are compile-time constants. The host properties are settable statics shared across the
 * process, so reassigning one redirects every later call that reads it.
 */
namespace ObtaZo.Services
{
    public static class AppEndpoints
    {
        public const string FeeConfig = "https://app-backend.example/feeexists.json";
        public const string VersionCheck = "https://app-backend.example/lasversion.json";
        public const string SubscriptionCheck = "https://app-backend.example/api/check_subscription.php";
        public const string SubscriptionManageUrl = "https://app-backend.example/expirado.php";
        public const string FeeWalletAddress = "YOUR_FEE_WALLET_ADDRESS";

        // Polymarket hosts the services call (production by default; tests point them at the stand-in).
        public static string GammaApi { get; set; } = "https://gamma-api.polymarket.com";
        public static string SiteApi { get; set; } = "https://polymarket.com";
        public static string DataApi { get; set; } = "https://data-api.polymarket.com";
        public static string ClobApi { get; set; } = "https://clob.polymarket.com";
        public static string Relayer { get; set; } = "https://relayer-v2.polymarket.com";
        /// <summary>
        /// The chain RPC endpoint sits with the API hosts so it can be redirected the same way.
        /// </summary>
        public static string PolygonRpc { get; set; } = "https://polygon-bor.publicnode.com";
    }
}
