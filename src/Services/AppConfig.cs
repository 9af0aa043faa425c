/*
 * Holds the session's credentials and settings as Newtonsoft-serializable properties. Every stored
 * property is nullable, so a partial or empty config.json still loads.
 */
using Newtonsoft.Json;

namespace ObtaZo.Services
{
    public class AppConfig
    {
        public string? Email { get; set; }
        public string? PrivateKey { get; set; }
        public string? ApiKey { get; set; }
        public string? ApiSecret { get; set; }
        public string? Passphrase { get; set; }
        public string? WalletAddress { get; set; }
        public string? BuilderApiKey { get; set; }
        public string? BuilderSecret { get; set; }
        public string? BuilderPassphrase { get; set; }
        public string? DerivedAddress { get; set; }
        public string? Language { get; set; }

        /// <summary>CLOB signatureType chosen for the wallet; null means detect it on-chain.</summary>
        public int? WalletSignatureType { get; set; }

        /// <summary>
        /// Computed from the three L2 credentials alone and kept out of the JSON. The wallet
        /// address, private key and builder keys do not affect it, so API key, secret and
        /// passphrase suffice.
        /// </summary>
        [JsonIgnore]
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey) &&
                                    !string.IsNullOrWhiteSpace(ApiSecret) &&
                                    !string.IsNullOrWhiteSpace(Passphrase);
    }
}
