/*
 * Checks the chain-facing services against Server's RPC and market WebSocket.
 * PolymarketWeb3Service is checked for balances, allowance and approval, and WalletTypeDetector
 * for signature types. The WebSocket must queue a subscribed book but not the reply to its
 * keep-alive. Server holds balances, contract code and storage per address. The tests repoint
 * AppEndpoints.PolygonRpc so the node either fails or answers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObtaZo.Services;
using PolymarketStandIn;
using Xunit;

public class ChainTests : StandInTest
{
    [Fact]
    public async Task BalanceAllowanceAndApproveThroughWeb3Service()
    {
        Server.SetBalance(StandInServer.PUSD, Eoa, 12.5m);
        // 2 x 10^18 in the native balance reads as 2 MATIC, scaled down by 18 decimals.
        Server.NativeBalances[Eoa.ToLowerInvariant()] = 2_000_000_000_000_000_000;
        var web3 = new PolymarketWeb3Service();
        web3.InitializeWithPrivateKey(PrivateKey, null);

        Assert.Equal(12.5m, await web3.GetPUSDBalanceAsync());
        Assert.Equal(2m, await web3.GetMaticBalanceAsync());
        Assert.Equal(0m, await web3.GetPUSDAllowanceAsync(PolymarketWeb3Service.CTF_EXCHANGE));

        // After the approval Server holds a receipt for the returned hash, and the allowance reads
        // as decimal.MaxValue.
        string tx = await web3.ApprovePUSDAsync(PrivateKey, PolymarketWeb3Service.CTF_EXCHANGE);
        Assert.True(tx.StartsWith("0x"), tx);
        Assert.True(Server.Receipts.ContainsKey(tx));
        Assert.Equal(decimal.MaxValue, await web3.GetPUSDAllowanceAsync(PolymarketWeb3Service.CTF_EXCHANGE));

        // A failed RPC call is told apart from an empty wallet, as the token balance is.
        AppEndpoints.PolygonRpc = Server.Url + "/missing";
        var down = new PolymarketWeb3Service();
        down.InitializeWithPrivateKey(PrivateKey, null);
        Assert.Equal(-1m, await down.GetMaticBalanceAsync());
    }

    [Fact]
    public async Task WalletTypeDetectorAnswers()
    {
        const string plain = "0x00000000000000000000000000000000000000c1", deposit = "0x00000000000000000000000000000000000000c3";
        const string implSlot = "0x360894a13ba1a3210667c828492db98dca3e2076cc3735a920a3ca505d382bbc";
        Server.Code[plain] = "0x6080";
        Server.Code[deposit] = "0x6080";
        Server.Storage[(deposit, implSlot)] =
            "0x000000000000000000000000" + new string('a', 40);

        // 0 when the proxy is the signer itself, 1 for a contract with nothing in the slot, and 3
        // for one whose slot holds a padded address.
        Assert.Equal(0, await WalletTypeDetector.GetSignatureTypeAsync(Eoa, Eoa));
        Assert.Equal(1, await WalletTypeDetector.GetSignatureTypeAsync(plain, Eoa));
        Assert.Equal(3, await WalletTypeDetector.GetSignatureTypeAsync(deposit, Eoa));

        // The legacy fallback while the node is down is not kept: the next order detects again
        const string later = "0x00000000000000000000000000000000000000c4";
        Server.Code[later] = "0x6080";
        Server.Storage[(later, implSlot)] = "0x01";
        AppEndpoints.PolygonRpc = "http://127.0.0.1:9";
        // While the node is unreachable ResolveAsync answers 1 without storing it in
        // WalletSignatureType. Once the node is back, the same address resolves to 3.
        Assert.Equal(1, await WalletTypeDetector.ResolveAsync(later, Eoa));
        Assert.Null(ConfigurationService.Current.WalletSignatureType);
        AppEndpoints.PolygonRpc = Server.Url + "/rpc";
        Assert.Equal(3, await WalletTypeDetector.ResolveAsync(later, Eoa));
    }

    [Fact]
    public async Task MarketChannelQueuesBooksButNotPong()
    {
        Server.Books["11"] = Newtonsoft.Json.Linq.JObject.Parse("{\"bids\":[{\"price\":\"0.4\",\"size\":\"10\"}],\"asks\":[]}");
        var ws = new PolymarketWebSocketService();
        await ws.ConnectAsync(Server.WsUrl + "/ws/market");
        Assert.True(ws.IsConnected);
        await ws.SubscribeToAssets(new() { "11" });

        // The client's keep-alive sends PING every 10 s; the stand-in answers PONG.
        for (int i = 0; i < 150 && Server.PingsReceived == 0; i++) await Task.Delay(100);
        // The loop above polls every 100 ms for up to 15 s until the first PING arrives. This
        // extra wait gives the PONG time to come back before the socket closes.
        await Task.Delay(300);
        await ws.DisconnectAsync();

        Assert.Equal(1, Server.PingsReceived);
        // Exactly one message is queued, the book for asset 11; the PONG is not.
        var queued = Assert.Single(ws.MessageQueue);
        Assert.Contains("\"event_type\":\"book\"", queued);
        Assert.Contains("\"asset_id\":\"11\"", queued);
    }
}
