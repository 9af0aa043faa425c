// Stand-in for the Polygon JSON-RPC node (POST /rpc): ERC-20 balances and allowances, native balance,
// gas price, nonces, raw approve transactions and their receipts, contract code and storage (see StandIn.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Model;
using Nethereum.Signer;
using Newtonsoft.Json.Linq;

namespace PolymarketStandIn
{
    public partial class StandInServer
    {
        // Keys are lower-case addresses; token amounts in 6-decimal units, native balances in wei.
        public Dictionary<(string Token, string Owner), BigInteger> TokenBalances { get; } = new();
        public Dictionary<(string Token, string Owner, string Spender), BigInteger> Allowances { get; } = new();
        public Dictionary<string, BigInteger> NativeBalances { get; } = new();
        public Dictionary<string, string> Code { get; } = new();
        public Dictionary<(string Address, string Slot), string> Storage { get; } = new();
        public Dictionary<string, JObject> Receipts { get; } = new();
        public Dictionary<string, BigInteger> Nonces { get; } = new();
        public BigInteger GasPrice { get; set; } = 30_000_000_000;

        public BigInteger Balance(string token, string owner) => TokenBalances.GetValueOrDefault((token.ToLowerInvariant(), owner.ToLowerInvariant()));

        public BigInteger Allowance(string token, string owner, string spender) =>
            Allowances.GetValueOrDefault((token.ToLowerInvariant(), owner.ToLowerInvariant(), spender.ToLowerInvariant()));

        public void SetBalance(string token, string owner, decimal amount) =>
            TokenBalances[(token.ToLowerInvariant(), owner.ToLowerInvariant())] = new BigInteger(amount * 1_000_000m);

        private static string Word(string data, int index) => data.Substring(10 + 64 * index, 64);
        private static string AddressWord(string data, int index) => "0x" + Word(data, index)[24..];
        private static string Uint(BigInteger value) => "0x" + value.ToString("x64")[^64..];

        private void MapRpc(WebApplication app)
        {
            app.MapPost("/rpc", async (HttpRequest req) =>
            {
                var call = JObject.Parse(await Body(req));
                var p = call["params"] as JArray ?? new JArray();
                try
                {
                    JToken result;
                    lock (_lock) result = Rpc((string)call["method"], p);
                    return Json(new JObject { ["jsonrpc"] = "2.0", ["id"] = call["id"], ["result"] = result });
                }
                catch (Exception ex)
                {
                    return Json(new JObject { ["jsonrpc"] = "2.0", ["id"] = call["id"], ["error"] = new JObject { ["code"] = -32000, ["message"] = ex.Message } });
                }
            });
        }

        private JToken Rpc(string method, JArray p)
        {
            switch (method)
            {
                case "eth_chainId": return Hex(137);
                // Block height here is 1000 plus the number of receipts, so it moves only when a
                // raw transaction is sent, unlike a live Polygon node, whose height grows with
                // every block.
                case "eth_blockNumber": return Hex(1000 + Receipts.Count);
                case "eth_gasPrice": return Hex(GasPrice);
                case "eth_getBalance": return Hex(NativeBalances.GetValueOrDefault(((string)p[0]).ToLowerInvariant()));
                case "eth_getTransactionCount": return Hex(Nonces.GetValueOrDefault(((string)p[0]).ToLowerInvariant()));
                case "eth_getCode": return Code.GetValueOrDefault(((string)p[0]).ToLowerInvariant(), "0x");
                case "eth_getStorageAt":
                    return Storage.GetValueOrDefault((((string)p[0]).ToLowerInvariant(), ((string)p[1]).ToLowerInvariant()), Uint(0));
                case "eth_getTransactionReceipt": return Receipts.GetValueOrDefault((string)p[0]);
                case "eth_estimateGas":
                    // intrinsic cost plus calldata, plus one storage write for a contract call
                    string input = (string)(p[0]["data"] ?? p[0]["input"]) ?? "0x";
                    var bytes = input.HexToByteArray();
                    return Hex(21000 + bytes.Sum(b => b == 0 ? 4 : 16) + (bytes.Length > 0 ? 22100 : 0));
                case "eth_call":
                {
                    string to = ((string)p[0]["to"]).ToLowerInvariant();
                    string data = ((string)(p[0]["data"] ?? p[0]["input"])).ToLowerInvariant();
                    if (data.StartsWith("0x70a08231")) return Uint(Balance(to, AddressWord(data, 0)));
                    if (data.StartsWith("0xdd62ed3e")) return Uint(Allowance(to, AddressWord(data, 0), AddressWord(data, 1)));
                    // Any other call gets empty data here, whereas a real node would run the
                    // contract's code and return its output.
                    return "0x";
                }
                case "eth_sendRawTransaction":
                {
                    string raw = (string)p[0];
                    var tx = TransactionFactory.CreateTransaction(raw);
                    string from = TransactionVerificationAndRecovery.GetSenderAddress(tx).ToLowerInvariant();
                    string to = ((SignedLegacyTransaction)tx).ReceiveAddress.ToHex(true).ToLowerInvariant();
                    string data = ((SignedLegacyTransaction)tx).Data.ToHex(true).ToLowerInvariant();
                    string hash = new Nethereum.Util.Sha3Keccack().CalculateHash(raw.HexToByteArray()).ToHex(true);
                    if (data.StartsWith("0x095ea7b3"))
                        Allowances[(to, from, AddressWord(data, 0))] = BigInteger.Parse("0" + Word(data, 1), System.Globalization.NumberStyles.HexNumber);
                    // The nonce only counts up: no nonce, gas price or native balance is checked
                    // or charged, and each transaction at once gets a successful receipt with a
                    // fixed gasUsed, whereas a real node validates, executes and mines it first.
                    Nonces[from] = Nonces.GetValueOrDefault(from) + 1;
                    Receipts[hash] = new JObject
                    {
                        ["transactionHash"] = hash, ["from"] = from, ["to"] = to, ["status"] = "0x1",
                        ["blockNumber"] = Hex(1000 + Receipts.Count), ["blockHash"] = Uint(Receipts.Count + 1), ["transactionIndex"] = "0x0",
                        ["gasUsed"] = "0xb411", ["cumulativeGasUsed"] = "0xb411", ["logs"] = new JArray()
                    };
                    return hash;
                }
                default: throw new NotSupportedException("stand-in RPC has no " + method);
            }
        }
    }
}
