/*
 * Holds one ladder order's details for the confirmation window and places it when Confirm runs.
 * The constructor fixes every displayed value and derives Shares from stake and price.
 * ConfirmAsync reads the session's credentials from ConfigurationService.Current, places a single
 * order through PolymarketL1Service, sets StatusMessage, then raises RequestClose whether the
 * order went through or failed. Cancel only raises RequestClose.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ObtaZo.Services;

namespace ObtaZo.ViewModels
{
    /// <summary>Confirms one ladder order before it is placed.</summary>
    public class OrderConfirmationViewModel : INotifyPropertyChanged
    {
        private readonly string _assetId;
        private readonly string _exchangeAddress;
        private string _statusMessage = "";
        private bool _isPlacing;

        /// <summary>
        /// Shares example: a stake of 10 at price 0.30 gives 10 / 0.30 x 100 = 3333.33, floored to
        /// 3333, so 33.33 shares. A price of 0 gives 0 shares instead of dividing by zero.
        /// </summary>
        public OrderConfirmationViewModel(string marketName, string seriesName, string side, decimal price, decimal stake,
            string assetId, int feeRateBps, string exchangeAddress)
        {
            MarketName = marketName;
            SeriesName = seriesName;
            Side = side;
            Price = price;
            Stake = stake;
            FeeRateBps = feeRateBps;
            _assetId = assetId;
            _exchangeAddress = exchangeAddress;
            // Shares as the ladder sizes a level: floored to 2 decimals
            Shares = price > 0 ? Math.Floor(stake / price * 100m) / 100m : 0m;

            // The async lambda makes Execute return at the first await, so the button does not
            // wait for the placement; errors are caught inside ConfirmAsync.
            ConfirmCommand = new RelayCommand(async _ => await ConfirmAsync());
            CancelCommand = new RelayCommand(_ => RequestClose?.Invoke());
        }

        public string MarketName { get; }
        public string SeriesName { get; }
        public string Side { get; }
        public decimal Price { get; }
        public decimal Stake { get; }
        public decimal Shares { get; }
        public int FeeRateBps { get; }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage))); }
        }

        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        public event Action RequestClose;
        public event PropertyChangedEventHandler? PropertyChanged;

        private async Task ConfirmAsync()
        {
            // One order per window: a second Confirm while the first is in flight does nothing
            if (_isPlacing) return;
            _isPlacing = true;
            // Credentials are read when Confirm runs, not when the window opens, so keys changed
            // in between are the ones used.
            var cfg = ConfigurationService.Current;
            try
            {
                string resp = await new PolymarketL1Service().PlaceOrderAsync(cfg.PrivateKey, cfg.ApiKey, cfg.ApiSecret, cfg.Passphrase,
                    cfg.WalletAddress, _assetId, Side, Price, Shares, FeeRateBps, _exchangeAddress);
                StatusMessage = LanguageService.GetString("Str_OrderSuccess");
                Logger.Log($"[Confirm] {Side} {Shares} @ {Price} placed: {resp}");
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(LanguageService.GetString("Str_Exception"), ex.Message);
                Logger.Log($"[Confirm] {Side} {Shares} @ {Price} failed: {ex.Message}");
            }
            RequestClose?.Invoke();
        }
    }
}
