/*
 * Checks OrderBook's level keeping, sweeps and sizing on one shared book: bids of 100 at 0.40 and
 * 50 at 0.45, asks of 10 at 0.50 and 20 at 0.55.
 */
using System.Collections.Generic;
using ObtaZo.Models;
using Xunit;

public class OrderBookTests
{
    private static OrderBook Book()
    {
        var book = new OrderBook();
        book.ProcessSnapshot(
            new List<OrderBookLevel> { new() { Price = 0.40m, Size = 100 }, new() { Price = 0.45m, Size = 50 } },
            new List<OrderBookLevel> { new() { Price = 0.50m, Size = 10 }, new() { Price = 0.55m, Size = 20 } });
        return book;
    }

    [Fact]
    public void SnapshotThenDeltaUpdatesAndRemovesLevels()
    {
        var book = Book();
        Assert.Equal(0.45m, book.GetBestBid());
        Assert.Equal(0.50m, book.GetBestAsk());

        // Size 0 removes the 0.45 bid, leaving 0.40 as best bid, and the new 0.48 ask undercuts
        // 0.50. An empty book has no best price, so both give null.
        book.ProcessDelta(new List<OrderBookLevel> { new() { Price = 0.45m, Size = 0 } },
                          new List<OrderBookLevel> { new() { Price = 0.48m, Size = 5 } });
        Assert.Equal(0.40m, book.GetBestBid());
        Assert.Equal(0.48m, book.GetBestAsk());
        Assert.Equal(0m, book.GetSize(true, 0.45m));
        Assert.Equal(5m, book.GetSize(false, 0.48m));
        Assert.Null(new OrderBook().GetBestBid());
        Assert.Null(new OrderBook().GetBestAsk());
    }

    [Fact]
    public void BuySweepTakesAsksUpToLimitWithFeeAndLeavesRestAtLimit()
    {
        var book = Book();
        // 10 @ 0.50 with 1% fee costs 5.05; the remaining 4.95 rests at the 0.50 limit.
        var orders = book.GetSweepOrdersBuy(10m, 0.50m, 100);
        // The 0.55 ask lies above the 0.50 limit, so the sweep takes only the 0.50 level before
        // resting the remainder.
        Assert.Equal(2, orders.Count);
        Assert.Equal((0.50m, 10m), orders[0]);
        Assert.Equal(0.50m, orders[1].Price);
        Assert.Equal(9.80m, orders[1].Shares); // floor(4.95 / 0.505, 2)
    }

    [Fact]
    public void SellSweepHitsBidsDownToLimitAndSplitsTheLastLevel()
    {
        var book = Book();
        // 50 @ 0.45 pays 22.5; 7.5 more comes from the 0.40 level.
        var orders = book.GetSweepOrdersSell(30m, 0.40m);
        Assert.Equal((0.45m, 50m), orders[0]);
        Assert.Equal((0.40m, 18.75m), orders[1]);
        Assert.Equal(2, orders.Count);
    }

    [Fact]
    public void SmartSizesCountBookLevelsAndTheLimitRemainder()
    {
        var book = Book();
        // Buying 18.05 up to 0.55 takes 10 at 0.50 (5.00) and 20 at 0.55 (11.00), then 2.05 / 0.55
        // more at the limit, with no fee argument. Selling 26.5 down to 0.40 takes 50 at 0.45
        // (22.50), then 4.00 / 0.40 = 10 at 0.40.
        Assert.Equal(30m + 2.05m / 0.55m, book.CalculateSmartBuySize(18.05m, 0.55m), 6);
        Assert.Equal(50m + 10m, book.CalculateSmartSellSize(26.5m, 0.40m));
    }

    [Fact]
    public void PricesInCentsAreNormalised()
    {
        // A cents string and a decimal string both parse to 0.33, and an unparsable size reads as
        // 0.
        Assert.Equal(0.33m, OrderBook.ParsePrice("33"));
        Assert.Equal(0.33m, OrderBook.ParsePrice("0.33"));
        Assert.Equal(0m, OrderBook.ParseSize("x"));
        Assert.Equal(2m, OrderBook.ToBackOdds(0.5m));
        Assert.Equal(1000m, OrderBook.ToLayOdds(1m));
    }
}
