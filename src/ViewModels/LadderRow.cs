/*
 * Models one price level of a price ladder for data binding. The price drives a cents label and
 * decimal odds, raw back and lay sizes become dollar amounts and heatmap tints, and profit plus
 * three highlight flags pick a text colour and a row background. The derived display properties
 * are computed from backing fields and never set directly, so each setter also raises
 * notifications for the display properties that read its field. Price has a plain setter with no
 * notification, so everything derived from it uses the price in effect when it is read. Volumes
 * are fed through SetRawVolume, which rebuilds the bound volume properties and refreshes the
 * heatmap.
 */
using ObtaZo.Models;
using System;
using System.ComponentModel;

namespace ObtaZo.ViewModels;

public class LadderRow : INotifyPropertyChanged
{
    #region Fields
    private decimal? _myProfit;
    private bool _isEntryPrice;
    private bool _isBestPnl;
    private bool _isLiquidationTarget;
    #endregion

    public decimal Price { get; set; }

    /// <summary>
    /// Truncates rather than rounds: a Price of 0.456 gives 45 cents and shows "/45¢". Zero or
    /// negative prices show nothing.
    /// </summary>
    public string CentsDisplay
    {
        get
        {
            if (Price <= 0) return "";
            int cents = (int)(Price * 100);
            return $"/{cents}¢";
        }
    }

    /// <summary>
    /// Shows decimal odds as 1 / Price, so 0.25 gives "4.00". Prices of 0.99 and above are pinned
    /// to "1.01", and odds above 100 (any price below 0.01) are capped at "100.0".
    /// </summary>
    public string PriceDisplay
    {
        get
        {
            if (Price <= 0) return "";
            if (Price >= 0.99m) return "1.01";

            // 0.10 = 1 / 0.10 = 10.00
            decimal odds = 1.0m / Price;

            if (odds > 100) return "100.0";
            return odds.ToString("0.00");
        }
    }

    /// <summary>
    /// A change smaller than 0.0001 between two values is ignored, so tiny recalculation noise
    /// raises no notifications. Switching to or from null always applies. Each accepted change also
    /// notifies the display, colour and background properties that read _myProfit.
    /// </summary>
    public decimal? MyProfit
    {
        get => _myProfit;
        set
        {
            if (_myProfit != value)
            {
                if (_myProfit.HasValue && value.HasValue)
                {
                    if (Math.Abs(_myProfit.Value - value.Value) < 0.0001m)
                        return;
                }

                _myProfit = value;
                OnPropertyChanged(nameof(MyProfit));
                OnPropertyChanged(nameof(MyProfitDisplay));
                OnPropertyChanged(nameof(MyProfitColor));
                OnPropertyChanged(nameof(BestPnlBackground));
            }
        }
    }

    /// <summary>
    /// Formats the sign separately from the absolute value, so -3.5 shows "-$3.50" and 0 shows
    /// "+$0.00".
    /// </summary>
    public string MyProfitDisplay
    {
        get
        {
            if (!_myProfit.HasValue) return "";
            string sign = _myProfit.Value >= 0m ? "+" : "-";
            return $"{sign}${Math.Abs(_myProfit.Value):0.00}";
        }
    }
    /// <summary>
    /// White wins when the row is the best-PnL highlight, which is why IsBestPnl also notifies this
    /// property. Otherwise the text is grey when there is no profit, red for a loss, and green for
    /// zero or more.
    /// </summary>
    public string MyProfitColor
    {
        get
        {
            if (IsBestPnl) return "White";
            if (!_myProfit.HasValue) return "#CCC";
            if (_myProfit.Value < 0m) return "#FF5555";
            return "#4CAF50";
        }
    }

    public bool IsEntryPrice
    {
        get => _isEntryPrice;
        set
        {
            if (_isEntryPrice != value)
            {
                _isEntryPrice = value;
                OnPropertyChanged(nameof(IsEntryPrice));
                OnPropertyChanged(nameof(BestPnlBackground));
            }
        }
    }

    public bool IsBestPnl
    {
        get => _isBestPnl;
        set
        {
            if (_isBestPnl != value)
            {
                _isBestPnl = value;
                OnPropertyChanged(nameof(IsBestPnl));
                OnPropertyChanged(nameof(BestPnlBackground));
                OnPropertyChanged(nameof(MyProfitColor)); // Text turns white on candle
            }
        }
    }

    public bool IsLiquidationTarget
    {
        get => _isLiquidationTarget;
        set
        {
            if (_isLiquidationTarget != value)
            {
                _isLiquidationTarget = value;
                OnPropertyChanged(nameof(IsLiquidationTarget));
                OnPropertyChanged(nameof(BestPnlBackground));
            }
        }
    }

    /// <summary>
    /// Colours are ARGB hex strings, and only one state shows. They are checked in the order
    /// liquidation, entry, best PnL, so a row that is both entry and best PnL shows the faint entry
    /// tint. A best-PnL row with no profit counts as zero and turns green.
    /// </summary>
    public string BestPnlBackground
    {
        get
        {
            // 1. Liquidation Priority
            if (IsLiquidationTarget) return "#FFFF00"; // Pure Yellow

            // 2. Entry Price (Cost Basis)
            if (IsEntryPrice) return "#33FFFF00"; // Faint Yellow

            // 3. Best PNL (Green or Red heatmap)
            if (IsBestPnl)
            {
                // Profit > 0 = green, Loss < 0 = red (includes 0 as green)
                return (_myProfit ?? 0m) >= 0m ? "#884CAF50" : "#88FF5555";
            }

            return "Transparent";
        }
    }
    private decimal _rawBackVolume;
    private decimal _rawLayVolume;

    /// <summary>
    /// Stores the raw size for one side and returns early when it is unchanged, so repeated
    /// identical updates skip the rebuild and its notifications.
    /// </summary>
    public void SetRawVolume(decimal size, bool isBackSide)
    {
        if (isBackSide)
        {
            if (_rawBackVolume == size) return;
            _rawBackVolume = size;
        }
        else
        {
            if (_rawLayVolume == size) return;
            _rawLayVolume = size;
        }
        UpdateNetVolumes();
    }

    /// <summary>
    /// Resetting both sides first means a side whose raw size is zero or negative ends with a null
    /// volume and an inactive flag. Both sides can be active at once, and HeatmapColor then prefers
    /// the back side. HeatmapColor is raised here because the volume and active-flag setters do not
    /// notify it themselves.
    /// </summary>
    private void UpdateNetVolumes()
    {
        // Clear previous visual states before applying the current ones
        BackVolume = null; IsBackActive = false;
        LayVolume = null; IsLayActive = false;

        if (_rawLayVolume > 0)
        {
            LayVolume = _rawLayVolume;
            IsLayActive = true;
        }

        if (_rawBackVolume > 0)
        {
            BackVolume = _rawBackVolume;
            IsBackActive = true;
        }

        OnPropertyChanged(nameof(HeatmapColor));
    }
    // Raw Volumes (Numbers) - Kept for logic/tooltips
    private decimal? _backVolume;
    /// <summary>
    /// A new value clears the cached display string, so the next read recomputes it.
    /// </summary>
    public decimal? BackVolume
    {
        get => _backVolume;
        set
        {
            if (_backVolume != value)
            {
                _backVolume = value;
                _backVolumeDisplay = null; // Clear cache
                OnPropertyChanged(nameof(BackVolume));
                OnPropertyChanged(nameof(BackVolumeDisplay));
            }
        }
    }

    private string? _backVolumeDisplay;
    /// <summary>
    /// Computed once and cached. The dollar amount is size times the Price at the time of that
    /// read, and the cache is cleared only when BackVolume changes. For example, a size of 200 at
    /// 0.35 shows "$70.00".
    /// </summary>
    public string BackVolumeDisplay
    {
        get
        {
            if (_backVolumeDisplay == null)
            {
                if (!_backVolume.HasValue) _backVolumeDisplay = "";
                else
                {
                    decimal usd = _backVolume.Value * Price;
                    _backVolumeDisplay = $"${usd:0.00}";
                }
            }
            return _backVolumeDisplay;
        }
    }

    private string? _cumulativeBack;
    public string? CumulativeBack
    {
        get => _cumulativeBack;
        set { if (_cumulativeBack != value) { _cumulativeBack = value; OnPropertyChanged(nameof(CumulativeBack)); } }
    }

    private decimal? _layVolume;
    public decimal? LayVolume
    {
        get => _layVolume;
        set
        {
            if (_layVolume != value)
            {
                _layVolume = value;
                _layVolumeDisplay = null; // Clear cache
                OnPropertyChanged(nameof(LayVolume));
                OnPropertyChanged(nameof(LayVolumeDisplay));
            }
        }
    }

    private string? _layVolumeDisplay;
    /// <summary>
    /// Follows the same caching rule as BackVolumeDisplay, using the lay size.
    /// </summary>
    public string LayVolumeDisplay
    {
        get
        {
            if (_layVolumeDisplay == null)
            {
                if (!_layVolume.HasValue) _layVolumeDisplay = "";
                else
                {
                    decimal usd = _layVolume.Value * Price;
                    _layVolumeDisplay = $"${usd:0.00}";
                }
            }
            return _layVolumeDisplay;
        }
    }

    private string? _cumulativeLay;
    public string? CumulativeLay
    {
        get => _cumulativeLay;
        set { if (_cumulativeLay != value) { _cumulativeLay = value; OnPropertyChanged(nameof(CumulativeLay)); } }
    }

    private double _myBuySize;
    public double MyBuySize
    {
        get => _myBuySize;
        set
        {
            if (_myBuySize != value)
            {
                _myBuySize = value;
                OnPropertyChanged(nameof(MyBuySize));
                OnPropertyChanged(nameof(MyBuySizeDisplay));
            }
        }
    }

    /// <summary>
    /// Sizes at or below 0.001 show nothing, so floating-point residue reads as empty. Otherwise
    /// the text is size times price in dollars, so 10 at 0.45 gives "$4.50".
    /// </summary>
    public string MyBuySizeDisplay
    {
        get
        {
            if (_myBuySize <= 0.001) return "";
            return $"${_myBuySize * (double)Price:0.00}";
        }
    }

    private double _mySellSize;
    public double MySellSize
    {
        get => _mySellSize;
        set
        {
            if (_mySellSize != value)
            {
                _mySellSize = value;
                OnPropertyChanged(nameof(MySellSize));
                OnPropertyChanged(nameof(MySellSizeDisplay));
            }
        }
    }

    /// <summary>
    /// Uses the same threshold and dollar conversion as MyBuySizeDisplay, for the sell side.
    /// </summary>
    public string MySellSizeDisplay
    {
        get
        {
            if (_mySellSize <= 0.001) return "";
            return $"${_mySellSize * (double)Price:0.00}";
        }
    }

    // Total Volume (Display only)
    private double? _totalVolume;
    public double? TotalVolume
    {
        get => _totalVolume;
        set
        {
            if (_totalVolume != value)
            {
                _totalVolume = value;
                OnPropertyChanged(nameof(TotalVolume));
            }
        }
    }

    private bool _isBackActive;
    public bool IsBackActive
    {
        get => _isBackActive;
        set { if (_isBackActive != value) { _isBackActive = value; OnPropertyChanged(nameof(IsBackActive)); } }
    }

    private bool _isLayActive;
    public bool IsLayActive
    {
        get => _isLayActive;
        set { if (_isLayActive != value) { _isLayActive = value; OnPropertyChanged(nameof(IsLayActive)); } }
    }

    private bool _isGap;
    public bool IsGap
    {
        get => _isGap;
        set { if (_isGap != value) { _isGap = value; OnPropertyChanged(nameof(IsGap)); } }
    }

    // Visuals
    public string HeatmapColor
    {
        get
        {
            if (IsBackActive && BackVolume.HasValue) return GetHeatmapColor(BackVolume.Value, true);
            if (IsLayActive && LayVolume.HasValue) return GetHeatmapColor(LayVolume.Value, false);
            return "Transparent";
        }
    }

    /// <summary>
    /// Sorts the dollar value into four opacity steps, blue for back and red for lay, with the
    /// alpha byte leading each string. For example, a size of 50 at 0.30 is 15 dollars, which falls
    /// in the 10 to 100 band and gives "#660077CC" on the back side.
    /// </summary>
    private string GetHeatmapColor(decimal volume, bool isBack)
    {
        decimal usd = volume * Price;

        if (usd <= 0) return "Transparent";

        if (isBack)
        {
            // Back Side (Bids) - BLUE
            if (usd < 10) return "#330077CC";       // Faint
            if (usd < 100) return "#660077CC";      // Light
            if (usd < 1000) return "#AA0077CC";     // Medium
            return "#FF0077CC";                     // Strong
        }
        else
        {
            // Lay Side (Asks) - RED
            if (usd < 10) return "#33E05050";
            if (usd < 100) return "#66E05050";
            if (usd < 1000) return "#AAE05050";
            return "#FFE05050";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
