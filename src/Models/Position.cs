/*
 * Position model deserialized from a JSON positions payload, which RootPositionResponse wraps
 * under "data". Each numeric setter ignores changes of 1e-8 or less. On a real change it also
 * notifies the display strings built from that value: Size refreshes ProfitLoss and DisplayValue,
 * AvgPrice refreshes DisplayValue, and the PnL fields refresh ProfitLoss. EventTitle, Side,
 * DisplayValue and ProfitLoss are computed on every read for binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Windows.Input;

namespace ObtaZo.Models
{
    public class Position : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [JsonProperty("asset")] 
        public string? AssetId { get; set; }
        
        [JsonProperty("conditionId")] 
        public string? ConditionId { get; set; }
        
        private decimal _size;
        [JsonProperty("size")] 
        public decimal Size
        {
            get => _size;
            set
            {
                // The tolerance keeps repeated updates with the same value from re-raising
                // notifications and redrawing bound views.
                if (Math.Abs(_size - value) > 0.00000001m)
                {
                    _size = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ProfitLoss));
                    OnPropertyChanged(nameof(DisplayValue));
                }
            }
        }

        private decimal _avgPrice;
        [JsonProperty("avgPrice")] 
        public decimal AvgPrice
        {
            get => _avgPrice;
            set
            {
                var newVal = value;
                // Prices above 1 are read as cents and scaled to a 0–1 fraction, so 55 becomes
                // 0.55; a value of exactly 1 is kept as it is.
                if (newVal > 1.0m) newVal = newVal / 100.0m;

                if (Math.Abs(_avgPrice - newVal) > 0.00000001m)
                {
                    _avgPrice = newVal;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayValue));
                }
            }
        }

        /// <summary>
        /// Only CurrentPrice itself is notified here because none of the computed strings read it.
        /// </summary>
        private decimal _currentPrice;
        [JsonProperty("curPrice")] 
        public decimal CurrentPrice
        {
            get => _currentPrice;
            set
            {
                if (Math.Abs(_currentPrice - value) > 0.00000001m)
                {
                    _currentPrice = value;
                    OnPropertyChanged();
                }
            }
        }
        
        private decimal _cashPnl;
        [JsonProperty("cashPnl")] 
        public decimal CashPnl
        {
            get => _cashPnl;
            set
            {
                if (Math.Abs(_cashPnl - value) > 0.00000001m)
                {
                    _cashPnl = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ProfitLoss));
                }
            }
        }
        
        private decimal _percentPnl;
        [JsonProperty("percentPnl")] 
        public decimal PercentPnl
        {
            get => _percentPnl;
            set
            {
                if (Math.Abs(_percentPnl - value) > 0.00000001m)
                {
                    _percentPnl = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ProfitLoss));
                }
            }
        }

        [JsonProperty("title")] public string? Title { get; set; }
        [JsonProperty("outcome")] public string? Outcome { get; set; }
        [JsonProperty("eventSlug")] public string? EventSlug { get; set; }
        [JsonProperty("redeemable")] public bool Redeemable { get; set; }
        
        /// <summary>
        /// Fallback text shown when Title is empty; setting EventTitle replaces only this fallback,
        /// so a non-empty Title always wins.
        /// </summary>
        private string _eventTitle = "Carregando...";
        [JsonIgnore]
        public string EventTitle
        {
            get 
            {
                // With Outcome "Yes" and Title "X", the getter yields "Yes - X".
                string cleanTitle = string.IsNullOrEmpty(this.Title) ? _eventTitle : this.Title;
                if (!string.IsNullOrEmpty(this.Outcome))
                {
                    return $"{this.Outcome} - {cleanTitle}";
                }
                return cleanTitle;
            }
            set { _eventTitle = value; OnPropertyChanged(nameof(EventTitle)); }
        }

        /// <summary>
        /// Maps YES to LONG and NO to SHORT, ignoring case; any other outcome, or null, passes
        /// through unchanged.
        /// </summary>
        public string? Side => Outcome?.ToUpper() == "YES" ? "LONG" : (Outcome?.ToUpper() == "NO" ? "SHORT" : Outcome);
        
        /// <summary>
        /// Cost basis in dollars: size 10 at an average price of 0.55 shows "$5.50".
        /// </summary>
        public string DisplayValue => $"${(Size * AvgPrice):0.00}";
        
        /// <summary>
        /// The sign is written separately from the absolute cash value, while the percent carries
        /// its own minus. CashPnl -3.456 with PercentPnl -12.5 gives "-$ 3.46 (-12.50%)", and a
        /// zero CashPnl shows as "+".
        /// </summary>
        public string ProfitLoss
        {
            get
            {
                string sign = CashPnl >= 0 ? "+" : "-";
                decimal absValue = Math.Abs(CashPnl);
                decimal pct = PercentPnl;
                string pctSign = pct >= 0 ? "+" : "";
                
                return $"{sign}$ {absValue:0.00} ({pctSign}{pct:0.00}%)";
            }
        }
        [JsonIgnore]
        public ICommand? OpenMarketCommand { get; set; }
    }

    public class RootPositionResponse
    {
        [JsonProperty("data")]
        public List<Position>? Data { get; set; }
    }
}
