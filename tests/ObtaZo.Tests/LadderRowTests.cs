/*
 * Checks LadderRow's display strings and colours. Prices show as decimal odds and cents, and
 * volumes are converted from shares to dollars at the row price. The profit colour and background
 * follow a fixed override order.
 */
using ObtaZo.ViewModels;
using Xunit;

public class LadderRowTests
{
    [Fact]
    public void DisplaysAndHeatmapFollowVolumes()
    {
        var row = new LadderRow { Price = 0.25m };
        // 0.25 shows as 1 / 0.25 = 4.00 odds and as 25 cents.
        Assert.Equal("4.00", row.PriceDisplay);
        Assert.Equal("/25¢", row.CentsDisplay);
        Assert.Equal("1.01", new LadderRow { Price = 0.99m }.PriceDisplay);
        Assert.Equal("100.0", new LadderRow { Price = 0.001m }.PriceDisplay);
        Assert.Equal("Transparent", row.HeatmapColor);

        // 200 shares at 0.25 show as $50.00, and 8000 at 0.25 as $2000.00. The heatmap colour
        // follows whichever side holds volume.
        row.SetRawVolume(200m, isBackSide: true);        // $50 of bids
        Assert.Equal("$50.00", row.BackVolumeDisplay);
        Assert.Equal("#660077CC", row.HeatmapColor);

        row.SetRawVolume(0m, isBackSide: true);
        row.SetRawVolume(8000m, isBackSide: false);      // $2000 of asks
        Assert.Equal("", row.BackVolumeDisplay);
        Assert.Equal("$2000.00", row.LayVolumeDisplay);
        Assert.Equal("#FFE05050", row.HeatmapColor);

        row.MyBuySize = 10;
        // 10 shares x 0.25 = $2.50.
        Assert.Equal("$2.50", row.MyBuySizeDisplay);
        Assert.Equal("", row.MySellSizeDisplay);
    }

    [Fact]
    public void ProfitColoursAndBestPnlBackground()
    {
        var row = new LadderRow { Price = 0.5m };
        Assert.Equal("", row.MyProfitDisplay);
        Assert.Equal("#CCC", row.MyProfitColor);

        row.MyProfit = -1.234m;
        Assert.Equal("-$1.23", row.MyProfitDisplay);
        Assert.Equal("#FF5555", row.MyProfitColor);
        Assert.Equal("Transparent", row.BestPnlBackground);

        row.IsBestPnl = true;
        Assert.Equal("White", row.MyProfitColor);
        Assert.Equal("#88FF5555", row.BestPnlBackground);
        row.MyProfit = 2m;
        Assert.Equal("#884CAF50", row.BestPnlBackground);

        // The entry-price mark overrides the best-PnL background, and a liquidation target
        // overrides both.
        row.IsEntryPrice = true;
        Assert.Equal("#33FFFF00", row.BestPnlBackground);
        row.IsLiquidationTarget = true;
        Assert.Equal("#FFFF00", row.BestPnlBackground);
    }
}
