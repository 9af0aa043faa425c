/*
 * Holds an order book of bid and ask price levels. ProcessSnapshot replaces the whole book and
 * ProcessDelta adjusts one level at a time, with a size of zero or less deleting the level. Bids
 * sort highest first and asks lowest first, so walking either side starts at the best price, which
 * the best-price, sizing and sweep methods rely on. Every public method takes the same lock, and
 * GetSnapshot hands out copies rather than the live dictionaries. The sizing and sweep methods
 * walk the book up to a limit price to spend a dollar budget or raise a dollar target after a
 * basis-point fee, and place any remainder at the limit price.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaZo.Models
{
    public class OrderBook
    {
        // Use SortedDictionary for O(log N) updates and built-in sorting
        private readonly SortedDictionary<decimal, decimal> _bids;
        private readonly SortedDictionary<decimal, decimal> _asks;
        /// <summary>
        /// The one lock shared by every public method; UpdateLevel does not lock and is only called
        /// while this lock is held.
        /// </summary>
        private readonly object _lock = new();

        // Custom comparer for descending bids (highest price first)
        private class DescendingComparer : IComparer<decimal>
        {
            /// <summary>
            /// Swapping the arguments sorts larger prices first, so 0.55 comes before 0.54.
            /// </summary>
            public int Compare(decimal x, decimal y) => y.CompareTo(x);
        }

        public OrderBook()
        {
            _bids = new SortedDictionary<decimal, decimal>(new DescendingComparer());
            _asks = new SortedDictionary<decimal, decimal>();
        }

        /// <summary>
        /// Values above 1 are read as cents, so "50" gives 0.50 while "0.5" stays 0.5. Unparseable
        /// text gives 0.
        /// </summary>
        public static decimal ParsePrice(string priceStr)
        {
            if (decimal.TryParse(priceStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val))
            {
                // Poly API sometimes returns prices in cents (e.g. 50 instead of 0.50)
                // Sniper should always work in 0.0 - 1.0 scale
                if (val > 1.0m) return val / 100m;
                return val;
            }
            return 0;
        }

        public static decimal ParseSize(string sizeStr)
        {
            if (decimal.TryParse(sizeStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val))
            {
                return val;
            }
            return 0;
        }

        public static decimal ToBackOdds(decimal price)
        {
            if (price <= 0) return 0;
            // Back odds are rounded to three places, so price 0.4 gives 2.5. A zero or negative
            // price returns 0 instead of dividing by zero.
            return Math.Round(1.0m / price, 3);
        }

        public static decimal ToLayOdds(decimal price)
        {
            // Lay odds use the complement, so price 0.4 gives 1/0.6 = 1.667. A price of 1 or more
            // returns 1000 instead of dividing by zero or going negative.
            if (price >= 1.0m) return 1000;
            return Math.Round(1.0m / (1.0m - price), 3);
        }

        public void ProcessSnapshot(List<OrderBookLevel> bids, List<OrderBookLevel> asks)
        {
            lock (_lock)
            {
                // Clearing first removes levels that are missing from the snapshot; a delta would
                // leave them in place.
                _bids.Clear();
                _asks.Clear();

                foreach (var b in bids) UpdateLevel(_bids, b.Price, b.Size);
                foreach (var a in asks) UpdateLevel(_asks, a.Price, a.Size);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _bids.Clear();
                _asks.Clear();
            }
        }

        public void ProcessDelta(List<OrderBookLevel> bidUpdates, List<OrderBookLevel> askUpdates)
        {
            lock (_lock)
            {
                foreach (var b in bidUpdates) UpdateLevel(_bids, b.Price, b.Size);
                foreach (var a in askUpdates) UpdateLevel(_asks, a.Price, a.Size);
            }
        }

        private void UpdateLevel(SortedDictionary<decimal, decimal> side, decimal price, decimal size)
        {
            // Zero or negative size removes the level, and removing a price that isn't present
            // does nothing.
            if (size <= 0)
            {
                side.Remove(price);
            }
            else
            {
                side[price] = size;
            }
        }

        public (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks) GetSnapshot()
        {
            lock (_lock)
            {
                // The copies are made inside the lock, so callers can read them after it is
                // released while updates go on.
                return (new Dictionary<decimal, decimal>(_bids), new Dictionary<decimal, decimal>(_asks));
            }
        }

        public decimal? GetBestBid()
        {
            // The first key is the best price because of each side's sort order; the result is
            // null when that side is empty.
            lock (_lock) return _bids.Count > 0 ? _bids.Keys.First() : null;
        }

        public decimal? GetBestAsk()
        {
            lock (_lock) return _asks.Count > 0 ? _asks.Keys.First() : null;
        }

        public decimal GetSize(bool isBid, decimal price)
        {
            lock (_lock)
            {
                var side = isBid ? _bids : _asks;
                // A price not present gives 0. Decimal comparison ignores trailing zeros, so 0.5
                // and 0.50 find the same level.
                return side.ContainsKey(price) ? side[price] : 0;
            }
        }

        /// <summary>
        /// Estimates the shares a budget buys by walking asks from cheapest up to limitPrice, with
        /// each level's cost raised by the fee. For example, with asks 0.40×10 and 0.50×20, a
        /// budget of 10, a limit of 0.5 and no fee, the first level costs 4 and leaves 6. The
        /// second would cost 10, so 6/0.5 = 12 shares are added, for a total of 22.
        /// </summary>
        public decimal CalculateSmartBuySize(decimal budget, decimal limitPrice, int feeRateBps = 0)
        {
            lock (_lock)
            {
                decimal remainingUsdc = budget;
                decimal totalShares = 0;
                // Fee in basis points; 200 bps gives a multiplier of 1.02.
                decimal feeMult = 1 + (feeRateBps / 10000m);

                foreach (var ask in _asks)
                {
                    decimal price = ask.Key;
                    decimal size = ask.Value;

                    if (price > limitPrice) break;

                    decimal cost = price * size * feeMult;
                    if (cost <= remainingUsdc)
                    {
                        totalShares += size;
                        remainingUsdc -= cost;
                    }
                    else
                    {
                        if (price <= 0) break;
                        decimal partialShares = remainingUsdc / (price * feeMult);
                        totalShares += partialShares;
                        remainingUsdc = 0;
                        break;
                    }
                }

                // Budget still left once the levels up to the limit are used up is counted as
                // buying at limitPrice, so the total can exceed the shares resting in the book.
                if (remainingUsdc > 0 && limitPrice > 0)
                {
                    totalShares += (remainingUsdc / (limitPrice * feeMult));
                }

                return totalShares;
            }
        }

        /// <summary>
        /// The selling mirror of the buy estimate: it walks bids from highest down to limitPrice,
        /// counting the shares needed to raise targetUsdc once the fee is taken from proceeds. For
        /// example, with one bid of 0.60×10, a target of 9, a limit of 0.5 and no fee, that level
        /// yields 6 and leaves 3, which at the limit adds 6 shares, for 16 in total.
        /// </summary>
        public decimal CalculateSmartSellSize(decimal targetUsdc, decimal limitPrice, int feeRateBps = 0)
        {
            lock (_lock)
            {
                decimal remainingUsdcNeeded = targetUsdc;
                decimal totalShares = 0;
                decimal payoutMult = 1 - (feeRateBps / 10000m);

                foreach (var bid in _bids)
                {
                    decimal price = bid.Key;
                    decimal size = bid.Value;

                    if (price < limitPrice) break;

                    decimal usdcFromThis = price * size * payoutMult;
                    if (usdcFromThis <= remainingUsdcNeeded)
                    {
                        totalShares += size;
                        remainingUsdcNeeded -= usdcFromThis;
                    }
                    else
                    {
                        // A fee of 10000 bps or more makes payoutMult zero or negative, and then
                        // no partial level is computed.
                        if (price <= 0 || payoutMult <= 0) break;
                        decimal partialShares = remainingUsdcNeeded / (price * payoutMult);
                        totalShares += partialShares;
                        remainingUsdcNeeded = 0;
                        break;
                    }
                }

                if (remainingUsdcNeeded > 0 && limitPrice > 0)
                {
                    totalShares += (remainingUsdcNeeded / (limitPrice * payoutMult));
                }

                return totalShares;
            }
        }

        /// <summary>
        /// The same walk as CalculateSmartBuySize, but it returns one (price, shares) order per
        /// level touched instead of a total. Full levels use their book size, while the partial
        /// level and any leftover are rounded down to two decimals.
        /// </summary>
        public List<(decimal Price, decimal Shares)> GetSweepOrdersBuy(decimal budget, decimal limitPrice, int feeRateBps = 0)
        {
            var orders = new List<(decimal Price, decimal Shares)>();
            lock (_lock)
            {
                decimal remainingUsdc = budget;
                decimal feeMult = 1 + (feeRateBps / 10000m);

                foreach (var ask in _asks)
                {
                    decimal price = ask.Key;
                    decimal size = ask.Value;

                    if (price > limitPrice) break;
                    // Stops once full levels use the budget up exactly, so no zero-size order is
                    // added for the next level.
                    if (remainingUsdc <= 0) break;

                    decimal cost = price * size * feeMult;
                    if (cost <= remainingUsdc)
                    {
                        orders.Add((price, size));
                        remainingUsdc -= cost;
                    }
                    else
                    {
                        if (price <= 0) break;
                        decimal partialShares = remainingUsdc / (price * feeMult);
                        // Rounding down keeps the spend at or below the budget, so 12.349 shares
                        // becomes 12.34.
                        orders.Add((price, Math.Floor(partialShares * 100m) / 100m)); // Floor to 2 decimals
                        remainingUsdc = 0;
                        break;
                    }
                }
                
                // If we still have money left after order book, place at limit price
                if (remainingUsdc > 0 && limitPrice > 0)
                {
                    decimal extraShares = remainingUsdc / (limitPrice * feeMult);
                    // The leftover becomes an order at limitPrice and is dropped when the limit is
                    // zero. A leftover worth less than 0.01 share still adds an entry of 0 shares.
                    orders.Add((limitPrice, Math.Floor(extraShares * 100m) / 100m));
                }
            }
            return orders;
        }

        /// <summary>
        /// The selling counterpart of GetSweepOrdersBuy: it walks bids from the highest price down
        /// to limitPrice and rounds partial and leftover share counts down to two decimals.
        /// </summary>
        public List<(decimal Price, decimal Shares)> GetSweepOrdersSell(decimal targetUsdc, decimal limitPrice, int feeRateBps = 0)
        {
            var orders = new List<(decimal Price, decimal Shares)>();
            lock (_lock)
            {
                decimal remainingUsdcNeeded = targetUsdc;
                decimal payoutMult = 1 - (feeRateBps / 10000m);

                foreach (var bid in _bids)
                {
                    decimal price = bid.Key;
                    decimal size = bid.Value;

                    if (price < limitPrice) break;
                    if (remainingUsdcNeeded <= 0) break;

                    decimal usdcFromThis = price * size * payoutMult;
                    if (usdcFromThis <= remainingUsdcNeeded)
                    {
                        orders.Add((price, size));
                        remainingUsdcNeeded -= usdcFromThis;
                    }
                    else
                    {
                        if (price <= 0 || payoutMult <= 0) break;
                        decimal partialShares = remainingUsdcNeeded / (price * payoutMult);
                        orders.Add((price, Math.Floor(partialShares * 100m) / 100m));
                        remainingUsdcNeeded = 0;
                        break;
                    }
                }

                if (remainingUsdcNeeded > 0 && limitPrice > 0)
                {
                    decimal extraShares = remainingUsdcNeeded / (limitPrice * payoutMult);
                    orders.Add((limitPrice, Math.Floor(extraShares * 100m) / 100m));
                }
            }
            return orders;
        }
    }
}
