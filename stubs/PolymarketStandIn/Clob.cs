// Stand-in for Polymarket's CLOB REST API: book, fee rate, L1/L2 authentication, API and builder keys,
// open orders, trades, order placement and cancel (see StandIn.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nethereum.ABI;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using Newtonsoft.Json.Linq;

namespace PolymarketStandIn
{
    public partial class StandInServer
    {
        private void MapClob(WebApplication app)
        {
            app.MapGet("/book", (HttpRequest req) =>
            {
                string token = req.Query["token_id"];
                lock (_lock)
                {
                    // Books come only from seeded data; orders placed or cancelled here never
                    // change them, whereas the live CLOB book reflects resting orders.
                    if (!Books.TryGetValue(token, out var book)) return Error(404, "No orderbook exists for the requested token id");
                    var answer = (JObject)book.DeepClone();
                    answer["asset_id"] = token;
                    answer["neg_risk"] ??= false;
                    return Json(answer);
                }
            });

            app.MapGet("/fee-rate", (HttpRequest req) =>
            {
                string token = req.Query["token_id"];
                lock (_lock) return Json(new JObject { ["base_fee"] = FeeRates.GetValueOrDefault(token), ["dynamic"] = DynamicFeeTokens.Contains(token) });
            });

            app.MapGet("/auth/derive-api-key", (HttpRequest req) =>
            {
                string address = req.Headers["POLY_ADDRESS"];
                var typedData = ClobAuthTypedData(address, req.Headers["POLY_TIMESTAMP"], req.Headers["POLY_NONCE"]);
                string signer;
                try { signer = Eip712TypedDataSigner.Current.RecoverFromSignatureV4(Eip712TypedDataSigner.Current.EncodeTypedData(typedData), req.Headers["POLY_SIGNATURE"]); }
                catch { return Error(401, "Invalid L1 Request headers"); }
                if (!string.Equals(signer, address, StringComparison.OrdinalIgnoreCase)) return Error(401, "Invalid L1 Request headers");

                lock (_lock)
                {
                    var creds = Keys.Values.FirstOrDefault(k => !k.IsBuilder && string.Equals(k.Address, address, StringComparison.OrdinalIgnoreCase))
                                ?? Issue(address, isBuilder: false);
                    return Json(new JObject { ["apiKey"] = creds.Key, ["secret"] = creds.Secret, ["passphrase"] = creds.Passphrase });
                }
            });

            app.MapGet("/auth/builder-api-key", async (HttpRequest req) =>
            {
                var (owner, refused) = await CheckL2(req);
                if (refused != null) return refused;
                lock (_lock)
                    return Json(new JArray(Keys.Values.Where(k => k.IsBuilder && k.Address == owner.Address).Select(k => new JObject { ["key"] = k.Key })));
            });

            app.MapPost("/auth/builder-api-key", async (HttpRequest req) =>
            {
                var (owner, refused) = await CheckL2(req);
                if (refused != null) return refused;
                lock (_lock)
                {
                    var creds = Issue(owner.Address, isBuilder: true);
                    return Json(new JObject { ["key"] = creds.Key, ["secret"] = creds.Secret, ["passphrase"] = creds.Passphrase });
                }
            });

            app.MapGet("/data/orders", async (HttpRequest req) =>
            {
                var (owner, refused) = await CheckL2(req);
                if (refused != null) return refused;
                lock (_lock)
                    return Json(new JObject { ["data"] = new JArray(Orders.Where(o => (string)o["owner"] == owner.Key && Matches(req, o, "market") && Matches(req, o, "asset_id"))) });
            });

            app.MapGet("/data/trades", async (HttpRequest req) =>
            {
                var (_, refused) = await CheckL2(req);
                if (refused != null) return refused;
                lock (_lock)
                    return Json(new JObject { ["data"] = new JArray(Trades.Where(t =>
                        Matches(req, t, "maker_address") && Matches(req, t, "taker") && Matches(req, t, "market") && Matches(req, t, "asset_id"))) });
            });

            app.MapDelete("/order", async (HttpRequest req) =>
            {
                var (owner, refused) = await CheckL2(req);
                if (refused != null) return refused;
                string id = (string)JObject.Parse(await Body(req))["orderID"];
                lock (_lock)
                {
                    var order = Orders.FirstOrDefault(o => (string)o["id"] == id && (string)o["owner"] == owner.Key);
                    if (order == null)
                        return Json(new JObject { ["canceled"] = new JArray(), ["not_canceled"] = new JObject { [id ?? ""] = "order not found" } });
                    Orders.Remove(order);
                    return Json(new JObject { ["canceled"] = new JArray(id), ["not_canceled"] = new JObject() });
                }
            });

            app.MapPost("/order", async (HttpRequest req) =>
            {
                var (owner, refused) = await CheckL2(req);
                if (refused != null) return refused;
                var body = JObject.Parse(await Body(req));
                var order = (JObject)body["order"];
                if ((string)body["owner"] != owner.Key) return Error(400, "the order owner has to be the owner of the API KEY");
                return PlaceOrder(order, owner);
            });
        }

        private IResult PlaceOrder(JObject order, Credentials owner)
        {
            string token = (string)order["tokenId"];
            bool isBuy = (string)order["side"] == "BUY";
            lock (_lock)
            {
                bool negRisk = Books.TryGetValue(token, out var book) && ((bool?)book["neg_risk"] ?? false);
                string exchange = negRisk ? NegRiskExchange : CtfExchange;
                if (!SignatureHolds(order, exchange, owner.Address)) return Error(400, "invalid signature");

                var makerAmount = BigInteger.Parse((string)order["makerAmount"]);
                var takerAmount = BigInteger.Parse((string)order["takerAmount"]);
                var shares = isBuy ? takerAmount : makerAmount;
                if (shares < 5_000_000)
                    return Json(new JObject { ["success"] = false, ["errorMsg"] = $"Size ({(decimal)shares / 1_000_000m}) lower than the minimum: 5" }, 400);

                string maker = ((string)order["maker"]).ToLowerInvariant();
                // Only a buy is checked, and only against the maker's collateral balance and
                // allowance for this one order: sells are not checked against shares held, and
                // open orders reserve nothing, which the live CLOB does take into account.
                if (isBuy && (Balance(PUSD, maker) < makerAmount || Allowance(PUSD, maker, exchange) < makerAmount))
                    return Json(new JObject { ["success"] = false, ["errorMsg"] = "not enough balance / allowance" }, 400);

                string id = "0x" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((string)order["signature"]))).ToLowerInvariant();
                decimal price = isBuy ? (decimal)makerAmount / (decimal)takerAmount : (decimal)takerAmount / (decimal)makerAmount;
                string market = Events.SelectMany(e => e["markets"] as JArray ?? new JArray())
                    .FirstOrDefault(m => (m["clobTokenIds"]?.ToString() ?? "").Contains(token))?["conditionId"]?.ToString();
                // The order only rests: its status stays LIVE and size_matched "0" even when its
                // price crosses the book, and no trade is added, unlike the live CLOB, which fills
                // crossing orders.
                Orders.Add(new JObject
                {
                    ["id"] = id, ["status"] = "LIVE", ["owner"] = owner.Key, ["maker_address"] = maker, ["market"] = market,
                    ["asset_id"] = token, ["side"] = order["side"], ["price"] = price.ToString("0.####", CultureInfo.InvariantCulture),
                    ["original_size"] = ((decimal)shares / 1_000_000m).ToString(CultureInfo.InvariantCulture), ["size_matched"] = "0",
                    ["signature_type"] = order["signatureType"]
                });
                return Json(new JObject { ["success"] = true, ["orderID"] = id, ["status"] = "live", ["errorMsg"] = "" });
            }
        }

        private static bool Matches(HttpRequest req, JObject item, string name) =>
            !req.Query.ContainsKey(name) || string.Equals((string)item[name], req.Query[name], StringComparison.OrdinalIgnoreCase);

        private static async Task<string> Body(HttpRequest req)
        {
            req.EnableBuffering();
            req.Body.Position = 0;
            string text = await new StreamReader(req.Body).ReadToEndAsync();
            req.Body.Position = 0;
            return text;
        }

        private Credentials Issue(string address, bool isBuilder)
        {
            var creds = new Credentials(Guid.NewGuid().ToString(),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_'),
                Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), address, isBuilder);
            Keys[creds.Key] = creds;
            return creds;
        }

        /// <summary>L2 check: a key this server issued, its passphrase and address, and the HMAC of timestamp+METHOD+path+body.</summary>
        private async Task<(Credentials Owner, IResult Refused)> CheckL2(HttpRequest req)
        {
            var refused = Error(401, "Unauthorized/Invalid api key");
            Credentials creds;
            lock (_lock)
                if (!Keys.TryGetValue(req.Headers["POLY_API_KEY"].ToString(), out creds) || creds.IsBuilder) return (null, refused);
            if (creds.Passphrase != req.Headers["POLY_PASSPHRASE"] ||
                !string.Equals(creds.Address, req.Headers["POLY_ADDRESS"], StringComparison.OrdinalIgnoreCase) ||
                Hmac(creds.Secret, req.Headers["POLY_TIMESTAMP"] + req.Method + req.Path + await Body(req)) != req.Headers["POLY_SIGNATURE"])
                return (null, refused);
            return (creds, null);
        }

        internal static string Hmac(string urlSafeSecret, string message)
        {
            string b64 = urlSafeSecret.Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var hash = HMACSHA256.HashData(Convert.FromBase64String(b64), Encoding.UTF8.GetBytes(message));
            return Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_');
        }

        private static JObject Field(string name, string type) => new() { ["name"] = name, ["type"] = type };

        private static string ClobAuthTypedData(string address, string timestamp, string nonce) => new JObject
        {
            ["types"] = new JObject
            {
                ["EIP712Domain"] = new JArray(Field("name", "string"), Field("version", "string"), Field("chainId", "uint256")),
                ["ClobAuth"] = new JArray(Field("address", "address"), Field("timestamp", "string"), Field("nonce", "uint256"), Field("message", "string"))
            },
            ["primaryType"] = "ClobAuth",
            ["domain"] = new JObject { ["name"] = "ClobAuthDomain", ["version"] = "1", ["chainId"] = 137 },
            ["message"] = new JObject
            {
                ["address"] = address, ["timestamp"] = timestamp, ["nonce"] = long.Parse(nonce ?? "0"),
                ["message"] = "This message attests that I control the given wallet"
            }
        }.ToString();

        private static readonly (string Name, string Type)[] OrderFields =
        {
            ("salt", "uint256"), ("maker", "address"), ("signer", "address"), ("tokenId", "uint256"), ("makerAmount", "uint256"),
            ("takerAmount", "uint256"), ("side", "uint8"), ("signatureType", "uint8"), ("timestamp", "uint256"),
            ("metadata", "bytes32"), ("builder", "bytes32")
        };

        /// <summary>
        /// V2 order signature: types 0-2 a plain EIP-712 signature by the order's signer (type 0: also the maker, and for all
        /// the API key's address); type 3 the ERC-7739 envelope of a deposit wallet (maker = signer), whose inner signature
        /// must recover to the API key's address, as this server holds no wallet contract to ask.
        /// </summary>
        private static bool SignatureHolds(JObject order, string exchange, string owner)
        {
            try
            {
                byte[] encoded = Eip712TypedDataSigner.Current.EncodeTypedData(OrderTypedData(order, exchange));
                string signature = (string)order["signature"], signer = (string)order["signer"], maker = (string)order["maker"];
                bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                int type = (int)order["signatureType"];
                if (type is 0 or 1 or 2)
                {
                    string recovered = Eip712TypedDataSigner.Current.RecoverFromSignatureV4(encoded, signature);
                    return Same(recovered, signer) && Same(recovered, owner) && (type != 0 || Same(recovered, maker));
                }
                if (type != 3 || !Same(signer, maker)) return false;

                byte[] envelope = signature.HexToByteArray();
                byte[] domainSeparator = encoded[2..34], contents = encoded[34..66];
                int typeLength = envelope[^2] << 8 | envelope[^1];
                if (envelope.Length != 65 + 64 + typeLength + 2 || !envelope[65..97].SequenceEqual(domainSeparator) ||
                    !envelope[97..129].SequenceEqual(contents))
                    return false;
                string typeString = Encoding.UTF8.GetString(envelope, 129, typeLength);
                var keccak = new Sha3Keccack();
                byte[] wrapperHash = new ABIEncode().GetSha3ABIEncoded(
                    new ABIValue("bytes32", keccak.CalculateHash(Encoding.UTF8.GetBytes(
                        "TypedDataSign(Order contents,string name,string version,uint256 chainId,address verifyingContract,bytes32 salt)" + typeString))),
                    new ABIValue("bytes32", contents), new ABIValue("bytes32", keccak.CalculateHash(Encoding.UTF8.GetBytes("DepositWallet"))),
                    new ABIValue("bytes32", keccak.CalculateHash(Encoding.UTF8.GetBytes("1"))), new ABIValue("uint256", 137),
                    new ABIValue("address", maker), new ABIValue("bytes32", new byte[32]));
                byte[] digest = keccak.CalculateHash(new byte[] { 0x19, 0x01 }.Concat(domainSeparator).Concat(wrapperHash).ToArray());
                return Same(new MessageSigner().EcRecover(digest, envelope[..65].ToHex(true)), owner);
            }
            catch { return false; }
        }

        private static string OrderTypedData(JObject order, string exchange)
        {
            var message = new JObject();
            foreach (var (name, _) in OrderFields) message[name] = order[name];
            message["side"] = (string)order["side"] == "BUY" ? 0 : 1;
            return new JObject
            {
                ["types"] = new JObject
                {
                    ["EIP712Domain"] = new JArray(Field("name", "string"), Field("version", "string"), Field("chainId", "uint256"), Field("verifyingContract", "address")),
                    ["Order"] = new JArray(OrderFields.Select(f => Field(f.Name, f.Type)))
                },
                ["primaryType"] = "Order",
                ["domain"] = new JObject { ["name"] = "Polymarket CTF Exchange", ["version"] = "2", ["chainId"] = 137, ["verifyingContract"] = exchange },
                ["message"] = message
            }.ToString();
        }
    }
}
