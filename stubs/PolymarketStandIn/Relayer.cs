// Stand-in for Polymarket's relayer: relay payload, PROXY submit (builder headers, EIP-191 "rlx:" signature,
// the pUSD transfer applied to the balances) and transaction status (see StandIn.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nethereum.ABI;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using Newtonsoft.Json.Linq;

namespace PolymarketStandIn
{
    public partial class StandInServer
    {
        public const string ProxyFactory = "0xab45c5a4b0c941a2f231c04c3f49182e1a254052";
        public const string RelayHub = "0xd216153c06e857cd7f72665e0af1d7d82172f494";
        public const string RelayAddress = "0x00000000000000000000000000000000000e1a7e";

        public Dictionary<string, BigInteger> RelayNonces { get; } = new();
        public Dictionary<string, JObject> RelayTransactions { get; } = new();

        [Function("proxy")]
        public class ProxyFunction : FunctionMessage
        {
            [Parameter("tuple[]", "calls", 1)] public List<ProxyCall> Calls { get; set; }
        }

        public class ProxyCall
        {
            [Parameter("uint8", "typeCode", 1)] public byte TypeCode { get; set; }
            [Parameter("address", "to", 2)] public string To { get; set; }
            [Parameter("uint256", "value", 3)] public BigInteger Value { get; set; }
            [Parameter("bytes", "data", 4)] public byte[] Data { get; set; }
        }

        [Function("transfer", "bool")]
        public class TransferFunction : FunctionMessage
        {
            [Parameter("address", "_to", 1)] public string To { get; set; }
            [Parameter("uint256", "_value", 2)] public BigInteger Value { get; set; }
        }

        private void MapRelayer(WebApplication app)
        {
            app.MapGet("/relay-payload", (HttpRequest req) =>
            {
                lock (_lock)
                    return Json(new JObject { ["address"] = RelayAddress, ["nonce"] = RelayNonces.GetValueOrDefault(req.Query["address"].ToString().ToLowerInvariant()).ToString() });
            });

            app.MapGet("/transaction", (HttpRequest req) =>
            {
                lock (_lock)
                    return RelayTransactions.TryGetValue(req.Query["id"].ToString(), out var tx) ? Json(new JArray(tx)) : Error(404, "transaction not found");
            });

            app.MapPost("/submit", async (HttpRequest req) =>
            {
                string body = await Body(req);
                lock (_lock)
                {
                    // Builder headers: HMAC by any key this server issued.
                    if (!Keys.TryGetValue(req.Headers["POLY_BUILDER_API_KEY"].ToString(), out var builder) ||
                        builder.Passphrase != req.Headers["POLY_BUILDER_PASSPHRASE"] ||
                        Hmac(builder.Secret, req.Headers["POLY_BUILDER_TIMESTAMP"] + "POST" + req.Path + body) != req.Headers["POLY_BUILDER_SIGNATURE"])
                        return Error(401, "invalid builder authentication");

                    var s = JObject.Parse(body);
                    var sp = (JObject)s["signatureParams"];
                    string from = ((string)s["from"]).ToLowerInvariant();
                    var nonce = BigInteger.Parse((string)s["nonce"]);
                    if ((string)s["type"] != "PROXY" || ((string)s["to"]).ToLowerInvariant() != ProxyFactory || (string)sp["relay"] != RelayAddress)
                        return Error(400, "invalid proxy request");
                    if (nonce != RelayNonces.GetValueOrDefault(from)) return Error(400, "invalid nonce");

                    var hash = new ABIEncode().GetSha3ABIEncodedPacked(
                        new ABIValue("string", "rlx:"), new ABIValue("address", from), new ABIValue("address", (string)s["to"]),
                        new ABIValue("bytes", ((string)s["data"]).HexToByteArray()), new ABIValue("uint256", BigInteger.Parse((string)sp["relayerFee"])),
                        new ABIValue("uint256", BigInteger.Parse((string)sp["gasPrice"])), new ABIValue("uint256", BigInteger.Parse((string)sp["gasLimit"])),
                        new ABIValue("uint256", nonce), new ABIValue("address", (string)sp["relayHub"]), new ABIValue("address", (string)sp["relay"]));
                    string signer = new EthereumMessageSigner().EcRecover(hash, (string)s["signature"]);
                    if (!string.Equals(signer, from, StringComparison.OrdinalIgnoreCase)) return Error(400, "invalid signature");

                    string proxyWallet = ((string)s["proxyWallet"]).ToLowerInvariant();
                    var calls = new ProxyFunction().DecodeInput((string)s["data"]).Calls;
                    // Of the decoded proxy calls, only pUSD transfers change any state here; every
                    // other call in the batch is accepted but not executed, whereas the real proxy
                    // wallet runs each call on chain.
                    var transfers = calls.Where(c => c.To.ToLowerInvariant() == PUSD).Select(c => new TransferFunction().DecodeInput(c.Data.ToHex(true))).ToList();
                    if (Balance(PUSD, proxyWallet) < transfers.Aggregate(BigInteger.Zero, (sum, t) => sum + t.Value))
                        return Error(400, "ERC20: transfer amount exceeds balance");
                    foreach (var t in transfers)
                    {
                        TokenBalances[(PUSD, proxyWallet)] = Balance(PUSD, proxyWallet) - t.Value;
                        TokenBalances[(PUSD, t.To.ToLowerInvariant())] = Balance(PUSD, t.To) + t.Value;
                    }

                    RelayNonces[from] = nonce + 1;
                    string id = Guid.NewGuid().ToString();
                    // This value is the Keccak of the signed relay hash, not of an on-chain
                    // transaction, so it names no transaction that a real Polygon node would know.
                    string txHash = new Nethereum.Util.Sha3Keccack().CalculateHash(hash).ToHex(true);
                    // The stored record is already mined, while the submit reply says STATE_NEW.
                    // No intermediate states are passed through, unlike the real relayer, which
                    // moves through them as the chain confirms.
                    RelayTransactions[id] = new JObject
                    {
                        ["transactionID"] = id, ["state"] = "STATE_MINED", ["transactionHash"] = txHash,
                        ["from"] = from, ["proxyAddress"] = proxyWallet, ["signer"] = signer
                    };
                    return Json(new JObject { ["transactionID"] = id, ["state"] = "STATE_NEW" });
                }
            });
        }
    }
}
