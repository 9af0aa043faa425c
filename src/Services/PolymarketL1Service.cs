using System;
using System.Globalization;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Nethereum.Signer.EIP712;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Services
{
    /// <summary>Signed CLOB orders (EIP-712 by the private key) and the market's fee rate.</summary>
    public class PolymarketL1Service
    {
        // The CLOB fee-rate answer: { "base_fee": bps, "dynamic": bool }; dynamic marks a price-dependent fee.
        public const string DynamicFeeField = "dynamic";
        private const string ZeroAddress = "0x0000000000000000000000000000000000000000";

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public async Task<MarketFeeInfo> GetMarketFeeInfoAsync(string tokenId)
        {
            try
            {
                var j = JObject.Parse(await _http.GetStringAsync($"{AppEndpoints.ClobApi}/fee-rate?token_id={Uri.EscapeDataString(tokenId)}"));
                return new MarketFeeInfo((int?)j["base_fee"] ?? 0, (bool?)j[DynamicFeeField] ?? false);
            }
            catch (Exception ex)
            {
                Logger.Log($"[FeeRate] fetch failed for {tokenId}: {ex.Message}");
                return new MarketFeeInfo();
            }
        }

        /// <summary>
        /// Builds, signs and posts a GTC limit order; returns the CLOB's JSON answer (with orderID).
        /// A rejection throws "Order Failed: " with the server's message.
        /// </summary>
        public async Task<string> PlaceOrderAsync(string privateKey, string apiKey, string apiSecret, string passphrase, string walletAddress,
            string tokenId, string side, decimal price, decimal size, int feeRateBps, string exchangeAddress)
        {
            var key = ClobAuthSigner.SignerKey(privateKey);
            string signer = key.GetPublicAddress();
            bool isBuy = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase);

            decimal tickPrice = Math.Round(price, 2, MidpointRounding.AwayFromZero);
            decimal shares = Math.Round(size, 2, MidpointRounding.ToZero);
            var sharesUnits = new BigInteger(shares * 1_000_000m);
            var pusdUnits = new BigInteger(Math.Round(tickPrice * shares * 1_000_000m, 0, MidpointRounding.ToZero));

            int signatureType = await WalletTypeDetector.ResolveAsync(walletAddress, signer);
            var order = new JObject
            {
                ["salt"] = new BigInteger(RandomNumberGenerator.GetInt32(int.MaxValue)).ToString(),
                ["maker"] = signatureType == 0 ? signer : walletAddress,
                ["signer"] = signer,
                ["taker"] = ZeroAddress,
                ["tokenId"] = tokenId,
                ["makerAmount"] = (isBuy ? pusdUnits : sharesUnits).ToString(),
                ["takerAmount"] = (isBuy ? sharesUnits : pusdUnits).ToString(),
                ["expiration"] = "0",
                ["nonce"] = "0",
                ["feeRateBps"] = feeRateBps.ToString(CultureInfo.InvariantCulture),
                ["side"] = isBuy ? "BUY" : "SELL",
                ["signatureType"] = signatureType.ToString(CultureInfo.InvariantCulture)
            };
            order["signature"] = Eip712TypedDataSigner.Current.SignTypedDataV4(OrderTypedData(order, isBuy, exchangeAddress), key);

            string body = JsonConvert.SerializeObject(new { order, owner = apiKey, orderType = "GTC" });
            var req = new HttpRequestMessage(HttpMethod.Post, $"{AppEndpoints.ClobApi}/order")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            ClobAuthSigner.AddAuthHeaders(req, ClobAuthStyle.ClobOrder, "POST", "/order", body, apiKey, apiSecret, passphrase);
            Logger.Log($"[Order] POST /order {order["side"]} {shares} @ {tickPrice} token={tokenId} sigType={signatureType} feeBps={feeRateBps}");

            var resp = await _http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            JObject answer = null;
            try { answer = JObject.Parse(text); } catch { }
            if (!resp.IsSuccessStatusCode || answer == null || (bool?)answer["success"] == false)
            {
                string message = (string)answer?["errorMsg"] ?? (string)answer?["error"] ?? text;
                throw new Exception($"Order Failed: {message}");
            }
            return text;
        }

        private static string OrderTypedData(JObject order, bool isBuy, string exchangeAddress)
        {
            var types = new JArray();
            foreach (var (name, type) in new[] { ("salt", "uint256"), ("maker", "address"), ("signer", "address"), ("taker", "address"),
                ("tokenId", "uint256"), ("makerAmount", "uint256"), ("takerAmount", "uint256"), ("expiration", "uint256"),
                ("nonce", "uint256"), ("feeRateBps", "uint256"), ("side", "uint8"), ("signatureType", "uint8") })
                types.Add(ClobAuthSigner.Member(name, type));

            var message = (JObject)order.DeepClone();
            message["side"] = isBuy ? 0 : 1;
            return new JObject
            {
                ["types"] = new JObject
                {
                    ["EIP712Domain"] = new JArray(ClobAuthSigner.Member("name", "string"), ClobAuthSigner.Member("version", "string"),
                        ClobAuthSigner.Member("chainId", "uint256"), ClobAuthSigner.Member("verifyingContract", "address")),
                    ["Order"] = types
                },
                ["primaryType"] = "Order",
                ["domain"] = new JObject { ["name"] = "Polymarket CTF Exchange", ["version"] = "1", ["chainId"] = ClobAuthSigner.ChainId, ["verifyingContract"] = exchangeAddress },
                ["message"] = message
            }.ToString();
        }
    }
}
