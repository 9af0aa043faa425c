/*
 * Exercises PolymarketApiService and ConnectivityService against the Server from StandInTest. Each
 * test seeds Server with events, positions, orders, trades or keys, calls the service, and checks
 * either the parsed models or the raw JSON text returned. Tests that need signed CLOB calls first
 * run DeriveKeysAsync, which returns the configuration later calls sign with; editing it changes
 * what they send. AppEndpoints is static and repointed here, and the single collection in
 * AssemblyInfo keeps tests from running in parallel.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObtaZo.Services;
using Xunit;

public class ApiServiceTests : StandInTest
{
    private readonly PolymarketApiService _api = new();

    /// <summary>
    /// Builds a Gamma-shaped event with one two-outcome market. Outcomes and clobTokenIds are JSON
    /// arrays inside strings and liquidity is a string, the shapes the parser must unwrap. Ids
    /// follow from id, so Evt("1", ...) has condition 0xc1 and tokens 11 and 12.
    /// </summary>
    private static JObject Evt(string id, string slug, string title, string end, string series = null, string tag = null, bool closed = false) => new()
    {
        ["id"] = id, ["slug"] = slug, ["title"] = title, ["endDate"] = end, ["startTime"] = null, ["active"] = true, ["closed"] = closed,
        ["series"] = series == null ? null : new JArray(new JObject { ["id"] = series }),
        ["tags"] = new JArray(new JObject { ["id"] = "1", ["label"] = tag, ["slug"] = tag }),
        ["markets"] = new JArray(new JObject
        {
            ["conditionId"] = "0xc" + id, ["question"] = title, ["outcomes"] = "[\"Yes\",\"No\"]",
            ["clobTokenIds"] = $"[\"{id}1\",\"{id}2\"]", ["liquidity"] = "1500.5"
        })
    };

    [Fact]
    public async Task TreeSourcesSeriesCryptoAndSlug()
    {
        string soon = DateTime.UtcNow.AddMinutes(10).ToString("o"), later = DateTime.UtcNow.AddMinutes(25).ToString("o");
        Server.Events.Add(Evt("1", "ars-che", "Arsenal vs. Chelsea", later, series: "10359"));
        Server.Events.Add(Evt("2", "old-game", "Old game", later, series: "10359", closed: true));
        string ended = DateTime.UtcNow.AddMinutes(-5).ToString("o");
        // start is the current quarter-hour boundary in Unix seconds: at 1,000,100 it is 1,000,100
        // / 900 x 900 = 999,900. The slugs then name the previous, current and next 15-minute
        // windows.
        long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 900 * 900;
        Server.Events.Add(Evt("3", $"btc-updown-15m-{start - 900}", "BTC", ended, tag: "15M"));
        Server.Events.Add(Evt("4", $"btc-updown-15m-{start}", "BTC", soon, tag: "15M"));
        Server.Events.Add(Evt("5", $"btc-updown-15m-{start + 900}", "BTC", later, tag: "15M"));
        Server.Events.Add(Evt("6", $"eth-updown-15m-{start - 900}", "ETH", ended, tag: "15M"));
        Server.Events.Add(Evt("7", $"eth-updown-15m-{start}", "ETH", soon, tag: "15M"));
        Server.Events.Add(Evt("8", "bitcoin-up-or-down-december-10-4pm-et", "Bitcoin 1H", soon, tag: "1H"));

        // Event 2 shares the series but is closed, so only event 1 comes back.
        var series = await _api.GetEventsAsync("10359");
        Assert.Equal("1", Assert.Single(series).Id);
        Assert.Equal(new[] { "Yes", "No" }, series[0].Markets[0].Outcomes);
        Assert.Equal(1500.5, series[0].Markets[0].Liquidity);

        var crypto = await _api.GetCryptoMarketsAsync("15M");
        // Of the 15M windows only the current ones, 4 and 7, are expected: 3 and 6 have ended and
        // 5 belongs to the next window. Ids are sorted so the returned order does not matter.
        Assert.Equal(new[] { "4", "7" }, crypto.Select(e => e.Id).OrderBy(x => x));
        Assert.Equal("8", Assert.Single(await _api.GetCryptoMarketsAsync("1H")).Id);

        Assert.Equal("Arsenal vs. Chelsea", (await _api.GetEventBySlugAsync("ars-che")).Title);
        Assert.Null(await _api.GetEventBySlugAsync("no-such-event"));
    }

    [Fact]
    public async Task SearchMarketDetailsAndPositions()
    {
        Server.Events.Add(Evt("1", "ars-che", "Arsenal vs. Chelsea", DateTime.UtcNow.AddDays(1).ToString("o")));
        Server.Positions[Proxy] = new JArray(new JObject { ["asset"] = "11", ["size"] = 12.5, ["avgPrice"] = 0.4 });

        // The lowercase query still finds the event titled Arsenal vs. Chelsea. A query matching
        // nothing gives an empty Events list, not null.
        var found = await _api.SearchMarketsAsync("arsenal");
        Assert.Equal("ars-che", Assert.Single(found.Events).Slug);
        Assert.Empty((await _api.SearchMarketsAsync("zebra")).Events);

        // 0xc1 is the condition id Evt gave event 1, and its token ids come back as a parsed list.
        var details = Assert.Single(await _api.GetMarketDetailsAsync("0xc1"));
        Assert.Equal("Arsenal vs. Chelsea", details.Events[0].Title);
        Assert.Equal(new[] { "11", "12" }, details.ClobTokenIds);

        var positions = JArray.Parse(await _api.GetPositionsDataAsync(Proxy));
        Assert.Equal("11", (string)positions[0]["asset"]);
    }

    [Fact]
    public async Task OrdersAndTradesNeedValidL2Headers()
    {
        var cfg = await DeriveKeysAsync();
        Server.Orders.Add(new JObject { ["id"] = "o1", ["owner"] = cfg.ApiKey, ["market"] = "m1", ["asset_id"] = "11", ["side"] = "BUY" });
        Server.Orders.Add(new JObject { ["id"] = "o2", ["owner"] = "someone-else", ["market"] = "m1", ["asset_id"] = "11" });
        Server.Trades.Add(new JObject { ["id"] = "t1", ["maker_address"] = Proxy, ["market"] = "m1", ["asset_id"] = "11" });
        Server.Trades.Add(new JObject { ["id"] = "t2", ["taker"] = Proxy, ["market"] = "m1", ["asset_id"] = "12" });

        // Only orders owned by the derived API key are returned, so o2 is left out. A filter on
        // market m2 matches nothing.
        var orders = JObject.Parse(await _api.GetOpenOrdersAsync(null, "11"))["data"];
        Assert.Equal("o1", (string)Assert.Single(orders)["id"]);
        Assert.Empty(JObject.Parse(await _api.GetOpenOrdersAsync("m2", null))["data"]);

        // The last argument picks the role: maker returns t1, where Proxy is maker_address, and
        // taker with market m1 returns t2, where Proxy is taker.
        Assert.Equal("t1", (string)Assert.Single(JObject.Parse(await _api.GetTradesAsync(null, null, "maker"))["data"])["id"]);
        Assert.Equal("t2", (string)Assert.Single(JObject.Parse(await _api.GetTradesAsync("m1", null, "taker"))["data"])["id"]);

        // A different secret makes the L2 signature invalid. The service reports the refusal as a
        // string starting with Error: HTTP 401 instead of throwing.
        cfg.ApiSecret = "d3Xtpuzee9NvnrO7";
        string refused = await _api.GetOpenOrdersAsync(null, null);
        Assert.StartsWith("Error: HTTP 401", refused);
    }

    [Fact]
    public async Task CancelRemovesTheOrderOnce()
    {
        var cfg = await DeriveKeysAsync();
        Server.Orders.Add(new JObject { ["id"] = "o1", ["owner"] = cfg.ApiKey });

        // The first cancel removes o1 from Server. The repeat finds nothing and lists o1 under
        // not_canceled.
        var first = JObject.Parse(await _api.CancelOrderAsync("o1"));
        Assert.Equal("o1", (string)Assert.Single(first["canceled"]));
        Assert.Empty(Server.Orders);

        var second = JObject.Parse(await _api.CancelOrderAsync("o1"));
        Assert.Empty(second["canceled"]);
        Assert.Equal("order not found", (string)second["not_canceled"]["o1"]);
    }

    [Fact]
    public async Task ApiKeyAndBuilderKeyDerivation()
    {
        var cfg = await DeriveKeysAsync();
        // The stored secret and passphrase must equal what Server issued for that key, and
        // DerivedAddress must match the EOA apart from letter case.
        var issued = Server.Keys[cfg.ApiKey];
        Assert.Equal((issued.Secret, issued.Passphrase), (cfg.ApiSecret, cfg.Passphrase));
        Assert.Equal(Eoa, cfg.DerivedAddress, ignoreCase: true);
        Assert.True(cfg.IsConfigured);

        // Builder credentials are derived separately into the Builder fields, and Server marks
        // that key as a builder key.
        Assert.True(await new PolymarketApiService().DeriveBuilderCredentialsAsync());
        var builder = Server.Keys[cfg.BuilderApiKey];
        Assert.True(builder.IsBuilder);
        Assert.Equal((builder.Secret, builder.Passphrase), (cfg.BuilderSecret, cfg.BuilderPassphrase));

        // Without the private key there is nothing to sign the L1 request with.
        ConfigurationService.SetCurrent(new ObtaZo.Services.AppConfig());
        Assert.False(await new PolymarketApiService().DeriveApiKeyAsync(force: true));
    }

    [Fact]
    public async Task BuilderKeyListAndCreateThroughTheDevConsoleStyles()
    {
        var cfg = await DeriveKeysAsync();
        Assert.True(await _api.DeriveBuilderCredentialsAsync());

        using var http = new HttpClient();
        var list = new HttpRequestMessage(HttpMethod.Get, Server.Url + "/auth/builder-api-key");
        // Headers are added for a bodiless GET on the listing path. The listing must show exactly
        // the builder key derived above, and the request must carry a builder signature header.
        ClobAuthSigner.AddAuthHeaders(list, ClobAuthStyle.EmptyBody, "GET", "/auth/builder-api-key", string.Empty);
        var listed = JArray.Parse(await (await http.SendAsync(list)).Content.ReadAsStringAsync());
        Assert.Equal(cfg.BuilderApiKey, (string)Assert.Single(listed)["key"]);
        Assert.True(list.Headers.Contains("POLY_BUILDER_SIGNATURE"));
    }

    [Fact]
    public async Task ServiceStatusesOnlineErrorAndUnreachable()
    {
        Assert.Equal(ServiceStatus.Online, await ConnectivityService.CheckClobStatusAsync());
        Assert.Equal(ServiceStatus.Online, await ConnectivityService.CheckWalletApiStatusAsync());

        // The relayer answers 404 here and still counts as Online; once Server switches to 503 it
        // counts as Error.
        AppEndpoints.Relayer = Server.Url + "/relayer";    // a host with no root route answers 404 while up
        Assert.Equal(ServiceStatus.Online, await ConnectivityService.CheckRelayerStatusAsync());
        Server.OutageStatus = 503;
        Assert.Equal(ServiceStatus.Error, await ConnectivityService.CheckRelayerStatusAsync());

        // Nothing is expected to answer on this address, so the request throws and the status is
        // Offline.
        AppEndpoints.ClobApi = "http://127.0.0.1:9";
        Assert.Equal(ServiceStatus.Offline, await ConnectivityService.CheckClobStatusAsync());
    }
}
