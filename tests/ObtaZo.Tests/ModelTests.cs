/*
 * Checks the models' derived display properties and their JSON converters. xUnit builds a new
 * instance per test, so the constructor sets English before each test and Dispose installs an
 * empty configuration after it. SetCurrent keeps the language, which the next constructor resets
 * anyway. Tests that depend on the wallet address or the language set them first.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ObtaZo.Models;
using ObtaZo.Services;
using Xunit;

public class ModelTests : IDisposable
{
    public ModelTests() => LanguageService.SetLanguage(LanguageService.Languages.EN_US);
    public void Dispose() => ConfigurationService.SetCurrent(new AppConfig());

    [Fact]
    public void MarketFriendlyNameAndIconType()
    {
        // The team is taken from the question, and the label follows the current language while
        // IconType stays W.
        var win = new Market { Question = "Will Arsenal win on 2026-12-12?" };
        Assert.Equal("Winner: Arsenal", win.FriendlyName);
        Assert.Equal("W", win.IconType);
        // " win" is only found inside "Will Winterthur", so the " beat" suffix names the team.
        Assert.Equal("Winner: Winterthur", new Market { Question = "Will Winterthur beat Basel?" }.FriendlyName);

        var draw = new Market { Question = "Will Arsenal vs. Chelsea end in a draw?" };
        Assert.Equal("Draw", draw.FriendlyName);
        Assert.Equal("D", draw.IconType);

        var other = new Market { Question = "Total goals over 2.5?" };
        Assert.Equal("Total goals over 2.5?", other.FriendlyName);
        Assert.Equal("?", other.IconType);

        LanguageService.SetLanguage(LanguageService.Languages.PT_BR);
        Assert.Equal("Vencedor: Arsenal", win.FriendlyName);
        Assert.Equal("W", win.IconType);
    }

    [Fact]
    public void TradeUserSideAsTakerAndAsMaker()
    {
        // The wallet differs in letter case from the maker address below, which must still count
        // as the user's order.
        ConfigurationService.SetCurrent(new AppConfig { WalletAddress = "0xAbC" });
        Assert.Equal("BUY", new Trade { TraderSide = "TAKER", Side = "BUY" }.UserSide);

        var mine = new Trade
        {
            TraderSide = "MAKER", Side = "BUY",
            MakerOrders = new List<TradeMakerOrder> { new() { MakerAddress = "0xabc", Side = "BUY" } }
        };
        Assert.Equal("BUY", mine.UserSide);

        var other = new Trade
        {
            TraderSide = "MAKER", Side = "BUY",
            MakerOrders = new List<TradeMakerOrder> { new() { MakerAddress = "0xdef", Side = "SELL" } }
        };
        // When no maker order belongs to the wallet, the expected side is SELL.
        Assert.Equal("SELL", other.UserSide);
    }

    [Fact]
    public void OddsCentsAndValueTexts()
    {
        // A timestamp that does not parse gives an empty date instead of an error. 0.25 gives 4.00
        // odds, and 10 x 0.25 = $2.50.
        var trade = new Trade { Price = "0.25", Size = "10", Side = "SELL", Timestamp = "bad" };
        Assert.Equal("4.00", trade.UIOdds);
        Assert.Equal(" /25¢", trade.UICents);
        Assert.Equal("$2.50", trade.DisplayValue);
        Assert.Equal("LAY", trade.DisplaySide);
        Assert.Equal("", trade.DisplayDate);

        var order = new OpenOrder { Price = "0.5", OriginalSize = "10", Size = "4" };
        Assert.Equal("2.00 / 50¢", order.DisplayPrice);
        // The value pairs (OriginalSize - Size) x price with OriginalSize x price: (10 - 4) x 0.5
        // = 3.00 and 10 x 0.5 = 5.00.
        Assert.Equal("($3.00 / $5.00)", order.DisplayValue);
    }

    [Fact]
    public void PricesInCentsAreNormalisedInOrdersAndPositions()
    {
        // A price given in cents, 33, is read as 0.33, and the stored text is rewritten as 0.3300.
        var order = new OpenOrder { Price = "33" };
        Assert.Equal(0.33m, order.NumericPrice);
        Assert.Equal("0.3300", order.Price);

        // AvgPrice 40 is likewise read as 0.40, so the value is 10 x 0.40 = $4.00.
        var pos = new Position { AvgPrice = 40m, Size = 10m, CashPnl = -1.5m, PercentPnl = -12.5m, Outcome = "Yes", Title = "Match" };
        Assert.Equal(0.40m, pos.AvgPrice);
        Assert.Equal("$4.00", pos.DisplayValue);
        Assert.Equal("-$ 1.50 (-12.50%)", pos.ProfitLoss);
        Assert.Equal("LONG", pos.Side);
        Assert.Equal("Yes - Match", pos.EventTitle);

        var changed = new List<string>();
        pos.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        pos.Size = 20m;
        pos.AvgPrice = 0.5m;
        // Changing Size and then AvgPrice each raises a change for DisplayValue, two in all; 20 x
        // 0.5 = $10.00.
        Assert.Equal(2, changed.FindAll(n => n == nameof(Position.DisplayValue)).Count);
        Assert.Equal("$10.00", pos.DisplayValue);
    }

    [Fact]
    public void OrderModelReadsTheApiId()
    {
        var order = JsonConvert.DeserializeObject<OrderModel>("{\"id\":\"0xabc\",\"side\":\"buy\",\"size\":\"5\"}");
        // The API's id fills both Id and OrderId, the side is shown upper-case, and serialising
        // writes id back.
        Assert.Equal(("0xabc", "0xabc", "BUY"), (order.Id, order.OrderId, order.DisplaySide));
        Assert.Contains("\"id\":\"0xabc\"", JsonConvert.SerializeObject(order));
    }

    [Fact]
    public void EventSeriesIdFallsBackToSeriesThenTags()
    {
        // An explicit SeriesId wins over the series list. With neither, the EPL tag's id is taken
        // rather than the Sports one. With nothing at all, the result is null.
        Assert.Equal("1", new Event { SeriesId = "1", Series = new List<Series> { new() { Id = "2" } } }.SeriesId);
        Assert.Equal("2", new Event { Series = new List<Series> { new() { Id = "2" } } }.SeriesId);
        Assert.Equal("9", new Event { Tags = new List<Tag> { new() { Id = "1", Label = "Sports" }, new() { Id = "9", Label = "EPL" } } }.SeriesId);
        Assert.Null(new Event().SeriesId);
    }

    [Fact]
    public void EventDisplayTimeCountsDownThenShowsLive()
    {
        Assert.Equal("", new Event().DisplayTime);
        // 50 hours ahead shows ~2d and 3.5 hours shows ~3h. An end date already past shows LIVE.
        Assert.Equal("~2d", new Event { GameStartTime = DateTime.UtcNow.AddHours(50) }.DisplayTime);
        Assert.Equal("~3h", new Event { StartTime = DateTime.UtcNow.AddHours(3.5) }.DisplayTime);
        Assert.Equal("LIVE", new Event { EndDate = DateTime.UtcNow.AddHours(-1) }.DisplayTime);
    }

    [Fact]
    public void ConvertersReadGammaShapes()
    {
        // Gamma may send outcomes as a JSON array inside a string and clobTokenIds as a plain
        // array; both become lists. Text that is not JSON gives an empty list.
        var m = JsonConvert.DeserializeObject<Market>("{\"outcomes\":\"[\\\"Yes\\\",\\\"No\\\"]\",\"clobTokenIds\":[\"1\",\"2\"]}");
        Assert.Equal(new[] { "Yes", "No" }, m.Outcomes);
        Assert.Equal(new[] { "1", "2" }, m.ClobTokenIds);
        Assert.Empty(JsonConvert.DeserializeObject<Market>("{\"outcomes\":\"not json\"}").Outcomes);

        var settings = new JsonSerializerSettings { Converters = { new FlexibleBoolConverter() } };
        // FlexibleBoolConverter accepts words, numbers and numeric strings as booleans.
        Assert.True(JsonConvert.DeserializeObject<bool>("\"yes\"", settings));
        Assert.True(JsonConvert.DeserializeObject<bool>("1", settings));
        Assert.False(JsonConvert.DeserializeObject<bool>("\"0\"", settings));
    }

    [Fact]
    public void GammaMarketListsTokensAndOutcomes()
    {
        var gm = JsonConvert.DeserializeObject<GammaMarket>("{\"clobTokenIds\":\"[\\\"11\\\",\\\"22\\\"]\",\"outcomes\":\"[\\\"Up\\\",\\\"Down\\\"]\"}");
        Assert.Equal(new[] { "11", "22" }, gm.ClobTokenIds);
        Assert.Equal(new[] { "Up", "Down" }, gm.Outcomes);
        Assert.Empty(new GammaMarket { OutcomesJson = "{" }.Outcomes);
    }
}
