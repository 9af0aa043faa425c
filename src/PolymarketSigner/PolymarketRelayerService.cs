/*
 * Moves pUSD out of a proxy wallet without the wallet paying gas: the relayer submits a signed
 * call to the proxy wallet factory. SendUsdcTransferAsync does the whole job in one pass. It asks
 * the relayer for the relay address and nonce, ABI-encodes a pUSD transfer wrapped in a single
 * proxy call, and hashes and signs the packed "rlx:" tuple with the EOA key. It then posts the
 * request with builder headers and polls the relayer until the transaction is mined or confirmed,
 * fails, or the poll budget runs out. The only shared state is a static HttpClient and the
 * optional OnLog callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Nethereum.ABI;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObtaZo.Services;

namespace PolymarketSigner
{
    /// <summary>
    /// Gasless pUSD transfers from a Polymarket proxy wallet through the relayer (type PROXY):
    /// ProxyWalletFactory.proxy([transfer]) signed by the EOA over the "rlx:" hash, sent with builder headers.
    /// </summary>
    public class PolymarketRelayerService
    {
        /// <summary>
        /// Both addresses enter the signed hash and the request body, so changing either one
        /// changes what the signature covers.
        /// </summary>
        public const string ProxyWalletFactory = "0xaB45c5A4B0c941a2F231C04C3f49182e1A254052";
        public const string RelayHub = "0xD216153c06E857cD7f72665E0aF1d7D82172F494";
        // Relay parameters signed into the request: no relayer fee, gas paid by the relayer.
        private const string GasPrice = "0";
        /// <summary>
        /// These strings are parsed to uint256 for the hash and sent verbatim in signatureParams,
        /// so the hashed and sent values stay identical.
        /// </summary>
        private const string GasLimit = "10000000";
        private const string RelayerFee = "0";
        /// <summary>
        /// With 60 polls 2 seconds apart, plus each request's own time, a transfer is awaited for
        /// at least about two minutes before giving up.
        /// </summary>
        private const int StatusPolls = 60;
        private static readonly TimeSpan StatusPollDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Shared by every call; the 20 second timeout applies to each request separately,
        /// including each status poll.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Optional sink for progress lines; when null nothing is reported.
        /// </summary>
        public Action<string> OnLog { get; set; }

        /// <summary>
        /// Call data for the factory's proxy function: an array of calls, each encoded as a tuple
        /// of the ProxyCall fields.
        /// </summary>
        [Function("proxy")]
        private class ProxyFunction : FunctionMessage
        {
            [Parameter("tuple[]", "calls", 1)] public List<ProxyCall> Calls { get; set; }
        }

        private class ProxyCall
        {
            /// <summary>
            /// The order numbers set the tuple layout; reordering them changes the encoded bytes
            /// and so the signed hash.
            /// </summary>
            [Parameter("uint8", "typeCode", 1)] public byte TypeCode { get; set; }
            [Parameter("address", "to", 2)] public string To { get; set; }
            [Parameter("uint256", "value", 3)] public BigInteger Value { get; set; }
            [Parameter("bytes", "data", 4)] public byte[] Data { get; set; }
        }

        /// <summary>
        /// ERC-20 style transfer(address,uint256) call data, which becomes the data of the single
        /// proxy call.
        /// </summary>
        [Function("transfer", "bool")]
        private class TransferFunction : FunctionMessage
        {
            [Parameter("address", "_to", 1)] public string To { get; set; }
            [Parameter("uint256", "_value", 2)] public BigInteger Value { get; set; }
        }

        /// <summary>Sends amount pUSD from keys.ProxyWallet to recipient; returns the mined transaction hash.</summary>
        public async Task<string> SendUsdcTransferAsync(decimal amount, string recipient, PolymarketKeys keys)
        {
            // The key always signs; from falls back to the key's own address only when Address is
            // empty.
            var key = ClobAuthSigner.SignerKey(keys.PrivateKey);
            string from = string.IsNullOrEmpty(keys.Address) ? key.GetPublicAddress() : keys.Address;

            // The relayer supplies the relay address and nonce for this signer; a missing nonce
            // makes BigInteger.Parse throw when the hash is built.
            var payload = JObject.Parse(await _http.GetStringAsync($"{AppEndpoints.Relayer}/relay-payload?address={from}&type=PROXY"));
            string relay = (string)payload["address"];
            string nonce = (string)payload["nonce"];

            // The amount is scaled by 1,000,000 and truncated toward zero, so 12.3456789 becomes
            // 12345678 units and never exceeds the requested amount.
            var transfer = new TransferFunction { To = recipient, Value = new BigInteger(Math.Round(amount * 1_000_000m, 0, MidpointRounding.ToZero)) };
            // The single call targets the pUSD contract with zero value and carries the transfer
            // data; the resulting proxy call data is both hashed and sent as data.
            byte[] data = new ProxyFunction
            {
                Calls = new List<ProxyCall> { new ProxyCall { TypeCode = 1, To = PolymarketWeb3Service.PUSD_ADDRESS, Value = 0, Data = transfer.GetCallData() } }
            }.GetCallData();

            // Keccak of the tightly packed tuple; the field order is part of the hash.
            // EthereumMessageSigner then signs it with the Ethereum signed-message prefix.
            byte[] hash = new ABIEncode().GetSha3ABIEncodedPacked(
                new ABIValue("string", "rlx:"), new ABIValue("address", from), new ABIValue("address", ProxyWalletFactory),
                new ABIValue("bytes", data), new ABIValue("uint256", BigInteger.Parse(RelayerFee)), new ABIValue("uint256", BigInteger.Parse(GasPrice)),
                new ABIValue("uint256", BigInteger.Parse(GasLimit)), new ABIValue("uint256", BigInteger.Parse(nonce)),
                new ABIValue("address", RelayHub), new ABIValue("address", relay));

            // The body is serialized once, and that same string is both sent and HMAC-signed in
            // the builder headers.
            string body = JsonConvert.SerializeObject(new
            {
                from,
                to = ProxyWalletFactory,
                proxyWallet = keys.ProxyWallet,
                data = data.ToHex(true),
                nonce,
                signature = new EthereumMessageSigner().Sign(hash, key),
                signatureParams = new { gasPrice = GasPrice, gasLimit = GasLimit, relayerFee = RelayerFee, relayHub = RelayHub, relay },
                type = "PROXY"
            });
            var req = new HttpRequestMessage(HttpMethod.Post, $"{AppEndpoints.Relayer}/submit")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // The builder HMAC covers POST, the path "/submit" without the host, and this exact
            // body.
            ClobAuthSigner.AddBuilderHeaders(req, keys.BuilderApiKey, keys.BuilderSecret, keys.BuilderPassphrase, "POST", "/submit", body);
            OnLog?.Invoke($"[Relayer] submit {amount} pUSD {keys.ProxyWallet} → {recipient} (nonce {nonce})");

            var resp = await _http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            // Any non-success status throws with the relayer's own text; on success the
            // transaction id is read for polling.
            if (!resp.IsSuccessStatusCode) throw new Exception($"Relayer refused the transfer: {text}");
            string id = (string)JObject.Parse(text)["transactionID"];

            // Mined or confirmed returns the chain hash, and failed or invalid throws. Any other
            // state, including null, waits StatusPollDelay and asks again.
            for (int i = 0; i < StatusPolls; i++)
            {
                // The relayer answers a JSON array of transactions: take the first (an object answer works too)
                var answer = JToken.Parse(await _http.GetStringAsync($"{AppEndpoints.Relayer}/transaction?id={id}"));
                // An empty array yields a null tx, so state is null and the loop just waits for
                // the next poll.
                var tx = answer is JArray list ? list.FirstOrDefault() as JObject : (JObject)answer;
                string state = (string)tx?["state"];
                OnLog?.Invoke($"[Relayer] {id}: {state}");
                if (state is "STATE_MINED" or "STATE_CONFIRMED") return (string)tx["transactionHash"];
                if (state is "STATE_FAILED" or "STATE_INVALID") throw new Exception($"Relayer transaction {state}: {tx}");
                await Task.Delay(StatusPollDelay);
            }
            // Reached only after every poll saw a non-final state.
            throw new Exception($"Relayer transaction {id} not mined in time");
        }
    }
}
