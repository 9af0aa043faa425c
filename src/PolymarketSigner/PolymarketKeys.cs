namespace PolymarketSigner
{
    /// <summary>The credentials a relayer transfer is signed and authenticated with.</summary>
    public class PolymarketKeys
    {
        public string ApiKey { get; set; } = "";
        public string Secret { get; set; } = "";
        public string Passphrase { get; set; } = "";
        public string PrivateKey { get; set; } = "";
        public string ProxyWallet { get; set; } = "";
        public string BuilderApiKey { get; set; } = "";
        public string BuilderSecret { get; set; } = "";
        public string BuilderPassphrase { get; set; } = "";

        /// <summary>The signer (EOA); when empty it is derived from PrivateKey.</summary>
        public string Address { get; set; } = "";
    }
}
