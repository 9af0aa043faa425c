/*
 * Builds the authentication headers that CLOB and relayer calls carry. L2 and builder headers are
 * an HMAC-SHA256 over timestamp, uppercase method, path and optional body, keyed by a URL-safe
 * base64 secret. The L1 header set is an EIP-712 ClobAuth signature by the private key. The style
 * passed to AddAuthHeaders decides whether the body is signed, whether builder headers are added
 * and which address is reported. Both AddAuthHeaders overloads read from
 * ConfigurationService.Current, so configuration must be loaded before any L2 header is built.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Services
{
    /// <summary>
    /// CLOB authentication headers: L2 (API key HMAC, per ClobAuthStyle), builder headers
    /// and the L1 (private key, EIP-712 ClobAuth) signature for /auth/derive-api-key.
    /// The signed requestPath is the path without its query string.
    /// </summary>
    public static class ClobAuthSigner
    {
        /// <summary>
        /// Used in the ClobAuth domain and in order domains; a different value changes every
        /// signature.
        /// </summary>
        public const int ChainId = 137;
        public const string ClobAuthMessage = "This message attests that I control the given wallet";

        /// <summary>
        /// Uses the session's L2 credentials; the overload below shows what each style changes.
        /// </summary>
        public static void AddAuthHeaders(HttpRequestMessage request, ClobAuthStyle style, string method, string requestPath, string body)
        {
            var cfg = ConfigurationService.Current;
            AddAuthHeaders(request, style, method, requestPath, body, cfg.ApiKey, cfg.ApiSecret, cfg.Passphrase);
        }

        public static void AddAuthHeaders(HttpRequestMessage request, ClobAuthStyle style, string method, string requestPath, string body,
            string apiKey, string apiSecret, string passphrase)
        {
            var cfg = ConfigurationService.Current;
            // Only Trading, ClobOrder and LastDevelopmentBaseline sign the body; other styles sign
            // without it even when one is sent. Builder headers go out only for ClobOrder and
            // EmptyBody, and only when a builder key is configured.
            bool signBody = style is ClobAuthStyle.Trading or ClobAuthStyle.ClobOrder or ClobAuthStyle.LastDevelopmentBaseline;
            bool withBuilder = style is ClobAuthStyle.ClobOrder or ClobAuthStyle.EmptyBody;
            // Balance style reports the configured wallet address; every other style reports the
            // derived address if known, else the one computed from the private key.
            string address = style == ClobAuthStyle.Balance ? cfg.WalletAddress : SignerAddress(cfg);
            // Whole Unix seconds in invariant culture; the same string goes into the HMAC and the
            // header.
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

            request.Headers.Add("POLY_ADDRESS", address);
            request.Headers.Add("POLY_SIGNATURE", BuildHmacSignature(apiSecret, timestamp, method, requestPath, signBody ? body : null));
            request.Headers.Add("POLY_TIMESTAMP", timestamp);
            request.Headers.Add("POLY_API_KEY", apiKey);
            request.Headers.Add("POLY_PASSPHRASE", passphrase);

            if (withBuilder && !string.IsNullOrEmpty(cfg.BuilderApiKey))
                AddBuilderHeaders(request, cfg.BuilderApiKey, cfg.BuilderSecret, cfg.BuilderPassphrase, method, requestPath, signBody ? body : null);
        }

        /// <summary>
        /// Builder headers take their own fresh timestamp and sign with the builder secret; a null
        /// body signs only timestamp, method and path.
        /// </summary>
        public static void AddBuilderHeaders(HttpRequestMessage request, string builderKey, string builderSecret, string builderPassphrase,
            string method, string requestPath, string? body)
        {
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            request.Headers.Add("POLY_BUILDER_API_KEY", builderKey);
            request.Headers.Add("POLY_BUILDER_PASSPHRASE", builderPassphrase);
            request.Headers.Add("POLY_BUILDER_SIGNATURE", BuildHmacSignature(builderSecret, timestamp, method, requestPath, body));
            request.Headers.Add("POLY_BUILDER_TIMESTAMP", timestamp);
        }

        /// <summary>URL-safe base64 of HMAC-SHA256(secret, timestamp + METHOD + path + body).</summary>
        public static string BuildHmacSignature(string secret, string timestamp, string method, string requestPath, string? body)
        {
            // Accepts URL-safe base64 that may lack padding: '-' and '_' become '+' and '/', and
            // '=' is added up to a multiple of four. A 42 character secret gets two '=', a 44
            // character one none, and a null secret is treated as empty.
            string b64 = (secret ?? "").Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var hmac = new HMACSHA256(Convert.FromBase64String(b64));
            // The message is timestamp + "POST" + "/submit" + body, for example; the method is
            // upper-cased, so "post" signs the same.
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + method.ToUpperInvariant() + requestPath + (body ?? "")));
            // The result is base64 made URL-safe again, with its '=' padding kept.
            return Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>L1 headers: EIP-712 ClobAuth signature by the private key.</summary>
        public static void AddL1Headers(HttpRequestMessage request, string privateKey)
        {
            // The L1 address always comes from the key itself, never from configuration.
            var key = SignerKey(privateKey);
            string address = key.GetPublicAddress();
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

            // The message signs the timestamp as a string and nonce 0; the POLY_TIMESTAMP and
            // POLY_NONCE headers below carry those same values.
            var typedData = new JObject
            {
                ["types"] = new JObject
                {
                    ["EIP712Domain"] = new JArray(Member("name", "string"), Member("version", "string"), Member("chainId", "uint256")),
                    ["ClobAuth"] = new JArray(Member("address", "address"), Member("timestamp", "string"), Member("nonce", "uint256"), Member("message", "string"))
                },
                ["primaryType"] = "ClobAuth",
                ["domain"] = new JObject { ["name"] = "ClobAuthDomain", ["version"] = "1", ["chainId"] = ChainId },
                ["message"] = new JObject { ["address"] = address, ["timestamp"] = timestamp, ["nonce"] = 0, ["message"] = ClobAuthMessage }
            };

            request.Headers.Add("POLY_ADDRESS", address);
            request.Headers.Add("POLY_SIGNATURE", Eip712TypedDataSigner.Current.SignTypedDataV4(typedData.ToString(), key));
            request.Headers.Add("POLY_TIMESTAMP", timestamp);
            request.Headers.Add("POLY_NONCE", "0");
        }

        /// <summary>
        /// Builds one EIP-712 type member; PolymarketL1Service also uses it for the order typed
        /// data.
        /// </summary>
        internal static JObject Member(string name, string type) => new JObject { ["name"] = name, ["type"] = type };

        /// <summary>The signing key of a private key given with or without "0x".</summary>
        public static EthECKey SignerKey(string privateKey) => new EthECKey(privateKey.StartsWith("0x") ? privateKey[2..] : privateKey);

        /// <summary>
        /// A stored DerivedAddress wins. Otherwise the address is computed from the private key,
        /// and with neither set the result is that empty DerivedAddress.
        /// </summary>
        private static string SignerAddress(AppConfig cfg)
        {
            if (!string.IsNullOrEmpty(cfg.DerivedAddress) || string.IsNullOrEmpty(cfg.PrivateKey)) return cfg.DerivedAddress;
            return SignerKey(cfg.PrivateKey).GetPublicAddress();
        }
    }
}
