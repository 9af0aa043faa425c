/*
 * Represents one order read from JSON, keeping the API's price and size strings next to parsed
 * numeric copies and raising PropertyChanged for every display text that depends on them. Setting
 * Price rescales values above 1 as cents to a 0–1 scale, and DisplayPrice, UIOdds and UICents turn
 * that scale into decimal odds and cents. DisplayValue combines OriginalSize, Size, NumericPrice
 * and an optional OriginalStake into a dollar amount for pending, partly matched or matched
 * orders. Members marked JsonIgnore, such as the commands, EventTitle and CreationTime, are never
 * read from JSON.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Newtonsoft.Json;

namespace ObtaZo.Models
{
    public class OpenOrder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private string _id;
        private string _price;
        private string _size;

        [JsonProperty("id")]
        public string Id
        {
            get => _id;
            // Raises PropertyChanged only when the value actually changes.
            set { if (_id != value) { _id = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public DateTime CreationTime { get; set; } = DateTime.Now;

        private string _status = "Active";
        private bool _canCancel = true;

        [JsonProperty("price")]
        public string Price
        {
            get => _price;
            set { 
                if (_price != value) {
                    _price = value;
                    // If the API returns cents (e.g. 33.0), normalize to decimal (0.33)
                    if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dPrice))
                    {
                        // A parsed value over 1 is taken as cents, so "33" becomes 0.33 and the
                        // stored string is rewritten as "0.3300". Values of 1 or less, such as
                        // "0.72", keep their original text.
                        if (dPrice > 1.0m) 
                        {
                            dPrice /= 100m;
                            _price = dPrice.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // If the text does not parse, NumericPrice keeps its previous value.
                        NumericPrice = dPrice;
                    }
                    // The derived display properties read Price and have no setters, so they are
                    // notified here too.
                    OnPropertyChanged(); 
                    OnPropertyChanged(nameof(DisplayPrice));
                    OnPropertyChanged(nameof(DisplayValue));
                    OnPropertyChanged(nameof(UIOdds));
                    OnPropertyChanged(nameof(UICents));
                }
            }
        }

        [JsonIgnore]
        public decimal NumericPrice { get; private set; }

        [JsonProperty("size")]
        public string Size
        {
            get => _size;
            set { 
                if (_size != value) {
                    _size = value;
                    // As with Price, NumericSize changes only when the new text parses.
                    if (double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d))
                    {
                        NumericSize = d;
                    }
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayValue));
                }
            }
        }

        [JsonIgnore]
        public double NumericSize { get; private set; }

        /// <summary>
        /// A dollar stake; zero means none is set, and DisplayValue then works amounts out from
        /// size times price.
        /// </summary>
        private decimal _originalStake = 0;

        [JsonProperty("side")]
        public string Side { get; set; } // BUY or SELL

        [JsonProperty("market")]
        public string Market { get; set; }

        [JsonProperty("asset_id")]
        public string AssetId { get; set; }

        [JsonProperty("original_size")]
        public string OriginalSize { get; set; }

        [JsonProperty("status")]
        public string Status 
        { 
            get => _status; 
            set { 
                if (_status != value) {
                    _status = value; 
                    OnPropertyChanged(); 
                    // IsPending is computed from Status, so it is notified along with it.
                    OnPropertyChanged(nameof(IsPending));
                }
            }
        }

        [JsonIgnore]
        public bool IsPending => string.Equals(Status, "Pending", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool CanCancel 
        { 
            get => _canCancel; 
            set { if (_canCancel != value) { _canCancel = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public decimal OriginalStake
        {
            get => _originalStake;
            set { _originalStake = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayValue)); }
        }

        /// <summary>
        /// Any side other than "BUY" in any case, including null, shows as LAY.
        /// </summary>
        [JsonIgnore]
        public string DisplaySide => Side?.ToUpper() == "BUY" ? "BACK" : "LAY";

        public string DisplayPrice
        {
            get
            {
                if (double.TryParse(Price, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0)
                {
                    // For Price 0.72, 1/0.72 gives 1.39 odds and 72 cents, shown as "1.39 / 72¢".
                    // A zero, negative or unparseable price returns the raw string.
                    var decimalOdd = 1.0 / d;
                    var cents = d * 100.0;
                    // Example: 1.39 / 72¢
                    return $"{decimalOdd:0.00} / {cents:0.##}¢";
                }
                return Price;
            }
        }

        public string UIOdds
        {
            get
            {
                if (double.TryParse(Price, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0)
                    return $"{1.0 / d:0.00}";
                return Price;
            }
        }

        public string UICents
        {
            get
            {
                if (double.TryParse(Price, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0)
                    return $" /{d * 100.0:0.##}¢";
                return "";
            }
        }

        /// <summary>
        /// Placeholder text shown until a title is assigned.
        /// </summary>
        private string _eventTitle = "Carregando...";
        [JsonIgnore]
        public string EventTitle
        {
            get => _eventTitle;
            set { _eventTitle = value; OnPropertyChanged(); }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand OpenMarketCommand { get; set; }

        [JsonIgnore]
        public System.Windows.Input.ICommand CancelCommand { get; set; }

        public string DisplayValue
        {
            get
            {
                double original = 0;
                bool hasOriginal = double.TryParse(OriginalSize, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out original);
                
                double matchedSize = 0;
                bool hasMatched = double.TryParse(Size, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out matchedSize);

                double price = (double)NumericPrice;
                bool hasPrice = price > 0;

                if (hasOriginal && hasMatched && hasPrice)
                {
                    // Size is treated as the matched amount. For example, with OriginalSize 100,
                    // Size 40, price 0.5 and no stake, remaining is 60, remainingValue is 30 and
                    // totalValue is 50, giving "($30.00 / $50.00)".
                    double remaining = Math.Max(0, original - matchedSize);
                    double remainingValue = remaining * price;
                    double totalValue = original * price;

                    // Thresholds of 0.001 decide the case: a Size at or below it counts as nothing
                    // matched, and a remainder at or below it counts as fully matched.
                    if (matchedSize <= 0.001)
                    {
                        // Pending: use Stake
                        return OriginalStake > 0 ? $"${OriginalStake:0.00}" : $"${remainingValue:0.00}";
                    }
                    else if (remaining > 0.001)
                    {
                        // Partially Filled: (Remaining / Total)
                        double total = OriginalStake > 0 ? (double)OriginalStake : totalValue;
                        return $"(${remainingValue:0.00} / ${total:0.00})";
                    }
                    else
                    {
                        // Matched: use Stake
                        return OriginalStake > 0 ? $"${OriginalStake:0.00}" : $"${totalValue:0.00}";
                    }
                }

                // Fallback
                if (OriginalStake > 0) return $"${OriginalStake:0.00}";
                // Without all three inputs the fallback order is the stake, then OriginalSize
                // times price, then Size times price. A missing price ends at "$0.00" unless a
                // stake is set.
                if (hasPrice)
                {
                    if (hasOriginal) return $"${original * price:0.00}";
                    if (hasMatched) return $"${matchedSize * price:0.00}";
                }

                return "$0.00";
            }
        }
    }
}
