/*
 * Places signed limit orders on the CLOB and reads a token's fee rate. PlaceOrderAsync rounds
 * price and size and converts them to integer amounts of 1,000,000 units each. It asks
 * WalletTypeDetector for the wallet's signature type, which chooses maker, signer and signature
 * form. OrderTypedData builds the EIP-712 V2 Order that is signed. For signature type 3,
 * DepositWalletSignature wraps the signature in a nested typed-data envelope for the deposit
 * wallet. The order is posted with ClobOrder-style headers, and a rejection throws.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Nethereum.ABI;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Services
{
    /// <summary>Signed CLOB orders (EIP-712 by the private key) and the market's fee rate.</summary>
    public class PolymarketL1Service
    {
        // The CLOB fee-rate answer: { "base_fee": bps, "dynamic": bool }; dynamic marks a price-dependent fee.
        public const string DynamicFeeField = "dynamic";
        private const string Bytes32Zero = "0x0000000000000000000000000000000000000000000000000000000000000000";

        // CLOB V2 Order (EIP-712, domain version "2"): no taker, nonce, expiration or fee; fees are applied at match time.
        private static readonly (string Name, string Type)[] OrderFields =
        {
            ("salt", "uint256"), ("maker", "address"), ("signer", "address"), ("tokenId", "uint256"), ("makerAmount", "uint256"),
            ("takerAmount", "uint256"), ("side", "uint8"), ("signatureType", "uint8"), ("timestamp", "uint256"),
            ("metadata", "bytes32"), ("builder", "bytes32")
        };
        /// <summary>
        /// Derived from OrderFields, so their order and types define both the EIP-712 Order type
        /// and the bytes appended to deposit-wallet signatures.
        /// </summary>
        private static readonly string OrderTypeString = "Order(" + string.Join(",", OrderFields.Select(f => f.Type + " " + f.Name)) + ")";
        /// <summary>
        /// Hashed with OrderTypeString appended, which defines the Order type this wrapper
        /// references.
        /// </summary>
        private const string DepositWrapperType =
            "TypedDataSign(Order contents,string name,string version,uint256 chainId,address verifyingContract,bytes32 salt)";

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Any network or parse failure gives a no-fee MarketFeeInfo; missing fields mean 0 bps and
        /// not dynamic.
        /// </summary>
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
        /// Builds, signs (CLOB V2; maker and signer per the wallet's signature type) and posts a GTC limit order; returns the CLOB's JSON answer (with orderID).
        /// A rejection throws "Order Failed: " with the server's message.
        /// </summary>
        public async Task<string> PlaceOrderAsync(string privateKey, string apiKey, string apiSecret, string passphrase, string walletAddress,
            string tokenId, string side, decimal price, decimal size, int feeRateBps, string exchangeAddress)
        {
            var key = ClobAuthSigner.SignerKey(privateKey);
            string signer = key.GetPublicAddress();
            bool isBuy = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase);

            // Price is rounded to cents half away from zero and size truncated to two places:
            // price 0.555 and size 10.999 give 0.56 and 10.99 shares.
            decimal tickPrice = Math.Round(price, 2, MidpointRounding.AwayFromZero);
            decimal shares = Math.Round(size, 2, MidpointRounding.ToZero);
            // For 10.99 shares at 0.56 this gives 10990000 share units and 6154400 pUSD units; the
            // pUSD product is truncated toward zero.
            var sharesUnits = new BigInteger(shares * 1_000_000m);
            var pusdUnits = new BigInteger(Math.Round(tickPrice * shares * 1_000_000m, 0, MidpointRounding.ToZero));

            // Type 0 makes the key's address maker and signer. Type 3 makes the wallet both. Any
            // other type has the wallet as maker and the key's address as signer.
            int signatureType = await WalletTypeDetector.ResolveAsync(walletAddress, signer);
            // A BUY gives pUSD for shares and a SELL the reverse. The timestamp is in
            // milliseconds, and expiration is posted but not among the signed fields.
            var order = new JObject
            {
                ["salt"] = RandomNumberGenerator.GetInt32(int.MaxValue),
                ["maker"] = signatureType == 0 ? signer : walletAddress,
                ["signer"] = signatureType == 3 ? walletAddress : signer,
                ["tokenId"] = tokenId,
                ["makerAmount"] = (isBuy ? pusdUnits : sharesUnits).ToString(),
                ["takerAmount"] = (isBuy ? sharesUnits : pusdUnits).ToString(),
                ["side"] = isBuy ? "BUY" : "SELL",
                ["signatureType"] = signatureType,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                ["expiration"] = "0",
                ["metadata"] = Bytes32Zero,
                ["builder"] = Bytes32Zero
            };
            // The posted order keeps "BUY" or "SELL", while the signed message carries 0 or 1.
            string typedData = OrderTypedData(order, isBuy, exchangeAddress);
            // Type 3 signs a nested digest built from the encoded order; other types sign the
            // order's EIP-712 hash directly.
            order["signature"] = signatureType == 3
                ? DepositWalletSignature(Eip712TypedDataSigner.Current.EncodeTypedData(typedData), walletAddress, key)
                : Eip712TypedDataSigner.Current.SignTypedDataV4(typedData, key);

            // owner is the API key; this body string is both sent and HMAC-signed.
            string body = JsonConvert.SerializeObject(new { order, owner = apiKey, orderType = "GTC" });
            var req = new HttpRequestMessage(HttpMethod.Post, $"{AppEndpoints.ClobApi}/order")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // ClobOrder style signs the body and adds builder headers when a builder key is
            // configured.
            ClobAuthSigner.AddAuthHeaders(req, ClobAuthStyle.ClobOrder, "POST", "/order", body, apiKey, apiSecret, passphrase);
            Logger.Log($"[Order] POST /order {order["side"]} {shares} @ {tickPrice} token={tokenId} sigType={signatureType} feeBps={feeRateBps}");

            var resp = await _http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            JObject answer = null;
            // A non-JSON answer leaves answer null, which counts as a rejection below.
            try { answer = JObject.Parse(text); } catch { }
            if (!resp.IsSuccessStatusCode || answer == null || (bool?)answer["success"] == false)
            {
                // The message prefers errorMsg, then error, then the raw text; an HTTP success
                // with success false is also a rejection.
                string message = (string)answer?["errorMsg"] ?? (string)answer?["error"] ?? text;
                throw new Exception($"Order Failed: {message}");
            }
            return text;
        }

        private static string OrderTypedData(JObject order, bool isBuy, string exchangeAddress)
        {
            var message = new JObject();
            // Copies only the signed fields from the order, leaving out expiration.
            foreach (var (name, _) in OrderFields) message[name] = order[name];
            message["side"] = isBuy ? 0 : 1;
            return new JObject
            {
                ["types"] = new JObject
                {
                    ["EIP712Domain"] = new JArray(ClobAuthSigner.Member("name", "string"), ClobAuthSigner.Member("version", "string"),
                        ClobAuthSigner.Member("chainId", "uint256"), ClobAuthSigner.Member("verifyingContract", "address")),
                    ["Order"] = new JArray(OrderFields.Select(f => ClobAuthSigner.Member(f.Name, f.Type)))
                },
                ["primaryType"] = "Order",
                ["domain"] = new JObject { ["name"] = "Polymarket CTF Exchange", ["version"] = "2", ["chainId"] = ClobAuthSigner.ChainId, ["verifyingContract"] = exchangeAddress },
                ["message"] = message
            }.ToString();
        }

        /// <summary>
        /// ERC-7739 nested typed-data signature that a POLY_1271 deposit wallet checks in isValidSignature:
        /// innerSig ++ exchange domain separator ++ contents (hashStruct(Order)) ++ Order type string ++ its length (uint16).
        /// </summary>
        private static string DepositWalletSignature(byte[] encodedOrder, string depositWallet, EthECKey key)
        {
            // The encoding starts with 0x19 0x01, then the 32-byte domain separator and the
            // 32-byte order struct hash, which these slices take.
            byte[] domainSeparator = encodedOrder[2..34], contents = encodedOrder[34..66];
            byte[] typeString = Encoding.UTF8.GetBytes(OrderTypeString);
            // Hashes the TypedDataSign struct: wrapper type hash and order contents, then the
            // deposit wallet's own domain fields. These are name "DepositWallet", version "1", the
            // chain id, the wallet as verifying contract and a zero salt.
            byte[] wrapperHash = new ABIEncode().GetSha3ABIEncoded(
                new ABIValue("bytes32", Sha3Keccack.Current.CalculateHash(Encoding.UTF8.GetBytes(DepositWrapperType + OrderTypeString))),
                new ABIValue("bytes32", contents),
                new ABIValue("bytes32", Sha3Keccack.Current.CalculateHash(Encoding.UTF8.GetBytes("DepositWallet"))),
                new ABIValue("bytes32", Sha3Keccack.Current.CalculateHash(Encoding.UTF8.GetBytes("1"))),
                new ABIValue("uint256", ClobAuthSigner.ChainId), new ABIValue("address", depositWallet), new ABIValue("bytes32", new byte[32]));
            // The final digest puts the exchange's domain separator and that wrapper hash behind
            // 0x19 0x01.
            byte[] digest = Sha3Keccack.Current.CalculateHash(new byte[] { 0x19, 0x01 }.Concat(domainSeparator).Concat(wrapperHash).ToArray());
            // MessageSigner signs the digest as is, without a message prefix.
            byte[] inner = new MessageSigner().Sign(digest, key).HexToByteArray();
            // The type string length goes as two big-endian bytes, so a 200-byte type string
            // appends 0x00 0xC8.
            return inner.Concat(domainSeparator).Concat(contents).Concat(typeString)
                .Concat(new[] { (byte)(typeString.Length >> 8), (byte)typeString.Length }).ToArray().ToHex(true);
        }
    }
}
