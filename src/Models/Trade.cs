/*
 * Trade record from the order-book trade history, with helpers that turn the raw JSON strings into
 * what the UI shows. UserSide works out which side the configured wallet took, using the maker
 * orders when the trade was made as maker. OrderDate parses the timestamp, falling back to the
 * match time, and feeds DisplayDate. UIOdds, UICents and DisplayValue parse price and size with
 * the invariant culture and fall back when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using System.Windows.Input;
using ObtaZo.Services;

namespace ObtaZo.Models
{
    public class Trade : INotifyPropertyChanged
    {
        private string? _timestamp;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("order_id")] public string? OrderId { get; set; }
        [JsonProperty("taker_order_id")] public string? TakerOrderId { get; set; }
        [JsonProperty("market")] public string? Market { get; set; }
        [JsonProperty("asset_id")] public string? AssetId { get; set; }
        [JsonProperty("price")] public string? Price { get; set; }
        [JsonProperty("size")] public string? Size { get; set; }
        [JsonProperty("side")] public string? Side { get; set; }
        [JsonProperty("match_time")] public string? MatchTime { get; set; }
        [JsonProperty("timestamp")]
        public string? Timestamp
        {
            // An empty or missing "timestamp" makes the getter return MatchTime instead, so
            // OrderDate can still parse a time.
            get => string.IsNullOrEmpty(_timestamp) ? MatchTime : _timestamp;
            set => _timestamp = value;
        }
        [JsonProperty("transaction_hash")] public string? TransactionHash { get; set; }
        [JsonProperty("maker_address")] public string? MakerAddress { get; set; }

        [JsonProperty("trader_side")] public string? TraderSide { get; set; }
        [JsonProperty("maker_orders")] public List<TradeMakerOrder>? MakerOrders { get; set; }

// Resolve the user's actual side, independent of whether they are the Maker or Taker
        public string? UserSide
        {
            get
            {
                if (string.Equals(TraderSide, "TAKER", StringComparison.OrdinalIgnoreCase))
                    return Side;

                // For a maker trade the code treats Side as the other party's side, so it first
                // looks for the wallet's own maker order, matching the address without regard to
                // case.
                if (string.Equals(TraderSide, "MAKER", StringComparison.OrdinalIgnoreCase))
                {
                    if (MakerOrders != null && MakerOrders.Count > 0)
                    {
                        // Without a configured wallet address the lookup is skipped and the
                        // inverted side is used.
                        var config = ConfigurationService.Current;
                        if (config != null && !string.IsNullOrEmpty(config.WalletAddress))
                        {
                            // Find out if my wallet was the one that placed this order
                            var myOrder = MakerOrders.FirstOrDefault(o => 
                                o.MakerAddress.Equals(config.WalletAddress, StringComparison.OrdinalIgnoreCase));
                            
                            // If I was the one who placed the order, my side is exactly the order that was matched
                            if (myOrder != null) return myOrder.Side;
                        }
                    }
                    
                    // If I was not the one who placed the order, I am on the opposite side (Reverse)
                    if (string.Equals(Side, "BUY", StringComparison.OrdinalIgnoreCase))
                        return "SELL";
                    if (string.Equals(Side, "SELL", StringComparison.OrdinalIgnoreCase)) 
                        return "BUY";
                }

                // Reached when TraderSide is neither TAKER nor MAKER, or for a maker trade whose
                // Side is neither BUY nor SELL; the raw Side is returned.
                return Side;
            }
        }

        /// <summary>
        /// Placeholder title shown until code sets EventTitle, which raises a change notification.
        /// </summary>
        private string _eventTitle = "Carregando...";
        [JsonIgnore]
        public string EventTitle
        {
            get => _eventTitle;
            set { _eventTitle = value; OnPropertyChanged(nameof(EventTitle)); }
        }
        [JsonIgnore] public ICommand? OpenMarketCommand { get; set; }

        /// <summary>
        /// Maps the raw Side, not UserSide, so BUY shows BACK and every other value, including
        /// null, shows LAY.
        /// </summary>
        [JsonIgnore]
        public string? DisplaySide => Side?.ToUpper() == "BUY" ? "BACK" : "LAY";

        /// <summary>
        /// Values under 20,000,000,000 are treated as seconds because millisecond timestamps are
        /// far larger. An unparsable timestamp gives DateTime.MinValue, which DisplayDate shows as
        /// an empty string.
        /// </summary>
        [JsonIgnore]
        public DateTime OrderDate
        {
            get
            {
                if (long.TryParse(Timestamp, out long ts))
                {
                    // If the timestamp is in seconds (10 digits), convert to ms for C#
                    if (ts < 20000000000L) ts *= 1000;
                    return DateTimeOffset.FromUnixTimeMilliseconds(ts).LocalDateTime;
                }
                return DateTime.MinValue;
            }
        }

        public string DisplayDate => OrderDate != DateTime.MinValue ? OrderDate.ToString("HH:mm:ss") : "";

        /// <summary>
        /// Converts a 0–1 price to decimal odds, so 0.25 gives "4.00"; a zero, negative or
        /// unparsable price returns the raw string.
        /// </summary>
        public string UIOdds
        {
            get
            {
                if (double.TryParse(Price, NumberStyles.Any, CultureInfo.InvariantCulture, out double p) && p > 0)
                {
                    double d = 1.0 / p;
                    return $"{d:0.00}";
                }
                return Price;
            }
        }

        /// <summary>
        /// Shows the price in cents after a slash with trailing zeros dropped, so 0.255 gives "
        /// /25.5¢"; otherwise it returns an empty string.
        /// </summary>
        public string UICents
        {
            get
            {
                if (double.TryParse(Price, NumberStyles.Any, CultureInfo.InvariantCulture, out double p) && p > 0)
                {
                    double c = p * 100.0;
                    return $" /{c:0.##}¢";
                }
                return "";
            }
        }

        /// <summary>
        /// Notional value in dollars as size times price, so a size of 10 at 0.25 gives "$2.50"; if
        /// either value fails to parse, the result is "$0.00".
        /// </summary>
        public string DisplayValue
        {
            get
            {
                if (double.TryParse(Size, NumberStyles.Any, CultureInfo.InvariantCulture, out double s) &&
                    double.TryParse(Price, NumberStyles.Any, CultureInfo.InvariantCulture, out double p))
                {
                    return $"${(s * p):0.00}";
                }
                return "$0.00";
            }
        }
    }

    /// <summary>
    /// One maker leg of a trade; UserSide compares its MakerAddress with the configured wallet and
    /// takes its Side on a match.
    /// </summary>
    public class TradeMakerOrder
    {
        [JsonProperty("order_id")] public string? OrderId { get; set; }
        [JsonProperty("owner")] public string? Owner { get; set; }
        [JsonProperty("maker_address")] public string? MakerAddress { get; set; }
        [JsonProperty("matched_amount")] public string? MatchedAmount { get; set; }
        [JsonProperty("price")] public string? Price { get; set; }
        [JsonProperty("fee_rate_bps")] public string? FeeRateBps { get; set; }
        [JsonProperty("asset_id")] public string? AssetId { get; set; }
        [JsonProperty("outcome")] public string? Outcome { get; set; }
        [JsonProperty("side")] public string? Side { get; set; }
    }

    public class RootTradeResponse
    {
        [JsonProperty("data")]
        public List<Trade>? Data { get; set; }
    }
}
