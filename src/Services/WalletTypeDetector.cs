using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Services
{
    /// <summary>
    /// Detects the CLOB signatureType of a Polymarket wallet:
    ///   0 = standard EOA (wallet address equals the signer)
    ///   1 = Email/Magic Link (Polymarket proxy — default)
    ///   3 = Deposit Wallet (POLY_1271 — contract-signed orders)
    ///
    /// Detection: a non-zero eth_getCode at the wallet address + non-zero EIP-1967 implementation
    /// slot == Deposit Wallet, read through a public Polygon RPC node.
    /// Cached per wallet — one RPC lookup per session.
    /// </summary>
    public static class WalletTypeDetector
    {
        private static string RPC_URL => AppEndpoints.PolygonRpc;

        // EIP-1967 implementation slot: bytes32(uint256(keccak256("eip1967.proxy.implementation")) - 1)
        private const string EIP1967_IMPL_SLOT =
            "0x360894a13ba1a3210667c828492db98dca3e2076cc3735a920a3ca505d382bbc";

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Case-insensitive, so the checksum and lower-case forms of one address share an entry.
        /// The cache lives for the whole process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _cache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the signatureType once per session. If the user has explicitly chosen a
        /// wallet type in Settings (WalletSignatureType != null), that choice is used and
        /// on-chain auto-detection is skipped entirely. Otherwise falls back to RPC detection.
        /// </summary>
        public static async Task<int> ResolveAsync(string walletAddress, string eoaAddress)
        {
            // A saved choice wins, including one stored by an earlier detection.
            var cfg = ConfigurationService.Current;
            if (cfg?.WalletSignatureType is int overrideVal)
                return overrideVal;

            int detected = await GetSignatureTypeAsync(walletAddress, eoaAddress);
            // The legacy 1 returned while the RPC is down is not kept, so detection runs again.
            if (cfg != null && (detected != 1 || _cache.ContainsKey(walletAddress))) cfg.WalletSignatureType = detected;
            return detected;
        }

        /// <summary>Returns 1 (Email/Magic Link) or 3 (Deposit Wallet) for a Polymarket wallet.</summary>
        public static async Task<int> GetSignatureTypeAsync(string walletAddress, string eoaAddress)
        {
            // Proxy == EOA is impossible for a contract wallet → standard signing (unlikely fallback)
            if (string.IsNullOrWhiteSpace(walletAddress) ||
                string.Equals(walletAddress, eoaAddress, StringComparison.OrdinalIgnoreCase))
                return 0;

            // Returns 0 without any lookup for an empty address or one equal to the signer.
            if (_cache.TryGetValue(walletAddress, out var cached))
                return cached;

            try
            {
                // 1) Has bytecode?  EOA wallets → "0x" → legacy signing
                string? code = await RpcCallAsync("eth_getCode",
                    $"[\"{walletAddress}\",\"latest\"]");
                // Stays 1 when the address has no bytecode, or has bytecode but an empty
                // implementation slot.
                int sigType = 1;
                // Empty or "0x" means there is no contract code at the address. A reply without a
                // result field gives null and is handled the same way, including being cached.
                if (!string.IsNullOrEmpty(code) && code != "0x")
                {
                    // 2) EIP-1967 implementation slot non-zero → Deposit Wallet (POLY_1271)
                    string? impl = await RpcCallAsync("eth_getStorageAt",
                        $"[\"{walletAddress}\",\"{EIP1967_IMPL_SLOT}\",\"latest\"]");

                    // The slot comes back as a 32-byte hex word, and any non-zero digit after the
                    // prefix counts. "0x00…00" trims to empty and gives 1; "0x00…5a" trims to "5a"
                    // and gives 3.
                    bool isDepositWallet = !string.IsNullOrEmpty(impl) &&
                                           impl.StartsWith("0x") &&
                                           impl.TrimStart('0', 'x').TrimStart('0').Length > 0;

                    if (isDepositWallet) sigType = 3;
                }

                // The value is cached only here, after the RPC calls returned.
                _cache[walletAddress] = sigType;
                Logger.Log($"[WalletType] {walletAddress} → signatureType={sigType}" +
                           (sigType == 3 ? " (Deposit Wallet / POLY_1271)" : ""));
                return sigType;
            }
            catch (Exception ex)
            {
                // Do NOT cache: allow retry on the next session / when RPC recovers.
                Logger.Log($"[WalletType] RPC indisponível ({ex.Message}) — usando signatureType legado 1 (sem cache).");
                // Not cached, so the next call queries again. ResolveAsync also skips persisting
                // this value.
                return 1;
            }
        }

        /// <summary>
        /// paramsJson must already be a JSON array, because it is inserted unescaped. Non-2xx
        /// statuses throw, which the caller turns into the uncached 1.
        /// </summary>
        private static async Task<string?> RpcCallAsync(string method, string paramsJson)
        {
            string body = $"{{\"jsonrpc\":\"2.0\",\"method\":\"{method}\",\"params\":{paramsJson},\"id\":1}}";
            using var content  = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(RPC_URL, content);
            resp.EnsureSuccessStatusCode();
            var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
            // Null when the reply has no result field, e.g. a JSON-RPC error object.
            return json["result"]?.ToString();
        }
    }
}
