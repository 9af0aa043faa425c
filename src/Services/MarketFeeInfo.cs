using System;

namespace ObtaZo.Services
{
    /// <summary>
    /// A market's taker fee. Price-dependent (dynamic) markets charge shares x rate x price x (1 - price);
    /// flat markets charge the rate on the notional (shares x price). new MarketFeeInfo() is a market without fee.
    /// </summary>
    public class MarketFeeInfo
    {
        private readonly int _rateBps;

        public MarketFeeInfo() { }

        public MarketFeeInfo(int rateBps, bool isDynamic)
        {
            _rateBps = Math.Max(0, rateBps);
            IsDynamic = isDynamic && _rateBps > 0;
            FlatBps = isDynamic ? 0 : _rateBps;
        }

        public bool IsDynamic { get; }
        public int FlatBps { get; }

        public string Description => IsDynamic ? $"dynamic {_rateBps} bps x (1 - p)"
                                   : FlatBps > 0 ? $"flat {FlatBps} bps"
                                   : "no fee";

        /// <summary>The fee at this price in bps of the notional (orders are sized with it; V2 orders do not carry it).</summary>
        public int GetEffectiveBps(decimal price)
        {
            if (IsDynamic) return (int)Math.Round(_rateBps * (1m - price), MidpointRounding.AwayFromZero);
            return FlatBps;
        }

        /// <summary>The fee in pUSD of a fill of size shares at price.</summary>
        public decimal CalculateFeeUsdc(decimal size, decimal price)
        {
            if (IsDynamic) return size * (_rateBps / 10000m) * price * (1m - price);
            return size * price * (FlatBps / 10000m);
        }

        /// <summary>The same fee in shares (what a BUY fill is charged in).</summary>
        public decimal CalculateFeeShares(decimal size, decimal price)
        {
            return price > 0 ? CalculateFeeUsdc(size, price) / price : 0m;
        }
    }
}
