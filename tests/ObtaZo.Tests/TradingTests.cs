/*
 * Trading tests run against the per-test StandInServer from StandInTest. TraderAsync gives the
 * proxy wallet contract code, a pUSD balance and an exchange allowance, then derives API keys;
 * Place then sends a signed order for one fixed token through PolymarketL1Service. Assertions read
 * what the server recorded, such as orders, relay transactions, balances and nonces, not just the
 * client's return values.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObtaZo.Services;
using ObtaZo.ViewModels;
using PolymarketSigner;
using PolymarketStandIn;
using Xunit;

public class TradingTests : StandInTest
{
    private const string Recipient = "0x1111111111111111111111111111111111111111";
    private const string Token = "71321045679252212594626385532706912750332728571942532289631379312455583992563";

    /// <summary>
    /// The 2^200 allowance is far above any amount used here, so the balance passed in is the only
    /// limit the tests vary.
    /// </summary>
    private async Task<AppConfig> TraderAsync(decimal pusd = 100m)
    {
        Server.Code[Proxy.ToLowerInvariant()] = "0x6080";   // a Polymarket proxy wallet contract
        Server.SetBalance(StandInServer.PUSD, Proxy, pusd);
        Server.Allowances[(StandInServer.PUSD, Proxy.ToLowerInvariant(), StandInServer.CtfExchange)] = BigInteger.One << 200;
        return await DeriveKeysAsync();
    }

    /// <summary>
    /// The maker is the config's wallet unless another wallet is given.
    /// </summary>
    private Task<string> Place(AppConfig c, string side, decimal price, decimal size, string wallet = null) =>
        new PolymarketL1Service().PlaceOrderAsync(c.PrivateKey, c.ApiKey, c.ApiSecret, c.Passphrase, wallet ?? c.WalletAddress,
            Token, side, price, size, 30, PolymarketWeb3Service.CTF_EXCHANGE);

    [Fact]
    public void FeeRulesFlatDynamicAndNone()
    {
        var none = new MarketFeeInfo();
        Assert.Equal((false, 0, 0, 0m), (none.IsDynamic, none.FlatBps, none.GetEffectiveBps(0.5m), none.CalculateFeeUsdc(100, 0.5m)));

        // A flat rate ignores price: it is still 100 bps at 0.2, and it takes 1 share out of 100.
        var flat = new MarketFeeInfo(100, isDynamic: false);
        Assert.Equal(100, flat.GetEffectiveBps(0.2m));
        Assert.Equal(0.5m, flat.CalculateFeeUsdc(100, 0.5m));     // 1% of $50
        Assert.Equal(1m, flat.CalculateFeeShares(100, 0.5m));

        // A dynamic rate leaves FlatBps at 0 and comes to 800 bps at price 0.2; the asserts agree,
        // as 800 bps of 100 shares is 8 shares, and 8 shares at 0.2 is the $1.60 fee.
        var dynamic = new MarketFeeInfo(1000, isDynamic: true);
        Assert.Equal(0, dynamic.FlatBps);
        Assert.Equal(800, dynamic.GetEffectiveBps(0.2m));
        Assert.Equal(1.6m, dynamic.CalculateFeeUsdc(100, 0.2m));  // 100 x 10% x 0.2 x 0.8
        Assert.Equal(8m, dynamic.CalculateFeeShares(100, 0.2m));
    }

    [Fact]
    public async Task FeeInfoComesFromTheClobAndFallsBackToNoFee()
    {
        // Token c has no rate on the server, which shows how an unlisted token is reported.
        Server.FeeRates["a"] = 100;
        Server.FeeRates["b"] = 1000;
        Server.DynamicFeeTokens.Add("b");
        var l1 = new PolymarketL1Service();

        Assert.Equal("flat 100 bps", (await l1.GetMarketFeeInfoAsync("a")).Description);
        Assert.True((await l1.GetMarketFeeInfoAsync("b")).IsDynamic);
        Assert.Equal("no fee", (await l1.GetMarketFeeInfoAsync("c")).Description);

        // A CLOB host where the request fails must give a no-fee result, not an exception; the
        // next test's setup resets the host.
        AppEndpoints.ClobApi = "http://127.0.0.1:9";
        var failed = await l1.GetMarketFeeInfoAsync("a");
        Assert.False(failed.IsDynamic || failed.FlatBps > 0);
    }

    [Fact]
    public async Task BuyAndSellAreSignedWithTheirAmountsAndListed()
    {
        var cfg = await TraderAsync();
        // The price moves to 0.46, while the size is cut, not rounded, to 10.12.
        string buy = await Place(cfg, "BUY", 0.456m, 10.129m);   // 0.46 tick, 10.12 shares
        string sell = await Place(cfg, "SELL", 0.6m, 7m);

        var buyOrder = Server.Orders.Single(o => (string)o["id"] == (string)JObject.Parse(buy)["orderID"]);
        Assert.Equal(("BUY", "0.46", "10.12"), ((string)buyOrder["side"], (string)buyOrder["price"], (string)buyOrder["original_size"]));
        // The server stores the maker as the proxy wallet in lower case.
        Assert.Equal(Proxy.ToLowerInvariant(), (string)buyOrder["maker_address"]);
        var sellOrder = Server.Orders.Single(o => (string)o["id"] == (string)JObject.Parse(sell)["orderID"]);
        Assert.Equal(("SELL", "0.6", "7"), ((string)sellOrder["side"], (string)sellOrder["price"], (string)sellOrder["original_size"]));

        var api = new PolymarketApiService();
        // Both orders are listed for the token, and cancelling the buy leaves only the sell.
        Assert.Equal(2, JObject.Parse(await api.GetOpenOrdersAsync(null, Token))["data"].Count());
        await api.CancelOrderAsync((string)buyOrder["id"]);
        Assert.Single(Server.Orders);
    }

    [Fact]
    public async Task RefusedOrdersThrowTheServersMessage()
    {
        // With 1 pUSD, buying 10 shares at 0.5 needs $5, so the server refuses, and its message
        // follows the 'Order Failed: ' prefix.
        var cfg = await TraderAsync(pusd: 1m);
        var ex = await Assert.ThrowsAsync<Exception>(() => Place(cfg, "BUY", 0.5m, 10m));
        Assert.Equal("Order Failed: not enough balance / allowance", ex.Message);

        // Signed for another exchange than the book's: the recovered signer is not the order's
        var wrongDomain = await Assert.ThrowsAsync<Exception>(() => new PolymarketL1Service().PlaceOrderAsync(cfg.PrivateKey, cfg.ApiKey,
            cfg.ApiSecret, cfg.Passphrase, cfg.WalletAddress, Token, "SELL", 0.5m, 10m, 0, PolymarketWeb3Service.NEG_RISK_EXCHANGE));
        Assert.Equal("Order Failed: invalid signature", wrongDomain.Message);

        // A 2-share order at 0.5 is under the server's minimum.
        var small = await Assert.ThrowsAsync<Exception>(() => Place(cfg, "SELL", 0.5m, 2m));
        Assert.Contains("lower than the minimum", small.Message);

        // A key the CLOB did not issue cannot sign the L2 headers
        cfg.ApiSecret = "d3Xtpuzee9NvnrO7";
        var unauthorised = await Assert.ThrowsAsync<Exception>(() => Place(cfg, "SELL", 0.5m, 10m));
        Assert.StartsWith("Order Failed: Unauthorized", unauthorised.Message);
        // None of the refused orders reached the book.
        Assert.Empty(Server.Orders);
    }

    [Fact]
    public async Task SignatureTypeFollowsTheWallet()
    {
        // On the proxy wallet the type comes out as 1 and is stored on the config; clearing it
        // before using the EOA makes type 0 be found anew rather than reused.
        var cfg = await TraderAsync();
        await Place(cfg, "SELL", 0.5m, 10m);
        Assert.Equal(1, cfg.WalletSignatureType);
        Assert.Equal("1", (string)Server.Orders.Last()["signature_type"]);

        cfg.WalletSignatureType = null;
        // The EOA needs its own balance, since it is now the maker.
        Server.SetBalance(StandInServer.PUSD, Eoa, 100m);
        await Place(cfg, "SELL", 0.5m, 10m, wallet: Eoa);
        Assert.Equal(0, cfg.WalletSignatureType);
        Assert.Equal(("0", Eoa.ToLowerInvariant()), ((string)Server.Orders.Last()["signature_type"], (string)Server.Orders.Last()["maker_address"]));
    }

    [Fact]
    public async Task DepositWalletOrderCarriesTheErc7739Envelope()
    {
        // The deposit wallet gets contract code and one storage slot holding a 32-byte word that
        // ends in ab; with these, and the cached type cleared, the order goes out as type 3.
        const string depositWallet = "0x3a3b3c3d3e3f404142434445464748494a4b4c4d";
        var cfg = await TraderAsync();
        cfg.WalletSignatureType = null;
        Server.Code[depositWallet] = "0x6080";
        Server.Storage[(depositWallet, "0x360894a13ba1a3210667c828492db98dca3e2076cc3735a920a3ca505d382bbc")] = "0x" + new string('0', 24) + "ab".PadLeft(40, '0');

        await Place(cfg, "SELL", 0.5m, 10m, wallet: depositWallet);
        Assert.Equal(3, cfg.WalletSignatureType);
        var order = Server.Orders.Single();
        Assert.Equal(("3", depositWallet), ((string)order["signature_type"], (string)order["maker_address"]));
    }

    /// <summary>
    /// Builds relayer credentials, passing the derived API key, secret and passphrase as the
    /// builder ones.
    /// </summary>
    private PolymarketKeys Keys(AppConfig cfg) => new()
    {
        PrivateKey = cfg.PrivateKey, ProxyWallet = cfg.WalletAddress,
        BuilderApiKey = cfg.ApiKey, BuilderSecret = cfg.ApiSecret, BuilderPassphrase = cfg.Passphrase
    };

    [Fact]
    public async Task RelayerTransferMovesPusdFromTheProxyWallet()
    {
        // 0.01 pUSD is 10,000 base units, so 6 decimals: the recipient gets 10,000 and the proxy's
        // 5,000,000 falls to 4,990,000. The relay is signed by the EOA, whose relay nonce is 1
        // after this one transfer.
        var cfg = await TraderAsync(pusd: 5m);
        var relayer = new PolymarketRelayerService();
        string hash = await relayer.SendUsdcTransferAsync(0.01m, Recipient, Keys(cfg));

        var tx = Server.RelayTransactions.Values.Single();
        Assert.Equal((string)tx["transactionHash"], hash);
        Assert.Equal(Eoa, (string)tx["signer"], ignoreCase: true);
        Assert.Equal(new BigInteger(10_000), Server.Balance(StandInServer.PUSD, Recipient));
        Assert.Equal(new BigInteger(4_990_000), Server.Balance(StandInServer.PUSD, Proxy));
        Assert.Equal(BigInteger.One, Server.RelayNonces[Eoa.ToLowerInvariant()]);
    }

    [Fact]
    public async Task RefusedTransferCarriesTheRelayersMessage()
    {
        // With no balance, the relayer's refusal text reaches the exception; a builder secret it
        // never issued fails authentication.
        var cfg = await TraderAsync(pusd: 0m);
        var ex = await Assert.ThrowsAsync<Exception>(() => new PolymarketRelayerService().SendUsdcTransferAsync(0.01m, Recipient, Keys(cfg)));
        Assert.Contains("exceeds balance", ex.Message);

        var keys = Keys(cfg);
        keys.BuilderSecret = "d3Xtpuzee9NvnrO7";
        var unauthorised = await Assert.ThrowsAsync<Exception>(() => new PolymarketRelayerService().SendUsdcTransferAsync(0.01m, Recipient, keys));
        Assert.Contains("invalid builder authentication", unauthorised.Message);
    }

    [Fact]
    public async Task ConfirmationPlacesTheOrderAndCloses()
    {
        // The view model is given no keys, so it relies on the config TraderAsync leaves in
        // Current.
        await TraderAsync();
        // The 10 is a dollar amount: at 0.4 it becomes 10 / 0.4 = 25 shares in the placed order.
        var vm = new OrderConfirmationViewModel("Yes", "Arsenal vs Chelsea", "BUY", 0.4m, 10m, Token, 0, PolymarketWeb3Service.CTF_EXCHANGE);
        var closed = new TaskCompletionSource();
        vm.RequestClose += () => closed.TrySetResult();

        vm.ConfirmCommand.Execute(null);
        vm.ConfirmCommand.Execute(null);   // a second click while the first order is in flight
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The pause gives a second order, had one been sent, time to reach the server before the
        // single-order check.
        await Task.Delay(500);
        var order = Assert.Single(Server.Orders);
        Assert.Equal(("BUY", "0.4", "25"), ((string)order["side"], (string)order["price"], (string)order["original_size"]));
        Assert.Equal(LanguageService.GetString("Str_OrderSuccess"), vm.StatusMessage);

        var cancelled = new OrderConfirmationViewModel("Yes", "Arsenal vs Chelsea", "BUY", 0.4m, 10m, Token, 0, PolymarketWeb3Service.CTF_EXCHANGE);
        bool cancelClosed = false;
        cancelled.RequestClose += () => cancelClosed = true;
        // Cancelling closes the dialog at once without placing anything.
        cancelled.CancelCommand.Execute(null);
        Assert.True(cancelClosed);
        Assert.Single(Server.Orders);
    }
}
