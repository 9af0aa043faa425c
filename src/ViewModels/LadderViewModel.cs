/*
 * Runs one price-ladder trading window for a single outcome token. It keeps a local order book fed
 * by the market WebSocket and one HTTP book snapshot, the user's orders and fills fed by the user
 * WebSocket and REST polling, and a position whose PnL is drawn onto 99 one-cent rows. Stream
 * handlers write the book and set a dirty flag; an adaptive 50–150 ms DispatcherTimer then calls
 * RefreshLadderFromOrderBook and FastPnLUpdate to rebuild volumes, depth, highlights and row
 * profit. Fills change the position at once, while REST answers from FetchPositions and the global
 * positions event must first pass timing, direction and version guards. The stake is static and
 * shared by every ladder through GlobalStakeChanged, and Close must be called to stop the timers
 * and detach from static events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Nethereum.Web3.Accounts;
using Newtonsoft.Json;
using ObtaZo.Models;
using ObtaZo.Services;
using ObtaZo.Views;
using PolymarketSigner;

namespace ObtaZo.ViewModels
{
    public class LadderViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every ladder instance reads and writes one stake (10 until someone changes
        /// it); the setters round it to two decimals and raise GlobalStakeChanged so other open
        /// ladders resync their text box.
        /// </summary>
        private static decimal _globalSelectedStake = 10m;
        /// <summary>
        /// Static with four slots and shared by all ladders: at most four CancelOrder retry loops
        /// call the cancel endpoint at the same time, and further loops wait in WaitAsync until one
        /// finishes.
        /// </summary>
        private static readonly SemaphoreSlim _cancelSemaphore = new SemaphoreSlim(4, 4);

        private PolymarketWebSocketService _wsService;
        private PolymarketWebSocketService _userWsService;
        /// <summary>
        /// _api serves REST reads (open orders, trades, positions) and cancels; _l1Service signs
        /// and places orders and loads the market's fee info.
        /// </summary>
        private readonly PolymarketApiService _api = new PolymarketApiService();
        private readonly PolymarketL1Service _l1Service = new PolymarketL1Service();
        /// <summary>
        /// Local aggregated book for this one token: snapshots go through ProcessSnapshot, stream
        /// deltas and local cancels through ProcessDelta, and ExecuteFlushBook empties it. The
        /// render path, the PnL mark and order sweeps all read from it.
        /// </summary>
        private OrderBook _orderBook = new OrderBook();
        /// <summary>
        /// Set by every book or order mutation and cleared at the start of
        /// RefreshLadderFromOrderBook, so the render tick skips the rebuild when nothing changed;
        /// volatile because the WebSocket drain threads write it while the UI thread reads it.
        /// </summary>
        private volatile bool _isOrderBookDirty;
        /// <summary>
        /// Cent prices (0.01–0.99) where the user has cancellable orders.
        /// RefreshLadderFromOrderBook replaces each set with a new object instead of editing it, so
        /// the market drain thread can read the current set without a lock when it checks deltas
        /// for a burst refresh.
        /// </summary>
        private volatile HashSet<decimal> _myBuyPrices = new HashSet<decimal>();
        private volatile HashSet<decimal> _mySellPrices = new HashSet<decimal>();
        /// <summary>
        /// CLOB token this ladder trades; every stream message, REST answer and position list is
        /// filtered by it. Set in the constructor and, if still empty there, on the first order.
        /// </summary>
        private string _targetAssetId;
        /// <summary>
        /// Order id to the UTC time a cancellation for it arrived on the user stream.
        /// DoRefreshOrdersAndTradesAsync hides ids younger than 10 s from REST results and purges
        /// the older ones on each refresh.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _recentlyClosedOrders = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Dedupe keys for trade events: the bare trade id, tradeId_orderId for maker fills, and
        /// either key plus ':' and the status. A fill changes the position once even when the same
        /// trade is re-sent with MATCHED, CONFIRMED or other statuses.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _processedTradeIds = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Set by every applied optimistic fill; FetchPositions and the fallback timer treat WS
        /// position data younger than 15 s as fresher than REST.
        /// </summary>
        private bool _hasWsPositionData;
        private DateTime _wsPositionLastUpdated;
        /// <summary>
        /// Shares charged as fee on BUY fills seen on the stream. ExecuteClosePosition sells the
        /// position minus this amount; it returns to 0 when a REST position replaces
        /// CurrentPosition or when ClearPnLState runs.
        /// </summary>
        private decimal _wsEntryFeeShares;
        /// <summary>
        /// Starts as a default MarketFeeInfo and is replaced once, by the proactive book fetch in
        /// StartWebSocket or by EnsureFeeRateAsync; _marketFeeInfoFetched stops EnsureFeeRateAsync
        /// from fetching again after either succeeded.
        /// </summary>
        private MarketFeeInfo _marketFeeInfo = new MarketFeeInfo();
        private bool _marketFeeInfoFetched;
        /// <summary>
        /// Exchange contract that orders are signed for and pUSD allowance is checked against;
        /// starts as the regular CTF exchange and switches to the neg-risk exchange when the HTTP
        /// book reports neg_risk true.
        /// </summary>
        private string _cachedExchangeAddress = PolymarketWeb3Service.CTF_EXCHANGE;
        private int _ordersRefreshCounter;
        /// <summary>
        /// Together these let only one ExecuteClosePosition run at a time and require 1.5 s between
        /// starts; while the flag is set, an empty REST answer cannot clear the position in
        /// FetchPositions or OnGlobalPositionsUpdated.
        /// </summary>
        private bool _isLiquidationInProgress;
        private DateTime _lastLiquidationTime = DateTime.MinValue;
        /// <summary>
        /// Incremented by each ClearPnLState. OnGlobalPositionsUpdated reads it before matching and
        /// again before assigning and drops its result if the number changed, so a position the
        /// stream just zeroed is not brought back by an older REST answer.
        /// </summary>
        private long _positionStateVersion;
        /// <summary>
        /// Close intent: when an order covers the whole position, _pendingFullCloseShares holds its
        /// share count and OptimisticallyUpdatePosition subtracts each closing fill, clearing the
        /// position once at most 0.1 shares remain; an intent older than 60 s is discarded.
        /// Example: intent 10, fills of 6 and 3.95 leave 0.05, so the position is cleared even
        /// though 0.05 shares of arithmetic remain.
        /// </summary>
        private decimal _pendingFullCloseShares;
        private DateTime _pendingFullCloseSetAt;
        private const int INTENT_TIMEOUT_SECONDS = 60;
        private const decimal INTENT_CLOSE_DUST = 0.1m;
        /// <summary>
        /// Close lockout: after ClearPnLState, for 15 s any REST assignment or stream fill that
        /// would create a position in the same direction as the one just cleared is rejected.
        /// _lastClearedDirectionSign holds +1, -1, or 0 when nothing was open, and 0 blocks
        /// nothing.
        /// </summary>
        private DateTime _closeLockoutUntil = DateTime.MinValue;
        private decimal _lastClearedDirectionSign;
        private const int CLOSE_LOCKOUT_SECONDS = 15;
        private const decimal CLOSE_LOCKOUT_MIN_SIZE = 1.0m;
        /// <summary>
        /// Guard pair for RefreshMyOrdersThrottledAsync: the one-slot semaphore admits a single run
        /// and the timestamp enforces 3 s between starts.
        /// </summary>
        private readonly SemaphoreSlim _ordersRefreshSemaphore = new SemaphoreSlim(1, 1);
        private DateTime _lastOrdersRefreshTime = DateTime.MinValue;
        private int ActionCount;

        private string _title;
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        private string _marketName;
        public string MarketName
        {
            get => _marketName;
            set
            {
                _marketName = value;
                OnPropertyChanged("MarketName");
            }
        }

        private string _eventDescription;
        public string EventDescription
        {
            get => _eventDescription;
            set
            {
                _eventDescription = value;
                OnPropertyChanged("EventDescription");
            }
        }

        private string _seriesName;
        public string SeriesName
        {
            get => _seriesName;
            set
            {
                _seriesName = value;
                OnPropertyChanged("SeriesName");
            }
        }

        /// <summary>
        /// Static event fired whenever any ladder changes the shared stake; each instance
        /// subscribes OnGlobalStakeChanged at the end of its constructor and removes it in Close,
        /// so an unclosed ladder stays referenced by the event.
        /// </summary>
        private static event Action<decimal> GlobalStakeChanged;

        /// <summary>
        /// Reads and writes the static stake. Decimal Math.Round uses banker's rounding, so 12.345
        /// is stored as 12.34 and 12.355 as 12.36.
        /// </summary>
        public decimal SelectedStake
        {
            get => _globalSelectedStake;
            set
            {
                decimal rounded = Math.Round(value, 2);
                // Equal values return early, so no event, property change or text rewrite fires
                // and preset clicks for the current stake cost nothing.
                if (_globalSelectedStake == rounded) return;
                // Apenas replica em memória e propaga. NÃO toca em PnL, NÃO calcula fee, NÃO consulta on-chain.
                // Saldo será confirmado pelo EnsurePUSDAllowanceAsync quando o usuário colocar a ordem (BUY).
                _globalSelectedStake = rounded;
                // Every subscribed ladder handles this, the current one included; its handler
                // still sees the old text and resyncs it, and the SyncTextFromValue call below
                // repeats that for this instance.
                GlobalStakeChanged?.Invoke(rounded);
                OnPropertyChanged(nameof(SelectedStake));
                SyncTextFromValue();
            }
        }


        private string _selectedStakeText;
        /// <summary>
        /// Text-box binding for the stake. A comma is read as the decimal separator, text with more
        /// than one dot is rejected, digits after the second decimal are cut, and a parsed value
        /// that differs from the shared stake is pushed to every ladder. Example: '7,129' becomes
        /// '7.12' and the stake 7.12; '1.2.3' leaves the previous text and stake.
        /// </summary>
        public string SelectedStakeText
        {
            get => _selectedStakeText;
            set
            {
                if (_selectedStakeText == value) return;
                // Turning commas into dots lets '2,5' parse with the invariant culture below.
                string cleaned = value.Replace(',', '.');

                // Prevent more than one decimal point
                int dotCount = cleaned.Count(c => c == '.');
                // Rejection returns before storing, so _selectedStakeText and the stake keep their
                // previous values and no change is raised.
                if (dotCount > 1) return;

                // Max 2 decimal places in text input
                if (cleaned.Contains("."))
                {
                    string[] parts = cleaned.Split('.');
                    if (parts.Length > 1 && parts[1].Length > 2)
                    {
                        // Cuts instead of rounding: '3.149' becomes '3.14'.
                        cleaned = parts[0] + "." + parts[1].Substring(0, 2);
                    }
                }

                _selectedStakeText = cleaned; // NO trim() or trailing signals to keep UI stable
                OnPropertyChanged(nameof(SelectedStakeText));

                // Text that doesn't parse, such as an empty box, leaves the stake unchanged.
                // NumberStyles.Any also accepts a sign, so '-5' becomes a stake of -5, which
                // ExecuteOrderDirectly later rejects with the invalid-stake message.
                if (decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed))
                {
                    decimal r = Math.Round(parsed, 2);
                    // The setter doesn't call SyncTextFromValue, so text the user is still typing
                    // survives. Example: '5.' parses to 5; the event reaches this ladder's
                    // handler, which parses '5.' as 5, finds it equal and leaves the text as
                    // typed.
                    if (_globalSelectedStake != r)
                    {
                        _globalSelectedStake = r;
                        GlobalStakeChanged?.Invoke(r);
                        OnPropertyChanged(nameof(SelectedStake));
                    }
                }
            }
        }
        /// <summary>
        /// Writes the stake back as text with at most two decimals and no trailing zeros (10.50
        /// becomes '10.5', 10 becomes '10'), setting the field directly so the SelectedStakeText
        /// setter and its parsing are bypassed.
        /// </summary>
        private void SyncTextFromValue()
        {
            _selectedStakeText = _globalSelectedStake.ToString("0.##", CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(SelectedStakeText));
        }

        private string _targetAssetDisplay;
        public string TargetAssetDisplay
        {
            get => _targetAssetDisplay;
            set
            {
                _targetAssetDisplay = value;
                OnPropertyChanged("TargetAssetDisplay");
            }
        }

        /// <summary>
        /// One row per cent from 0.01 to 0.99, built by GenerateLadder; RefreshLadderFromOrderBook
        /// looks book and order sizes up by each row's exact price.
        /// </summary>
        public ObservableCollection<LadderRow> LadderRows { get; set; } = new ObservableCollection<LadderRow>();
        public ObservableCollection<string> BuyHistory { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> SellHistory { get; set; } = new ObservableCollection<string>();

        public ICommand SetStakeCommand { get; private set; }
        public ICommand FlushBookCommand { get; private set; }
        public ICommand ShowConsoleCommand { get; private set; }
        public ICommand PlaceBackOrderCommand { get; private set; }
        public ICommand PlaceLayOrderCommand { get; private set; }

        // The ladder's Console button opens the developer console
        public void ExecuteShowConsole()
        {
            // Does nothing unless the application's main window has a MainViewModel as its
            // DataContext.
            if (Application.Current?.MainWindow?.DataContext is MainViewModel mainVm)
            {
                mainVm.ExecuteShowDevWindow();
            }
        }

        /// <summary>
        /// Opens a modal confirmation window for a row and side with the current stake, token, fee
        /// bps at that row's price and the cached exchange; ShowDialog blocks until it closes, and
        /// nothing is returned to the caller.
        /// </summary>
        private void OpenOrderConfirmation(LadderRow row, string side)
        {
            if (row == null) return;

            var confirmationVm = new OrderConfirmationViewModel(
                MarketName,
                SeriesName,
                side,
                row.Price,
                SelectedStake,
                _targetAssetId,
                GetEffectiveFeeRateBps(row.Price),
                _cachedExchangeAddress
            );

            var window = new OrderConfirmationWindow(confirmationVm);
            window.Owner = Application.Current.MainWindow;
            window.ShowDialog();

        }

        public Market CurrentMarket { get; private set; }
        public Event CurrentEvent { get; private set; }

        /// <summary>
        /// Sets titles from the market, builds the commands and the ladder rows, picks the token,
        /// then starts streams, timers and REST loads before subscribing to the static stake,
        /// balance and positions events. The market argument must be non-null, since its fields are
        /// read right away.
        /// </summary>
        public LadderViewModel(Market market, string targetAssetId = null, string outcomeName = null)
        {
            // Registers _ordersLock as the lock WPF takes when it reads these three collections,
            // so bound grids and code that changes them under the same lock don't clash across
            // threads.
            BindingOperations.EnableCollectionSynchronization(BuyOrders, _ordersLock);
            BindingOperations.EnableCollectionSynchronization(SellOrders, _ordersLock);
            BindingOperations.EnableCollectionSynchronization(MyTrades, _ordersLock);

            CurrentMarket = market;
            CurrentEvent = market.ParentEvent;
            _hasWsPositionData = false;
            _wsPositionLastUpdated = DateTime.MinValue;

            // The event title is preferred over the market's match title; leading sport emoji
            // prefixes are removed, and 'Polymarket' is used when both titles are null.
            string matchName = CurrentEvent != null ? CurrentEvent.Title : market.ParentMatchTitle;
            string cleanMatch = matchName?.Replace("⚽ ", "")?.Replace("🎾 ", "")?.Replace("⚾ ", "") ?? "Polymarket";

            string league = market.ParentSeriesTitle;

            // Set proper title for window header and window selector
            if (!string.IsNullOrEmpty(outcomeName))
            {
                Title = $"{outcomeName} | {cleanMatch} - ObtaZo";
                MarketName = outcomeName;
            }
            else
            {
                Title = $"{market.FriendlyName} | {cleanMatch} - ObtaZo";
                MarketName = market.FriendlyName;
            }

            SeriesName = cleanMatch; // Match Name in list
            EventDescription = market.Question; // Market Question/Details

            // Strips the match name and then the league from the start of the question together
            // with spaces, dashes and colons. Example: question 'Team A vs Team B - Total Goals'
            // under match 'Team A vs Team B' shows 'Total Goals'; a question equal to the match
            // name becomes empty and falls back to 'Game Winner'.
            if (!string.IsNullOrEmpty(SeriesName) && EventDescription.StartsWith(SeriesName, StringComparison.OrdinalIgnoreCase))
            {
                EventDescription = EventDescription.Substring(SeriesName.Length).Trim(new char[] { ' ', '-', ':' });
            }
            if (!string.IsNullOrEmpty(league) && EventDescription.StartsWith(league, StringComparison.OrdinalIgnoreCase))
            {
                EventDescription = EventDescription.Substring(league.Length).Trim(new char[] { ' ', '-', ':' });
            }
            if (string.IsNullOrWhiteSpace(EventDescription))
            {
                EventDescription = "Game Winner";
            }

            // Override Token ID if provided (Specific Outcome Token)
            if (!string.IsNullOrEmpty(targetAssetId))
            {
                _targetAssetId = targetAssetId;
                // MarketName is already updated above if outcomeName exists
            }

            // Setup Register Presets
            SetStakeCommand = new RelayCommand(param =>
            {
                if (decimal.TryParse(param?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val))
                {
                    SelectedStake = val;
                }
            });

            // These two row commands send orders straight away through ExecuteOrderDirectly;
            // OpenOrderConfirmation is not involved.
            PlaceBackOrderCommand = new RelayCommand(param =>
            {
                // Lay on the Back cell = SELL
                ExecuteOrderDirectly(param as LadderRow, "SELL");
            });

            PlaceLayOrderCommand = new RelayCommand(param =>
            {
                // Back on the Lay cell = BUY
                ExecuteOrderDirectly(param as LadderRow, "BUY");
            });

            ClosePositionCommand = new RelayCommand(param =>
            {
                ExecuteClosePosition(param as LadderRow);
            });

            FlushBookCommand = new RelayCommand(_ =>
            {
                ExecuteFlushBook();
            });

            ShowConsoleCommand = new RelayCommand(_ =>
            {
                ExecuteShowConsole();
            });

            // Rows are built before the streams start so the first book message has rows to land
            // on; CurrentPosition is still null here, so no row PnL is computed yet.
            GenerateLadder();

            // Falls back to the market's first CLOB token when no outcome token was given;
            // StartWebSocket, FetchPositions, the fee lookup and every message filter key on this
            // id, so it has to be set before those calls below.
            if (string.IsNullOrEmpty(_targetAssetId) && CurrentMarket.ClobTokenIds != null && CurrentMarket.ClobTokenIds.Count > 0)
            {
                _targetAssetId = CurrentMarket.ClobTokenIds[0];
                // MarketName already updated above
            }
            // StartWebSocket is async void: the constructor continues as soon as the first
            // connection await yields, so timers, REST loads and subscriptions below start without
            // waiting for the streams.
            StartWebSocket();
            StartTimer();
            RefreshBalances();

            // Sync Global Stake — subscribe AFTER construction so OnGlobalStakeChanged never fires
            // during InitializeComponent / DataContext setup
            GlobalStakeChanged += OnGlobalStakeChanged;

            // Subscribe to Global Balance
            MainViewModel.OnGlobalBalanceUpdated += OnGlobalBalanceUpdated;

            // Subscribe to Global PnL (avoids double polling if MainViewModel already fetched it)
            MainViewModel.OnGlobalPositionsUpdated += OnGlobalPositionsUpdated;
            // Fills the text box from the shared stake, which may already differ from the default
            // 10 if another ladder changed it earlier.
            SyncTextFromValue();
        }

        /// <summary>
        /// Loads fee info for the target token when neither this nor the proactive fetch in
        /// StartWebSocket has succeeded; called before each order and close. A success sets
        /// _marketFeeInfoFetched so later calls return at once, while an exception leaves it false
        /// and the next order tries again.
        /// </summary>
        private async Task EnsureFeeRateAsync()
        {
            if (_marketFeeInfoFetched || string.IsNullOrEmpty(_targetAssetId)) return;
            try
            {
                var info = await _l1Service.GetMarketFeeInfoAsync(_targetAssetId);
                _marketFeeInfo = info;
                _marketFeeInfoFetched = true;
                // Log at FileLogger for live visibility AND confirm what was set
                if (!info.IsDynamic && info.FlatBps == 0)
                {
                    FileLogger.Log($"[FeeRate] On-demand fetch: mercado sem taxa (ou erro de fetch) para {_targetAssetId?.Substring(0, 16)}...");
                }
                else
                {
                    Logger.Log($"[FeeRate] On-demand fetch: {info.Description} para {_targetAssetId}");
                }
                // Only a status still showing the connecting text or an earlier tracking line is
                // replaced, so order and error messages on the status line stay visible.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (DebugStatus.StartsWith("Tracking:") || DebugStatus == LanguageService.GetString("Str_ConnectingWaiting"))
                        DebugStatus = $"Tracking: {_targetAssetId} | Fee: {_marketFeeInfo.Description}";
                });
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[FeeRate] On-demand fetch EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles the all-asset positions list that MainViewModel polls, picking this ladder's
        /// token. A REST position replaces CurrentPosition only after passing, in order: the
        /// average-price checks, the close lockout, the 30 s manual-trade and 300 s match
        /// tolerances, and the version stamp. A missing position clears CurrentPosition only
        /// outside the 300 s window with no close running, or when a close was expected.
        /// </summary>
        private void OnGlobalPositionsUpdated(List<Position> globalPositions)
        {
            if (globalPositions == null || string.IsNullOrEmpty(_targetAssetId)) return;

            // Snapshot version stamp ANTES do match. Se WS fechar a posição enquanto a API
            // estava retornando, versão muda e descartamos o data stale (evita ressurrect).
            long stampVersion = Interlocked.Read(ref _positionStateVersion);

            var match = globalPositions.FirstOrDefault(p => p.AssetId == _targetAssetId);
            // Under 0.01 shares counts as no position, so REST dust goes down the missing-position
            // branch.
            if (match != null && Math.Abs(match.Size) < 0.01m)
            {
                match = null;
            }

            // _lastManualTradeTime is set by order placement, closes and every trade event;
            // _lastOrderMatchTime by trade events, optimistic fills and closes. Their windows here
            // are 30 s and 300 s.
            bool isRecentManualTrade = (DateTime.Now - _lastManualTradeTime).TotalSeconds < 30;
            bool isRecentMatch = (DateTime.Now - _lastOrderMatchTime).TotalSeconds < 300;

            if (match != null)
            {
                // If API avgPrice is 0 or negative but WS optimistic update has a valid price, preserve WS price
                if (match.AvgPrice <= 0m && CurrentPosition != null && CurrentPosition.AvgPrice > 0m)
                {
                    // Carrying the WS average over keeps the range check below from dropping an
                    // otherwise usable REST size.
                    match.AvgPrice = CurrentPosition.AvgPrice;
                }
                // Reached with a non-positive average only when no WS average was available to
                // patch in.
                if (match.AvgPrice <= 0m && _isExpectingPositionClose)
                {
                    return; // Ignore stale API dust entries when an exit is pending
                }

                // Ignore the API if the average price is outside the valid range
                if (match.AvgPrice <= 0.001m || match.AvgPrice >= 0.999m)
                {
                    Logger.Log($"[PnL Guard] OnGlobalPositionsUpdated descartado: matching.AvgPrice fora do range válido ({match.AvgPrice}) — sem fonte para patch");
                    return;
                }

                // FLASH GUARD (Close Lockout): após WS fechar, bloqueia reassignment do
                // mesmo asset na mesma direção por COOLDOWN ms. Resolve dust ressuscitado.
                if (IsInCloseLockout())
                {
                    // Example: a long of +12 was just cleared (sign +1); a REST answer within 15 s
                    // still reporting +11.8 is rejected, but one reporting -5 is a different
                    // direction and goes on to the next checks.
                    int matchSign = Math.Sign(match.Size);
                    if (matchSign != 0 && matchSign == Math.Sign(_lastClearedDirectionSign))
                    {
                        Logger.Log($"[PnL Lockout] BLOCKED REST assign — size={match.Size:F4} same direction as cleared (suspect stale REST)");
                        return;
                    }
                }

                // If we made a manual trade recently, only allow position rewrites within a 0.01-share tolerance
                if (isRecentManualTrade && CurrentPosition != null)
                {
                    decimal matchSize = match?.Size ?? 0;
                    decimal currentSize = CurrentPosition.Size;
                    // Example: the stream shows 20 shares after a fill while REST still reports
                    // 10; the 10-share gap exceeds 0.01, so for 30 s after the trade this answer
                    // is dropped and the WS size stays.
                    if (Math.Abs(matchSize - currentSize) > 0.01m)
                    {
                        if (!_isExpectingPositionClose || matchSize != 0)
                        {
                            return;
                        }
                    }
                }

                // After a recent match, keep the WS state unless REST agrees within 0.05 shares
                if (isRecentMatch && CurrentPosition != null && Math.Abs(match.Size - CurrentPosition.Size) > 0.05m)
                {
                    return;
                }

                // Final version check: WS pode ter zerado a posição enquanto esta chamada
                // estava em flight. Se versão mudou, descarta o data antigo do REST.
                if (Interlocked.Read(ref _positionStateVersion) != stampVersion)
                {
                    Logger.Log("[PnL Guard] OnGlobalPositionsUpdated descartado: version stamp mudou (posição foi fechada pelo WS enquanto API retornava).");
                    return;
                }

                // Confirmed REST — clear the close expectation flag
                _isExpectingPositionClose = false;

                // Accepted REST data is treated as authoritative, so the WS-counted entry fee
                // shares are zeroed and a later close sells the full REST size.
                CurrentPosition = match;
                _wsEntryFeeShares = 0m;
            }
            else
            {
                // MATCHING GUARD: suppress stale null from API while waiting for PnL settlement
                if (isRecentManualTrade && CurrentPosition != null && Math.Abs(CurrentPosition.Size) > 0.5m && !_isExpectingPositionClose)
                {
                    return;
                }

                // Outside the 300 s window and with no close running, a missing REST position
                // clears the local one, unless the version changed while the call was in flight.
                if (!isRecentMatch && !_isLiquidationInProgress)
                {
                    if (Interlocked.Read(ref _positionStateVersion) != stampVersion) return; // WS fechou durante a chamada
                    CurrentPosition = null;
                }
                else if (_isExpectingPositionClose)
                {
                    // Inside the 300 s window a missing position is accepted only when a close was
                    // expected, and accepting it consumes that expectation.
                    CurrentPosition = null;
                    _isExpectingPositionClose = false;
                }
            }
        }

        /// <summary>
        /// Runs in every ladder, including the one that changed the stake. Comparing the parsed
        /// text with the new value keeps text such as '5.' that already equals the stake; otherwise
        /// the text is rewritten and the bound value refreshed.
        /// </summary>
        private void OnGlobalStakeChanged(decimal newStake)
        {
            // Replicação pura: só atualiza displays. NÃO toca em PnL, NÃO calcula fee.
            if (decimal.TryParse(_selectedStakeText, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal currentStake) &&
                currentStake == newStake)
                return;
            SyncTextFromValue();
            OnPropertyChanged(nameof(SelectedStake));
        }

        private string _balancePUSD;
        /// <summary>
        /// Bound as BalanceUSDC but filled with the pUSD balance by OnGlobalBalanceUpdated.
        /// </summary>
        public string BalanceUSDC
        {
            get => _balancePUSD;
            set { _balancePUSD = value; OnPropertyChanged("BalanceUSDC"); }
        }

        /// <summary>
        /// Last pUSD balance pushed by MainViewModel; ExecuteClosePosition checks BUY-side closes
        /// against it and order logs record it. It stays 0 until the first balance event arrives.
        /// </summary>
        private decimal _lastUsdcBalance;

        private string _balanceMATIC;
        public string BalanceMATIC
        {
            get => _balanceMATIC;
            set { _balanceMATIC = value; OnPropertyChanged("BalanceMATIC"); }
        }

        // RefreshBalances agora é no-op. Saldo é lido sob demanda via EnsurePUSDAllowanceAsync
        // no clique de BUY (onde o saldo é checado contra o stake).
        public void RefreshBalances()
        {
            // no-op
        }

        /// <summary>
        /// Balance events can come from any thread, so the field and bound strings are set through
        /// the dispatcher; Invoke blocks the raising thread until the UI thread has run the update.
        /// </summary>
        private void OnGlobalBalanceUpdated(decimal pusd, decimal matic)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _lastUsdcBalance = pusd;
                BalanceUSDC = $"{pusd:F2} pUSD";
                BalanceMATIC = $"{matic:F4} MATIC";
            });
        }

        /// <summary>
        /// Fee rate in basis points at a given price; MarketFeeInfo decides whether it is flat or
        /// varies with price, and the same value is passed when signing orders.
        /// </summary>
        private int GetEffectiveFeeRateBps(decimal price)
        {
            return _marketFeeInfo.GetEffectiveBps(price);
        }

        // Platform fee constants
        private static readonly decimal FEE_PCT_PER_RECIPIENT = 0.0025m; // 0.25% per fee wallet
        /// <summary>
        /// Platform fee wallets, two entries. ExecuteOrderDirectly deducts FEE_PCT_TOTAL from the
        /// stake before sizing, and TryCollectPlatformFee sends FEE_PCT_PER_RECIPIENT of shares ×
        /// price to each entry.
        /// </summary>
        private static readonly string[] FEE_RECIPIENTS = {
            "0x1111111111111111111111111111111111111111",
            "0x2222222222222222222222222222222222222222"
        };
        /// <summary>
        /// 0.0025 × 2 = 0.005, so a $10 stake loses $0.05 before the order is sized; adding a
        /// recipient raises both the deduction and the number of transfers.
        /// </summary>
        private static readonly decimal FEE_PCT_TOTAL = FEE_PCT_PER_RECIPIENT * FEE_RECIPIENTS.Length; // total applied to stake

        /// <summary>
        /// Cancels both queue-drain loops; created in StartWebSocket and cancelled in Close.
        /// </summary>
        private CancellationTokenSource _loopCts;
        private const bool FEE_ENABLED = true;

        /// <summary>
        /// Opens the market stream and, when API credentials and a condition id exist, the user
        /// stream, each drained by its own background loop. Then it fetches the HTTP book once to
        /// fill the ladder before the stream's first message, detect a neg-risk market and load fee
        /// info. Being async void, its callers are not told when connecting finishes; failures in
        /// the connection steps end up in DebugStatus.
        /// </summary>
        private async void StartWebSocket()
        {
            // The connecting text is what EnsureFeeRateAsync and the proactive fetch later replace
            // with the tracking line.
            DebugStatus = LanguageService.GetString("Str_ConnectingWaiting");
            try
            {
                // A fresh token source per call; Close cancels it to end both drain loops.
                _loopCts = new CancellationTokenSource();
                _wsService = new PolymarketWebSocketService();

                // 1. Market Data
                await _wsService.ConnectAsync("wss://ws-subscriptions-clob.polymarket.com/ws/market");

                if (_wsService.IsConnected)
                {
                    // Subscribes to this ladder's token only; UpdateOrderBook still filters each
                    // change by asset id.
                    await _wsService.SubscribeToAssets(new List<string> { _targetAssetId });
                    IsOrderBookConnected = true;
                    // The drain loop is started only while connected and ends on its own when the
                    // service reports it is no longer connected.
                    _ = Task.Run(() => StartMessageQueueLoop(_loopCts.Token));
                }

                // 2. User Events (if authenticated)
                AppConfig config = ConfigurationService.Current;
                // The user channel needs stored API credentials; without them the ladder learns
                // about its orders and fills only through REST polling.
                if (!string.IsNullOrEmpty(config?.ApiKey))
                {
                    // For user channel, we need conditionId. 
                    // Usually market.ConditionId
                    if (!string.IsNullOrEmpty(CurrentMarket?.ConditionId))
                    {
                        _userWsService = new PolymarketWebSocketService();
                        await _userWsService.ConnectAsync("wss://ws-subscriptions-clob.polymarket.com/ws/user");

                        if (_userWsService.IsConnected)
                        {
                            // The user channel is filtered by the market's condition id, so it can
                            // carry events for every token of that market;
                            // ProcessUserWebSocketMessage filters them by asset id.
                            await _userWsService.SubscribeToUser(config.ApiKey, config.ApiSecret, config.Passphrase, new List<string> { CurrentMarket.ConditionId });
                            IsGameConnected = true;
                            _ = Task.Run(() => StartUserMessageQueueLoop(_loopCts.Token));
                        }
                    }
                }

                // 3. PROACTIVE FETCH: Contornar latência da Polymarket enviando os primeiros dados imediatamente via HTTP Snapshot
                if (CurrentMarket.ClobTokenIds != null && CurrentMarket.ClobTokenIds.Count > 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Uses the chosen token, falling back to the market's first token id.
                            string targetTokenId = _targetAssetId ?? CurrentMarket.ClobTokenIds[0];
                            // A new HttpClient with a 3 s timeout; a slow or failed request is
                            // only logged, and the ladder then waits for the stream to fill it.
                            using var checkClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                            var res = await checkClient.GetAsync($"https://clob.polymarket.com/book?token_id={targetTokenId}");
                            if (res.IsSuccessStatusCode)
                            {
                                var json = await res.Content.ReadAsStringAsync();

                                // Detect Neg Risk market
                                var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                                // neg_risk selects the exchange contract that orders are signed
                                // for and whose allowance is checked; a missing field keeps the
                                // regular exchange.
                                if (root["neg_risk"] != null && (bool)root["neg_risk"] == true)
                                {
                                    _cachedExchangeAddress = PolymarketWeb3Service.NEG_RISK_EXCHANGE;
                                    Logger.Log($"[Market Initialization] Neg Risk detected. Exchange={_cachedExchangeAddress}");
                                }
                                else
                                {
                                    _cachedExchangeAddress = PolymarketWeb3Service.CTF_EXCHANGE;
                                    Logger.Log($"[Market Initialization] Regular market. Exchange={_cachedExchangeAddress}");
                                }

                                // Fee info is loaded here as well, so EnsureFeeRateAsync usually
                                // returns at once by the first click.
                                _marketFeeInfo = await _l1Service.GetMarketFeeInfoAsync(targetTokenId);
                                _marketFeeInfoFetched = true;
                                // The book response is an object containing bids and asks, so it
                                // goes through the same parser as stream snapshots and into
                                // ApplyBookSnapshot.
                                ProcessWebSocketMessageInternal(json);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (DebugStatus == LanguageService.GetString("Str_ConnectingWaiting") || DebugStatus.StartsWith("Subscribing"))
                                        DebugStatus = $"Tracking: {targetTokenId} | Fee: {_marketFeeInfo.Description}";
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"[Ladder] Proactive Book Fetch Failed: {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A connection failure lands here and skips the proactive HTTP fetch; REST polling
                // started by StartTimer keeps running.
                Logger.LogError("Exception in StartWebSocket", ex);
                DebugStatus = "WS Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Let another object push decoded snapshots, deltas, raw user messages and connection
        /// state into this ladder; each one feeds the same path as the private drain loops.
        /// </summary>
        public void ProcessSnapshotExternally(List<BookUpdate> updates)
        {
            if (updates == null) return;
            UpdateOrderBook(updates);
        }

        public void ProcessDeltaExternally(MarketUpdateMessage msg)
        {
            if (msg == null) return;
            UpdateOrderBook(msg);
        }

        public void ProcessUserMessageExternally(string json)
        {
            ProcessUserWebSocketMessage(json);
        }

        /// <summary>
        /// Sets both connection indicators to one value via BeginInvoke, so the caller returns
        /// without waiting for the UI thread.
        /// </summary>
        public void UpdateConnectionStatusExternally(bool status)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsOrderBookConnected = status;
                IsGameConnected = status;
                if (!status) DebugStatus = LanguageService.GetString("Str_Disconnected");
            }));
        }

        /// <summary>
        /// Drains the market queue on a pool thread, one message per iteration, sleeping about 1 ms
        /// when the queue is empty. Book writes therefore happen on this thread while the render
        /// tick reads on the UI thread. Cancellation makes Task.Delay throw into the empty catch,
        /// which ends the loop quietly.
        /// </summary>
        private async Task StartMessageQueueLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && _wsService != null && _wsService.IsConnected)
                {
                    if (_wsService.MessageQueue.TryDequeue(out var json))
                    {
                        ProcessWebSocketMessageInternal(json);
                    }
                    else
                    {
                        await Task.Delay(1, token).ConfigureAwait(false); // reactive delay for ultra-fast cadence
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same drain pattern for the user stream; each message is parsed on this thread and then
        /// handed to the UI thread through BeginInvoke.
        /// </summary>
        private async Task StartUserMessageQueueLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && _userWsService != null && _userWsService.IsConnected)
                {
                    if (_userWsService.MessageQueue.TryDequeue(out var json))
                    {
                        ProcessUserWebSocketMessage(json);
                    }
                    else
                    {
                        await Task.Delay(1, token).ConfigureAwait(false); // reactive delay for ultra-fast cadence
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Routes a market message by shape: a JSON array is a list of snapshots, an object
        /// containing bids or asks is one snapshot, and any other object is a price_changes delta.
        /// Blank text and 'PONG' keep-alives are dropped; parse errors are logged and the message
        /// is skipped.
        /// </summary>
        private void ProcessWebSocketMessageInternal(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "PONG") return;

                if (json.TrimStart().StartsWith("["))
                {
                    // Snapshot Array
                    var updates = JsonConvert.DeserializeObject<List<BookUpdate>>(json);
                    UpdateOrderBook(updates);
                }
                else if (json.TrimStart().StartsWith("{"))
                {
                    // Check if this is a complete book update (has bids/asks arrays)
                    if (json.Contains("\"bids\":") || json.Contains("\"asks\":"))
                    {
                        // Complete book message - treat as snapshot
                        var bookUpdate = JsonConvert.DeserializeObject<BookUpdate>(json);
                        if (bookUpdate != null)
                        {
                            UpdateOrderBook(new List<BookUpdate> { bookUpdate });
                        }
                    }
                    else
                    {
                        // Single object (MarketUpdateMessage with price_changes array)
                        var update = JsonConvert.DeserializeObject<MarketUpdateMessage>(json);
                        UpdateOrderBook(update);
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogError("ProcessWebSocketMessageInternal", ex);
            }
        }
        /// <summary>
        /// Applies each snapshot for this token, and also entries that carry no asset_id, which are
        /// taken as this token's book. The dirty flag is set even when no entry matched.
        /// </summary>
        private void UpdateOrderBook(List<BookUpdate> updates)
        {
            if (updates == null) return;
            foreach (var update in updates)
            {
                if (update.asset_id == _targetAssetId || string.IsNullOrEmpty(update.asset_id))
                {
                    ApplyBookSnapshot(update);
                }
            }
            _isOrderBookDirty = true;
        }

        /// <summary>
        /// Collects every change for this token into bid and ask levels and hands them to
        /// OrderBook.ProcessDelta in one call. A BUY change is checked against the user's sell
        /// prices and any other side against buy prices, so liquidity arriving opposite a resting
        /// order at the same cent starts at most one burst refresh per message.
        /// </summary>
        private void UpdateOrderBook(MarketUpdateMessage msg)
        {
            if (msg?.price_changes == null) return;

            var addedBids = new List<OrderBookLevel>();
            var addedAsks = new List<OrderBookLevel>();
            bool userBurstTriggered = false;

            foreach (var change in msg.price_changes)
            {
                // A change's own asset_id wins; otherwise the message-level id is used.
                string assetIdStr = string.IsNullOrEmpty(change.asset_id) ? msg.asset_id : change.asset_id;
                if (assetIdStr == _targetAssetId)
                {
                    decimal price = OrderBook.ParsePrice(change.price);
                    decimal size = OrderBook.ParseSize(change.size);
                    // Levels whose parsed price is not positive are skipped; a size of 0 is kept
                    // and passed on to ProcessDelta.
                    if (price > 0)
                    {
                        var level = new OrderBookLevel { Price = price, Size = size };
                        // Any side other than 'BUY' is treated as an ask.
                        if (change.side == "BUY") addedBids.Add(level);
                        else addedAsks.Add(level);

                        // Check if this price update hits any of our user orders
                        if (!userBurstTriggered)
                        {
                            var userPricesSet = change.side == "BUY" ? _mySellPrices : _myBuyPrices;
                            if (userPricesSet.Count > 0)
                            {
                                // Rounded and clamped exactly like the keys built in
                                // RefreshLadderFromOrderBook, so 0.004 maps to 0.01 and 0.996 to
                                // 0.99 on both sides of the comparison.
                                decimal roundedChangePrice = Math.Round(price, 2);
                                if (roundedChangePrice < 0.01m) roundedChangePrice = 0.01m;
                                else if (roundedChangePrice > 0.99m) roundedChangePrice = 0.99m;

                                if (userPricesSet.Contains(roundedChangePrice))
                                {
                                    userBurstTriggered = true;
                                }
                            }
                        }
                    }
                }
            }

            if (userBurstTriggered)
            {
                // Not awaited: TriggerBurstRefresh coalesces and rate-limits itself, so the drain
                // thread returns straight away.
                TriggerBurstRefresh();
            }

            if (addedBids.Count > 0 || addedAsks.Count > 0)
            {
                _orderBook.ProcessDelta(addedBids, addedAsks);
            }
            _isOrderBookDirty = true;
        }

        /// <summary>
        /// Parses a user-channel message on the calling thread, then applies it on the UI thread at
        /// DataBind priority. Order events add, update, freeze or remove rows in BuyOrders and
        /// SellOrders; trade events in which the user is maker or taker are deduplicated and become
        /// history rows, position changes and reduced remaining sizes. Each applied event ends with
        /// a ladder redraw, and trade events also with a PnL update.
        /// </summary>
        private void ProcessUserWebSocketMessage(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "PONG") return;

                FileLogger.LogUserWsEvent(json);

                // The subscription acknowledgement is recognised by its raw text and only logged.
                if (json.Contains("\"type\":\"SUBSCRIPTION\"") && json.Contains("\"status\":\"OK\""))
                {
                    Logger.Log($"[USER WS] AUTHENTICATION SUCCESSFUL. Real-time stream active.");
                    return;
                }

                // Deserialize failures go to the outer catch and are logged. Only 'order' and
                // 'trade' events continue; every message has already been written to the
                // user-event file above.
                var msg = JsonConvert.DeserializeObject<UserEventMessage>(json);
                if (msg == null) return;

                // Update UI on ANY relevant User event (order, trade)
                if (msg.event_type != "order" && msg.event_type != "trade")
                {
                    return;
                }

                AppConfig config = ConfigurationService.Current;
                string userApiKey = config?.ApiKey;
                
                string eventAssetId = msg.asset_id;
                // Trades can carry the asset only on their maker orders, so the first maker
                // order's asset is used when the top-level id is empty.
                if (string.IsNullOrEmpty(eventAssetId) && msg.maker_orders != null && msg.maker_orders.Count > 0)
                {
                    eventAssetId = msg.maker_orders[0].asset_id;
                }

                // Filter by asset ID if we found one and it's not our target
                if (!string.IsNullOrEmpty(eventAssetId) && eventAssetId != _targetAssetId && msg.maker_orders == null)
                {
                    // Events for another token are dropped only when they have no maker orders;
                    // trades with maker orders continue and are filtered per maker order and by
                    // the taker asset below.
                    return;
                }

                Logger.Log($"[USER WS] Event: {msg.event_type} | Type: {msg.type} | ID: {msg.id} | Status: {msg.status}");

                // BeginInvoke queues the work, so the drain thread returns before the UI changes;
                // msg and config are captured from this call.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => {
                    DebugStatus = $"[{DateTime.Now:HH:mm:ss}] WS {msg.event_type.ToUpper()}: {msg.type ?? msg.status} | ID: {msg.id?.Substring(0, 8)}...";

                    if (msg.event_type == "order")
                    {
                        // Order events whose owner and order_owner both differ from the configured
                        // API key (case-insensitive) are ignored; with no API key every order
                        // event passes.
                        if (!string.IsNullOrEmpty(userApiKey) && !string.Equals(msg.owner, userApiKey, StringComparison.OrdinalIgnoreCase) && !string.Equals(msg.order_owner, userApiKey, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        // A side other than 'BUY' selects SellOrders.
                        var list = string.Equals(msg.side, "BUY", StringComparison.OrdinalIgnoreCase) ? BuyOrders : SellOrders;
                        var existing = list.FirstOrDefault(o => string.Equals(o.Id, msg.id, StringComparison.OrdinalIgnoreCase));

                        // PLACEMENT and UPDATE share one path: unknown ids are added at the top,
                        // while known orders only take a new price and a missing OriginalSize.
                        // Remaining size is reduced by trade events through
                        // SubtractTradeFromActiveOrder, not here.
                        if (msg.type == "PLACEMENT" || msg.type == "UPDATE")
                        {
                            if (existing == null)
                            {
                                // New order appeared (could be from our click OR an Arbitrage bot we don't see in REST)
                                string originalSize = !string.IsNullOrEmpty(msg.original_size) ? msg.original_size : msg.size;
                                existing = new OpenOrder
                                {
                                    Id = msg.id,
                                    Market = msg.market,
                                    AssetId = msg.asset_id,
                                    Side = msg.side,
                                    Price = msg.price,
                                    OriginalSize = originalSize,
                                    Size = originalSize,
                                    CreationTime = DateTime.Now,
                                    CanCancel = true,
                                    CancelCommand = new RelayCommand(async oid => await CancelOrder(oid as string))
                                };
                                list.Insert(0, existing);
                            }
                            else
                            {
                                // Existing order updated
                                if (!string.IsNullOrEmpty(msg.price)) existing.Price = msg.price;
                                // Only fill in OriginalSize when it is not already known
                                if (!string.IsNullOrEmpty(msg.original_size))
                                {
                                    if (string.IsNullOrEmpty(existing.OriginalSize) || existing.OriginalSize == "0")
                                        existing.OriginalSize = msg.original_size;
                                }
                            }

                            // Fallback: when WS Matching Engine doesn't send UPDATE but states "size_matched" on PLACEMENT
                            if (msg.type == "PLACEMENT")
                            {
                                // Example: a placement of 10 with size_matched 4 shows Size
                                // '6.0000'; with size_matched 10 the remainder is 0, so the row is
                                // marked Matched with Size '0' and its cancel button disabled.
                                double currentSize = existing.NumericSize;
                                if (double.TryParse(msg.size_matched, NumberStyles.Any, CultureInfo.InvariantCulture, out double matchedOnPlacement) && matchedOnPlacement > 0)
                                {
                                    existing.Size = (currentSize - matchedOnPlacement).ToString("F4", CultureInfo.InvariantCulture);
                                    if ((currentSize - matchedOnPlacement) <= 0.0001)
                                    {
                                        existing.Status = "Matched";
                                        existing.CanCancel = false;
                                        existing.Size = "0";
                                    }
                                }
                            }

                            _isOrderBookDirty = true;
                        }
                        else if (string.Equals(msg.type, "CANCELLATION", StringComparison.OrdinalIgnoreCase) || string.Equals(msg.status, "CANCELED", StringComparison.OrdinalIgnoreCase))
                        {
                            // A cancellation is recognised by type or by status; a partly filled
                            // order stays visible as a frozen Cancelled row so its fill remains on
                            // screen, others are removed.
                            if (existing != null)
                            {
                                // Mantém ordens em mercado parcialmente preenchidas (e em cancelamento) no UI como Cancelled
                                if (HasPartialFill(existing))
                                {
                                    existing.CanCancel = false;
                                    existing.Status = "Cancelled";
                                }
                                else
                                {
                                    list.Remove(existing);
                                }
                            }
                            // Always mark as recently closed so REST or a stale late WS can't re-insert it
                            _recentlyClosedOrders.TryAdd(msg.id, DateTime.UtcNow);
                            _isOrderBookDirty = true;
                        }
                    }
                    else if (msg.event_type == "trade")
                    {
                        // Any trade event, ours or not, stamps both times, which puts REST
                        // position answers under the 30 s and 300 s guards.
                        _lastOrderMatchTime = DateTime.Now;
                        _lastManualTradeTime = DateTime.Now;
                        string walletAddress = config?.WalletAddress;
                        string tradeUserApiKey = config?.ApiKey;

                        // Cache IDs BEFORE the loop so removals inside don't affect the next iteration
                        var buyOrderIds = new HashSet<string>(BuyOrders.Where(o => o.CanCancel).Select(o => o.Id));
                        var sellOrderIds = new HashSet<string>(SellOrders.Where(o => o.CanCancel).Select(o => o.Id));

                        // Inspect detailed maker orders inside the trade to figure out individual fill quantities,
                        // especially on multi-wallet fills where the 'owner' field isn't present yet.
                        if (msg.maker_orders != null)
                        {
                            // Each maker order is judged on its own, so a trade that matched
                            // several of the user's orders applies each fill separately.
                            foreach (var mo in msg.maker_orders)
                            {
                                // Ours when the order id is one of our cancellable orders, or when
                                // maker_address or owner equals the wallet address or the API key,
                                // case-insensitively.
                                bool involvedInThis = !string.IsNullOrEmpty(mo.order_id) && (buyOrderIds.Contains(mo.order_id) || sellOrderIds.Contains(mo.order_id));
                                if (!involvedInThis && !string.IsNullOrEmpty(walletAddress))
                                {
                                    involvedInThis = string.Equals(mo.maker_address, walletAddress, StringComparison.OrdinalIgnoreCase) ||
                                                     string.Equals(mo.owner, walletAddress, StringComparison.OrdinalIgnoreCase);
                                }
                                if (!involvedInThis && !string.IsNullOrEmpty(tradeUserApiKey))
                                {
                                    involvedInThis = string.Equals(mo.maker_address, tradeUserApiKey, StringComparison.OrdinalIgnoreCase) ||
                                                     string.Equals(mo.owner, tradeUserApiKey, StringComparison.OrdinalIgnoreCase);
                                }

                                // Only fills on this ladder's token change anything here.
                                if (string.Equals(mo.asset_id, _targetAssetId, StringComparison.OrdinalIgnoreCase) && involvedInThis)
                                {
                                    // compositeId keys the fill itself, so two of our orders
                                    // filled by one trade both count; stateKey adds the status so
                                    // each status is logged once. Example: trade T fills order O
                                    // as MATCHED then CONFIRMED: the first event applies the fill,
                                    // the second only logs a status update, and a repeated
                                    // CONFIRMED is ignored.
                                    string compositeId = msg.id + "_" + mo.order_id;
                                    string stateKey = compositeId + ":" + msg.status;
                                    bool isFirstOccurrence = _processedTradeIds.TryAdd(compositeId, DateTime.UtcNow);
                                    bool isNewStatus = _processedTradeIds.TryAdd(stateKey, DateTime.UtcNow);

                                    if (isFirstOccurrence)
                                    {
                                        // Recording the bare trade id too makes the taker branch
                                        // below see this trade as already applied.
                                        _processedTradeIds.TryAdd(msg.id, DateTime.UtcNow); // safeguard simple id too
                                        Logger.Log($"[USER WS] OUR MAKER FILL (FIRST): composite={compositeId} Status={msg.status}");
                                        // The order matters: history first (it may also adjust
                                        // OriginalSize), then the position, then the order's
                                        // remaining size, which can mark it Matched.
                                        InjectTradeHistory(compositeId, mo.price, mo.matched_amount, mo.side, mo.order_id);
                                        OptimisticallyUpdatePosition(mo.side, mo.price, mo.matched_amount);
                                        SubtractTradeFromActiveOrder(mo.order_id, mo.side, mo.matched_amount);

                                        // A correção "live price" usa o PREÇO DA EXECUÇÃO da nossa ordem (maker fill),
                                        // pois esse é o preço de referência do mercado no momento do fill.
                                        if (CurrentPosition != null && !string.IsNullOrEmpty(mo.price))
                                        {
                                            if (decimal.TryParse(mo.price, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal execDec))
                                            {
                                                // Prices above 1 are read as cents, e.g. 73 becomes
                                                // 0.73, the same rule OptimisticallyUpdatePosition
                                                // applies.
                                                CurrentPosition.CurrentPrice = execDec > 1m ? execDec / 100m : execDec;
                                            }
                                        }
                                    }
                                    else if (isNewStatus)
                                    {
                                        // Status mudou (MATCHED→CONFIRMED→MINED): apenas registra, sem reprocessar
                                        // InjectTradeHistory/PnL para evitar duplicar a posição.
                                        Logger.Log($"[USER WS] Maker trade status update (ignoring P/L reprocess): {compositeId} NewStatus={msg.status}");
                                    }
                                    else
                                    {
                                        Logger.Log($"[USER WS] Duplicate maker event fully ignored: {stateKey}");
                                    }
                                }
                            }
                        }

                        // Ours when taker_order_id is one of our cancellable orders, or owner or
                        // trade_owner equals the wallet address or the API key.
                        bool involvedInTaker = !string.IsNullOrEmpty(msg.taker_order_id) && (buyOrderIds.Contains(msg.taker_order_id) || sellOrderIds.Contains(msg.taker_order_id));
                        if (!involvedInTaker && !string.IsNullOrEmpty(walletAddress))
                        {
                            involvedInTaker = string.Equals(msg.owner, walletAddress, StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(msg.trade_owner, walletAddress, StringComparison.OrdinalIgnoreCase);
                        }
                        if (!involvedInTaker && !string.IsNullOrEmpty(tradeUserApiKey))
                        {
                            involvedInTaker = string.Equals(msg.owner, tradeUserApiKey, StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(msg.trade_owner, tradeUserApiKey, StringComparison.OrdinalIgnoreCase);
                        }

                        if (involvedInTaker && string.Equals(msg.asset_id, _targetAssetId, StringComparison.OrdinalIgnoreCase))
                        {
                            // Taker fills are keyed by the bare trade id, which the maker branch
                            // also records, so a trade where we are both maker and taker is
                            // applied once. Unlike the maker branch, an empty status never counts
                            // as new.
                            string stateKey = msg.id + ":" + msg.status;
                            bool isFirstOccurrence = _processedTradeIds.TryAdd(msg.id, DateTime.UtcNow);
                            bool isNewStatus = !string.IsNullOrEmpty(msg.status) && _processedTradeIds.TryAdd(stateKey, DateTime.UtcNow);

                            if (isFirstOccurrence)
                            {
                                Logger.Log($"[USER WS] OUR TAKER FILL (FIRST): ID={msg.id} Side={msg.side} Price={msg.price} Size={msg.size} Status={msg.status}");
                                // Taker fills use the trade-level price, size and side.
                                InjectTradeHistory(msg.id, msg.price, msg.size, msg.side, msg.taker_order_id);
                                OptimisticallyUpdatePosition(msg.side, msg.price, msg.size);
                                SubtractTradeFromActiveOrder(msg.taker_order_id, msg.side, msg.size);

                                // A correção "live price" usa o PREÇO DA EXECUÇÃO da nossa ordem (taker fill),
                                // pois esse é o preço de referência do mercado no momento do fill
                                // (e será substituído pelo local price/bid/ask nos redraws subsequentes).
                                if (CurrentPosition != null && !string.IsNullOrEmpty(msg.price))
                                {
                                    if (decimal.TryParse(msg.price, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal execDec))
                                    {
                                        CurrentPosition.CurrentPrice = execDec > 1m ? execDec / 100m : execDec;
                                    }
                                }
                            }
                            else if (isNewStatus)
                            {
                                // Status update of an already processed trade: log only, no P/L reprocess.
                                Logger.Log($"[USER WS] Taker trade status update (ignoring P/L reprocess): ID={msg.id} NewStatus={msg.status}");
                            }
                            else
                            {
                                Logger.Log($"[USER WS] Duplicate taker event fully ignored: {stateKey}");
                            }
                        }
                    }


                    // Redraws right away on the UI thread instead of waiting for the render tick;
                    // order events returned early above skip this.
                    _isOrderBookDirty = true;
                    RefreshLadderFromOrderBook(); // Immediate UI update after local state mutation

                    if (msg.event_type == "trade")
                    {
                        // Marks the changed position to the book and refreshes row profit.
                        FastPnLUpdate();
                    }
                }));
            }
            catch (Exception ex)
            {
                FileLogger.LogError("ProcessUserWebSocketMessage", ex);
            }
        }

        /// <summary>
        /// Records a fill in the order grid and MyTrades. If the fill belongs to a listed order (by
        /// id, by a PENDING placeholder on that side within 0.1 of the price, or by a Matched row
        /// whose id ends with '_' + orderId), that row is adjusted and nothing is inserted.
        /// Otherwise a Matched, non-cancellable row with Size '0' goes to the top of its side and a
        /// Trade to MyTrades, each capped at 100 rows.
        /// </summary>
        private void InjectTradeHistory(string id, string price, string size, string side, string orderId = null)
        {
            var list = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase) ? BuyOrders : SellOrders;
            
            OpenOrder match = null;

            // Primary matching: by original orderID
            if (!string.IsNullOrEmpty(orderId))
            {
                lock (_ordersLock)
                {
                    match = BuyOrders.FirstOrDefault(o => o.Id == orderId) ??
                            SellOrders.FirstOrDefault(o => o.Id == orderId);

                    // Price + side fallback when actual orderId not found
                    if (match == null)
                    {
                        var sideList = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase) ? BuyOrders : SellOrders;
                        decimal tradePrice = 0m;
                        decimal.TryParse(price, NumberStyles.Any, CultureInfo.InvariantCulture, out tradePrice);
                        // Placeholders still named PENDING_ are matched while the server id hasn't
                        // replaced them; a trade price that doesn't parse stays 0 and matches the
                        // first placeholder on that side.
                        match = sideList.FirstOrDefault(o =>
                            o.Id.Contains("PENDING") &&
                            (tradePrice == 0m || Math.Abs(o.NumericPrice - tradePrice) < 0.1m));
                        if (match != null)
                            Logger.Log($"[Match] Resolved PENDING order via Price/Side fallback: {match.Id}");
                    }
                }

                if (match == null)
                {
                    // Compatibility: unwrap any stale matched entry with compositeId suffix
                    lock (_ordersLock)
                    {
                        match = BuyOrders.FirstOrDefault(o => o.Status == "Matched" && o.Id.EndsWith("_" + orderId))
                             ?? SellOrders.FirstOrDefault(o => o.Status == "Matched" && o.Id.EndsWith("_" + orderId));
                    }
                }

                if (match != null)
                {
                    // Select the correct side where the match was found
                    list = BuyOrders.Contains(match) ? BuyOrders : SellOrders;

                    // The side list was re-chosen from where the row was found, which can differ
                    // from the fill's side. A still-resting order only gets OriginalSize seeded
                    // from Size; SubtractTradeFromActiveOrder reduces its remaining size
                    // afterwards.
                    if (match.CanCancel)
                    {
                        // (A) PARTIAL FILL CASE (Order remains active on the order book)
                        // If OriginalSize is missing or invalid, it acts as a baseline synchronization.
                        if (string.IsNullOrEmpty(match.OriginalSize) || match.OriginalSize == "0")
                        {
                            match.OriginalSize = match.Size;
                        }
                    }
                    else
                    {
                        // (B) COMPLETE FILL CASE (Order has been removed from order book as Matched)
                        if (double.TryParse(match.OriginalSize, NumberStyles.Any, CultureInfo.InvariantCulture, out double origSize) && 
                            double.TryParse(size, NumberStyles.Any, CultureInfo.InvariantCulture, out double currentMatchedSize))
                        {
                            // For a finished order the fill is added to OriginalSize: OriginalSize
                            // 5 and a fill of 3 give '8.0000'.
                            match.OriginalSize = (origSize + currentMatchedSize).ToString("F4", CultureInfo.InvariantCulture);
                        }
                    }
                    return; // ORDER UPDATED IN UI, NO DUPLICATE OR INJECTION!
                }
            }

            // Fallback: Check for existing pending trades by ID to avoid duplicates
            if (list.Any(o => o.Id == id && !o.CanCancel)) return;

            // Create new order entry for this trade (Display as Completed/History)
            var newOrder = new OpenOrder
            {
                Id = id,
                AssetId = _targetAssetId,
                Price = price,
                Size = "0", // Ensures UI and Cancel button know it's closed
                OriginalSize = size,
                Side = side,
                Market = CurrentMarket?.ConditionId,
                CanCancel = false, // Completed already
                Status = "Matched",
                CreationTime = DateTime.Now
            };

            // New history rows go to the top of the side's grid.
            list.Insert(0, newOrder);

            // Also add to main trade history grid
            var myTradeEntry = new Trade
            {
                Id = id,
                Market = CurrentMarket?.ConditionId,
                AssetId = _targetAssetId,
                Price = price,
                Size = size,
                Side = side,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                TraderSide = "WS_MATCH"
            };

            // MyTrades is deduplicated by trade id and trimmed from the end, where the oldest
            // inserts sit, to 100 rows.
            if (!MyTrades.Any(t => t.Id == id))
            {
                MyTrades.Insert(0, myTradeEntry);
                if (MyTrades.Count > 100) MyTrades.RemoveAt(MyTrades.Count - 1);
            }

            while (list.Count > 100) list.RemoveAt(list.Count - 1);
        }

        /// <summary>
        /// Removes a still-cancellable order from one side by id; Matched or Cancelled rows stay.
        /// </summary>
        private void RemoveActiveOrder(string orderId, string side)
        {
            if (string.IsNullOrEmpty(orderId)) return;

            var list = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase) ? BuyOrders : SellOrders;

            var target = list.FirstOrDefault(o => o.Id == orderId && o.CanCancel);
            if (target != null)
            {
                list.Remove(target);
            }
        }

        /// <summary>
        /// Applies one fill to CurrentPosition without waiting for REST. With no position it
        /// creates one at the fill price unless a close is expected or the lockout blocks that
        /// direction. With a position it adds the signed fill, clamped so a closing fill stops at
        /// zero, updates the average on same-direction fills, counts down a close intent and clears
        /// the position when fewer than 0.51 shares remain. A price or size that doesn't parse
        /// changes nothing.
        /// </summary>
        private void OptimisticallyUpdatePosition(string side, string priceStr, string sizeStr)
        {
            if (!decimal.TryParse(priceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal priceDec)) return;
            if (!decimal.TryParse(sizeStr, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sizeDec)) return;

            // Normalize price to [0,1] in case the source sends cents (e.g. 73.0 instead of 0.73)
            if (priceDec > 1m) priceDec = priceDec / 100m;

            if (CurrentPosition == null)
            {
                // Backstop: se uma expectativa de fechamento está ativa e a posição é null,
                // qualquer StatusMsg residual da venda não deve recriar a posição como fantasma.
                if (_isExpectingPositionClose) return;

                // Initialize position optimistically if missing
                decimal freshSignedSize = side.ToUpper() == "BUY" ? sizeDec : -sizeDec;

                // FLASH GUARD (Close Lockout): se posição é null mas estamos em lockout
                // e o trade WS chega no MESMO sentido do que acabamos de limpar, é ghost — descarta.
                if (IsInCloseLockout())
                {
                    int freshSign = Math.Sign(freshSignedSize);
                    if (freshSign != 0 && freshSign == Math.Sign(_lastClearedDirectionSign))
                    {
                        Logger.Log($"[PnL Lockout] BLOCKED WS create — signedSize={freshSignedSize:F4} same direction as cleared (suspect ghost fill)");
                        return;
                    }
                }

                // A new position starts with both average and current price at the fill price; in
                // a fee-bearing market, a BUY fill's fee shares are added to _wsEntryFeeShares
                // right after.
                CurrentPosition = new Position
                {
                    AssetId = _targetAssetId,
                    Size = freshSignedSize,
                    AvgPrice = priceDec,
                    CurrentPrice = priceDec // Evitar PnL fictício no instante do preenchimento
                };

                // Acumula fee em shares se fee habilitado (dinâmica via metadata ou flat)
                if (side.ToUpper() == "BUY" && (_marketFeeInfo.IsDynamic || _marketFeeInfo.FlatBps > 0))
                    _wsEntryFeeShares += _marketFeeInfo.CalculateFeeShares(sizeDec, priceDec);

                _isExpectingPositionClose = false;
            }
            else
            {
                decimal currentSize = CurrentPosition.Size;
                decimal currentAvg = CurrentPosition.AvgPrice;

                // BUY adds shares and any other side subtracts, so a SELL of 5 against 20 gives
                // 15, and a SELL of 5 with no position creates -5.
                decimal incomingSignedSize = side.ToUpper() == "BUY" ? sizeDec : -sizeDec;

                // --- CLAMP GUARD: Prevent Double-Inversion Inflation ---
                // If we are selling (incoming < 0) while holding a LONG (currentSize > 0),
                // or buying (incoming > 0) while holding a SHORT (currentSize < 0),
                // we should never DOUBLE the size by flipping directly. We clamp to exact current size.
                if (currentSize > 0 && incomingSignedSize < 0 && Math.Abs(incomingSignedSize) > currentSize)
                {
                    // Example: long 10 and a SELL fill of 15 count as -10, so newSize is 0 and the
                    // position is cleared instead of turning into a 5-share short.
                    incomingSignedSize = -currentSize;
                }
                else if (currentSize < 0 && incomingSignedSize > 0 && incomingSignedSize > Math.Abs(currentSize))
                {
                    incomingSignedSize = Math.Abs(currentSize);
                }

                decimal newSize = currentSize + incomingSignedSize;

                Logger.Log($"[PnL Debug] Optimistic Update: {currentSize} @ {currentAvg} -> Add {incomingSignedSize} @ {priceDec} => Result {newSize}");

                // A closing fill is one that reduces the absolute size.
                bool isClosingFill = (currentSize > 0 && incomingSignedSize < 0) || (currentSize < 0 && incomingSignedSize > 0);

                // FLASH GUARD (Close Intent): if user has a pending close intent, count down on fills.
                if (_pendingFullCloseShares > 0m)
                {
                    // The 60 s timeout is checked only when a fill arrives; an expired intent is
                    // dropped and this fill is handled normally below.
                    TimeSpan elapsed = DateTime.Now - _pendingFullCloseSetAt;
                    if (elapsed.TotalSeconds > INTENT_TIMEOUT_SECONDS)
                    {
                        Logger.Log($"[PnL Intent] Timeout expired ({INTENT_TIMEOUT_SECONDS}s) — discarding stale intent of {_pendingFullCloseShares:F4} shares");
                        _pendingFullCloseShares = 0m;
                    }
                    else if (isClosingFill)
                    {
                        _pendingFullCloseShares -= Math.Abs(incomingSignedSize);
                        Logger.Log($"[PnL Intent] Decrement: -{Math.Abs(incomingSignedSize):F4} → pending={_pendingFullCloseShares:F4}");
                        if (_pendingFullCloseShares <= INTENT_CLOSE_DUST) // tolerance for sub-share dust + rounding
                        {
                            // Returns before the redraw and before the WS freshness fields are
                            // set; ClearPnLState has already cleared row profit on the UI thread.
                            Logger.Log($"[PnL Intent] Full close intent satisfied — forcing ClearPnLState (remainder ignored: {newSize:F4})");
                            _pendingFullCloseShares = 0m;
                            ClearPnLState();
                            _isExpectingPositionClose = true;
                            return;
                        }
                    }
                }

                // If new position is near zero, clear state directly
                if (Math.Abs(newSize) < 0.51m)
                {
                    // Under 0.51 shares counts as closed: long 10.3 with a SELL of 9.8 leaves 0.5,
                    // which is cleared as dust.
                    Logger.Log("[PnL Debug] Position Fully Closed (Optimistic with Dust Filter)");
                    ClearPnLState();
                    _isExpectingPositionClose = true;
                }
                else
                {
                    // Calculate updated weighted average cost basis ONLY if the position is not decreasing into a signal flip
                    if ((currentSize >= 0 && incomingSignedSize >= 0) || (currentSize <= 0 && incomingSignedSize <= 0))
                    {
                        // Broadening or creating in the same direction
                        decimal totalCost = (Math.Abs(currentSize) * currentAvg) + (Math.Abs(incomingSignedSize) * priceDec);
                        // Example: long 10 @ 0.40 and a BUY of 5 @ 0.46 give cost 4.00 + 2.30 =
                        // 6.30 over 15 shares, an average of 0.42.
                        CurrentPosition.AvgPrice = totalCost / Math.Abs(newSize);
                        _isExpectingPositionClose = false;
                    }
                    else if ((currentSize > 0 && newSize < 0) || (currentSize < 0 && newSize > 0))
                    {
                        // Signal flip: Position sign changed completely. Reset cost basis to current fill price!
                        CurrentPosition.AvgPrice = priceDec;
                        _isExpectingPositionClose = false;
                    }
                    // else: Decreasing in same direction or closing non-reverse. AvgPrice stays constant.

                    // Commit new optimistic size
                    CurrentPosition.Size = newSize;

                    // Acumula fee em shares quando o incoming BUY é entrada ou expansão LONG
                    if (side.ToUpper() == "BUY" && (_marketFeeInfo.IsDynamic || _marketFeeInfo.FlatBps > 0))
                    {
                        if (incomingSignedSize > 0) // Confirmed entry or expansion LONG
                        {
                            _wsEntryFeeShares += _marketFeeInfo.CalculateFeeShares(sizeDec, priceDec);
                        }
                    }
                }

                // Stamps a match so REST position answers stay under the 300 s guard.
                _lastOrderMatchTime = DateTime.Now;
            }

            // Runs from inside the UI-thread work of ProcessUserWebSocketMessage, where
            // Dispatcher.Invoke executes the action directly.
            Application.Current.Dispatcher.Invoke(() =>
            {
                RecalculateRowPnLValues();
                FastPnLUpdate();
            });
            // Marks stream position data as fresh for the 15 s checks in FetchPositions and the
            // fallback timer.
            _hasWsPositionData = true;
            _wsPositionLastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Checks if an order has a partial fill compared to its original size.
        /// Returns true if OriginalSize is defined, larger than current Size, greater than zero.
        /// </summary>
        private bool HasPartialFill(OpenOrder o)
        {
            if (o == null) return false;
            // Example: OriginalSize '10' and Size '4' give true; Size '10', or either field
            // failing to parse, gives false.
            return double.TryParse(o.OriginalSize, NumberStyles.Any, CultureInfo.InvariantCulture, out double orig) &&
                   double.TryParse(o.Size, NumberStyles.Any, CultureInfo.InvariantCulture, out double current) &&
                   (orig - current) > 0.0001;
        }

        /// <summary>
        /// Reduces the remaining Size of the order a fill belongs to, falling back to the first
        /// PENDING_ placeholder on that side when the id isn't listed. Example: Size 10 and a fill
        /// of 4 give '6.0000'; a fill of 10 gives '0', marks the row Matched, disables cancel and
        /// clears any close-target highlight.
        /// </summary>
        private void SubtractTradeFromActiveOrder(string orderId, string side, string amountStr)
        {
            if (string.IsNullOrEmpty(orderId)) return;

            OpenOrder match = null;
            lock (_ordersLock)
            {
                match = BuyOrders.FirstOrDefault(o => o.Id == orderId) ??
                        SellOrders.FirstOrDefault(o => o.Id == orderId);

                // Side fallback for subtraction when actual orderId not found
                if (match == null)
                {
                    var sideList = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase) ? BuyOrders : SellOrders;
                    match = sideList.FirstOrDefault(o =>
                        o.Id.Contains("PENDING") &&
                        string.Equals(o.Side, side, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        Logger.Log($"[Match] Subtract: Resolved PENDING order via Side fallback: {match.Id}");
                }
            }

            if (match != null && double.TryParse(match.Size, NumberStyles.Any, CultureInfo.InvariantCulture, out double currentSize) &&
                double.TryParse(amountStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double amountMatched))
            {
                // OriginalSize is seeded before the first subtraction so HasPartialFill can later
                // compare the two.
                if (string.IsNullOrEmpty(match.OriginalSize) || match.OriginalSize == "0")
                {
                    match.OriginalSize = match.Size;
                }

                double newSize = currentSize - amountMatched;
                // Remainders of 0.0001 or less display as '0' and count as fully filled.
                match.Size = newSize > 0.0001 ? newSize.ToString("F4", CultureInfo.InvariantCulture) : "0";

                // Finalize in UI Grid automatically if complete
                if (newSize <= 0.0001 && match.CanCancel)
                {
                    match.Status = "Matched";
                    match.CanCancel = false;
                    ClearLiquidationHighlights();
                }
            }
        }

        /// <summary>
        /// True while the window set by StartCloseLockout is still open, checked against local
        /// time.
        /// </summary>
        private bool IsInCloseLockout() => DateTime.Now < _closeLockoutUntil;

        /// <summary>
        /// Starts or restarts the 15 s window for the given direction; ClearPnLState passes the
        /// sign of the cleared size.
        /// </summary>
        private void StartCloseLockout(decimal directionSign)
        {
            _lastClearedDirectionSign = directionSign;
            _closeLockoutUntil = DateTime.Now.AddSeconds(CLOSE_LOCKOUT_SECONDS);
            Logger.Log($"[PnL Lockout] STARTED — direction={directionSign:+0;-0;0}, until={_closeLockoutUntil:HH:mm:ss.fff}, blocking creates with size < {CLOSE_LOCKOUT_MIN_SIZE}");
        }

        /// <summary>
        /// Ends the window early; ExecuteOrderDirectly calls it when the user places a new order so
        /// that order's own fills aren't rejected as ghosts.
        /// </summary>
        private void ReleaseCloseLockout(string reason)
        {
            if (!IsInCloseLockout()) return;
            Logger.Log($"[PnL Lockout] RELEASED — {reason}");
            _closeLockoutUntil = DateTime.MinValue;
            _lastClearedDirectionSign = 0m;
        }

        /// <summary>
        /// Zeroes the position everywhere: bumps the version so in-flight REST results are dropped,
        /// zeroes and nulls CurrentPosition and clears row profit on the UI thread, resets the fee
        /// and intent counters, then opens the lockout for the cleared direction.
        /// </summary>
        private void ClearPnLState()
        {
            Interlocked.Increment(ref _positionStateVersion); // INVALIDATES any in-flight REST/metadata result

            // Capture direction BEFORE zeroing (used for lockout window decision)
            decimal clearedSign = Math.Sign(CurrentPosition?.Size ?? 0m);

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (CurrentPosition != null)
                {
                    CurrentPosition.Size = 0m;
                    CurrentPosition.CashPnl = 0m;
                    CurrentPosition.PercentPnl = 0m;
                    CurrentPosition = null;
                }
                ClearLiquidationHighlights();
                // Zera imediatamente o PnL da linha na Ladder para não ficar com cor/valor residual
                // aguardando o próximo redraw (que pode demorar e exibir valor stale).
                if (LadderRows != null)
                {
                    foreach (var r in LadderRows) r.MyProfit = null;
                }
            });
            _wsEntryFeeShares = 0m; // Nova posição: zera o fee acumulado
            _pendingFullCloseShares = 0m; // Defensive: nunca mantém intent residual

            // FLASH GUARD (Close Lockout): ativa proteção temporal contra reassignment
            // do mesmo asset pelo REST/WS na mesma direção do que acabou de ser fechado.
            StartCloseLockout(clearedSign);
        }

        /// <summary>
        /// Calcula e envia a comissão da plataforma para DOIS wallets (25bps cada, 50bps total).
        /// </summary>
        private void TryCollectPlatformFee(decimal shares, decimal price, string source)
        {
            // Called after a successful order or close with the shares and price used. The amount
            // and dust check run on the caller's thread and the transfers on a pool thread that
            // isn't awaited, so order flow never waits for them. Example: 1 share at 0.03 gives
            // 0.000075 per recipient, under 0.0001, so nothing is sent.
            Logger.Log($"[Commission] === Entry from {source} | shares={shares:F4} price={price:F4} ===");
            // Fee por destinatário = 25bps do principal (shares × preço em USDC).
            // Exemplo: 3.4354 × 0.893 × 0.0025 = $0.0076890005 → enviado para CADA um dos 2 destinatários.
            decimal usdcFeePerRecipient = shares * price * FEE_PCT_PER_RECIPIENT;

            // Dust filter for very small fees
            if (usdcFeePerRecipient <= 0.0001m)
            {
                Logger.Log($"[Commission] ❌ Skipped — fee/destinatário ${usdcFeePerRecipient:F6} pUSD abaixo de 0.0001");
                return;
            }

            Logger.Log($"[Commission] ✅ Disparando {FEE_RECIPIENTS.Length}× {FEE_PCT_PER_RECIPIENT:P2}: shares={shares:F4} × price={price:F4} = ${usdcFeePerRecipient:F4} pUSD POR endereço");

            // Config is read once and captured; builder credentials fall back to the regular API
            // credentials when empty, and every value is trimmed with null becoming empty.
            var config = ConfigurationService.Current;
            Task.Run(async () =>
            {
                try
                {
                    var relayerKeys = new PolymarketKeys
                    {
                        ApiKey = config.ApiKey?.Trim() ?? "",
                        Secret = config.ApiSecret?.Trim() ?? "",
                        Passphrase = config.Passphrase?.Trim() ?? "",
                        PrivateKey = config.PrivateKey?.Trim() ?? "",
                        ProxyWallet = config.WalletAddress?.Trim() ?? "",
                        BuilderApiKey = string.IsNullOrEmpty(config.BuilderApiKey) ? (config.ApiKey?.Trim() ?? "") : config.BuilderApiKey.Trim(),
                        BuilderSecret = string.IsNullOrEmpty(config.BuilderSecret) ? (config.ApiSecret?.Trim() ?? "") : config.BuilderSecret.Trim(),
                        BuilderPassphrase = string.IsNullOrEmpty(config.BuilderPassphrase) ? (config.Passphrase?.Trim() ?? "") : config.BuilderPassphrase.Trim(),
                        Address = "" // AddressDerivation internal
                    };

                    var relayer = new PolymarketRelayerService();
                    relayer.OnLog = m => Logger.Log($"[Commission] {m}");

                    // Transfers go out one after another with the same per-recipient amount; a
                    // failure is logged and the next recipient is still tried, and failed
                    // transfers are not retried.
                    for (int i = 0; i < FEE_RECIPIENTS.Length; i++)
                    {
                        string recipient = FEE_RECIPIENTS[i];
                        try
                        {
                            string txHash = await relayer.SendUsdcTransferAsync(usdcFeePerRecipient, recipient, relayerKeys);
                            Logger.Log($"[Commission] ✅ SUCCESS {FEE_PCT_PER_RECIPIENT:P2} → {recipient} | tx: {txHash}");
                        }
                        catch (Exception feeEx)
                        {
                            Logger.Log($"[Commission] ❌ FAILED → {recipient}: {feeEx.Message}");
                            Logger.LogError("Platform Fee Collection Failed", feeEx);
                        }

                        // The 1.5 s pause runs only between transfers, not after the last one.
                        if (i < FEE_RECIPIENTS.Length - 1)
                        await Task.Delay(1500); // bounds transfer plus relayer response latency
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"[Commission] ❌ FAILED (setup): {ex.Message}");
                    Logger.LogError("Platform Fee Collection Failed", ex);
                }
            });
        }

        /// <summary>
        /// Resets every row's close-target highlight; Invoke blocks the caller until the UI thread
        /// has done it.
        /// </summary>
        private void ClearLiquidationHighlights()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (LadderRows != null)
                {
                    foreach (var r in LadderRows) r.IsLiquidationTarget = false;
                }
            });
        }

        /// <summary>
        /// True when the text parses to within half a cent of the price: '0.454' matches 0.45,
        /// '0.456' does not, and unparsable text matches nothing.
        /// </summary>
        private bool IsPriceMatch(string strPrice, decimal decPrice)
        {
            if (decimal.TryParse(strPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal normalPrice))
            {
                return Math.Abs(normalPrice - decPrice) < 0.005m;
            }
            return false;
        }


        /// <summary>
        /// Converts one snapshot's string levels to decimals and hands both sides to
        /// OrderBook.ProcessSnapshot.
        /// </summary>
        private void ApplyBookSnapshot(BookUpdate update)
        {
            var bids = new List<OrderBookLevel>();
            var asks = new List<OrderBookLevel>();

            if (update.bids != null)
            {
                foreach (var b in update.bids)
                {
                    bids.Add(new OrderBookLevel { Price = OrderBook.ParsePrice(b.price), Size = OrderBook.ParseSize(b.size) });
                }
            }
            if (update.asks != null)
            {
                foreach (var a in update.asks)
                {
                    asks.Add(new OrderBookLevel { Price = OrderBook.ParsePrice(a.price), Size = OrderBook.ParseSize(a.size) });
                }
            }

            _orderBook.ProcessSnapshot(bids, asks);
            _isOrderBookDirty = true;
        }

        /// <summary>
        /// Rebuilds the ladder from the book when dirty: snapshots the book, drops impossible and
        /// crossed levels, sums book and own resting sizes per cent, writes them onto the rows,
        /// refreshes the burst price sets, then recomputes depth, gap, best-exit and row PnL. Each
        /// caller here runs it on the UI thread.
        /// </summary>
        private void RefreshLadderFromOrderBook()
        {
            // The flag is cleared before reading, so a message arriving mid-rebuild sets it again
            // and is picked up by the next tick.
            if (!_isOrderBookDirty) return;
            _isOrderBookDirty = false;

            // The snapshot's dictionaries are edited by SanitizeSnapshot before aggregation.
            var snapshot = _orderBook.GetSnapshot();
            SanitizeSnapshot(snapshot);

            var buyDict = new Dictionary<decimal, decimal>();  // Back = BUY
            var sellDict = new Dictionary<decimal, decimal>(); // Lay = SELL

            // Aggregate user orders by price for O(1) lookup during UI update
            var userBuyDict = new Dictionary<decimal, double>();
            var userSellDict = new Dictionary<decimal, double>();

            // Orders are read under _ordersLock; only cancellable orders with positive price and
            // size count as resting size.
            lock (_ordersLock)
            {
                foreach (var o in BuyOrders)
                {
                    if (o.CanCancel && o.NumericPrice > 0 && o.NumericSize > 0)
                    {
                        // Rounding to the cent and clamping to 0.01–0.99 maps every price onto an
                        // existing row key.
                        decimal p = Math.Round(o.NumericPrice, 2);
                        if (p < 0.01m) p = 0.01m;
                        if (p > 0.99m) p = 0.99m;
                        if (!userBuyDict.ContainsKey(p)) userBuyDict[p] = 0;
                        userBuyDict[p] += o.NumericSize;
                    }
                }
                foreach (var o in SellOrders)
                {
                    if (o.CanCancel && o.NumericPrice > 0 && o.NumericSize > 0)
                    {
                        decimal p = Math.Round(o.NumericPrice, 2);
                        if (p < 0.01m) p = 0.01m;
                        if (p > 0.99m) p = 0.99m;
                        if (!userSellDict.ContainsKey(p)) userSellDict[p] = 0;
                        userSellDict[p] += o.NumericSize;
                    }
                }
            }

            // Update burst trigger price sets cached for real-time wipeout detection
            _myBuyPrices = new HashSet<decimal>(userBuyDict.Keys);
            _mySellPrices = new HashSet<decimal>(userSellDict.Keys);

            // Aggregate book volumes
            foreach (var b in snapshot.Bids)
            {
                decimal p = Math.Round(b.Key, 2);
                if (p < 0.01m) p = 0.01m;
                if (p > 0.99m) p = 0.99m;
                if (!buyDict.ContainsKey(p)) buyDict[p] = 0;
                buyDict[p] += b.Value;
            }
            foreach (var a in snapshot.Asks)
            {
                decimal p = Math.Round(a.Key, 2);
                if (p < 0.01m) p = 0.01m;
                if (p > 0.99m) p = 0.99m;
                if (!sellDict.ContainsKey(p)) sellDict[p] = 0;
                sellDict[p] += a.Value;
            }

            // Sentinels: -1 means no bid and 2.0 means no ask; RefreshFastMarketHighlights checks
            // maxBid > 0 and minAsk < 2.0 before using them.
            decimal localMaxBid = -1;
            decimal localMinAsk = 2.0m;

            foreach (var row in LadderRows)
            {
                decimal p = row.Price;

                // Row prices are exact cent decimals, so they match the rounded keys directly.
                decimal bVol = buyDict.ContainsKey(p) ? buyDict[p] : 0;
                // Raw shares per cent go to the row, which decides how they are displayed.
                row.SetRawVolume(bVol, isBackSide: true);
                if (bVol > 0 && p > localMaxBid) localMaxBid = p;

                decimal aVol = sellDict.ContainsKey(p) ? sellDict[p] : 0;
                row.SetRawVolume(aVol, isBackSide: false);
                if (aVol > 0 && p < localMinAsk) localMinAsk = p;

                // The user's own resting size per row, shown beside the book volume.
                row.MyBuySize = userBuyDict.ContainsKey(p) ? userBuyDict[p] : 0;
                row.MySellSize = userSellDict.ContainsKey(p) ? userSellDict[p] : 0;
            }

            // Inline update for cumulative depth, GAP and best PnL highlights
            RefreshFastMarketHighlights(localMaxBid, localMinAsk);
        }

        /// <summary>
        /// Computes cumulative notional on each side, marks the gap rows between best bid and best
        /// ask, and with more than half a share held marks the best exit row: the best bid for a
        /// long, the best ask for a short.
        /// </summary>
        private void RefreshFastMarketHighlights(decimal maxBid, decimal minAsk)
        {
            if (LadderRows == null) return;

            // Half a share is the same threshold row PnL and closing use.
            decimal posSize = CurrentPosition != null ? CurrentPosition.Size : 0m;
            bool hasLadderPos = Math.Abs(posSize) > 0.5m;

            // Cummulative check for Back depth (Sweeping to Buy)
            decimal cumB = 0;
            // Rows run from 0.01 upward, so walking backwards accumulates bids from the best bid
            // down; each row shows the dollars available from the best bid to that row. Example:
            // 100 shares at 0.50 then 200 at 0.49 show '$50' and '$148'; totals over 1000 show as
            // thousands, 1500 as '$1.5k'.
            for (int i = LadderRows.Count - 1; i >= 0; i--)
            {
                var row = LadderRows[i];
                if (row.Price > maxBid)
                {
                    row.CumulativeBack = "";
                    continue;
                }
                // Depth is notional: shares × the row's price.
                decimal vol = (row.BackVolume ?? 0) * row.Price;
                if (vol > 0 || cumB > 0)
                {
                    cumB += vol;
                    row.CumulativeBack = cumB > 1000 ? $"${cumB / 1000:0.0}k" : $"${cumB:0}";
                }
                else
                {
                    row.CumulativeBack = "";
                }
            }

            // Cummulative check for Lay depth (Sweeping to Sell)
            decimal cumL = 0;
            // Asks accumulate the same way from the best ask upward.
            foreach (var row in LadderRows)
            {
                if (row.Price < minAsk)
                {
                    row.CumulativeLay = "";
                }
                else
                {
                    decimal vol = (row.LayVolume ?? 0) * row.Price;
                    if (vol > 0 || cumL > 0)
                    {
                        cumL += vol;
                        row.CumulativeLay = cumL > 1000 ? $"${cumL / 1000:0.0}k" : $"${cumL:0}";
                    }
                    else
                    {
                        row.CumulativeLay = "";
                    }
                }

                // Gap rows exist only when both a bid and an ask are present.
                row.IsGap = maxBid > 0 && minAsk < 2.0m && row.Price > maxBid && row.Price < minAsk;

                if (hasLadderPos)
                {
                    if (posSize > 0)
                    {
                        // A long exits at the best bid, a short at the best ask, so that row is
                        // highlighted.
                        row.IsBestPnl = maxBid > 0 && row.Price == maxBid;
                    }
                    else
                    {
                        row.IsBestPnl = minAsk < 2.0m && row.Price == minAsk;
                    }
                }
                else
                {
                    row.IsBestPnl = false;
                }
            }

            // Re-calculate PnL values per level immediately to reflect push/snapshot gaps
            RecalculateRowPnLValues();
        }

        /// <summary>
        /// Writes on each row the profit the whole position would realise if closed at that price,
        /// net of the market fee, and flags the row or rows nearest the average. Example: long 100
        /// @ 0.40 at row 0.45 is 0.05 × 100 = 5.00 before fee, a short of the same size -5.00. Half
        /// a share or less, or an average outside (0.001, 0.999), leaves every row empty.
        /// </summary>
        private void RecalculateRowPnLValues()
        {
            if (LadderRows == null) return;

            // Snapshot pontual do estado da posição sob lock e render no UI thread.
            decimal posSize;
            decimal avgPrice;
            bool hasPos = false;
            // Size and average are read once, so every row uses the same pair even if a fill lands
            // mid-loop.
            lock (_ordersLock)
            {
                posSize = CurrentPosition != null ? CurrentPosition.Size : 0m;
                avgPrice = CurrentPosition != null ? CurrentPosition.AvgPrice : 0m;
                hasPos = Math.Abs(posSize) > 0.5m && avgPrice > 0.001m && avgPrice < 0.999m;
            }

            Action action = () =>
            {
                foreach (var row in LadderRows)
                {
                    decimal? rowProfit = null;
                    bool isEntry = false;

                    if (hasPos)
                    {
                        decimal testPrice = row.Price;
                        // The difference is signed by direction: a long gains when the row is
                        // above the average, a short when it is below.
                        decimal diff = posSize > 0 ? (testPrice - avgPrice) : (avgPrice - testPrice);
                        rowProfit = diff * Math.Abs(posSize);

                        if (_marketFeeInfo != null && (_marketFeeInfo.IsDynamic || _marketFeeInfo.FlatBps > 0))
                        {
                            if (posSize > 0)
                            {
                                // A long's fee is taken in USDC at the exit price; a short's fee
                                // is computed in shares and converted at the row price.
                                decimal feeUsdc = _marketFeeInfo.CalculateFeeUsdc(Math.Abs(posSize), testPrice);
                                rowProfit = rowProfit - feeUsdc;
                            }
                            else
                            {
                                decimal feeShares = _marketFeeInfo.CalculateFeeShares(Math.Abs(posSize), testPrice);
                                rowProfit = rowProfit - (feeShares * testPrice);
                            }
                        }

                        // The 0.0051 tolerance flags one row for an average of 0.423 (0.42, 0.003
                        // away) and both 0.42 and 0.43 for an average of 0.425.
                        isEntry = Math.Abs(row.Price - avgPrice) < 0.0051m;
                    }

                    row.MyProfit = rowProfit;
                    row.IsEntryPrice = isEntry;
                }
            };

            // Chamada síncrona quando já estamos no UI thread (caminho comum do timer); evita list-version exception
            // da ObservableCollection quando chamado de threads do WS.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, action);
            }
        }

        /// <summary>
        /// Removes entries from the snapshot's dictionaries before aggregation. First drops levels
        /// priced outside 0.001–0.999; then, if the best bid reaches the best ask, removes crossing
        /// bids where the user has no buy order and crossing asks where the user has no sell order.
        /// Example: bids 0.55 and 0.50, asks 0.52 and 0.60, no own orders: bid 0.55 and ask 0.52
        /// go, leaving 0.50 / 0.60.
        /// </summary>
        private void SanitizeSnapshot((Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks) snapshot)
        {
            // Step 1: Remove Corrupted / Zombie Parsing Spikes (e.g. 999724 shares)
            var badBids = snapshot.Bids.Where(k => k.Key < 0.001m || k.Key > 0.999m).Select(k => k.Key).ToList();
            // Out-of-range levels are removed from a copied key list, since a dictionary can't be
            // edited while it is enumerated.
            foreach (var bad in badBids) snapshot.Bids.Remove(bad);

            var badAsks = snapshot.Asks.Where(k => k.Key < 0.001m || k.Key > 0.999m).Select(k => k.Key).ToList();
            foreach (var bad in badAsks) snapshot.Asks.Remove(bad);

            // Step 2: Polymarket User Cancel Lag Filter
            // If there is an inverted/crossed spread (Max Bid >= Min Ask), cross-reference with our own open orders to prevent stale snapshots
            var keysB = snapshot.Bids.Keys.ToList();
            var keysA = snapshot.Asks.Keys.ToList();

            if (keysB.Count > 0 && keysA.Count > 0)
            {
                decimal maxBid = keysB.Max();
                decimal minAsk = keysA.Min();

                if (maxBid >= minAsk)
                {
                    var userBidPrices = new HashSet<decimal>(); // For the corrupt Best Bid
                    // Own prices here include every listed order on that side, whether pending,
                    // open, cancelled or matched.
                    foreach (var o in BuyOrders)
                    {
                        if (o.NumericPrice > 0) userBidPrices.Add(Math.Round(o.NumericPrice, 2));
                    }

                    var userAskPrices = new HashSet<decimal>(); // For the corrupt Best Ask
                    foreach (var o in SellOrders)
                    {
                        if (o.NumericPrice > 0) userAskPrices.Add(Math.Round(o.NumericPrice, 2));
                    }

                    // Erase corrupted BEST BID if we have NO buy orders open at that exact price level
                    // (We know the cancellation just arrived via WS and the HTTP Snapshot is stale)
                    var badBestBids = snapshot.Bids.Keys.Where(k => k >= minAsk && !userBidPrices.Contains(Math.Round(k, 2))).ToList();
                    foreach (var bad in badBestBids) snapshot.Bids.Remove(bad);

                    // Erase corrupted BEST ASK if we have NO sell orders open at that exact price level
                    var badBestAsks = snapshot.Asks.Keys.Where(k => k <= maxBid && !userAskPrices.Contains(Math.Round(k, 2))).ToList();
                    foreach (var bad in badBestAsks) snapshot.Asks.Remove(bad);
                }
            }
        }

        /// <summary>
        /// Empties the local book and every row's volume; the ladder stays empty until the next
        /// snapshot or deltas arrive. User orders and the position are left as they are.
        /// </summary>
        private void ExecuteFlushBook()
        {
            Logger.Log("[Ladder] Manual Flush Triggered.");
            // OrderBook.Clear drops all levels of both sides.
            _orderBook.Clear();

            // Clear ladder volumes
            foreach (var row in LadderRows)
            {
                row.SetRawVolume(0m, true);
                row.SetRawVolume(0m, false);
            }
            // The next tick redraws from the empty book, which also clears depth, gap and
            // best-exit marks.
            _isOrderBookDirty = true;

            DebugStatus = LanguageService.GetString("Str_BookFlushed");
        }

        /// <summary>
        /// Resets the order lists, pending cancellations, position and timing guards, then after
        /// 100 ms reloads orders and positions from REST.
        /// </summary>
        private async void FlushBook(object parameter)
        {
            // Force full refresh of state
            DebugStatus = "Flushing OrderBook & State...";

            // Clear local memory instantly for UI feedback
            Application.Current.Dispatcher.Invoke(() =>
            {
                BuyOrders.Clear();
                SellOrders.Clear();
                // Clearing pending cancellations lets the REST reload re-add orders whose cancel
                // was still in flight.
                _pendingCancellations.Clear();
                CurrentPosition = null;
            });

            // With the timing guards reset, the REST answers below may replace or clear the
            // position at once.
            _lastOrderMatchTime = DateTime.MinValue;
            _lastManualTradeTime = DateTime.MinValue;
            _isExpectingPositionClose = false;

            try
            {
                // Forcing the flag off lets the following RefreshMyOrders run even if another
                // refresh is still in flight.
                _isRefreshingOrders = false; // Reset guard

                // Wait 100ms for server propagation
                await Task.Delay(100);

                RefreshMyOrders();
                FetchPositions(); // Also ensure position is clean

                DebugStatus = "State Flushed.";
            }
            catch (Exception ex)
            {
                DebugStatus = "Flush Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds 99 rows from 0.01 to 0.99 in decimal cent steps; decimal addition keeps every
        /// price an exact cent, so dictionary lookups by row price hit.
        /// </summary>
        private void GenerateLadder()
        {
            LadderRows.Clear();
            for (decimal p = 0.01m; p <= 0.99m; p += 0.01m)
            {
                LadderRows.Add(new LadderRow { Price = p });
            }

            // Recalculate PnL for all newly created rows if position exists
            if (CurrentPosition != null) RecalculateRowPnLValues();
        }

        private bool _isGameConnected;
        /// <summary>
        /// Shows whether the user stream is up; every set is also logged.
        /// </summary>
        public bool IsGameConnected
        {
            get => _isGameConnected;
            set
            {
                _isGameConnected = value;
                OnPropertyChanged("IsGameConnected");
                Logger.Log($"[Ladder] IsGameConnected property SET to {value}");
            }
        }

        private bool _isOrderBookConnected;
        /// <summary>
        /// Shows whether the market stream is up.
        /// </summary>
        public bool IsOrderBookConnected
        {
            get => _isOrderBookConnected;
            set
            {
                _isOrderBookConnected = value;
                OnPropertyChanged("IsOrderBookConnected");
            }
        }

        public string MarketLiquidity => CurrentMarket?.Liquidity == null
            ? LanguageService.GetString("Str_TotalLiq") + "$--"
            : $"{LanguageService.GetString("Str_TotalLiq")}${CurrentMarket.Liquidity:N0}";

        private string _debugStatus;
        /// <summary>
        /// Single status line shared by every operation in this ladder; the latest write wins,
        /// including writes from the cancel retry loop on a pool thread.
        /// </summary>
        public string DebugStatus
        {
            get => _debugStatus;
            set
            {
                _debugStatus = value;
                OnPropertyChanged("DebugStatus");
            }
        }

        private string _gameTimeStatus;
        public string GameTimeStatus
        {
            get => _gameTimeStatus;
            set
            {
                _gameTimeStatus = value;
                OnPropertyChanged("GameTimeStatus");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// _timer updates the game clock every second, _uiThrottleTimer redraws the ladder,
        /// _fallbackTimer polls REST every 60 s; StartTimer starts all three and Close stops them.
        /// </summary>
        private DispatcherTimer _timer;
        private DispatcherTimer _uiThrottleTimer;
        private DispatcherTimer _fallbackTimer;

        private ObservableCollection<OpenOrder> _buyOrders = new ObservableCollection<OpenOrder>();
        /// <summary>
        /// Grid of the user's BUY rows, newest first: placeholders, open orders, frozen cancelled
        /// orders and matched fills. REST reconciliation, user events, CancelOrder and order
        /// placement all write it.
        /// </summary>
        public ObservableCollection<OpenOrder> BuyOrders
        {
            get => _buyOrders;
            set
            {
                _buyOrders = value;
                OnPropertyChanged("BuyOrders");
            }
        }
        private ObservableCollection<OpenOrder> _sellOrders = new ObservableCollection<OpenOrder>();
        public ObservableCollection<OpenOrder> SellOrders
        {
            get => _sellOrders;
            set
            {
                _sellOrders = value;
                OnPropertyChanged("SellOrders");
            }
        }
        private ObservableCollection<Trade> _myTrades = new ObservableCollection<Trade>();
        /// <summary>
        /// Trade history grid, rebuilt by each REST refresh and prepended by stream fills.
        /// </summary>
        public ObservableCollection<Trade> MyTrades
        {
            get => _myTrades;
            set
            {
                _myTrades = value;
                OnPropertyChanged("MyTrades");
            }
        }

        /// <summary>
        /// _isRefreshingOrders is RefreshMyOrders' single-run flag. _pendingCancellations holds ids
        /// the user cancelled: SyncSide skips them when upserting and removes or freezes them once
        /// REST no longer lists them.
        /// </summary>
        private bool _isRefreshingOrders = false;
        private readonly ConcurrentDictionary<string, bool> _pendingCancellations = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Throttled version: skips refresh if ANY call happened within the last 3 seconds,
        /// preventing the WebSocket message flood causing UI freeze.
        /// </summary>
        private async Task RefreshMyOrdersThrottledAsync()
        {
            if ((DateTime.Now - _lastOrdersRefreshTime).TotalSeconds < 3) return;
            // WaitAsync(0) returns false at once when another refresh holds the slot, so
            // overlapping calls are dropped rather than queued.
            if (!await _ordersRefreshSemaphore.WaitAsync(0)) return; // Already running → skip

            // Stamped before the work, so the 3 s window counts from the start of the previous
            // refresh.
            _lastOrdersRefreshTime = DateTime.Now;
            try
            {
                Logger.Log("[LadderViewModel] RefreshMyOrdersThrottledAsync: iniciando refresh paralelo de ordens/trades.");
                await DoRefreshOrdersAndTradesAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("RefreshMyOrdersThrottledAsync", ex);
            }
            finally
            {
                _ordersRefreshSemaphore.Release();
            }
        }

        /// <summary>
        /// Fire-and-forget refresh guarded by a plain flag with no time throttle: calls made while
        /// one runs return immediately. Exceptions are logged and the flag is reset in finally.
        /// </summary>
        private async void RefreshMyOrders()
        {
            if (_isRefreshingOrders) return;
            _isRefreshingOrders = true;

            try
            {
                await DoRefreshOrdersAndTradesAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("RefreshMyOrders", ex);
            }
            finally
            {
                _isRefreshingOrders = false;
            }
        }

        /// <summary>
        /// Fetches open orders and maker and taker trades for this token in parallel, then on the
        /// UI thread rebuilds MyTrades from the unique trades and reconciles each side's grid:
        /// placeholders expire after 2 s or give way to a matching REST order, orders REST no
        /// longer lists are removed or frozen, incoming orders are upserted without undoing a
        /// Matched state, and fills missing from both lists are added as Matched rows.
        /// </summary>
        private async Task DoRefreshOrdersAndTradesAsync()
        {
            Logger.Log($"[LadderViewModel] RefreshMyOrders Triggered for Market: {CurrentMarket?.ConditionId ?? "NULL"}");
            if (CurrentMarket == null || string.IsNullOrEmpty(CurrentMarket.ConditionId)) return;

            // Fetch open orders plus maker and taker trades concurrently
            Logger.Log($"[LadderViewModel] Calling GetOpenOrdersAsync for Asset: {_targetAssetId}...");

            var taskOrders = _api.GetOpenOrdersAsync(null, _targetAssetId);
            var taskMaker = _api.GetTradesAsync(null, _targetAssetId, "maker");
            var taskTaker = _api.GetTradesAsync(null, _targetAssetId, "taker");

            // If any of the three requests throws, WhenAll rethrows and the whole reconciliation
            // is skipped; the exception reaches the callers' catch blocks.
            await Task.WhenAll(taskOrders, taskMaker, taskTaker);

            // The tasks have completed after WhenAll, so reading Result doesn't block.
            string jsonOrders = taskOrders.Result;
            string jsonMaker = taskMaker.Result;
            string jsonTaker = taskTaker.Result;

            // Error text returned instead of thrown only sets the status; the parsing step below
            // skips such text and leaves incomingOrders empty.
            if (jsonOrders.StartsWith("Error") || jsonOrders.Contains("\"error\"") || jsonOrders.Contains("Unauthorized"))
            {
                DebugStatus = $"Orders Error: {jsonOrders.Substring(0, Math.Min(30, jsonOrders.Length))}";
            }

            Logger.Log($"[LadderViewModel] Maker Trades: '{jsonMaker}'");
            Logger.Log($"[LadderViewModel] Taker Trades: '{jsonTaker}'");

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Compose incoming orders safely from both REST API formats
                var incomingOrders = new List<OpenOrder>();
                if (!string.IsNullOrEmpty(jsonOrders) && !jsonOrders.StartsWith("Error") && !jsonOrders.Contains("\"error\""))
                {
                    try
                    {
                        // Accepts both a bare JSON array and a wrapper object with a data list;
                        // wrapper entries without an id are dropped.
                        if (jsonOrders.TrimStart().StartsWith("["))
                        {
                            incomingOrders = JsonConvert.DeserializeObject<List<OpenOrder>>(jsonOrders) ?? new List<OpenOrder>();
                        }
                        else
                        {
                            var root = JsonConvert.DeserializeObject<RootOrderResponse>(jsonOrders);
                            if (root?.Data != null) incomingOrders = root.Data.Where(x => !string.IsNullOrEmpty(x.Id)).ToList();
                        }
                    }
                    catch (Exception orderEx) { Logger.Log("Error Parsing Orders: " + orderEx.Message); }
                }

                // Compose incoming trades safely
                var combinedTrades = new List<Trade>();
                // Maker and taker lists can hold the same trade; GroupBy on Id keeps the first
                // copy.
                ParseTradesJson(jsonMaker, combinedTrades);
                ParseTradesJson(jsonTaker, combinedTrades);

                // Distinct trades by Id (prevent any cross-endpoint duplicates)
                var distinctTrades = combinedTrades
                    .GroupBy(t => t.Id)
                    .Select(g => g.First())
                    .ToList();

                // MyTrades is rebuilt from scratch on every refresh, ordered by Timestamp
                // descending.
                MyTrades.Clear();
                foreach (var t in distinctTrades.OrderByDescending(x => x.Timestamp))
                {
                    MyTrades.Add(t);
                }

                // Grace period entries younger than 10 seconds
                var activeClosed = _recentlyClosedOrders
                    .Where(kv => (DateTime.UtcNow - kv.Value).TotalSeconds < 10)
                    .Select(kv => kv.Key)
                    .ToList();

                // Purgar _recentlyClosedOrders de IDs expirados para evitar memory leak infinito
                foreach (var oldId in _recentlyClosedOrders.Keys.ToList())
                {
                    if (!activeClosed.Contains(oldId))
                    {
                        _recentlyClosedOrders.TryRemove(oldId, out _);
                    }
                }

                // Reconciles one side's grid with the REST data; runs on the UI thread and edits
                // uiList in place.
                void SyncSide(ObservableCollection<OpenOrder> uiList, string targetSide)
                {
                    // Incoming orders for this side, minus ids whose cancellation arrived on the
                    // stream within the last 10 s.
                    var combinedIncoming = incomingOrders
                        .Where(o => string.Equals(o.Side, targetSide, StringComparison.OrdinalIgnoreCase) && !activeClosed.Contains(o.Id))
                        .ToList();

                    // Reconstruct OriginalSize from matched fragments of each active order
                    foreach (var o in combinedIncoming)
                    {
                        // OriginalSize is rebuilt as the remaining size plus every trade whose
                        // maker or taker order id is this order: REST size 6 with trades of 3 and
                        // 1 gives '10.0000'.
                        var completedForThisOrder = distinctTrades.Where(t => 
                            (!string.IsNullOrEmpty(t.OrderId) && string.Equals(t.OrderId, o.Id, StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(t.TakerOrderId) && string.Equals(t.TakerOrderId, o.Id, StringComparison.OrdinalIgnoreCase))).ToList();

                        if (completedForThisOrder.Any())
                        {
                            if (double.TryParse(o.Size, NumberStyles.Any, CultureInfo.InvariantCulture, out double remainingSize))
                            {
                                double totalMatchedInDb = 0;
                                foreach (var t in completedForThisOrder)
                                {
                                    if (double.TryParse(t.Size, NumberStyles.Any, CultureInfo.InvariantCulture, out double matchedSize))
                                        totalMatchedInDb += matchedSize;
                                }

                                // Correct Original Size to sum of historical fragments + current remaining remainder
                                o.OriginalSize = (remainingSize + totalMatchedInDb).ToString("F4", CultureInfo.InvariantCulture);
                            }
                        }
                        else if (string.IsNullOrEmpty(o.OriginalSize) || o.OriginalSize == "0")
                        {
                            o.OriginalSize = o.Size;
                        }
                    }

                    // Re-add completed matches that are missing from the active orders endpoint
                    var missingForThisSide = distinctTrades
                        .Where(t => string.Equals(t.UserSide, targetSide, StringComparison.OrdinalIgnoreCase) &&
                                    !combinedIncoming.Any(o => (!string.IsNullOrEmpty(t.OrderId) && string.Equals(t.OrderId, o.Id, StringComparison.OrdinalIgnoreCase)) ||
                                                               (!string.IsNullOrEmpty(t.TakerOrderId) && string.Equals(t.TakerOrderId, o.Id, StringComparison.OrdinalIgnoreCase))) &&
                                    !uiList.Any(o => (!string.IsNullOrEmpty(t.OrderId) && string.Equals(t.OrderId, o.Id, StringComparison.OrdinalIgnoreCase)) ||
                                                     (!string.IsNullOrEmpty(t.TakerOrderId) && string.Equals(t.TakerOrderId, o.Id, StringComparison.OrdinalIgnoreCase))))
                        .Select(t => new OpenOrder
                        {
                            Id = t.Id,
                            Price = t.Price,
                            Size = t.Size,
                            Side = t.UserSide,
                            Market = t.Market,
                            AssetId = t.AssetId,
                            CanCancel = false,
                            Status = "Matched"
                        }).ToList();

                    // Trades whose UserSide is this side and whose order id no REST order or grid
                    // row already shows become Matched rows keyed by trade id; at most 50 are
                    // added per refresh.
                    combinedIncoming.AddRange(missingForThisSide.Take(50));

                    var incomingIds = new HashSet<string>(combinedIncoming.Select(x => x.Id));

                    // A) Remove/Patch Local orders
                    for (int i = uiList.Count - 1; i >= 0; i--)
                    {
                        var existing = uiList[i];
                        // Placeholders live at most 2 s before a refresh drops them; younger ones
                        // are removed as soon as REST shows an order with the same id, or with the
                        // same side and a price within 0.001.
                        if (existing.IsPending)
                        {
                            // Remove pendentes não confirmadas dentro de 2s, para evitar UI prolongada.
                            if ((DateTime.Now - existing.CreationTime).TotalSeconds > 2)
                            {
                                uiList.RemoveAt(i);
                            }
                            else
                            {
                                var resolvedByRest = combinedIncoming.FirstOrDefault(x => x.Id == existing.Id);
                                if (resolvedByRest == null)
                                {
                                    resolvedByRest = combinedIncoming.FirstOrDefault(x => IsOrderMatch(x, existing));
                                }
                                if (resolvedByRest != null)
                                {
                                    // Let incomingOrders replace it
                                    uiList.RemoveAt(i);
                                }
                            }
                        }
                        else if (!incomingIds.Contains(existing.Id))
                        {
                            // Not in REST API response. Is it fully filled?
                            if (_pendingCancellations.ContainsKey(existing.Id))
                            {
                                if (HasPartialFill(existing))
                                {
                                    existing.CanCancel = false;
                                    if (existing.Status != "Cancelled") existing.Status = "Cancelled";
                                }
                                else
                                {
                                    uiList.RemoveAt(i);
                                }
                            }
                            else
                            {
                                // For orders REST no longer lists: a user-cancelled one stays as a
                                // frozen Cancelled row only when partly filled. Otherwise a row
                                // that is Matched, or whose OriginalSize text equals its Size
                                // text, is kept as is; a cancelled row with a partial fill is
                                // frozen, and any other row is removed.
                                bool isCompleteFill = existing.Status == "Matched" || (existing.OriginalSize == existing.Size);
                                if (!isCompleteFill)
                                {
                                    // It partially filled and was cancelled. The matching engine removed it.
                                    if (existing.Status == "Cancelled" && HasPartialFill(existing))
                                    {
                                        existing.CanCancel = false;
                                    }
                                    else
                                    {
                                        // Removed from API as a complete cancellation
                                        uiList.RemoveAt(i);
                                    }
                                }
                                // If isCompleteFill is true, it remains in the local UI grid since it's already marked as Matched.
                            }
                        }
                    }

                    // B) Upsert incoming orders
                    foreach (var inc in combinedIncoming)
                    {
                        // If open/active, it can be cancelled
                        string mappedStatus = inc.Status?.ToUpper() ?? "OPEN";
                        // OPEN, ACTIVE, PENDING and LIVE in any case, or a missing status, become
                        // 'Open' and cancellable; any other status is kept and made
                        // non-cancellable.
                        if (mappedStatus == "OPEN" || mappedStatus == "ACTIVE" || mappedStatus == "PENDING" || mappedStatus == "LIVE")
                        {
                            inc.CanCancel = true;
                            inc.Status = "Open";
                        }
                        else
                        {
                            inc.CanCancel = false;
                        }

                        // Orders with a cancel in flight are neither updated nor re-inserted from
                        // REST.
                        if (!_pendingCancellations.ContainsKey(inc.Id))
                        {
                            var existing = uiList.FirstOrDefault(x => string.Equals(x.Id, inc.Id, StringComparison.OrdinalIgnoreCase));

                            // WS Protection Rule: Polymarket REST endpoint is slow (3s delay).
                            // Do NOT overwrite "Matched" status with "Open" if we know it's finished.
                            if (existing != null)
                            {
                                bool isCurrentlyMatched = existing.Status == "Matched";
                                // A row already Matched locally keeps its status, size and price
                                // when REST reports anything else.
                                bool shouldPreserveMatched = isCurrentlyMatched && inc.Status != "Matched";

                                if (!shouldPreserveMatched)
                                {
                                    // Merge fragmented updates, preserve hold reserves if field is empty
                                    if (!string.IsNullOrEmpty(inc.Size) && existing.Size != inc.Size)
                                    {
                                        // An empty REST size keeps the local size.
                                        existing.Size = inc.Size;
                                    }

                                    if (existing.Price != inc.Price)
                                    {
                                        existing.Price = inc.Price;
                                    }

                                    // If order was confirmed matched, preserve the Matched lifecycle state.
                                    bool doNotOverrideMatchedState = (existing.Status == "Matched" && inc.Status != "Matched");
                                    if (!doNotOverrideMatchedState)
                                    {
                                        if (existing.Status != inc.Status) existing.Status = inc.Status;
                                        if (existing.CanCancel != inc.CanCancel) existing.CanCancel = inc.CanCancel;
                                    }
                                }
                            }
                            else
                            {
                                // Inserting new recognized order
                                if (inc.CanCancel)
                                {
                                    // Only cancellable new rows get a cancel command.
                                    inc.CancelCommand = new RelayCommand(async oid => await CancelOrder(oid as string));
                                }
                                uiList.Insert(0, inc);
                            }
                        }
                    }

                    // C) Cleanup replaced/merged pending originals
                    for (int i = uiList.Count - 1; i >= 0; i--)
                    {
                        // Second pass for placeholders the upsert has just resolved: one whose
                        // side and price, or whose id, matches a non-pending row is removed.
                        var existing = uiList[i];
                        if (existing.IsPending)
                        {
                            var resolvedEntry = uiList.FirstOrDefault(x => !x.IsPending && IsOrderMatch(x, existing));
                            if (resolvedEntry == null && !string.IsNullOrEmpty(existing.Id))
                            {
                                resolvedEntry = uiList.FirstOrDefault(x => !x.IsPending && x.Id == existing.Id);
                            }

                            if (resolvedEntry != null)
                            {
                                uiList.RemoveAt(i);
                            }
                        }
                    }

                    // Limit side to max 100 orders
                    if (uiList.Count > 100)
                    {
                        // Trims only finished rows beyond the first 100; cancellable or pending
                        // rows past 100 stay, so a side can hold more than 100.
                        for (int i = uiList.Count - 1; i >= 100; i--)
                        {
                            if (!uiList[i].CanCancel && !uiList[i].IsPending) uiList.RemoveAt(i);
                        }
                    }
                }

                SyncSide(BuyOrders, "BUY");
                SyncSide(SellOrders, "SELL");

                _isOrderBookDirty = true;
            });
        }

        /// <summary>
        /// Sends a cancel for every row listed on the side, whatever its status, one at a time;
        /// each failure is ignored and the grid is refreshed from REST afterwards.
        /// ExecuteClosePosition calls it between retries after a balance or allowance error.
        /// </summary>
        private async Task CancelAllSideOrders(string side)
        {
            var uiList = string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase) ? BuyOrders : SellOrders;
            if (uiList == null || uiList.Count == 0) return;

            // Ids are copied first, since the refresh and stream events can change the list during
            // the awaits.
            var idsToCancel = uiList.Select(o => o.Id).ToList();
            foreach (var orderId in idsToCancel)
            {
                try
                {
                    await _api.CancelOrderAsync(orderId);
                }
                catch { }
            }
            RefreshMyOrders();
        }

        /// <summary>
        /// Placeholder ids are only removed locally. A real id is flagged as pending cancellation,
        /// removed or frozen as Cancelled when partly filled, and its size subtracted from the
        /// local book at once; a background loop then cancels it on the server while REST refreshes
        /// start immediately. The method returns before the server confirms.
        /// </summary>
        public async Task CancelOrder(string orderId)
        {
            if (string.IsNullOrEmpty(orderId)) return;

            // Handle pending orders immediately
            if (orderId.StartsWith("PENDING_"))
            {
                // Placeholders exist only locally, so they are removed from both lists and no
                // server call is made.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var pendingBuy = BuyOrders.FirstOrDefault(o => o.Id == orderId);
                    if (pendingBuy != null) BuyOrders.Remove(pendingBuy);

                    var pendingSell = SellOrders.FirstOrDefault(o => o.Id == orderId);
                    if (pendingSell != null) SellOrders.Remove(pendingSell);
                });
                return;
            }

            DebugStatus = string.Format(LanguageService.GetString("Str_Cancelling"), orderId);

            // STEP 1: Mark as pending cancellation (prevents RefreshMyOrders from interference)
            _pendingCancellations.TryAdd(orderId, true);

            // STEP 2: UI Optimistic Update - Immediately remove from ObservableCollection
            Application.Current.Dispatcher.Invoke(() =>
            {
                var buyOrder = BuyOrders.FirstOrDefault(o => o.Id == orderId);
                if (buyOrder != null)
                {
                    decimal cancelPrice = buyOrder.NumericPrice;
                    decimal cancelSize = (decimal)buyOrder.NumericSize;

                    if (HasPartialFill(buyOrder))
                    {
                        // Mantém ordem parcialmente preenchida em mercado para acompanhar o match
                        buyOrder.CanCancel = false;
                        buyOrder.Status = "Cancelled";
                    }
                    else
                    {
                        BuyOrders.Remove(buyOrder);
                    }

                    // INSTANT GRID UPDATE: Directly deduct from order book level depth
                    if (_orderBook != null)
                    {
                        // Deducts the order's remaining size from its book level so the ladder
                        // stops showing it before the stream's delta arrives: a level of 120 with
                        // our 20 is set to 100, clamped at 0.
                        decimal currentTotal = _orderBook.GetSize(true, cancelPrice);
                        decimal updatedTotal = Math.Max(0m, currentTotal - cancelSize);

                        var bidUpdate = new List<OrderBookLevel> { new OrderBookLevel { Price = cancelPrice, Size = updatedTotal } };
                        _orderBook.ProcessDelta(bidUpdate, new List<OrderBookLevel>());
                    }
                }
                else
                {
                    var sellOrder = SellOrders.FirstOrDefault(o => o.Id == orderId);
                    if (sellOrder != null)
                    {
                        decimal cancelPrice = sellOrder.NumericPrice;
                        decimal cancelSize = (decimal)sellOrder.NumericSize;

                        if (HasPartialFill(sellOrder))
                        {
                            // Mantém ordem parcialmente preenchida em mercado para acompanhar o match
                            sellOrder.CanCancel = false;
                            sellOrder.Status = "Cancelled";
                        }
                        else
                        {
                            SellOrders.Remove(sellOrder);
                        }

                        if (_orderBook != null)
                        {
                            decimal currentTotal = _orderBook.GetSize(false, cancelPrice);
                            decimal updatedTotal = Math.Max(0m, currentTotal - cancelSize);

                            var askUpdate = new List<OrderBookLevel> { new OrderBookLevel { Price = cancelPrice, Size = updatedTotal } };
                            _orderBook.ProcessDelta(new List<OrderBookLevel>(), askUpdate);
                        }
                    }
                }

                _isOrderBookDirty = true;
                RefreshLadderFromOrderBook();
            });

            // STEP 3: Backend Cancel Call (Queued via Semaphore)
            _ = Task.Run(async () =>
            {
                // The shared semaphore limits concurrent cancel loops to four across all ladders.
                await _cancelSemaphore.WaitAsync();
                try
                {
                    // Up to 10 attempts 500 ms apart, about 4.5 s of waiting. A non-empty
                    // 'canceled' array confirms; text containing 'order not found' or 'already'
                    // stops retrying without confirmation; a response that isn't JSON, or an
                    // exception, counts as a failed attempt.
                    int maxRetries = 10;
                    int retryDelayMs = 500;
                    bool cancelConfirmed = false;
                    string result = "";

                    for (int attempt = 1; attempt <= maxRetries; attempt++)
                    {
                        try
                        {
                            result = await _api.CancelOrderAsync(orderId);

                            // Clear liquidation target highlights immediately after attempting cancel
                            ClearLiquidationHighlights();

                            // STEP 4: Backend Verification - Check if cancellation was successful
                            var resultJson = Newtonsoft.Json.Linq.JObject.Parse(result);
                            // Highlights were cleared after every attempt, whatever its outcome.
                            var canceledArray = resultJson["canceled"] as Newtonsoft.Json.Linq.JArray;

                            if (canceledArray != null && canceledArray.Count > 0)
                            {
                                cancelConfirmed = true;
                                break;
                            }
                            else
                            {
                                // Check if "not canceled" is due to "already canceled" or "matched" 
                                // (which also means it is no longer active, so we should stop retrying)
                                if (result.Contains("order not found") || result.Contains("already"))
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = "Error: " + ex.Message;
                        }

                        // Retry with delay if not last attempt
                        if (attempt < maxRetries)
                        {
                            DebugStatus = $"[Retry {attempt}] Cancel failing, retrying...";
                            await Task.Delay(retryDelayMs);
                        }
                    }

                    if (cancelConfirmed)
                    {
                        DebugStatus = "✅ " + LanguageService.GetString("Str_OrderCancelled");
                        // Order already removed from UI optimistically - no need for REST refresh
                    }
                    else
                    {
                        DebugStatus = string.Format(LanguageService.GetString("Str_CancelResult"), result);
                        // Do NOT clear pending status on failure.
                        // Staying pending prevents the order from "popping back up" and confusing the user.
                    }
                }
                finally
                {
                    _cancelSemaphore.Release();
                }
            });

            // STEP 5: Refresh state
            RefreshMyOrders();
            // This and the RefreshMyOrders above run right after the server cancel is queued;
            // _pendingCancellations keeps SyncSide from re-adding the order while REST still lists
            // it.
            FetchPositions();

        }

        /// <summary>
        /// Does one immediate clock update and REST load, then starts the 1 s clock, the 60 s REST
        /// fallback and the adaptive render timer; all three are DispatcherTimers, so their ticks
        /// run on the UI thread.
        /// </summary>
        private void StartTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (s, e) =>
            {
                UpdateGameTime();
            };
            _timer.Start();

            // Initial calls
            UpdateGameTime();
            RefreshMyOrders();
            FetchPositions();
            RefreshBalances();

            // FALLBACK TIMER: Catch any missed trade events if the user websocket stream drops silently.
            _fallbackTimer = new DispatcherTimer();
            _fallbackTimer.Interval = TimeSpan.FromSeconds(60);
            _fallbackTimer.Tick += (s, e) =>
            {
                // The fallback polls orders only when no match time was recorded in the last 5 s
                // (trade events, fills and closes set it), and positions only when stream position
                // data is missing or older than 15 s.
                if ((DateTime.Now - _lastOrderMatchTime).TotalSeconds > 5)
                {
                    RefreshMyOrders();
                    // Position polling só se sem dados live por >15s (WS estará ativo a maior parte do tempo).
                    if (!_hasWsPositionData || (DateTime.Now - _wsPositionLastUpdated).TotalSeconds > 15)
                    {
                        FetchPositions();
                    }
                }
            };
            _fallbackTimer.Start();

            // UI THROTTLE TIMER: redraws the ladder and, with an open position, the PnL.
            _uiThrottleTimer = new DispatcherTimer();
            _uiThrottleTimer.Interval = TimeSpan.FromMilliseconds(50);

            var _renderStopwatch = new System.Diagnostics.Stopwatch();

            // Adaptive: interval = render time / 0.4, clamped to 50–150 ms.
            _uiThrottleTimer.Tick += (s, e) =>
            {
                // The measured time covers the book rebuild and, with a position open, the PnL
                // update.
                _renderStopwatch.Restart();
                RefreshLadderFromOrderBook();
                if (CurrentPosition != null) FastPnLUpdate();
                _renderStopwatch.Stop();

                double renderMs = _renderStopwatch.Elapsed.TotalMilliseconds;
                // Example: a 30 ms render sets 75 ms; 10 ms gives 25, raised to 50; 80 ms gives
                // 200, capped at 150. While renders stay under 60 ms, redraws take about 40% of
                // the UI thread at most.
                double targetMs = renderMs / 0.4;
                if (targetMs < 50) targetMs = 50;
                if (targetMs > 150) targetMs = 150;
                _uiThrottleTimer.Interval = TimeSpan.FromMilliseconds(targetMs);
            };

            _uiThrottleTimer.Start();
        }

        /// <summary>
        /// Picks the game start, else the event start, else the end date, and shows a countdown
        /// before it or the elapsed time after it. Over 24 h ahead shows whole days plus the local
        /// date; otherwise hours, minutes and local time. ToUniversalTime treats a DateTime of
        /// unspecified kind as local time.
        /// </summary>
        private void UpdateGameTime()
        {
            if (CurrentEvent == null)
            {
                GameTimeStatus = LanguageService.GetString("Str_DateUnavailable");
                return;
            }

            // DateTime.MinValue marks an unknown time in each candidate field.
            DateTime start = CurrentEvent.GameStartTime != DateTime.MinValue ? CurrentEvent.GameStartTime :
                             (CurrentEvent.StartTime != DateTime.MinValue ? CurrentEvent.StartTime : CurrentEvent.EndDate);

            if (start == DateTime.MinValue)
            {
                GameTimeStatus = LanguageService.GetString("Str_DatePending");
                return;
            }

            DateTime now = DateTime.UtcNow;
            TimeSpan diff = start.ToUniversalTime() - now;

            if (diff.TotalSeconds > 0)
            {
                if (diff.TotalHours > 24)
                {
                    GameTimeStatus = $"{LanguageService.GetString("Str_StartsIn")}{diff.Days}{LanguageService.GetString("Str_Days")}({start.ToLocalTime():dd/MM HH:mm})";
                }
                else
                {
                    GameTimeStatus = $"{LanguageService.GetString("Str_StartsIn")}{diff.Hours}{LanguageService.GetString("Str_UnitHour")} {diff.Minutes}{LanguageService.GetString("Str_UnitMin")} ({start.ToLocalTime():HH:mm})";
                }
            }
            else
            {
                TimeSpan live = now - start;
                string liveStr = LanguageService.GetString("Str_LiveStatus");
                string dayStr = LanguageService.GetString("Str_UnitDay");
                string hourStr = LanguageService.GetString("Str_UnitHour");
                string minStr = LanguageService.GetString("Str_UnitMin");

                if (live.TotalHours > 24)
                {
                    GameTimeStatus = $"{liveStr}{live.Days}{dayStr} {live.Hours}{hourStr}";
                }
                else
                {
                    GameTimeStatus = $"{liveStr}{live.Hours}{hourStr} {live.Minutes}{minStr}";
                }
            }
        }

        /// <summary>
        /// Ensures the "Maker" (the wallet executing the limit order on the buy side) has enough pUSD balance and allowance.
        /// </summary>
        /// <param name="requiredAmount">The required token amount in USD.</param>
        /// <returns>A tuple containing true if approval/balance is sufficient, and the effective (clamped) stake amount to use.</returns>
        private async Task<(bool Success, decimal EffectiveStake)> EnsurePUSDAllowanceAsync(decimal requiredAmount)
        {
            var config = ConfigurationService.Current;
            // Without a private key the check is skipped and the stake passes unchanged;
            // ExecuteOrderDirectly then stops at its missing-keys check.
            if (config == null || string.IsNullOrEmpty(config.PrivateKey)) return (true, requiredAmount); // WSS/Signer handles errors

            try
            {
                string pk = config.PrivateKey;
                if (!pk.StartsWith("0x")) pk = "0x" + pk;
                // Nethereum's Account needs the 0x-prefixed key and derives the signer address on
                // the chain id ClobAuthSigner uses.
                var account = new Account(pk, ClobAuthSigner.ChainId);
                
                // Gasless proxy wallets don't have EOA funds; approve is not needed for access.
                bool isProxy = !string.Equals(config.WalletAddress, account.Address, StringComparison.OrdinalIgnoreCase);

                var web3 = new PolymarketWeb3Service();
                // The Web3 service gets the key without its prefix plus the configured wallet
                // address.
                web3.InitializeWithPrivateKey(pk.StartsWith("0x") ? pk.Substring(2) : pk, config.WalletAddress);

                // Polymarket V2 collateral: pUSD (1:1 backed by USDC.e).
                string collateralToken = PolymarketWeb3Service.PUSD_ADDRESS;

                // 1) Saldo on-chain como fonte da verdade — ANTES do balance check; clamp garante consistência.
                decimal currentBalance = await web3.GetTokenBalanceAsync(collateralToken);
                Logger.Log($"[Allowance] Maker={config.WalletAddress} | Exchange={_cachedExchangeAddress} | Token=pUSD | Balance=${(currentBalance >= 0 ? currentBalance.ToString("F2") : "read-err")} | Required=${requiredAmount:F2} | IsProxy={isProxy}");

                // A negative balance means the read failed and is treated as unknown. A shortfall
                // of at most 6% shrinks the stake to 99.5% of the balance; a larger one stops the
                // order. Example: stake 9.95 with balance 9.50 is 4.5% short, so the stake becomes
                // 9.4525; with 9.00 it is 9.5% short and the order stops.
                if (currentBalance >= 0 && currentBalance < requiredAmount)
                {
                    decimal diffPct = requiredAmount > 0 ? 1m - (currentBalance / requiredAmount) : 1m;
                    if (diffPct <= 0.06m && currentBalance > 0)
                    {
                        decimal clamped = Math.Round(currentBalance * 0.995m, 4);
                        Logger.Log($"[Allowance] Saldo ${currentBalance:F4} < stake ${requiredAmount:F4} (dif {diffPct:P1} ≤ 6%) — clampando stake para ${clamped:F4}.");
                        requiredAmount = clamped;
                    }
                    else
                    {
                        Logger.Log($"[Allowance] ▶ Insufficient pUSD balance: ${currentBalance:F2} < ${requiredAmount:F2} (dif {diffPct:P1})");
                        Application.Current.Dispatcher.Invoke(() => DebugStatus = string.Format(LanguageService.GetString("Str_ErrorInsufficientBalanceDetail"), currentBalance.ToString("F2"), requiredAmount.ToString("F2")));
                        return (false, 0m);
                    }
                }

                // Allowance must be granted to the exchange address the order is signed for.
                var allowance = await web3.GetTokenAllowanceAsync(collateralToken, _cachedExchangeAddress);
                Logger.Log($"[Allowance] Allowance=${(allowance >= 0 ? allowance.ToString("F2") : "read-err")}");

                // Proceed optimistically on read error (no value available).
                if (allowance < 0)
                {
                    Logger.Log($"[Allowance] Read error — proceeding optimistically.");
                    return (true, requiredAmount);
                }

                if (allowance >= requiredAmount)
                {
                    return (true, requiredAmount);
                }

                // Proxy: allowance is pre-configured by Polymarket's deployment protocol — never send approve from the proxy.
                if (isProxy)
                {
                    DebugStatus = LanguageService.GetString("Str_ErrorAllowanceProxy");
                    return (false, 0m);
                }

                Application.Current.Dispatcher.Invoke(() => DebugStatus = LanguageService.GetString("Str_ApprovingPUSD"));
                Logger.Log($"[Allowance] Insufficient (${allowance:F2} < ${requiredAmount:F2}). Sending approve() for token={collateralToken}...");

                // Approves the exchange from the key's account, then pauses 1 s before returning
                // so the order is placed after the approval.
                var approveResult = await web3.ApproveTokenAsync(pk, collateralToken, _cachedExchangeAddress);

                if (approveResult.StartsWith("Error"))
                {
                    // Gas-related failures are recognised by 'insufficient funds', 'MATIC' or
                    // 'gas' in the error text and get their own message.
                    bool isGasError = approveResult.IndexOf("insufficient funds", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      approveResult.IndexOf("MATIC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      approveResult.IndexOf("gas", StringComparison.OrdinalIgnoreCase) >= 0;
                    Application.Current.Dispatcher.Invoke(() => DebugStatus = isGasError
                        ? LanguageService.GetString("Str_ErrorApproveGas")
                        : string.Format(LanguageService.GetString("Str_ErrorApprove"), approveResult));
                    return (false, 0m);
                }

                Logger.Log($"[Allowance] Approve confirmed: {approveResult}");
                Application.Current.Dispatcher.Invoke(() => DebugStatus = LanguageService.GetString("Str_ApproveSuccess"));
                await Task.Delay(1000);

                return (true, requiredAmount);
            }
            catch (Exception ex)
            {
                // An invalid key format blocks the order; any other exception lets it go ahead
                // with the stake unchanged.
                if (PrivateKeyValidator.IsInvalidKeyException(ex))
                {
                    Logger.Log("[Allowance] ▶ Invalid private key format — blocking order.");
                    Application.Current.Dispatcher.Invoke(() => DebugStatus = LanguageService.GetString("Str_ErrorInvalidPrivateKey"));
                    return (false, 0m);
                }
                Logger.Log($"[Allowance] Exception (proceeding optimistically): {ex.Message}");
                return (true, requiredAmount);
            }
        }

        /// <summary>
        /// Places a one-click order at a row: checks key, stake, token and price, removes the
        /// platform fee from the stake, checks balance and allowance for BUY, lets the book split
        /// the budget into sweep levels, enforces the venue minimums, then places one limit order
        /// per level with a placeholder row for each. On success it starts the fee transfer and
        /// refreshes; failed levels lose their placeholder, and the close intent is dropped when no
        /// level succeeded.
        /// </summary>
        private async void ExecuteOrderDirectly(LadderRow row, string side)
        {
            if (row == null) return;

            // Validate the stored private key structurally before sending anything
            string pvKeyRaw = ConfigurationService.Current?.PrivateKey;
            // An empty key passes this check and is caught later by the missing-keys test; only a
            // present but malformed key stops here.
            if (!string.IsNullOrWhiteSpace(pvKeyRaw) && !PrivateKeyValidator.TryNormalizePrivateKey(pvKeyRaw, out _, out _))
            {
                DebugStatus = LanguageService.GetString("Str_ErrorInvalidPrivateKey");
                Logger.Log("[Order] Blocked: stored private key is structurally invalid.");
                return;
            }

            if (SelectedStake <= 0)
            {
                DebugStatus = LanguageService.GetString("Str_ErrorInvalidStake");
                return;
            }

            if (string.IsNullOrEmpty(_targetAssetId))
            {
                // The constructor may have found no token; the market's first token is tried again
                // here.
                if (CurrentMarket.ClobTokenIds != null && CurrentMarket.ClobTokenIds.Count > 0)
                {
                    _targetAssetId = CurrentMarket.ClobTokenIds[0];
                }
                else
                {
                    DebugStatus = LanguageService.GetString("Str_ErrorTokenNotFound");
                    return;
                }
            }

            // Ensure fee rate is known before any fee calculation (handles first order after market switch)
            await EnsureFeeRateAsync();

            if (row.Price <= 0m)
            {
                DebugStatus = LanguageService.GetString("Str_ErrorInvalidPrice");
                return;
            }
            decimal effectiveStake = SelectedStake;
            // Platform fee is subtracted from the stake before sizing the order
            decimal externalFee    = effectiveStake * FEE_PCT_TOTAL;
            // Example: a $10 stake loses $0.05 here, leaving $9.95 to size the order.
            decimal tempStake      = effectiveStake - externalFee;
            Logger.Log($"[Fee Debug] ExternalFee ACTIVE: {FEE_PCT_TOTAL * 100m:F2}% total | Stake ${effectiveStake:F4} → ExternalFee ${externalFee:F4} → EffectiveStake ${tempStake:F4}");
            effectiveStake = tempStake;

            // --- FEE DINÂMICA POLYMARKET ---
            int effectiveFee = GetEffectiveFeeRateBps(row.Price);
            // feeMultiplier = 1.0 + feeRateBps/10000  (e.g. 1.000 if feeRateBps=0, 1.001 if feeRateBps=10)
            decimal cachedFeeMultiplier = 1.0m + (effectiveFee / 10000m);
            decimal cachedPriceDec      = row.Price;
            Logger.Log($"[Fee Debug] Polymarket fee: {_marketFeeInfo.Description} | @price={cachedPriceDec:F4} → effectiveBps={effectiveFee} | feeMultiplier={cachedFeeMultiplier:F6}");

            // A flat zero rate is only logged: it means either a fee-free market or a failed
            // lookup, and orders continue with 0 bps.
            if (!_marketFeeInfo.IsDynamic && _marketFeeInfo.FlatBps == 0)
            {
                FileLogger.Log($"[Fee Debug] ⚠ feeRateBps=0 para asset {_targetAssetId?.Substring(0, 12)}... — mercado sem taxa ou fetch falhou.");
            }

            if (string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase))
            {
                // For BUY the reduced stake is checked against on-chain pUSD and may be clamped
                // further; SELL orders skip the balance and allowance step.
                var (allowanceOk, effectiveReadStake) = await EnsurePUSDAllowanceAsync(effectiveStake);
                if (!allowanceOk) return;

                if (effectiveReadStake < effectiveStake)
                {
                    Logger.Log($"[Balance Clamp] Stake ${effectiveStake:F4} → ${effectiveReadStake:F4} (ajustado ao saldo on-chain).");
                    effectiveStake = effectiveReadStake;
                }
            }

            var levels = new List<(decimal price, decimal shares)>();
            // The book receives the budget, the clicked price and the fee bps and returns (price,
            // shares) pairs; BUY and SELL use separate sweep methods.
            if (side == "BUY")
            {
                levels = _orderBook.GetSweepOrdersBuy(effectiveStake, cachedPriceDec, effectiveFee);
            }
            else
            {
                levels = _orderBook.GetSweepOrdersSell(effectiveStake, cachedPriceDec, effectiveFee);
            }

            // An empty sweep is reported with the invalid-price message.
            if (levels.Count == 0)
            {
                DebugStatus = LanguageService.GetString("Str_ErrorInvalidPrice");
                return;
            }

            // Sweep can produce many fragmented levels at adjacent prices, each becoming a separate order.
            decimal totalSizeInShares = levels.Sum(o => o.shares);

            decimal atOpenValue = totalSizeInShares * cachedPriceDec;
            bool isSell = string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase);
            // Venue minimums: a SELL needs at least 5 shares; a BUY needs 5 shares and $2 at the
            // clicked price. Example: 8 shares at 0.20 is $1.60, so a BUY is refused while a SELL
            // of 8 passes.
            if (isSell ? (totalSizeInShares < 5m) : (totalSizeInShares < 5m || atOpenValue < 2m))
            {
                decimal ownedShares = Math.Abs(CurrentPosition?.Size ?? 0m);
                string minimumMsg;
                if (isSell)
                {
                    // SELL mínimo só vale a quantidade de shares — não depende do preço
                    minimumMsg = string.Format(LanguageService.GetString("Str_ErrorPolymarketMinimumSell"), totalSizeInShares.ToString("F2"));
                    minimumMsg += " " + string.Format(LanguageService.GetString("Str_ErrorSharesOwned"), ownedShares.ToString("F2"));
                }
                else
                {
                    minimumMsg = string.Format(LanguageService.GetString("Str_ErrorPolymarketMinimum"), totalSizeInShares.ToString("F2"), atOpenValue.ToString("F2"));
                }
                DebugStatus = minimumMsg;
                Logger.Log($"[Order Gate] Mínimo Polymarket ({side}): shares={totalSizeInShares:F2} valor=${atOpenValue:F2} | owned={ownedShares:F2}");
                return;
            }

            DebugStatus = string.Format(LanguageService.GetString("Str_SendingOrder"), side, SelectedStake, totalSizeInShares, row.Price);
            Logger.Log($"[Order Trace] Starting {side} Sweep | Budget=${effectiveStake:F4} | Price={row.Price:F4} | TotalShares={totalSizeInShares:F4} in {levels.Count} orders | PolyFee={effectiveFee}bps");

            try
            {
                var config = ConfigurationService.Current;
                // Missing keys are caught only here, after the sweep, so a BUY without a key
                // already skipped its balance check above.
                if (config == null || string.IsNullOrEmpty(config.PrivateKey))
                {
                    DebugStatus = LanguageService.GetString("Str_ErrorKeysNotFound");
                    return;
                }

                // Reset close expectation so background execution tracking knows to expect the sweep
                _isExpectingPositionClose = false;

                bool successAny = false;
                var pendingList = new List<OpenOrder>();

                foreach (var lvl in levels)
                {
                    // Levels with no shares are skipped and get no placeholder.
                    if (lvl.shares <= 0) continue;

                    // Placeholder ids start with 'PENDING_', which CancelOrder,
                    // InjectTradeHistory, SubtractTradeFromActiveOrder and SyncSide look for; a
                    // tick count and four GUID hex digits keep them apart.
                    var pending = new OpenOrder
                    {
                        Id = "PENDING_" + DateTime.Now.Ticks.ToString() + "_" + Guid.NewGuid().ToString("N").Substring(0, 4),
                        Price = lvl.price.ToString("F2", CultureInfo.InvariantCulture),
                        Size = lvl.shares.ToString("F4", CultureInfo.InvariantCulture),
                        OriginalSize = lvl.shares.ToString("F4", CultureInfo.InvariantCulture),
                        OriginalStake = Math.Round(lvl.price * lvl.shares, 2),
                        Side = side,
                        Status = "Pending",
                        CanCancel = true,
                        AssetId = _targetAssetId,
                        CreationTime = DateTime.Now,
                        CancelCommand = new RelayCommand(async oid => await CancelOrder(oid as string))
                    };
                    pendingList.Add(pending);
                }

                // Placeholders appear before any network call so the grid reacts at once; each one
                // is removed again if its own placement fails.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var p in pendingList)
                    {
                        if (string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase)) BuyOrders.Insert(0, p);
                        else SellOrders.Insert(0, p);
                    }
                });

                // Fecha a janela de lockout se estava ativa antes do user colocar a NEW ordem.
                if (IsInCloseLockout())
                {
                    ReleaseCloseLockout($"user placed new {side} order ({totalSizeInShares:F4} shares)");
                }

                // FLASH GUARD: Pre-register intent ANTES de despachar as ordens.
                // Se WS reportar fill antes do HTTP estabilizar, o isClosingFill detecta e
                // ClearPnLState() força zero exato. Só quando a ordem cobre a posição inteira.
                if (totalSizeInShares > 0 && totalSizeInShares >= Math.Abs(CurrentPosition?.Size ?? 0m) - INTENT_CLOSE_DUST)
                {
                    // Example: long 10 and a SELL sweep of 9.95 is at least 10 - 0.1, so an intent
                    // of 9.95 is registered. With no position every order registers one; it only
                    // counts down on closing fills and lapses after 60 s.
                    _pendingFullCloseShares = totalSizeInShares;
                    _pendingFullCloseSetAt = DateTime.Now;
                    Logger.Log($"[PnL Intent] Pre-registered intent: {totalSizeInShares:F4} shares (side={side})");
                }

                // Levels are placed one after another, each awaited. A level returning error text
                // doesn't stop the rest; an exception ends the loop through the outer catch.
                foreach (var pending in pendingList)
                {
                    bool success = false;
                    // The grid's rounded text is what gets sent: price to the cent and size to
                    // four decimals.
                    decimal swPrice = decimal.Parse(pending.Price, CultureInfo.InvariantCulture);
                    decimal swSize = decimal.Parse(pending.Size, CultureInfo.InvariantCulture);

                    try
                    {
                        // Each level is signed with its own price and size, the fee bps of the
                        // clicked price and the cached exchange address.
                        string resp = await _l1Service.PlaceOrderAsync(
                            config.PrivateKey, config.ApiKey, config.ApiSecret, config.Passphrase,
                            config.WalletAddress, _targetAssetId, side, swPrice, swSize, effectiveFee, _cachedExchangeAddress);

                        if (!string.IsNullOrEmpty(resp) && !resp.StartsWith("Error"))
                        {
                            success = true;
                            successAny = true;
                            // Starts the 30 s window in which REST positions must agree with the
                            // stream's size.
                            _lastManualTradeTime = DateTime.Now;

                            // Replace the pending placeholder id with the real assigned orderId
                            string realOrderId = null;
                            // The server id replaces the placeholder id on the same object, taken
                            // from orderID or id in a JSON reply, or from a raw reply longer than
                            // 10 characters; otherwise the row keeps its PENDING_ id until REST or
                            // a trade event resolves it.
                            try
                            {
                                if (resp.Trim().StartsWith("{"))
                                {
                                    dynamic jsonObj = JsonConvert.DeserializeObject<dynamic>(resp);
                                    if (jsonObj?.orderID != null) { pending.Id = (string)jsonObj.orderID; realOrderId = pending.Id; }
                                    else if (jsonObj?.id != null) { pending.Id = (string)jsonObj.id; realOrderId = pending.Id; }
                                }
                                // Fallback: raw orderId string
                                else if (resp.Length > 10)
                                {
                                    pending.Id = resp.Trim();
                                    realOrderId = pending.Id;
                                }
                            }
                            catch { }

                            FileLogger.LogOrderEvent("PLACE", side, swPrice, swPrice * swSize, swSize, effectiveFee, _lastUsdcBalance, _targetAssetId, $"OK:{realOrderId ?? resp}", realOrderId, $"Sweep Batch | OK");
                        }
                        else
                        {
                            FileLogger.LogOrderEvent("PLACE", side, swPrice, swPrice * swSize, swSize, effectiveFee, _lastUsdcBalance, _targetAssetId, resp ?? "Empty response", null, $"Sweep Batch | Failed");
                        }
                    }
                    finally
                    {
                        // The finally block runs on error text and on exceptions alike, so a
                        // failed level never leaves its placeholder behind.
                        if (!success)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase)) BuyOrders.Remove(pending);
                                else SellOrders.Remove(pending);
                            });
                        }
                    }
                }

                if (successAny)
                {
                    DebugStatus = LanguageService.GetString("Str_OrderSuccess");
                    // The fee basis is the total planned shares at the clicked price: 50 shares at
                    // 0.40 send $0.05 to each recipient.
                    TryCollectPlatformFee(totalSizeInShares, cachedPriceDec, $"ExecuteOrderDirectly({side})");
                    RefreshMyOrders();
                    TriggerBurstRefresh();

                    return;
                }
                else
                {
                    DebugStatus = LanguageService.GetString("Str_OrderFailed");

                    // All placements failed — discard intent (already pre-set). No position will form.
                    if (_pendingFullCloseShares > 0)
                    {
                        Logger.Log($"[PnL Intent] All placements failed — discarding intent of {_pendingFullCloseShares:F4} shares");
                        _pendingFullCloseShares = 0m;
                    }
                }
            }
            catch (Exception ex)
            {
                // Known server messages are mapped to specific statuses by substring; for
                // key-format errors a fixed text replaces the exception message in every log line
                // here.
                bool isKeyFormatErr = PrivateKeyValidator.IsInvalidKeyException(ex);
                string rawErrMsg = isKeyFormatErr ? "Invalid private key format (FormatException)" : ex.Message;
                Logger.Log($"[OrderFail] RAW: {rawErrMsg}");
                FileLogger.Log($"[OrderFail] {rawErrMsg}");

                if (isKeyFormatErr)
                {
                    DebugStatus = LanguageService.GetString("Str_ErrorInvalidPrivateKey");
                }
                else if (ex.Message.Contains("maker address not allowed"))
                {
                    Logger.Log($"[OrderFail] ▶ deposit wallet flow exigido — detecção on-chain pode ter falhado.");
                    DebugStatus = LanguageService.GetString("Str_ErrorDepositWalletFlow");
                }
                else if (ex.Message.Contains("lower than the minimum"))
                {
                    DebugStatus = LanguageService.GetString("Str_ErrorMinimumShares");
                }
                else if (ex.Message.Contains("not enough balance"))
                {
                    string serverBody = ex.Message.Replace("Order Failed:", "").Trim();
                    Logger.Log($"[OrderFail] ▶ 'not enough balance' | balance=${_lastUsdcBalance:F2} | serverBody={serverBody}");
                    DebugStatus = LanguageService.GetString("Str_ErrorInsufficientBalance");
                }
                else if (ex.Message.Contains("allowance"))
                {
                    Logger.Log($"[OrderFail] ▶ 'allowance' error | exchange={_cachedExchangeAddress}");
                    DebugStatus = LanguageService.GetString("Str_ErrorAllowance");
                }
                else
                {
                    DebugStatus = string.Format(LanguageService.GetString("Str_Exception"), ex.Message);
                }

                if (isKeyFormatErr)
                {
                    Logger.LogError("Exception in ExecuteOrderDirectly: invalid private key format", null);
                }
                else
                {
                    Logger.LogError("Exception in ExecuteOrderDirectly", ex);
                }
                // A burst refresh follows any exception so the grid and position catch up with
                // levels the server accepted before the error.
                TriggerBurstRefresh();
            }
        }

        /// <summary>
        /// Stops both drain loops, all timers and both sockets, and detaches from the static stake
        /// event and MainViewModel's events so a closed window stops receiving updates.
        /// DisconnectAsync is not awaited, and any error is only logged.
        /// </summary>
        public void Close()
        {
            try
            {
                _loopCts?.Cancel();
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer = null;
                }
                if (_uiThrottleTimer != null)
                {
                    _uiThrottleTimer.Stop();
                    _uiThrottleTimer = null;
                }
                if (_fallbackTimer != null)
                {
                    _fallbackTimer.Stop();
                    _fallbackTimer = null;
                }
                _loopCts?.Cancel();
                _wsService?.DisconnectAsync();
                _userWsService?.DisconnectAsync();

                // Unsubscribe global events to prevent memory leaks
                GlobalStakeChanged -= OnGlobalStakeChanged;
                MainViewModel.OnGlobalBalanceUpdated -= OnGlobalBalanceUpdated;
                MainViewModel.OnGlobalPositionsUpdated -= OnGlobalPositionsUpdated;

                Logger.Log("Ladder " + MarketName + " Closed and Resources Cleaned up.");
            }
            catch (Exception ex)
            {
                Logger.Log("Error cleaning up LadderViewModel: " + ex.Message);
            }
        }

        private Position _currentPosition;
        /// <summary>
        /// Every set, even to the same object, raises a change and redraws row PnL on the UI thread
        /// through a blocking Invoke; edits to the object's own fields don't pass through here.
        /// </summary>
        public Position CurrentPosition
        {
            get => _currentPosition;
            set
            {
                _currentPosition = value;
                OnPropertyChanged("CurrentPosition");
                // Calling synchronously ensures rows show up instantly on the active UI thread without async gaps
                Application.Current.Dispatcher.Invoke(() => RecalculateRowPnLValues());
            }
        }

        /// <summary>
        /// Lock registered with WPF for BuyOrders, SellOrders and MyTrades, and taken here when
        /// searching or aggregating orders and when reading the position for row PnL.
        /// </summary>
        private object _ordersLock = new object();

        /// <summary>
        /// _lastOrderMatchTime (300 s window) and _lastManualTradeTime (30 s window) decide how
        /// long REST position answers must agree with the stream. _isExpectingPositionClose makes
        /// the next empty REST answer confirm a close, and meanwhile stops a fill from recreating a
        /// null position and FetchPositions from restoring one.
        /// </summary>
        private DateTime _lastOrderMatchTime = DateTime.MinValue;
        private DateTime _lastManualTradeTime = DateTime.MinValue;
        private bool _isExpectingPositionClose = false;

        private bool _isBursting = false;
        private DateTime _lastBurstTime = DateTime.MinValue;

        /// <summary>
        /// Polls positions and orders three times, 500 ms apart, to pick up server state that
        /// settles after an order or fill. A call made while a burst runs, or within 1 s of the
        /// last start, returns at once.
        /// </summary>
        private async Task TriggerBurstRefresh()
        {
            // Coalesce chamadas concorrentes — se já tem burst rodando, no-op imediato.
            if (_isBursting) return;
            // Cooldown: 1s entre bursts reais.
            if ((DateTime.UtcNow - _lastBurstTime).TotalSeconds < 1.0) return;

            _isBursting = true;
            _lastBurstTime = DateTime.UtcNow;
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    FetchPositions(); // Sem await - fire and forget
                    RefreshMyOrders(); // Sem await - fire and forget
                    await Task.Delay(500);
                }
            }
            finally
            {
                _isBursting = false;
            }
        }

        // --- Position Implementation ---
        private async Task FetchPositions()
        {
            // Polls the wallet's positions from REST, picks this token and applies it on the UI
            // thread. An expected close or running liquidation keeps an empty answer from
            // clearing; recent manual trades need REST within 0.01 shares; stream data under 15 s
            // old wins on size and only passes REST's current price; otherwise a change above 0.5
            // shares or 0.0001 in average replaces the position.
            if (string.IsNullOrEmpty(_targetAssetId)) return;

            var config = ConfigurationService.Current;
            string wallet = config.WalletAddress;
            if (string.IsNullOrEmpty(wallet)) return;

            try
            {
                // The endpoint returns every asset the wallet holds; this token is picked below.
                var response = await _api.GetPositionsDataAsync(wallet);
                var list = JsonConvert.DeserializeObject<List<Position>>(response);

                if (list != null)
                {
                    var match = list.FirstOrDefault(p => p.AssetId == _targetAssetId);

                    if (match != null && Math.Abs(match.Size) < 0.01m)
                    {
                        match = null;
                    }
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        bool isRecentManualTrade = (DateTime.Now - _lastManualTradeTime).TotalSeconds < 30;
                        bool isRecentMatch = (DateTime.Now - _lastOrderMatchTime).TotalSeconds < 300;

                        // An expected close disables the 300 s match guard, so an empty answer can
                        // clear the position right away.
                        if (_isExpectingPositionClose) isRecentMatch = false;
                        
                        // If liquidation is in progress and we get null from API, skip the reset.
                        if (_isLiquidationInProgress && match == null) return;

                        if (match != null)
                        {
                            // If API avgPrice is 0 or negative but WS optimistic update has a valid price, preserve WS price
                            if (match.AvgPrice <= 0m && CurrentPosition != null && CurrentPosition.AvgPrice > 0m)
                            {
                                match.AvgPrice = CurrentPosition.AvgPrice;
                            }
                            if (match.AvgPrice <= 0m && _isExpectingPositionClose)
                            {
                                return; // Ignore stale API dust entries when an exit is pending
                            }

                            // If we made a manual trade recently, only accept REST data within a 0.01-share tolerance
                            if (isRecentManualTrade)
                            {
                                decimal matchSize = match?.Size ?? 0;
                                decimal currentSize = CurrentPosition?.Size ?? 0;
                                if (CurrentPosition != null && Math.Abs(matchSize - currentSize) > 0.01m)
                                {
                                    return;
                                }
                            }

                            if (_isExpectingPositionClose && CurrentPosition == null)
                            {
                                return; // Don't resurrect a just-closed position
                            }

                            _isExpectingPositionClose = false;

                            // Handle Redeemable / Resolved markets where the final payout is available on-chain
                            if (match.Redeemable && Math.Abs(match.Size) < 0.001m)
                            {
                                if (!isRecentMatch && !isRecentManualTrade)
                                {
                                    CurrentPosition = null;
                                    ClearLiquidationHighlights();
                                    return;
                                }
                            }
                            else
                            {
                                // Prevent REST polling wipeout if WS live update was received < 15s ago and deviates
                                bool recentWsUpdate = _hasWsPositionData && (DateTime.Now - _wsPositionLastUpdated).TotalSeconds < 15;
                                // Example: a fill on the stream 5 s ago set size 20 while REST
                                // still says 10; within 300 s of a match that gap keeps the
                                // stream's size. When sizes agree within 0.05 and stream data is
                                // under 15 s old, only REST's current price is taken.
                                bool wsWins = isRecentMatch && CurrentPosition != null && recentWsUpdate && Math.Abs(match.Size - CurrentPosition.Size) > 0.05m;
                                if (wsWins) return;

                                if (recentWsUpdate && CurrentPosition != null)
                                {
                                    if (match.CurrentPrice > 0m)
                                    {
                                        CurrentPosition.CurrentPrice = match.CurrentPrice;
                                    }
                                    FastPnLUpdate();
                                    return;
                                }

                                // Only replace CurrentPosition reference when size/avg actually change — avoids unnecessary PropertyChanged bursts
                                if (CurrentPosition == null ||
                                    Math.Abs(match.Size - CurrentPosition.Size) > 0.5m ||
                                    Math.Abs(match.AvgPrice - CurrentPosition.AvgPrice) > 0.0001m)
                                {
                                    // Small REST drifts, such as 20.3 against 20.0 shares with the
                                    // same average, are ignored so bindings aren't re-raised on
                                    // every poll.
                                    CurrentPosition = match;
                                    _wsEntryFeeShares = 0m; // Dado autoritativo da API: zera o fee acumulado do WS
                                    RecalculateRowPnLValues();
                                }
                            }

                        }
                        else
                        {
                            // MATCHING GUARD: if we made a trade recently, API may return stale null
                            // while Polymarket's matching engine is settling. Suppress PnL wipeout.
                            if (isRecentManualTrade && CurrentPosition != null && Math.Abs(CurrentPosition.Size) > 0.5m && !_isExpectingPositionClose)
                            {
                                return;
                            }

                            if (!isRecentMatch && !_isLiquidationInProgress)
                            {
                                CurrentPosition = null;
                                ClearLiquidationHighlights();
                                _isExpectingPositionClose = false;
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogError("FetchPositions", ex);
            }
        }

        // --- Close Position Implementation ---
        public ICommand ClosePositionCommand { get; private set; }

        private void InitializeCommands()
        {
            ClosePositionCommand = new RelayCommand(param =>
            {
                ExecuteClosePosition(param as LadderRow);
            });
        }

        /// <summary>
        /// Closes the whole position with one limit order at the clicked row: a long sells, a short
        /// buys back, for the size minus stream-counted entry fee shares, floored to a cent of a
        /// share. Balance or allowance errors lead to up to 8 attempts that cancel same-side
        /// orders, reload the position and shrink the size. On success it registers a close intent,
        /// decides whether the close is expected to fill now, collects the platform fee and starts
        /// burst refreshes.
        /// </summary>
        private async void ExecuteClosePosition(LadderRow row)
        {
            if (row == null || CurrentPosition == null || Math.Abs(CurrentPosition.Size) <= 0.5m) 
            {
                DebugStatus = LanguageService.GetString("Str_NoPositionToClose");
                return;
            }
            // One close at a time and none within 1.5 s of the last start; extra clicks are
            // dropped without a message.
            if (_isLiquidationInProgress || (DateTime.Now - _lastLiquidationTime).TotalSeconds < 1.5)
            {
                return;
            }
            _isLiquidationInProgress = true;
            _lastLiquidationTime = DateTime.Now;

            await EnsureFeeRateAsync();

            // The side comes from the sign: a long closes with SELL, a short with BUY.
            string side = CurrentPosition.Size > 0 ? "SELL" : "BUY";
            decimal grossSize = Math.Abs(CurrentPosition.Size);
            decimal targetPrice = row.Price;
            if (targetPrice <= 0m)
            {
                _isLiquidationInProgress = false;
                return;
            }

            // Subtract the accumulated BUY entry fee (in shares) from the gross size
            if ((_marketFeeInfo.IsDynamic || _marketFeeInfo.FlatBps > 0) && _wsEntryFeeShares > 0m)
            {
                Logger.Log($"[ClosePosition] BUY fee acumulada: gross={grossSize:F6} - {_wsEntryFeeShares:F6} = {grossSize - _wsEntryFeeShares:F6}");
                // Example: long 20 with 0.15 fee shares counted sells from 19.85.
                grossSize -= _wsEntryFeeShares;
                grossSize = Math.Max(0m, grossSize);
            }

            decimal safeMaxGross = Math.Min(grossSize, Math.Abs(CurrentPosition.Size));
            // ToZero floors a positive size to two decimals, 19.857 becoming 19.85, so the order
            // doesn't ask for more than is held.
            decimal sharesToClose = Math.Round(safeMaxGross, 2, MidpointRounding.ToZero);
            if (sharesToClose > safeMaxGross)
            {
                // Defensivo: nunca excede o tamanho disponível.
                sharesToClose = Math.Max(0m, Math.Round(sharesToClose - 0.01m, 2, MidpointRounding.ToZero));
            }

            Logger.Log("======= [CLOSE POSITION DEBUG] =======");
            Logger.Log($"Original Position Size (REST/WS): {Math.Abs(CurrentPosition.Size):F6}");
            Logger.Log($"Accumulated Entry Fee: {_wsEntryFeeShares:F6}");
            Logger.Log($"Gross Shares (After Fee Calc): {grossSize:F6}");
            Logger.Log($"SafeMaxGross (Min of Gross/Pos): {safeMaxGross:F6}");
            Logger.Log($"Final sharesToClose (Math.Floor to 2 dec): {sharesToClose:F6}");
            Logger.Log("======================================");

            if (sharesToClose <= 0m)
            {
                _isLiquidationInProgress = false;
                DebugStatus = LanguageService.GetString("Str_NoPositionToClose");
                return;
            }

            decimal closeOpenValue = sharesToClose * targetPrice;
            bool closeIsSell = string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase);
            // Same venue minimums as new orders: 5 shares for SELL, 5 shares and $2 for BUY.
            if (closeIsSell ? (sharesToClose < 5m) : (sharesToClose < 5m || closeOpenValue < 2m))
            {
                string minimumMsg = closeIsSell
                    ? string.Format(LanguageService.GetString("Str_ErrorPolymarketMinimumSell"), sharesToClose.ToString("F2"))
                    : string.Format(LanguageService.GetString("Str_ErrorPolymarketMinimum"), sharesToClose.ToString("F2"), closeOpenValue.ToString("F2"));
                minimumMsg += " " + string.Format(LanguageService.GetString("Str_ErrorSharesOwned"), Math.Abs(CurrentPosition?.Size ?? sharesToClose).ToString("F2"));
                DebugStatus = minimumMsg;
                Logger.Log($"[Close Gate] Mínimo Polymarket ({side}): shares={sharesToClose:F2} valor=${closeOpenValue:F2}.");
                _isLiquidationInProgress = false;
                return;
            }

            // Check Balance only for BUY side (Selling does not require USDC balance!)
            if (side == "BUY")
            {
                decimal requiredUsdc = sharesToClose * targetPrice;
                // BUY closes are checked against the last pushed balance instead of an on-chain
                // read; a balance never received counts as 0.
                if (_lastUsdcBalance < requiredUsdc)
                {
                    DebugStatus = $"{LanguageService.GetString("Str_InsufficientBalance")} (Need: ${requiredUsdc:F2})";
                    _isLiquidationInProgress = false;
                    return;
                }
            }

            // Clear any old highlights if they exist
            foreach (var r in LadderRows) r.IsLiquidationTarget = false;

            // Target this specific row
            row.IsLiquidationTarget = true;
            // The clicked row keeps its close-target highlight until a fill completes an order or
            // a cancel clears it.
            DebugStatus = $"Closing {sharesToClose} shares on {side} side at {targetPrice}...";

            try
            {
                var config = ConfigurationService.Current;
                if (config == null || string.IsNullOrEmpty(config.PrivateKey))
                {
                    DebugStatus = LanguageService.GetString("Str_ErrorKeysNotFound");
                    _isLiquidationInProgress = false;
                    return;
                }

                // Keep a copy so the position can be restored on failure
                Position originalPosition = CurrentPosition != null ? new Position { Size = CurrentPosition.Size, AvgPrice = CurrentPosition.AvgPrice } : null;
                if (CurrentPosition != null)
                {
                    // Stamping the match time puts REST answers under the 300 s guard while the
                    // close is being sent.
                    _lastOrderMatchTime = DateTime.Now;
                    // NÃO zera CurrentPosition.Size aqui — o checker usa Size como referência de "fechada?".
                    RecalculateRowPnLValues();
                }

                string result = "";

                const int maxRetries = 8;
                const int retryDelayMs = 500;

                // Retries only while the reply is error text mentioning balance or allowance;
                // success, any other error, or the 8th attempt ends the loop.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        // Fee bps are read again on every attempt at the target price.
                        int closeFee = GetEffectiveFeeRateBps(targetPrice);
                        Logger.Log($"[ClosePosition] Attempt {attempt}: side={side} price={targetPrice} shares={sharesToClose} fee={closeFee}bps ({_marketFeeInfo.Description}) balance=${_lastUsdcBalance:F2} wsPos={CurrentPosition?.Size:F4}");

                        result = await _l1Service.PlaceOrderAsync(
                            config.PrivateKey, config.ApiKey, config.ApiSecret, config.Passphrase,
                            config.WalletAddress, _targetAssetId, side, targetPrice, sharesToClose, closeFee, _cachedExchangeAddress);

                        FileLogger.LogOrderEvent("CLOSE", side, targetPrice, sharesToClose * targetPrice, sharesToClose, closeFee, _lastUsdcBalance, _targetAssetId, result ?? "Empty response", null, $"attempt={attempt} wsPos={CurrentPosition?.Size:F4}");
                    }
                    catch (Exception retryEx)
                    {
                        result = "Error: " + retryEx.Message;
                    }

                    if (!result.StartsWith("Error") ||
                        (result.IndexOf("balance", StringComparison.OrdinalIgnoreCase) < 0 &&
                         result.IndexOf("allowance", StringComparison.OrdinalIgnoreCase) < 0) ||
                        attempt >= maxRetries)
                    {
                        break;
                    }

                    // After attempts 1 and 3, every row on the close side is cancelled before
                    // retrying.
                    if (attempt == 1 || attempt == 3)
                    {
                        DebugStatus = LanguageService.GetString("Str_AwaitingBalance").Replace("{0}", attempt.ToString()).Replace("{1}", maxRetries.ToString());
                        await CancelAllSideOrders(side);
                    }

                    // Clearing the flag stops FetchPositions' 15 s stream preference from blocking
                    // the reload.
                    _hasWsPositionData = false;
                    await FetchPositions();

                    await Task.Delay(retryDelayMs);

                    decimal updatedGrossSize = Math.Abs(CurrentPosition?.Size ?? 0m);
                    // The next size comes from the freshly fetched position, floored to the cent:
                    // 19.857 gives 19.85. After attempt 2 or 5 it is cut to 99.1%, giving 19.67;
                    // after any other attempt one cent comes off, giving 19.84.
                    sharesToClose = Math.Floor(updatedGrossSize * 100m) / 100m;

                    // Safety -0.90% nas tentativas 2 e 5: cobre latência de atualização do REST.
                    if (attempt == 2 || attempt == 5)
                    {
                        sharesToClose = Math.Floor((sharesToClose * 991m) / 1000m * 100m) / 100m;
                        Logger.Log($"[ClosePosition] Safety -0.90% on attempt {attempt}: rawREST={updatedGrossSize:F4} → sending={sharesToClose:F2}");
                        DebugStatus = $"Retry {attempt}/{maxRetries}: ajustando -0.90% → {sharesToClose:F2} shares";
                    }
                    else
                    {
                        if (sharesToClose > 0.01m)
                        {
                            sharesToClose = Math.Floor((sharesToClose - 0.01m) * 100m) / 100m;
                        }
                        DebugStatus = string.Format(LanguageService.GetString("Str_AwaitingBalance"), attempt, maxRetries);
                    }

                    // A position that shrank to nothing during retries ends the loop with the last
                    // reply.
                    if (sharesToClose <= 0m)
                    {
                        break;
                    }
                }

                // Handle all fetched responses
                if (result.StartsWith("Error"))
                {
                    // Restore the original position size on full failure
                    if (originalPosition != null && CurrentPosition != null)
                    {
                        // Only the size is restored, from the copy taken before sending; the
                        // position object itself stays.
                        CurrentPosition.Size = originalPosition.Size;
                    }
                    // Release lock on failure
                    _isLiquidationInProgress = false;
                    _lastLiquidationTime = DateTime.MinValue; // Allow immediate retry
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => RecalculateRowPnLValues()));
                    DebugStatus = string.Format(LanguageService.GetString("Str_OrderFailed"), result);
                }
                else
                {
                    // Release lock after 1 second
                    Task.Delay(1000).ContinueWith(_ => _isLiquidationInProgress = false);
                    // The liquidation flag is released 1 s later on a pool thread; until then
                    // clicks are ignored and empty REST answers can't clear the position.
                    _lastManualTradeTime = DateTime.Now;
                    _lastOrderMatchTime = DateTime.Now;
                    DebugStatus = LanguageService.GetString("Str_OrderSuccess");

                    // The intent equals the shares just sent, so closing fills count it down and
                    // ClearPnLState runs once they are within 0.1 shares.
                    _pendingFullCloseShares = sharesToClose;
                    _pendingFullCloseSetAt = DateTime.Now;
                    Logger.Log($"[PnL Intent] Full close intent registered: {sharesToClose:F4} shares (will auto-clear when fills satisfy)");

                    // Detect whether the close price crosses the best bid/ask (executes at market)
                    bool isExitingAtMarketPrice = false;
                    // Best bid and ask are read back from the rows' volumes: a SELL at or below
                    // the best bid, or a BUY at or above the best ask, is expected to fill now, so
                    // the next empty REST answer is taken as the close.
                    decimal availableBid = 0m;
                    decimal availableAsk = 0m;
                    foreach (var r in LadderRows)
                    {
                        if (r.LayVolume != null && r.LayVolume > 0) {
                            if (availableAsk == 0m || r.Price < availableAsk) availableAsk = r.Price;
                        }
                        if (r.BackVolume != null && r.BackVolume > 0 && r.Price > availableBid) availableBid = r.Price;
                    }
                    if (side == "SELL") isExitingAtMarketPrice = (targetPrice <= availableBid);
                    else isExitingAtMarketPrice = (targetPrice >= availableAsk);

                    if (isExitingAtMarketPrice) _isExpectingPositionClose = true;
                    else _isExpectingPositionClose = false;

                    _lastOrderMatchTime = DateTime.Now;

                    // The redraw is queued at Input priority after the state changes above.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                        RecalculateRowPnLValues();
                        _isOrderBookDirty = true;
                        RefreshLadderFromOrderBook();
                    }));

                    // Fee basis is the size sent at the row price: 19.85 × 0.60 × 0.0025 is about
                    // $0.0298 per recipient.
                    TryCollectPlatformFee(sharesToClose, targetPrice, "ExecuteClosePosition");

                    RefreshMyOrders(); // Refresh orders & PnL immediately
                    TriggerBurstRefresh(); // Trigger API bursts - fire and forget, no wait
                }
            }
            catch (Exception ex)
            {
                TriggerBurstRefresh(); // Recover on exception - fire and forget, no wait
                DebugStatus = string.Format(LanguageService.GetString("Str_CloseError"), ex.Message);
            }
        }

        /// <summary>
        /// Marks the position to the book: a long at the best bid, a short at the best ask, keeping
        /// the last CurrentPrice when that side is empty, then sets CashPnl and PercentPnl and
        /// redraws rows. Example: long 50 @ 0.40 with best bid 0.46 gives CashPnl 3.00 and
        /// PercentPnl 3.00 / 20.00 = 15%. Unlike the row values, this includes no fee.
        /// </summary>
        private void FastPnLUpdate()
        {
            if (CurrentPosition == null || Math.Abs(CurrentPosition.Size) < 0.0001m || _orderBook == null) return;

            // ENGINE WIPEOUT GUARD: Se o AvgPrice está fora dos limites reais, aborta a matemática local.
            if (CurrentPosition.AvgPrice <= 0.001m || CurrentPosition.AvgPrice >= 0.999m)
            {
                return;
            }

            // Both sides are read once per update; only the one matching the position's direction
            // is used.
            decimal? bestBid = _orderBook.GetBestBid();
            decimal? bestAsk = _orderBook.GetBestAsk();

            // Live mark-to-market price: if long, mark to best bid; if short, mark to best ask
            decimal livePrice;
            if (CurrentPosition.Size > 0)
            {
                livePrice = bestBid.HasValue ? bestBid.Value : CurrentPosition.CurrentPrice;
            }
            else
            {
                livePrice = bestAsk.HasValue ? bestAsk.Value : CurrentPosition.CurrentPrice;
            }

            // Only update if price changed
            if (Math.Abs(livePrice - CurrentPosition.CurrentPrice) > 0.00000001m)
            {
                CurrentPosition.CurrentPrice = livePrice;
            }

            // Recalculate PnL values (both directions)
            decimal cashPnl = (CurrentPosition.Size > 0 ? livePrice - CurrentPosition.AvgPrice : CurrentPosition.AvgPrice - livePrice) * Math.Abs(CurrentPosition.Size);

            // percentPnl = cashPnl / (avgPrice × shares) × 100
            decimal entryNotional = CurrentPosition.AvgPrice * Math.Abs(CurrentPosition.Size);
            // Percent is relative to entry notional; a near-zero notional gives 0%.
            decimal pctPnl = entryNotional > 0.0001m ? (cashPnl / entryNotional * 100m) : 0m;

            // Safety override to prevent 1,000,000% PnL spikes on bad numeric data
            if (pctPnl > 1000000m) pctPnl = 1000000m;
            if (pctPnl < -1000000m) pctPnl = -1000000m;

            // Update position (triggers UI refresh if different)
            if (Math.Abs(cashPnl - CurrentPosition.CashPnl) > 0.00000001m)
            {
                CurrentPosition.CashPnl = cashPnl;
            }
            if (Math.Abs(pctPnl - CurrentPosition.PercentPnl) > 0.0001m)
            {
                CurrentPosition.PercentPnl = pctPnl;
            }

            // Row profit is recomputed right after, on the UI thread or queued to it.
            RecalculateRowPnLValues();
        }

        /// <summary>
        /// Extracts trades from both root JArray format `[...]` and RootTradeResponse object format.
        /// </summary>
        internal static void ParseTradesJson(string jsonCode, List<Trade> target)
        {
            // Empty input, error text or an error field adds nothing; a parse failure is logged
            // and adds nothing either.
            if (string.IsNullOrEmpty(jsonCode) || jsonCode.StartsWith("Error") || jsonCode.Contains("\"error\"")) return;
            try
            {
                if (jsonCode.TrimStart().StartsWith("["))
                {
                    var list = JsonConvert.DeserializeObject<List<Trade>>(jsonCode);
                    if (list != null) target.AddRange(list);
                }
                else
                {
                    var root = JsonConvert.DeserializeObject<RootTradeResponse>(jsonCode);
                    if (root?.Data != null) target.AddRange(root.Data);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error Parsing Trade JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Protective matching: Ignores volatile data keys (sizes, status),
        /// preventing live orders that were modified (Partial Matches)
        /// from becoming displayed as separate duplicate cards!
        /// </summary>
        internal static bool IsOrderMatch(OpenOrder a, OpenOrder b)
        {
            // Only prevent swapping BUY with SELL to keep the Ladder visually consistent
            if (!string.Equals(a.Side, b.Side, StringComparison.OrdinalIgnoreCase))
                return false;

            // Price tolerance is kept
            if (double.TryParse(a.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out double ap) &&
                double.TryParse(b.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out double bp))
            {
                // Example: '0.45' and '0.4500' match, '0.45' and '0.46' don't; ids are not
                // compared either.
                if (Math.Abs(ap - bp) > 0.001) return false;
            }
            else if (a.Price != b.Price)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shape of a book snapshot from the stream or the HTTP book endpoint; property names match
        /// the JSON fields so Json.NET maps them without attributes, and prices and sizes stay
        /// strings until OrderBook parses them.
        /// </summary>
        public class BookUpdate
        {
            public string event_type { get; set; }
            public string asset_id { get; set; }
            public List<Level> bids { get; set; }
            public List<Level> asks { get; set; }
        }

        public class Level
        {
            public string price { get; set; }
            public string size { get; set; }
        }

        /// <summary>
        /// Delta message; the top-level asset_id is used for changes that carry none of their own.
        /// </summary>
        public class MarketUpdateMessage
        {
            public string event_type { get; set; }
            public string asset_id { get; set; }
            public List<PriceChange> price_changes { get; set; }
        }

        /// <summary>
        /// One changed level; its size goes to ProcessDelta as the level's size, the same way
        /// CancelOrder passes a level's new total. Side 'BUY' means bid and any other value ask.
        /// </summary>
        public class PriceChange
        {
            public string asset_id { get; set; }
            public string price { get; set; }
            public string size { get; set; }
            public string side { get; set; }
        }

        /// <summary>
        /// One shape for both order and trade events; event_type says which fields apply. Numbers
        /// arrive as strings and are parsed where used with the invariant culture.
        /// </summary>
        public class UserEventMessage
        {
            public string event_type { get; set; }
            public string type { get; set; }
            public string id { get; set; }
            public string asset_id { get; set; }
            public string market { get; set; }
            public string outcome { get; set; }
            public string owner { get; set; }
            public string price { get; set; }
            public string side { get; set; }
            public string timestamp { get; set; }
            public string order_owner { get; set; }
            public string original_size { get; set; }
            public string size_matched { get; set; }
            public string status { get; set; }
            public string matchtime { get; set; }
            public string size { get; set; }
            public string taker_order_id { get; set; }
            public string trade_owner { get; set; }
            public List<MakerOrder> maker_orders { get; set; }
        }

        /// <summary>
        /// One maker order filled by a trade: matched_amount is that order's part of the fill, and
        /// order_id, maker_address and owner decide whether it belongs to the user.
        /// </summary>
        public class MakerOrder
        {
            public string asset_id { get; set; }
            public string matched_amount { get; set; }
            public string order_id { get; set; }
            public string outcome { get; set; }
            public string owner { get; set; }
            public string price { get; set; }
            public string side { get; set; }
            public string maker_address { get; set; }
        }
    }
}
