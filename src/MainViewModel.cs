/*
 * Builds the main window's state: a tree of crypto and sports event nodes loaded from the API,
 * filtered by search text, plus live lists of open orders, trades and positions and a balance
 * readout. The constructor starts the tree, balance and position loads without awaiting them. A
 * background task then derives API keys and sets _apiKeyReady, which gates order loading on the
 * 3-second dispatcher timer. Loads run on pool threads and push collection changes through the UI
 * dispatcher, while a concurrent market-info cache is shared by the title and outcome resolvers.
 * Clicks on nodes, orders, trades and positions all reach ExecuteOpenOrderLadder, which resolves a
 * market and opens ladder windows through OpenLadderInternal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObtaZo.Models;
using ObtaZo.Services;
using ObtaZo.Views;
using Sentry;

namespace ObtaZo.ViewModels
{
    /// <summary>
    /// Most bindable properties raise PropertyChanged from their setters. Several setters also
    /// start work: SearchText rebuilds the tree and MarketSearchText starts a debounced search. The
    /// collections bound to lists (Events, ActiveOrders, MyTrades, Positions) are changed in place
    /// rather than replaced, so bindings stay attached to the same instances.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and shared by every load, search and ladder lookup in
        /// this class.
        /// </summary>
        private readonly PolymarketApiService _apiService;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so RefreshBatchData can read and set
        /// _isRefreshing and _refreshTick without locking.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _refreshTimer;


        /// <summary>
        /// What the tree view shows. While a search filter is active, ApplyFilter fills it with new
        /// root copies holding only the matching children, so its items are not always the same
        /// instances as in _allEvents.
        /// </summary>
        public ObservableCollection<Event> Events { get; set; }
        /// <summary>
        /// Master list of root category nodes that ApplyFilter rebuilds Events from. LoadData
        /// appends to it under a lock, and the ladder lookup scans it under the same lock.
        /// </summary>
        private List<Event> _allEvents = new List<Event>();

        /// <summary>
        /// Static, so other windows can subscribe without a reference to this instance.
        /// LoadPositions raises it with the freshly deserialized non-redeemable positions after
        /// syncing Positions, and the raising thread is not necessarily the UI thread.
        /// </summary>
        public static event Action<List<Position>>? OnGlobalPositionsUpdated;
        /// <summary>
        /// Arguments are the pUSD balance followed by the MATIC balance, both read on-chain in
        /// LoadBalance. It is raised before BalanceDisplay is updated.
        /// </summary>
        public static event Action<decimal, decimal>? OnGlobalBalanceUpdated;

        private string _searchText;
        /// <summary>
        /// Each assignment calls ApplyFilter synchronously, so every keystroke clears Events and
        /// repopulates it from _allEvents.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplyFilter();
            }
        }

        private string _marketSearchText;
        /// <summary>
        /// The search task is started but not awaited. Debouncing and cancelling stale requests
        /// happen inside TriggerMarketSearchAsync through _searchCts.
        /// </summary>
        public string MarketSearchText
        {
            get => _marketSearchText;
            set
            {
                _marketSearchText = value;
                OnPropertyChanged(nameof(MarketSearchText));
                TriggerMarketSearchAsync();
            }
        }

        private ObservableCollection<SearchResultEvent> _marketSearchResults = new ObservableCollection<SearchResultEvent>();
        /// <summary>
        /// Filled on the UI thread by TriggerMarketSearchAsync. Titles in it already carry a "
        /// [dd/MM]" start-date suffix when the result has a start time.
        /// </summary>
        public ObservableCollection<SearchResultEvent> MarketSearchResults
        {
            get => _marketSearchResults;
            set { _marketSearchResults = value; OnPropertyChanged(nameof(MarketSearchResults)); }
        }

        private bool _isSearching;
        /// <summary>
        /// True only between the end of the 500 ms debounce and the completion of the latest
        /// non-cancelled search.
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            set { _isSearching = value; OnPropertyChanged(nameof(IsSearching)); }
        }

        private bool _showMarketSearchResults;
        /// <summary>
        /// Drives the results popup. It is set true only when at least one result was added, and it
        /// is cleared on short input or when a result is picked.
        /// </summary>
        public bool ShowMarketSearchResults
        {
            get => _showMarketSearchResults;
            set { _showMarketSearchResults = value; OnPropertyChanged(nameof(ShowMarketSearchResults)); }
        }

        /// <summary>
        /// Bound to a result item. Picking one copies its slug into ManualSlugText and runs the
        /// manual load.
        /// </summary>
        public System.Windows.Input.ICommand SelectMarketSearchResultCommand { get; }

        private string _manualSlugText;
        /// <summary>
        /// Consumed by ExecuteLoadManualEvent, which reads, trims and then clears it before
        /// fetching.
        /// </summary>
        public string ManualSlugText
        {
            get => _manualSlugText;
            set { _manualSlugText = value; OnPropertyChanged(nameof(ManualSlugText)); }
        }
        public System.Windows.Input.ICommand LoadManualEventCommand { get; }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value; OnPropertyChanged(nameof(IsLoading));
            }
        }

        private string _userName = "Trader";
        /// <summary>
        /// Display name only, with a fixed default. Nothing else in this class reads or sets it.
        /// </summary>
        public string UserName
        {
            get => _userName;
            set { _userName = value; OnPropertyChanged(nameof(UserName)); }
        }
        
        private string _balanceDisplay = "R$ --";
        /// <summary>
        /// Shows the "R$ --" placeholder until the first successful on-chain read. After that it
        /// holds the last read value formatted as "N2 pUSD". A failed later read leaves the
        /// previous text in place.
        /// </summary>
        public string BalanceDisplay
        {
            get => _balanceDisplay;
            set { _balanceDisplay = value; OnPropertyChanged(nameof(BalanceDisplay)); }
        }

        // Cache for resolving titles of markets from orders/trades/ladder
        // Read and written from the refresh's pool threads and the resolution tasks
        private ConcurrentDictionary<string, GammaMarket> _marketInfoCache = new ConcurrentDictionary<string, GammaMarket>();
        /// <summary>
        /// Set of condition ids whose market details are being fetched by the trade or order title
        /// resolvers; the byte value is never read. An id is added before its fetch starts and
        /// removed when that fetch task finishes. Overlapping refreshes therefore skip a market
        /// that is already in flight instead of requesting it again.
        /// </summary>
        private ConcurrentDictionary<string, byte> _pendingResolutions = new ConcurrentDictionary<string, byte>();


        private string _licenseRemainingText;
        /// <summary>
        /// Filled by UpdateLicenseStatus from a language resource format string, so it is rebuilt
        /// on each language switch.
        /// </summary>
        public string LicenseRemainingText { get => _licenseRemainingText; set { _licenseRemainingText = value; OnPropertyChanged(nameof(LicenseRemainingText)); } }

        private string _licenseStatusColor = "#4CAF50"; // Green default
        /// <summary>
        /// The constructor overwrites the green default at once through UpdateLicenseStatus, with
        /// red for 5 days or fewer and blue otherwise.
        /// </summary>
        public string LicenseStatusColor { get => _licenseStatusColor; set { _licenseStatusColor = value; OnPropertyChanged(nameof(LicenseStatusColor)); } }
        

        private string _walletAddress;
        /// <summary>
        /// Also raises ShortWalletAddress, because that property is computed from this one and has
        /// no setter of its own.
        /// </summary>
        public string WalletAddress
        {
            get => _walletAddress;
            set
            {
                _walletAddress = value;
                OnPropertyChanged(nameof(WalletAddress));
                OnPropertyChanged(nameof(ShortWalletAddress));
            }
        }

        /// <summary>
        /// Keeps the first 6 and last 4 characters. For example "0x1234567890abcdef" (18
        /// characters) becomes "0x1234...cdef". Values of 10 characters or fewer are returned
        /// whole, and a null or empty address shows the zero placeholder.
        /// </summary>
        public string ShortWalletAddress
        {
            get
            {
                if (string.IsNullOrEmpty(WalletAddress)) return "0x000...000";
                if (WalletAddress.Length <= 10) return WalletAddress;
                return WalletAddress.Substring(0, 6) + "..." + WalletAddress.Substring(WalletAddress.Length - 4);
            }
        }


        public System.Windows.Input.ICommand DepositCommand { get; }
        public System.Windows.Input.ICommand CashoutCommand { get; }
        /// <summary>
        /// Synced in place by LoadOrders using the order Id, so rows that are already shown keep
        /// their instance and only Size and Price change.
        /// </summary>
        public ObservableCollection<OpenOrder> ActiveOrders { get; set; } = new ObservableCollection<OpenOrder>();
        /// <summary>
        /// Newest first and capped at 100 entries by LoadOrders. Entries are only added and
        /// trimmed, never updated.
        /// </summary>
        public ObservableCollection<Trade> MyTrades { get; set; } = new ObservableCollection<Trade>();
        /// <summary>
        /// Synced in place by LoadPositions using AssetId. Redeemable positions are excluded before
        /// the sync.
        /// </summary>
        public ObservableCollection<Position> Positions { get; set; } = new ObservableCollection<Position>();
        /// <summary>
        /// The only developer window instance. It is replaced when the previous one has been closed
        /// and is no longer loaded.
        /// </summary>
        private DevWindow? _devWin;
        /// <summary>
        /// Replaced on every MarketSearchText change after the previous source is cancelled, so
        /// only the most recent search can publish results.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        /// <summary>
        /// The whole setup runs inside one try. Any exception shows a fatal message box and is
        /// logged, and members that come after the failing step stay unassigned.
        /// </summary>
        public MainViewModel()
        {
            try {
                _apiService = new PolymarketApiService();
                Events = new ObservableCollection<Event>();
            
                // Commands are created before LoadData because the tree builders copy
                // OpenOrderLadderCommand into every market and outcome node when those nodes are
                // built.
                LoadManualEventCommand = new RelayCommand(ExecuteLoadManualEvent);
                OpenOrderLadderCommand = new RelayCommand(ExecuteOpenOrderLadder);
                SwitchLanguageCommand = new RelayCommand(ExecuteSwitchLanguage);
                SelectMarketSearchResultCommand = new RelayCommand(ExecuteSelectMarketSearchResult);
                DepositCommand = new RelayCommand(ExecuteDeposit);
                CashoutCommand = new RelayCommand(ExecuteCashout);
                ShowDevWindowCommand = new RelayCommand(_ => ExecuteShowDevWindow());
            
                // Going through the property setter also raises ShortWalletAddress for the header
                // binding.
                WalletAddress = ConfigurationService.Current.WalletAddress;
            
                // None of the three loads is awaited: LoadData and LoadPositions are async void
                // and LoadBalance's task is dropped. The constructor returns while they are still
                // fetching.
                LoadData();
                LoadBalance();
                LoadPositions();
            
                // Key setup runs off the UI thread in two steps, trading keys first and then
                // builder keys. Order loading waits for _apiKeyReady, which is set only after both
                // steps have run.
                Task.Run(async () => {
                    // ── Trading L2 keys ──
                    Logger.Log("[Startup] STEP 1: Deriving Trading L2 keys via /auth/derive-api-key");
                    // force: true derives trading keys on every start. The call's result is not
                    // inspected, and the builder step runs whatever the outcome.
                    await _apiService.DeriveApiKeyAsync(force: true);

                    // ── Builder keys (CRITICAL for orderSignature in Cashout) ──
                    var startupCfg = ConfigurationService.Current;
                    // Builder keys count as missing if any one of the key, secret or passphrase is
                    // blank or whitespace.
                    bool builderMissing = string.IsNullOrWhiteSpace(startupCfg.BuilderApiKey)
                                       || string.IsNullOrWhiteSpace(startupCfg.BuilderSecret)
                                       || string.IsNullOrWhiteSpace(startupCfg.BuilderPassphrase);
                    // A builder key equal to the trading key (ignoring case) also triggers
                    // derivation, so builder credentials that mirror the trading ones are
                    // replaced.
                    bool builderMirrorsTrading = !builderMissing
                                               && string.Equals(startupCfg.BuilderApiKey, startupCfg.ApiKey, StringComparison.OrdinalIgnoreCase);

                    if (builderMissing || builderMirrorsTrading)
                    {
                        Logger.Log($"[Startup] STEP 2: Builder needs derivation (missing={builderMissing}, mirror={builderMirrorsTrading}) — calling POST /auth/builder-api-key");
                        // When derivation succeeds it is expected to refresh
                        // ConfigurationService.Current. The log below reads the builder key from
                        // the same startupCfg reference.
                        bool builderOk = await _apiService.DeriveBuilderCredentialsAsync();
                        if (builderOk)
                        {
                            // Logs at most the first 8 characters of the key. A shorter key is
                            // logged whole, and a null key stays null in the message.
                            string key8 = startupCfg.BuilderApiKey?.Length >= 8 ? startupCfg.BuilderApiKey.Substring(0, 8) : startupCfg.BuilderApiKey;
                            Logger.Log($"[Startup] STEP 2: ✅ Builder derivada (key={key8}...). Cashout/comissão prontos.");
                        }
                        else
                        {
                            Logger.Log("[Startup] STEP 2: ❌ DeriveBuilderCredentials falhou — Cashout/comissão NÃO vão funcionar nesta sessão.");
                        }
                    }
                    else
                    {
                        string key8 = startupCfg.BuilderApiKey?.Length >= 8 ? startupCfg.BuilderApiKey.Substring(0, 8) : startupCfg.BuilderApiKey;
                        Logger.Log($"[Startup] STEP 2: Builder OK (key={key8}...) — skipping derivation.");
                    }

                    // Set after both steps regardless of their outcome. It only decides whether
                    // RefreshPrivateAsync includes LoadOrders.
                    _apiKeyReady = true;
                    // Loads orders and positions once on the UI thread right after key setup,
                    // instead of waiting for the next even timer tick.
                    await Application.Current.Dispatcher.InvokeAsync(() => { LoadOrders(); LoadPositions(); });
                });

                // With no subscription the count falls back to 0, which takes the red branch in
                // UpdateLicenseStatus.
                UpdateLicenseStatus(SubscriptionService.Current?.DaysRemaining ?? 0);


                // Every 3 seconds RefreshBatchData runs. The tick counter then spaces positions to
                // every 9 seconds and orders to every 6 seconds.
                _refreshTimer = new System.Windows.Threading.DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromSeconds(3);
                _refreshTimer.Tick += (s, e) => RefreshBatchData();
                _refreshTimer.Start();
            } catch (Exception ex) {
                System.Windows.MessageBox.Show("Erro crítico no MainViewModel: " + ex.Message + "\nStack: " + ex.StackTrace, "Erro Fatal");
                FileLogger.Log("Critical MainViewModel Crash: " + ex.Message);
            }
        }

        public System.Windows.Input.ICommand ShowDevWindowCommand { get; }
        /// <summary>
        /// Keeps one developer window. A closed window reports IsLoaded false and is replaced; an
        /// open one is restored and raised. Setting Topmost true and then false brings it to the
        /// front without leaving it pinned above other windows.
        /// </summary>
        public void ExecuteShowDevWindow()
        {
            // Dispatcher.Invoke lets the command be run from any thread while the window work
            // still happens on the UI thread.
            Application.Current.Dispatcher.Invoke(() => 
            {
                if (_devWin == null || !_devWin.IsLoaded)
                {
                    _devWin = new DevWindow();
                    _devWin.Show();
                }
                else
                {
                    _devWin.Activate();
                    _devWin.WindowState = System.Windows.WindowState.Normal;
                    _devWin.Topmost = true;
                    _devWin.Topmost = false;
                }
            });
        }


        public System.Windows.Input.ICommand SwitchLanguageCommand { get; }
        /// <summary>
        /// The parameter must be a string that parses to a LanguageService.Languages name; anything
        /// else is ignored. NoLeaguesMessage is re-raised because its getter reads the current
        /// language. Tree titles that were built earlier keep the language they were built in.
        /// </summary>
        private void ExecuteSwitchLanguage(object? obj)
        {
            if (obj is string langStr && Enum.TryParse(langStr, out LanguageService.Languages lang))
            {
                LanguageService.SetLanguage(lang);
                OnPropertyChanged(nameof(NoLeaguesMessage));
                // Refresh license status string (depends on window language)
                UpdateLicenseStatus(SubscriptionService.Current?.DaysRemaining ?? 0);
            }
        }

        /// <summary>
        /// Reuses the manual-load path by placing the slug in ManualSlugText, which
        /// ExecuteLoadManualEvent then reads and clears. The popup is hidden before the load
        /// starts.
        /// </summary>
        private void ExecuteSelectMarketSearchResult(object? obj)
        {
            if (obj is SearchResultEvent selectedEvt)
            {
                ManualSlugText = selectedEvt.Slug;
                ShowMarketSearchResults = false;
                ExecuteLoadManualEvent(null);
            }
        }

        /// <summary>
        /// Debounces by cancelling the previous token and waiting 500 ms, so only the last text
        /// typed within that window reaches the API. For example, typing "la" then "lak" quickly
        /// cancels the "la" delay with a TaskCanceledException, which is swallowed. The search call
        /// itself does not receive the token, so the token check afterwards discards late results
        /// from a superseded query.
        /// </summary>
        private async Task TriggerMarketSearchAsync()
        {
            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;

            // Under two characters, results are cleared at once with no delay and no request. The
            // previous token has already been cancelled, so any pending search is dropped.
            if (string.IsNullOrWhiteSpace(MarketSearchText) || MarketSearchText.Length < 2)
            {
                MarketSearchResults.Clear();
                ShowMarketSearchResults = false;
                IsSearching = false;
                return;
            }

            try
            {
                await Task.Delay(500, token); // Debounce
                // Set only after the debounce, so the busy indicator does not flicker on each
                // keystroke.
                IsSearching = true;
                var resp = await _apiService.SearchMarketsAsync(MarketSearchText);
                if (!token.IsCancellationRequested)
                {
                    // Results are replaced wholesale on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MarketSearchResults.Clear();
                        if (resp?.Events != null)
                        {
                            foreach (var e in resp.Events)
                            {
                                if (e.StartTime.HasValue)
                                {
                                    // Changes the result object's Title. A result titled "A vs B"
                                    // that starts on the 5th of March is listed as "A vs B
                                    // [05/03]".
                                    e.Title = $"{e.Title} [{e.StartTime.Value:dd/MM}]";
                                }
                                MarketSearchResults.Add(e);
                            }
                        }
                        // The popup opens only when something was added. An empty or null response
                        // hides it.
                        ShowMarketSearchResults = MarketSearchResults.Count > 0;
                    });
                }
            }
            catch (TaskCanceledException) { }
            catch (Exception ex) { Logger.Log($"Search Error: {ex.Message}"); }
            finally { if (!token.IsCancellationRequested) IsSearching = false; }
        }

        /// <summary>
        /// Opens a modal deposit dialog owned by the main window. The command handler blocks until
        /// that dialog closes.
        /// </summary>
        private void ExecuteDeposit(object? obj)
        {
            Logger.Log("[UI] Deposit Requested");
            var vm = new DepositViewModel(WalletAddress);
            new ObtaZo.Views.DepositWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        }

        /// <summary>
        /// Sends a fixed 0.01 test transfer through the relayer to a fixed address. Credentials
        /// come from configuration, and the builder fields fall back to the L2 trading credentials
        /// when their own are empty. The transfer runs on a pool thread, and success or failure is
        /// shown in a message box on the dispatcher. The outer catch only covers the synchronous
        /// setup.
        /// </summary>
        private void ExecuteCashout(object? obj)
        {
             Logger.Log("[UI] Cashout Requested (Relayer Test Mode)");
             try
             {
                var cfg = ConfigurationService.Current;
                // Without a private key nothing is sent. An error box is shown and the handler
                // returns.
                if (cfg == null || string.IsNullOrEmpty(cfg.PrivateKey))
                {
                    System.Windows.MessageBox.Show("Private Key not found in config!", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Each value is trimmed, and null settings become empty strings, so the signer
                // never receives null credentials.
                var keys = new PolymarketSigner.PolymarketKeys
                {
                    ApiKey = cfg.ApiKey?.Trim() ?? "",
                    Secret = cfg.ApiSecret?.Trim() ?? "",
                    Passphrase = cfg.Passphrase?.Trim() ?? "",
                    PrivateKey = cfg.PrivateKey?.Trim() ?? "",
                    ProxyWallet = cfg.WalletAddress?.Trim() ?? "",
                    // Builder headers: prefer dedicated Builder creds; fall back to L2 for backward compatibility.
                    BuilderApiKey = string.IsNullOrEmpty(cfg.BuilderApiKey) ? (cfg.ApiKey?.Trim() ?? "") : cfg.BuilderApiKey.Trim(),
                    BuilderSecret = string.IsNullOrEmpty(cfg.BuilderSecret) ? (cfg.ApiSecret?.Trim() ?? "") : cfg.BuilderSecret.Trim(),
                    BuilderPassphrase = string.IsNullOrEmpty(cfg.BuilderPassphrase) ? (cfg.Passphrase?.Trim() ?? "") : cfg.BuilderPassphrase.Trim()
                };

                try 
                {
                    // The EOA address is derived from the private key. If the key cannot be parsed
                    // the exception is swallowed, Address keeps its default, and the transfer is
                    // still attempted.
                    keys.Address = new Nethereum.Signer.EthECKey(keys.PrivateKey).GetPublicAddress();
                } 
                catch {}

                // Fixed: 0.01 USDC.e for relayer test
                decimal testAmount = 0.01m;
                
                Logger.Log("[Cashout-Test] === RELAYER V2 DEBUG ===");
                Logger.Log($"[Cashout-Test] EOA: {keys.Address}");
                Logger.Log($"[Cashout-Test] Sending ${testAmount} to Test Address...");

                // A new relayer is created per click, and its OnLog output is routed into the
                // application log.
                var relayer = new PolymarketSigner.PolymarketRelayerService();
                relayer.OnLog = (msg) => Logger.Log(msg);

                // Running the transfer on a pool thread keeps the UI responsive. Relayer
                // exceptions are caught inside this task, so they never reach the outer catch.
                System.Threading.Tasks.Task.Run(async () => 
                {
                    try 
                    {
                        var txHash = await relayer.SendUsdcTransferAsync(testAmount, "0x1111111111111111111111111111111111111111", keys);
                        Logger.Log("[Cashout-Test] SUCCESS! Tx: " + txHash);
                        Application.Current.Dispatcher.Invoke(() => 
                        {
                            System.Windows.MessageBox.Show("Relayer Success!\n\nTx: " + txHash, "Cashout Test", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        });
                    }
                    catch (Exception exRelayer) 
                    {
                        Logger.Log($"[Cashout-Test] FAILED: {exRelayer.Message}");
                        Application.Current.Dispatcher.Invoke(() => 
                        {
                            System.Windows.MessageBox.Show("Relayer Failed!\n\n" + exRelayer.Message, "Cashout Test Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        });
                    }
                });
             }
             catch (Exception ex)
             {
                Logger.Log($"[Cashout-Test] Error: {ex.Message}");
             }
        }

        /// <summary>
        /// The resource string is used as a composite format with the day count as {0}. A count of
        /// 5 or less, including 0 and negatives, turns the status red; for example 5 gives red and
        /// 6 gives "#0698F4".
        /// </summary>
        private void UpdateLicenseStatus(int daysRemaining)
        {
            var str = LanguageService.GetString("Str_LicenseExpiring");
            LicenseRemainingText = string.Format(str, daysRemaining);

            if (daysRemaining <= 5)
                LicenseStatusColor = "#FF5252"; // Red for warning
            else
                LicenseStatusColor = "#0698F4"; // Secondary color
        }


        /// <summary>
        /// Computed on every read from the current language rather than taken from a resource.
        /// LoadData shows it as a placeholder node when no category loaded.
        /// </summary>
        public string NoLeaguesMessage
        {
            get
            {
                if (LanguageService.CurrentLanguage == LanguageService.Languages.PT_BR)
                    return "Nenhuma liga encontrada.";
                else
                    return "No leagues found.";
            }
        }

        /// <summary>
        /// Incremented once per 3-second tick. Positions load when the tick is divisible by 3 and
        /// orders when it is even. Tick 6 therefore loads both, tick 3 only positions, tick 4 only
        /// orders.
        /// </summary>
        private int _refreshTick = 0;
        private bool _apiKeyReady = false;
        /// <summary>
        /// Prevents overlapping RefreshPrivateAsync runs. The check and the set happen on the UI
        /// thread before the first await, so no lock is needed.
        /// </summary>
        private bool _isRefreshing = false;

        /// <summary>
        /// async void because it is a timer event handler. The positions refresh is not gated by
        /// IsConfigured or by _isRefreshing.
        /// </summary>
        private async void RefreshBatchData()
        {
             // LoadPositions is async void, so the task started for it completes at its first
             // await, and the rest of the load runs untracked.
             _refreshTick++;

            // Positions: every 3rd tick (9s)
            if (_refreshTick % 3 == 0)
                _ = Task.Run(() => LoadPositions());

            // Auto-refresh wallet balance via on-chain RPC (every 3s)
            if (ConfigurationService.Current.IsConfigured)
            {
                // If the previous balance/orders run is still in flight, this tick's run is
                // skipped rather than queued.
                if (!_isRefreshing)
                {
                    _isRefreshing = true;
                    try
                    {
                        await RefreshPrivateAsync(_refreshTick);
                    }
                    finally
                    {
                        _isRefreshing = false;
                    }
                }
            }
        }


        /// <summary>
        /// Always reloads the balance. Orders are added on even ticks once API keys are ready. Both
        /// run on pool threads and are awaited together; exceptions that reach this level go to the
        /// file log.
        /// </summary>
        private async Task RefreshPrivateAsync(int tick)
        {
            try
            {
                // Task.Run with a Task-returning lambda unwraps it, so WhenAll waits for
                // LoadBalance and LoadOrders to finish completely.
                var tasks = new System.Collections.Generic.List<Task>();

                // Balance on-chain: sempre buscar
                tasks.Add(Task.Run(() => LoadBalance()));

                // Orders: every 2nd tick (6s)
                if (_apiKeyReady && (tick % 2 == 0))
                    tasks.Add(Task.Run(() => LoadOrders()));

                // Both tasks catch their own errors internally, so this await normally completes
                // without throwing.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                FileLogger.Log($"Batch Refresh Error: {ex.Message}");
            }
        }

        /// <summary>
        /// One shared command instance is attached to every tree market, outcome node, order, trade
        /// and position. ExecuteOpenOrderLadder then branches on the type of the parameter it
        /// receives.
        /// </summary>
        public RelayCommand OpenOrderLadderCommand { get; }
        
        /// <summary>
        /// Reads pUSD and then MATIC from chain with a new web3 service each call, after stripping
        /// an optional "0x" key prefix. Both the private key and the wallet must be set, otherwise
        /// nothing changes. The result is published to OnGlobalBalanceUpdated before BalanceDisplay
        /// is set, and errors are only logged.
        /// </summary>
        private async Task LoadBalance()
        {
            try
            {
                // On-chain pUSD via Polygon RPC (requires Private Key in config).
                var pk = ConfigurationService.Current.PrivateKey;
                // Both values are read from the current configuration on every call, so changes to
                // the settings take effect on the next tick.
                var wallet = ConfigurationService.Current.WalletAddress;
                if (!string.IsNullOrWhiteSpace(pk) && !string.IsNullOrWhiteSpace(wallet))
                {
                    var web3Svc = new PolymarketWeb3Service();
                    // Strips an optional "0x" prefix from the key before initializing the service.
                    var cleanKey = pk.StartsWith("0x") ? pk[2..] : pk;
                    web3Svc.InitializeWithPrivateKey(cleanKey, wallet);
                    
                    decimal pusdBal = await web3Svc.GetPUSDBalanceAsync();
                    decimal maticBal = await web3Svc.GetMaticBalanceAsync();
                    // Runs on every balance refresh, so the log gets one line about every 3
                    // seconds while configured.
                    Logger.Log($"[Balance] On-chain → pUSD={pusdBal:N4} | MATIC={maticBal:N4}");
                    OnGlobalBalanceUpdated?.Invoke(pusdBal, maticBal);
                    // The "N2" format rounds with the current culture; 12.3456 shows as "12.35
                    // pUSD", or with a comma as the separator under pt-BR.
                    if (pusdBal >= 0) { BalanceDisplay = $"{pusdBal:N2} pUSD"; return; }
                }
            }
            catch (Exception ex) { Logger.Log($"[Balance] Error: {ex.Message}"); }
        }

        /// <summary>
        /// Loads open orders and then maker trades in two independent try blocks, so a failure in
        /// one does not stop the other. A response counts as failed when it is empty or contains
        /// the text "\"error\"" anywhere. Each section syncs its collection on the dispatcher and
        /// then starts title resolution.
        /// </summary>
        private async Task LoadOrders()
        {
            // Orders and Trades are CLOB API local objects, only requires API Key.
            if (!ConfigurationService.Current.IsConfigured) return;

            try 
            {
                // 1. Orders (Open Orders from CLOB)
                string ordersJson = await _apiService.GetOpenOrdersAsync(null, null);
                // The error test is a plain substring search over the raw JSON, not a parsed field
                // check.
                if (!string.IsNullOrEmpty(ordersJson) && !ordersJson.Contains("\"error\"")) 
                {
                    try 
                    {
                        // Responses are expected to wrap the list in a Data property. A null
                        // wrapper or null Data skips the sync and title resolution.
                        var wrapper = Newtonsoft.Json.JsonConvert.DeserializeObject<RootOrderResponse>(ordersJson);
                        if (wrapper != null && wrapper.Data != null)
                        {
                            // Syncs in place instead of replacing ActiveOrders: orders whose Id
                            // disappeared are removed and new ones are added with the ladder
                            // command. Existing rows only take the new Size and Price. Bound rows
                            // therefore keep their instance, and their EventTitle survives the
                            // refresh.
                            Application.Current.Dispatcher.Invoke(() => 
                            {
                                // Sync logic: Update existing, add new, remove old
                                var currentIds = wrapper.Data.Select(o => o.Id).ToHashSet();
                                
                                // Remove closed orders
                                foreach (var ex in ActiveOrders.Where(x => !currentIds.Contains(x.Id)).ToList())
                                    ActiveOrders.Remove(ex);

                                // Existing orders are matched by Id, so any other fields of an
                                // order already shown are not refreshed.
                                foreach (var o in wrapper.Data)
                                {
                                    var existing = ActiveOrders.FirstOrDefault(x => x.Id == o.Id);
                                    if (existing == null)
                                    {
                                        o.OpenMarketCommand = OpenOrderLadderCommand;
                                        ActiveOrders.Add(o);
                                    }
                                    else
                                    {
                                        // Update fields
                                        if (existing.Size != o.Size) existing.Size = o.Size;
                                        if (existing.Price != o.Price) existing.Price = o.Price;
                                    }
                                }
                            });
                            // ResolveOrderTitlesAsync contains no await, so it runs to completion
                            // on this thread. Only the per-market fetches it starts continue in
                            // the background.
                            ResolveOrderTitlesAsync(); // Fire and forget resolution
                        }
                    }
                    catch (Exception ex) 
                    {
                        Logger.Log($"Error Parsing Orders: {ex.Message}");
                    }
                }
            }
            catch (Exception ex) { Logger.Log($"LoadOrders Exception: {ex.Message}"); }

            try
            {
                // 2. Trades (History)
                 string tradesJson = await _apiService.GetTradesAsync(null, null, "maker");
                 if (!string.IsNullOrEmpty(tradesJson) && !tradesJson.Contains("\"error\""))
                 {
                     var tradeWrapper = Newtonsoft.Json.JsonConvert.DeserializeObject<RootTradeResponse>(tradesJson);
                     if (tradeWrapper != null && tradeWrapper.Data != null)
                     {
                         Application.Current.Dispatcher.Invoke(() => 
                         {
                             // Unknown trades are reversed and each one inserted at index 0, which
                             // keeps the response order at the top. If the response is [C, B, A]
                             // and A is known, the new items [C, B] reverse to [B, C]. Inserting B
                             // and then C gives [C, B, ...].
                             var newTrades = tradeWrapper.Data.Where(t => !MyTrades.Select(x => x.Id).Contains(t.Id)).Reverse().ToList();
                             foreach (var t in newTrades) 
                             {
                                t.OpenMarketCommand = OpenOrderLadderCommand;
                                // Inserts at the top; the next line trims from the bottom.
                                MyTrades.Insert(0, t);
                                // Past 100 entries the last item is removed, keeping the list to
                                // the 100 most recent trades.
                                if (MyTrades.Count > 100) MyTrades.RemoveAt(MyTrades.Count - 1);
                             }
                         });
                         // Like the order resolver, this runs synchronously apart from the fetch
                         // tasks it starts.
                         ResolveTradeTitlesAsync(); // Fire and forget resolution
                     }
                 }
            } 
            catch (Exception ex) 
            {
                Logger.Log($"LoadTrades Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs only a wallet address, not API keys. It drops redeemable positions and syncs
        /// Positions by AssetId. Size, AvgPrice and CurrentPrice are written only when they
        /// changed, while CashPnl and PercentPnl are always overwritten. Afterwards the fresh list
        /// is published and outcome names are resolved.
        /// </summary>
        private async void LoadPositions()
        {
            try 
            {
                // Wallet/Portfolio is a public API (doesn't require Trading API Key).
                var walletAddress = ConfigurationService.Current?.WalletAddress;
                // No wallet means nothing is loaded and Positions keeps its current contents.
                if (string.IsNullOrEmpty(walletAddress)) return;
                
                string json = await _apiService.GetPositionsDataAsync(walletAddress);
                var serviceList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Position>>(json);
                if (serviceList != null)
                {
                    // Redeemable positions are excluded before the sync, so they disappear from
                    // Positions on the next load.
                    var activePositions = serviceList.Where(p => !p.Redeemable).ToList();

                    Application.Current.Dispatcher.Invoke(() => 
                    {
                         // Sync Logic: Update existing, add new, remove missing (closed)
                         var currentIds = activePositions.Select(p => p.AssetId).ToHashSet();
                         
                         // Remove old
                         foreach (var ex in Positions.Where(x => !currentIds.Contains(x.AssetId)).ToList())
                             Positions.Remove(ex);

                         // Add/Update new
                         foreach (var item in activePositions)
                         {
                             // Matching is by AssetId, so an already-listed row keeps its instance
                             // and its resolved Outcome.
                             var existing = Positions.FirstOrDefault(x => x.AssetId == item.AssetId);
                             if (existing == null)
                             {
                                 item.OpenMarketCommand = OpenOrderLadderCommand;
                                 Positions.Add(item);
                             }
                             else
                             {
                                 // Update properties
                                 if (existing.Size != item.Size) existing.Size = item.Size;
                                 // AvgPrice is written only when it changed.
                                 if (existing.AvgPrice != item.AvgPrice) existing.AvgPrice = item.AvgPrice;
                                 // CurrentPrice is written only when it changed.
                                 if (existing.CurrentPrice != item.CurrentPrice) existing.CurrentPrice = item.CurrentPrice;
                                 // CashPnl is overwritten on every load.
                                 existing.CashPnl = item.CashPnl;
                                 // PercentPnl is overwritten on every load.
                                 existing.PercentPnl = item.PercentPnl;
                             }
                         }
                    });

                    // ── Publish to global subscribers
                    OnGlobalPositionsUpdated?.Invoke(activePositions);

                    // Resolve Titles for Positions if missing
                    ResolvePositionOutcomesAsync();
                }
            } 
            catch (Exception ex) { Logger.Log($"LoadPositions Exception: {ex.Message}"); }
        }

        /// <summary>
        /// Fixes position outcome names from market details. It snapshots Positions and takes the
        /// distinct condition ids of positions that have both a condition id and an asset id. For
        /// each id it uses the shared cache or fetches sequentially. The asset id is matched by
        /// position in ClobTokenIds and the Outcome at the same index is taken. A failed fetch only
        /// skips that market.
        /// </summary>
        private async Task ResolvePositionOutcomesAsync()
        {
            try
            {
                var positionsToCheck = new List<Position>();
                // The snapshot is taken on the UI thread, so the later loop does not enumerate the
                // bound collection while it changes.
                Application.Current.Dispatcher.Invoke(() => { positionsToCheck.AddRange(Positions); });

                // Group by Market ConditionId to minimize API calls
                var uniqueMarkets = positionsToCheck
                    .Where(p => !string.IsNullOrEmpty(p.ConditionId) && !string.IsNullOrEmpty(p.AssetId))
                    .Select(p => p.ConditionId)
                    .Distinct()
                    .ToList();

                foreach (var condId in uniqueMarkets)
                {
                    GammaMarket? marketInfo = null;
                    // Shares the cache with the trade and order resolvers, so a market fetched for
                    // any of them is not requested again here.
                    if (_marketInfoCache.TryGetValue(condId, out var cached)) 
                        marketInfo = cached;

                    if (marketInfo == null)
                    {
                        try 
                        {
                            // Only the first returned market is used and cached. An empty result
                            // leaves marketInfo null, and the market is skipped.
                            var details = await _apiService.GetMarketDetailsAsync(condId);
                            if (details != null && details.Count > 0)
                            {
                                marketInfo = details[0];
                                _marketInfoCache[condId] = marketInfo;
                            }
                        } 
                        catch { continue; }
                    }

                    if (marketInfo?.Outcomes != null && marketInfo.ClobTokenIds != null)
                    {
                        // Update positions for this market
                        var marketPositions = positionsToCheck.Where(p => p.ConditionId == condId);
                        foreach (var pos in marketPositions)
                        {
                            // Find index of AssetId (TokenId) in marketInfo.ClobTokenIds
                            // We assume Token1 = Outcome 0, Token2 = Outcome 1
                            
                            int idx = marketInfo.ClobTokenIds.IndexOf(pos.AssetId);
                            // This also guards against an Outcomes list shorter than ClobTokenIds.
                            if (idx >= 0 && idx < marketInfo.Outcomes.Count)
                            {
                                var newOutcome = marketInfo.Outcomes[idx];
                                // The write goes through the dispatcher only when the name
                                // actually differs, so unchanged rows raise no updates.
                                if (!string.IsNullOrEmpty(newOutcome) && newOutcome != pos.Outcome)
                                {
                                    Application.Current.Dispatcher.Invoke(() => 
                                    {
                                        pos.Outcome = newOutcome;
                                    });
                                }
                            }
                        }
                    }
                    
                    // Cleanup local var to avoid holding memory
                    marketInfo = null;
                }
            }
            catch (Exception ex) { Logger.Log($"ResolvePositionOutcomesAsync Error: {ex.Message}"); }
        }

        /// <summary>
        /// Works in two phases. First it starts one background fetch per market in the trade
        /// snapshot that is neither cached nor pending; each fetch caches the first result and
        /// labels matching trades on the dispatcher. Then it applies titles to snapshot trades
        /// whose market was already cached. The title is the first parent event's title, falling
        /// back to the market question.
        /// </summary>
        private async Task ResolveTradeTitlesAsync()
        {
            // The snapshot is taken on the dispatcher, so the filtering and loops below run
            // against a stable list.
            var trades = Application.Current.Dispatcher.Invoke(() => MyTrades.ToList());
            var neededMarkets = trades.Select(t => t.Market).Distinct()
                .Where(m => !_marketInfoCache.ContainsKey(m) && !_pendingResolutions.ContainsKey(m))
                .ToList();
                
            foreach(var conditionId in neededMarkets)
            {
                // The market is marked pending before its task starts, so a refresh a few seconds
                // later does not start a duplicate fetch while this one is running.
                _pendingResolutions.TryAdd(conditionId, 0);
                _ = Task.Run(async () => 
                {
                    var marketInfo = await _apiService.GetMarketDetailsAsync(conditionId);
                    if (marketInfo != null && marketInfo.Count > 0)
                    {
                        // Caching here also serves orders and positions with the same condition id
                        // on their next pass.
                        _marketInfoCache[conditionId] = marketInfo[0];
                        Application.Current.Dispatcher.Invoke(() => 
                        {
                            // Every trade in the live collection with this market is labelled,
                            // including trades added after the snapshot was taken.
                            foreach(var t in MyTrades.Where(t => t.Market == conditionId))
                            {
                                 t.EventTitle = marketInfo[0].Events?.FirstOrDefault()?.Title ?? marketInfo[0].Question;
                            }
                        });
                    }
                    // Removal happens after the labels were queued. A market that came back empty
                    // is retried on a later refresh, because it was never cached.
                    _pendingResolutions.TryRemove(conditionId, out _);
                });
            }

            // Only markets cached before this call are applied here. Markets fetched by this call
            // are labelled by their own tasks instead.
            foreach(var t in trades)
            {
                if (_marketInfoCache.TryGetValue(t.Market, out var info))
                {
                    t.EventTitle = info.Events?.FirstOrDefault()?.Title ?? info.Question;
                }
            }
        }

        /// <summary>
        /// Same two-phase scheme as ResolveTradeTitlesAsync, applied to ActiveOrders with the
        /// shared cache and pending set. If the trade resolver is already fetching a market, this
        /// pass skips it. The order then gets its title from the cache on the next order refresh,
        /// since that fetch only labels trades.
        /// </summary>
        private async Task ResolveOrderTitlesAsync()
        {
            // Snapshot taken on the dispatcher, like the trade resolver.
            var orders = Application.Current.Dispatcher.Invoke(() => ActiveOrders.ToList());
            var neededMarkets = orders.Select(o => o.Market).Distinct()
                .Where(m => !_marketInfoCache.ContainsKey(m) && !_pendingResolutions.ContainsKey(m))
                .ToList();
                
            foreach(var conditionId in neededMarkets)
            {
                _pendingResolutions.TryAdd(conditionId, 0);
                _ = Task.Run(async () => 
                {
                    // Only the first returned market is cached and used for the order titles.
                    var marketInfo = await _apiService.GetMarketDetailsAsync(conditionId);
                    if (marketInfo != null && marketInfo.Count > 0)
                    {
                        _marketInfoCache[conditionId] = marketInfo[0];
                        Application.Current.Dispatcher.Invoke(() => 
                        {
                            foreach(var t in ActiveOrders.Where(o => o.Market == conditionId))
                            {
                                 t.EventTitle = marketInfo[0].Events?.FirstOrDefault()?.Title ?? marketInfo[0].Question;
                            }
                        });
                    }
                    // Removed from the pending set after the labels were queued, whether or not a
                    // market was returned.
                    _pendingResolutions.TryRemove(conditionId, out _);
                });
            }

            // Only markets cached before this call are applied here; markets fetched above are
            // labelled by their own tasks.
            foreach(var o in orders)
            {
                if (_marketInfoCache.TryGetValue(o.Market, out var info))
                {
                    o.EventTitle = info.Events?.FirstOrDefault()?.Title ?? info.Question;
                }
            }
        }

        /// <summary>
        /// Tenta abrir o Ladder. Faz separação de lógica por origem.
        /// 1. Extração de Slug/ID.
        /// 2. Lookup em cache de eventos.
        /// 3. Fallback via API (Evita 404).
        /// </summary>
        private async void ExecuteOpenOrderLadder(object? obj)
        {
            // async void as a command handler, so every exception is caught and logged here. Each
            // path ends in one of three ways: windows opened straight from data already in memory,
            // windows opened after fetching the full event by slug, or only a log line when the
            // slug or condition id cannot be resolved.
            try
            {
                // Each clicked type fills in what it carries. Trades and orders give only a
                // condition id, positions give a slug and condition id, and tree nodes give the
                // market object itself.
                string? eventSlug = null;
                string? conditionId = null;
                Market? foundMarket = null;

                // 1. Extrair Identificadores dependendo do item clicado
                if (obj is Trade t) 
                {
                    // A trade carries only the condition id, so its slug must come from the local
                    // tree lookup below.
                    conditionId = t.Market;
                }
                else if (obj is OpenOrder o) 
                {
                    // An open order carries only the condition id, the same as a trade.
                    conditionId = o.Market;
                }
                else if (obj is OutcomeNode node)
                {
                    // An outcome node reaches its market through ParentMarket. A missing parent
                    // event yields an empty slug, which later counts as unresolved.
                    foundMarket = node.ParentMarket;
                    conditionId = foundMarket?.ConditionId;
                    eventSlug = foundMarket?.ParentEvent?.Slug ?? "";
                    Logger.Log($"Laddering Outcome: {node.Title} (Market: {conditionId})");
                }
                else if (obj is Position pos)
                {
                    // A position carries its own slug, but the tree lookup below can still
                    // overwrite it, because foundMarket stays null on this path.
                    eventSlug = pos.EventSlug;
                    conditionId = pos.ConditionId;
                }
                else if (obj is Market mkt)
                {
                    foundMarket = mkt;
                    conditionId = mkt.ConditionId;
                    eventSlug = mkt.ParentEvent?.Slug ?? "";
                    Logger.Log($"Laddering Market: {mkt.Question} (Market: {conditionId})");
                    // Records the click in Sentry at Info level, in addition to the local log
                    // line.
                    SentrySdk.CaptureMessage($"Market clicked: {mkt.Question}", SentryLevel.Info);
                }
                else if (obj is Event evt)
                {
                    // Se clicou no Evento Principal (Match), busca os mercados primários.
                    // Principais costumam ser: Sport Name, Moneyline (Winner) e Draw.
                    if (evt.Markets != null && evt.Markets.Count > 0)
                    {
                        // Event clicks open the winner and draw markets whose friendly names match
                        // the language strings. Other markets of the event are not opened on this
                        // path.
                        Logger.Log($"ExecuteOpenOrderLadder: Match Node clicked. Attempting to open primary markets for '{evt.Title}'");
                        SentrySdk.CaptureMessage($"Event clicked: {evt.Title}", SentryLevel.Info);

                        // Título do evento frequentemente contém os nomes dos times (ex: "Albania vs. Slovenia")
                        var primaryMarkets = evt.Markets.Where(m => 
                            m.FriendlyName.Contains(LanguageService.GetString("Str_WinnerPrefix")) || m.FriendlyName == LanguageService.GetString("Str_Draw")).ToList();

                        // Sort them logically: Team 1, Draw, Team 2
                        primaryMarkets = primaryMarkets.OrderBy(m => {
                            // Team order comes from the node title after its emoji and date are
                            // stripped. Grouped and manual titles come from GetBaseTitle, which
                            // sorts the two team names, so "team 1" is the alphabetically first
                            // team. For "⚽ Albania vs Slovenia [05/03]" the teams are Albania and
                            // Slovenia: the Albania winner market sorts 0, the draw 1, the
                            // Slovenia winner market 2 and anything else 3.
                            string title = StripNodeDecorations(evt.Title ?? "");
                            string[] teams = title.Contains(" vs ") ? title.Split(new[] { " vs " }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                            string winPrefix = LanguageService.GetString("Str_WinnerPrefix");
                            string drawStr = LanguageService.GetString("Str_Draw");
                            if (teams.Length > 0 && m.FriendlyName == winPrefix + teams[0].Trim()) return 0;
                            if (m.FriendlyName == drawStr) return 1;
                            if (teams.Length > 1 && m.FriendlyName == winPrefix + teams[1].Trim()) return 2;
                            return 3;
                        }).ToList();

                        // One window is opened per outcome that is not "No", each 295 pixels to
                        // the right of the previous one at top 100. Three Yes/No winner markets
                        // therefore open at left 100, 395 and 690.
                        if (primaryMarkets.Count > 0)
                        {
                            // Cascata de janelas. Cada mercado abre uma em baixo da outra.
                            int cascadeOffset = 0;
                            foreach (var pMarket in primaryMarkets)
                            {
                                if (pMarket.Outcomes != null && pMarket.Outcomes.Count > 0)
                                {
                                    // Abre uma Janela para CADA OUTCOME
                                    for (int i = 0; i < pMarket.Outcomes.Count; i++)
                                    {
                                        string outcomeName = pMarket.Outcomes[i];
                                        
                                        // Skip "No" sides — we only want to show the primary "Yes" (or Team A / Team B) side
                                        if (outcomeName.Equals("No", StringComparison.OrdinalIgnoreCase))
                                            continue;

                                        // A market whose token list is shorter than its outcome
                                        // list gets a null token for the missing indices.
                                        string tokenId = (pMarket.ClobTokenIds != null && pMarket.ClobTokenIds.Count > i) ? pMarket.ClobTokenIds[i] : null;
                                        
                                        string displayTitle = outcomeName;
                                        // A "Yes" window is labelled with the team, which is the
                                        // friendly name with the winner prefix removed; other
                                        // outcome names are used as they are.
                                        if (outcomeName.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var teamName = pMarket.FriendlyName.Replace(LanguageService.GetString("Str_WinnerPrefix") ?? "", "").Trim();
                                            displayTitle = $"{outcomeName} - {teamName}";
                                        }

                                        OpenLadderInternal(pMarket, tokenId, displayTitle, 100 + cascadeOffset, 100);
                                        cascadeOffset += 295;
                                    }
                                }
                                else
                                {
                                    // Fallback
                                    OpenLadderInternal(pMarket, null, null, 100 + cascadeOffset, 100);
                                    cascadeOffset += 295;
                                }
                            }
                            // Once primary markets exist the click is fully handled here, and the
                            // lookup steps below are skipped.
                            return;
                        }
                        else if (evt.Markets.Count == 1)
                        {
                            // Se o Event tem apenas 1 mercado, abra o ladder dele diretamente para esse mercado (ex: Winner)
                            var singleMkt = evt.Markets[0];
                            // A single market without a condition id is refetched through the
                            // event slug. The fetched market lacks the tree's parent titles, so
                            // they are saved first and copied back afterwards.
                            if (string.IsNullOrEmpty(singleMkt.ConditionId) && !string.IsNullOrEmpty(evt.Slug))
                            {
                                Logger.Log($"ExecuteOpenOrderLadder: ConditionId missing, re-fetching via slug '{evt.Slug}'");
                                // Preserve injected parent info before overwriting
                                var origMatchTitle = singleMkt.ParentMatchTitle ?? evt.Title;
                                var origSeriesTitle = singleMkt.ParentSeriesTitle;
                                var fullEvt = await _apiService.GetEventBySlugAsync(evt.Slug);
                                if (fullEvt?.Markets?.Count > 0)
                                {
                                    singleMkt = fullEvt.Markets[0];
                                    // Re-inject parent info that the event API doesn't carry
                                    singleMkt.ParentMatchTitle = origMatchTitle;
                                    singleMkt.ParentSeriesTitle = origSeriesTitle;
                                    singleMkt.ParentEvent = fullEvt;
                                }
                            }

                            // Opens windows for at most the first three outcomes, skipping "No". A
                            // market with one outcome or none falls through to the generic path
                            // below. With no condition id set for an event click, that path only
                            // logs that it could not resolve the market.
                            if (singleMkt.Outcomes != null && singleMkt.Outcomes.Count > 1)
                            {
                                int cascadeOffsetSingle = 0;
                                for (int i = 0; i < Math.Min(3, singleMkt.Outcomes.Count); i++)
                                {
                                    string outcomeName = singleMkt.Outcomes[i];
                                    
                                    if (outcomeName.Equals("No", StringComparison.OrdinalIgnoreCase))
                                        continue;

                                    string tokenId = (singleMkt.ClobTokenIds != null && singleMkt.ClobTokenIds.Count > i) ? singleMkt.ClobTokenIds[i] : null;
                                    
                                    string displayTitle = outcomeName;
                                    if (outcomeName.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var teamName = singleMkt.Question ?? singleMkt.FriendlyName;
                                        displayTitle = $"{outcomeName} - {teamName}";
                                    }

                                    OpenLadderInternal(singleMkt, tokenId, displayTitle, 100 + cascadeOffsetSingle, 100);
                                    cascadeOffsetSingle += 295;
                                }
                                return; // Found it directly, no need for fallback logic below.
                            }
                        }
                    }
                }

                // Markets that already carry a condition id and tokens, from outcome-node or
                // market clicks, open without a network call. An outcome node opens one window for
                // its own token.
                var existingMarket = foundMarket;
                if (existingMarket != null && !string.IsNullOrEmpty(existingMarket.ConditionId) && existingMarket.ClobTokenIds != null && existingMarket.ClobTokenIds.Count > 0)
                {
                    Logger.Log("ExecuteOpenOrderLadder: Market info already present, opening ladder directly.");
                    
                    if (obj is OutcomeNode node)
                    {
                        OpenLadderInternal(existingMarket, node.TokenId, node.Title);
                    }
                    else if (obj is Market mkt && mkt.Outcomes != null && mkt.Outcomes.Count > 0)
                    {
                        int off = 0;
                        for (int i = 0; i < mkt.Outcomes.Count; i++)
                        {
                            string outcomeName = mkt.Outcomes[i];
                            if (outcomeName.Equals("No", StringComparison.OrdinalIgnoreCase))
                                continue;
                            string tokenId = (mkt.ClobTokenIds != null && mkt.ClobTokenIds.Count > i) ? mkt.ClobTokenIds[i] : null;
                            
                            string displayTitle = outcomeName;
                            if (outcomeName.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                            {
                                var teamName = mkt.FriendlyName.Replace(LanguageService.GetString("Str_WinnerPrefix") ?? "", "").Trim();
                                displayTitle = $"{outcomeName} - {teamName}";
                            }

                            OpenLadderInternal(existingMarket, tokenId, displayTitle, 100 + off, 100);
                            off += 295;
                        }
                    }
                    else
                    {
                        // A found market without outcomes opens a single window with no target
                        // asset or outcome name.
                        OpenLadderInternal(existingMarket);
                    }
                    return;
                }

                // 2. Tentar encontrar no Cache Local (Events da Home)
                if (!string.IsNullOrEmpty(conditionId) && foundMarket == null)
                {
                    lock(_allEvents)
                    {
                        foreach (var rootEvent in _allEvents)
                        {
                            foreach (var child in rootEvent.Children.OfType<Event>())
                            {
                                var localMkt = child.Markets?.FirstOrDefault(m => m.ConditionId == conditionId);
                                if (localMkt != null)
                                {
                                    foundMarket = localMkt;
                                    eventSlug = child.Slug;
                                    break;
                                }
                            }
                            if (foundMarket != null) break;
                        }
                    }
                }

                // 3. Fallback de API: Se faltar contexto (Essencial para evitar o erro 404 da Gamma)
                if (string.IsNullOrEmpty(eventSlug) || string.IsNullOrEmpty(conditionId))
                {
                    Logger.Log("Unable to resolve Slug/Condition for Ladder.");
                    return;
                }

                Logger.Log($"ExecuteOpenOrderLadder: Fetching full context via event slug '{eventSlug}'...");
                // The full event is always fetched at this point, even when the local tree had the
                // market. The local market only supplies the slug, and the window uses the fresh
                // market object.
                var fullEvent = await _apiService.GetEventBySlugAsync(eventSlug);
                
                if (fullEvent == null)
                {
                     Logger.Log($"❌ Event not found for slug: {eventSlug}");
                     return;
                }

                // Case-insensitive match for ConditionID (APIs can vary in casing)
                var realMarket = fullEvent.Markets?.FirstOrDefault(m => string.Equals(m.ConditionId, conditionId, StringComparison.OrdinalIgnoreCase));

                if (realMarket != null)
                {
                    // Se o mercado veio do Trades/Position, ele pode não ter os Titles do Evento injetados.
                    if (string.IsNullOrEmpty(realMarket.ParentMatchTitle))
                    {
                        realMarket.ParentMatchTitle = fullEvent.Title; // Title da Pai (Ex: "Team A vs Team B")
                        realMarket.ParentSeriesTitle = SeriesMap.TryGetValue(fullEvent.SeriesId ?? "", out var sKey) 
                            ? LanguageService.GetString(sKey) : "Polymarket";
                        realMarket.ParentEvent = fullEvent;
                        Logger.Log($"✅ Enriched Market {conditionId} with Title: {fullEvent.Title}");
                    }

                    string? assetId = null;
                    string? targetOutcomeName = null;

                    // An outcome node reaches this point only if its market lacked a condition id
                    // or tokens. A numeric OutcomeId indexes the fresh token list, so "1" with
                    // tokens [a, b] selects b. An index that is out of range falls back to the
                    // node's own token. A non-numeric OutcomeId is matched by outcome name
                    // instead.
                    if (obj is OutcomeNode node)
                    {
                        targetOutcomeName = node.Title;
                        if (int.TryParse(node.OutcomeId, out int idx))
                        {
                            if (realMarket.ClobTokenIds != null && realMarket.ClobTokenIds.Count > idx)
                            {
                                assetId = realMarket.ClobTokenIds[idx];
                                Logger.Log($"✅ Resolved Token ID by Index [{idx}] for '{targetOutcomeName}': {assetId}");
                            }
                            else
                            {
                                assetId = node.TokenId;
                                Logger.Log($"⚠️ Index {idx} out of bounds in Full Evt ClobTokens. Fallback: {assetId}");
                            }
                        }
                        else if (realMarket.Outcomes != null)
                        {
                            int outcomeIdx = realMarket.Outcomes.IndexOf(targetOutcomeName);
                            if (outcomeIdx >= 0 && realMarket.ClobTokenIds != null && realMarket.ClobTokenIds.Count > outcomeIdx)
                            {
                                assetId = realMarket.ClobTokenIds[outcomeIdx];
                            }
                        }
                        
                        OpenLadderInternal(realMarket, assetId, targetOutcomeName);
                    }
                    else if (obj is Position pos)
                    {
                        // A position opens on its own asset and outcome, not on an index lookup.
                        OpenLadderInternal(realMarket, pos.AssetId, pos.Outcome);
                    }
                    else
                    {
                        // Trades and orders open the market with no preselected asset.
                        OpenLadderInternal(realMarket);
                    }
                }
                else
                {
                    // The diagnostic lists every market in the fetched event, to show which
                    // condition ids were available.
                    Logger.Log($"❌ ExecuteOpenOrderLadder: Market {conditionId} not found in event {eventSlug}");
                    Logger.Log($"ℹ️ Available Markets in Event: {fullEvent.Markets?.Count ?? 0}");
                    if(fullEvent.Markets != null) {
                        foreach(var m in fullEvent.Markets) Logger.Log($"   - Mkt: {m.ConditionId} ({m.Question})");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error opening ladder: " + ex.Message);
            }
        }

        /// <summary>
        /// Tags and reports the opening in Sentry on a best-effort basis, and any telemetry
        /// exception is ignored. The window is then created on the dispatcher, so callers on pool
        /// threads can use this method too. Left and top are applied only when given; otherwise the
        /// window keeps its own placement. The view model's Close is tied to the window's Closed
        /// event.
        /// </summary>
        private void OpenLadderInternal(Market market, string? targetAssetId = null, string? outcomeName = null, double? left = null, double? top = null)
        {
             try 
             {
                 SentrySdk.ConfigureScope(scope => {
                     scope.SetTag("asset_id", targetAssetId ?? "None");
                     scope.SetTag("outcome", outcomeName ?? "None");
                 });
                 SentrySdk.CaptureMessage($"Game Opened: {market.Question} | {outcomeName}", SentryLevel.Info);
             } catch {}

             Application.Current.Dispatcher.Invoke(() =>
             {
                 // The asset id and outcome name are passed through unchanged, and either may be
                 // null.
                 var vm = new LadderViewModel(market, targetAssetId, outcomeName);
                 var win = new LadderWindow(vm);
                 
                 if (left.HasValue) win.Left = left.Value;
                 if (top.HasValue) win.Top = top.Value;

                 // Ties the view model's Close to the window's lifetime.
                 win.Closed += (s, e) => vm.Close();
                 win.Show();
             });
        }

        /// <summary>
        /// Loads one event by slug and gathers the other events of the same series that share its
        /// base title and match date. Their markets are merged into one node, deduplicated by
        /// condition id. The node goes under a "Manual Loaded" root, which is created on first use
        /// and inserted at the top of both Events and _allEvents. IsLoading covers the whole
        /// operation, including failures.
        /// </summary>
        private async void ExecuteLoadManualEvent(object? obj)
        {
             // A blank slug is ignored, and IsLoading is not touched in that case.
             if (string.IsNullOrWhiteSpace(ManualSlugText)) return;
             
             IsLoading = true;
             var slug = ManualSlugText.Trim();
             // The text box is cleared before the fetch; the trimmed copy in slug is what gets
             // requested.
             ManualSlugText = "";
             
             string prefixEmoji = "📌"; // Default manual

             try 
             {
                 FileLogger.Log($"Manual Load: Fetching slug '{slug}'...");
                 var initialEvt = await _apiService.GetEventBySlugAsync(slug);
                 
                 if (initialEvt != null)
                 {
                     FileLogger.Log($"Manual Load: Found initial event '{initialEvt.Title}' (Series: {initialEvt.SeriesId})");
                     var eventsToProcess = new List<Models.Event> { initialEvt };
                     
                     // The base title is the key for finding sibling events; for example "Slovenia
                     // vs. Albania (Corners)" and "Albania vs Slovenia" both reduce to "Albania vs
                     // Slovenia".
                     var baseTitle = GetBaseTitle(initialEvt, initialEvt.SeriesId);

                     // Collect the other events of the same match (same base title and date) in the series
                     if (!string.IsNullOrEmpty(initialEvt.SeriesId))
                     {
                         // Siblings come only from the same series. An event without a series
                         // loads on its own.
                         var seriesEvents = await _apiService.GetEventsAsync(initialEvt.SeriesId);
                         if (seriesEvents != null)
                         {
                            // The match date is GameStartTime, else StartTime, else EndDate, with
                            // each MinValue skipped. The same fallback is applied to every
                            // candidate below, so siblings must fall on the same calendar day.
                            var targetDate = initialEvt.GameStartTime != DateTime.MinValue ? initialEvt.GameStartTime.Date : initialEvt.StartTime.Date;
                            if (targetDate == DateTime.MinValue) targetDate = initialEvt.EndDate.Date;

                            var relatedEvents = seriesEvents.Where(e =>
                            {
                                if (e.Id == initialEvt.Id) return false;
                                // Both sides are normalized with the initial event's series id, so
                                // the series-specific cleanup in GetBaseTitle applies equally.
                                if (GetBaseTitle(e, initialEvt.SeriesId) != baseTitle) return false;
                                var candidateDate = e.GameStartTime != DateTime.MinValue ? e.GameStartTime.Date : e.StartTime.Date;
                                if (candidateDate == DateTime.MinValue) candidateDate = e.EndDate.Date;
                                return candidateDate == targetDate;
                            });

                            foreach (var ev in relatedEvents)
                            {
                                if (!eventsToProcess.Any(x => x.Id == ev.Id))
                                    eventsToProcess.Add(ev);
                            }
                            FileLogger.Log($"Manual Load: Found {eventsToProcess.Count - 1} related events for '{baseTitle}'");
                         }
                     }

                     var displayDate = initialEvt.GameStartTime != DateTime.MinValue ? initialEvt.GameStartTime.Date : initialEvt.StartTime.Date;
                     if (displayDate == DateTime.MinValue) displayDate = initialEvt.EndDate.Date;
                     // The suffix is omitted when no usable date was found, for example " [05/03]"
                     // versus an empty string.
                     string dateSuffix = displayDate != DateTime.MinValue ? $" [{displayDate:dd/MM}]" : "";

                     // Build Node using initialEvt properties
                     var manualEvtNode = new Models.Event
                     {
                         Title = prefixEmoji + " " + baseTitle + dateSuffix,
                         Markets = new List<Market>(),
                         Id = initialEvt.Id,
                         Slug = initialEvt.Slug,
                         
                         StartTime = initialEvt.StartTime,
                         StartDate = initialEvt.StartDate,
                         EndDate = initialEvt.EndDate,
                         GameStartTime = initialEvt.GameStartTime,
                         Children = new ObservableCollection<object>(),
                         IconPath = "pack://application:,,,/Resources/Icons/General/Fixtures.ICO"
                     };

                     // Liquidity is summed over every gathered event's markets, with missing
                     // values counted as 0.
                     double totalLiq = 0;
                     foreach (var evt in eventsToProcess)
                     {
                         if (evt.Markets != null)
                         {
                             foreach (var m in evt.Markets)
                             {
                                 // Deduplicates by condition id. The initial event is processed
                                 // first, so its copy of a shared market wins.
                                 if (!manualEvtNode.Markets.Any(x => x.ConditionId == m.ConditionId))
                                 {
                                     manualEvtNode.Markets.Add(m);
                                 }
                             }
                             totalLiq += evt.Markets.Sum(m => m.Liquidity ?? 0);
                         }
                     }

                     manualEvtNode.LiquidityValue = totalLiq;
                     // FormatLiquidity shortens the total; 12,345 shows as " [$12k]" and a zero
                     // total hides the text.
                     manualEvtNode.LiquidityText = totalLiq > 0 ? $" [${FormatLiquidity(totalLiq)}]" : "";

                     // Now create the internal hierarchical nodes exactly like the big leagues caller
                     if (manualEvtNode.Markets.Count > 0)
                     {
                         var drawStr = LanguageService.GetString("Str_Draw");
                         var winPrefix = LanguageService.GetString("Str_WinnerPrefix");
                         // The "📌" prefix and date suffix are stripped before splitting, so the
                         // team names compare cleanly with the winner-prefixed friendly names.
                         var title = StripNodeDecorations(manualEvtNode.Title);
                         string[] teamsInTitle = title.Contains(" vs ") ? title.Split(new[] { " vs " }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                         
                         // Same ordering as LoadData: first team's winner market, then the draw,
                         // then the second team's winner, then everything else by descending
                         // liquidity.
                         manualEvtNode.Markets = manualEvtNode.Markets
                             .OrderBy(m => {
                                 if (teamsInTitle.Length > 0 && m.FriendlyName == winPrefix + teamsInTitle[0].Trim()) return 0;
                                 if (m.FriendlyName == drawStr) return 1;
                                 if (teamsInTitle.Length > 1 && m.FriendlyName == winPrefix + teamsInTitle[1].Trim()) return 2;
                                 return 3;
                             })
                             .ThenByDescending(m => m.Liquidity ?? 0)
                             .ToList();

                         foreach (var m in manualEvtNode.Markets)
                         {
                             // Markets from manual loads show no icon. Their series title is the
                             // fixed "Busca Manual" whatever the event's series.
                             m.IconPath = "";
                             m.ParentMatchTitle = manualEvtNode.Title;
                             m.ParentSeriesTitle = "Busca Manual";
                             m.ParentEvent = manualEvtNode;
                             m.OpenLadderCommand = OpenOrderLadderCommand;
                             
                             // Create outcomes inside market (Prediction nodes)
                             if (m.Outcomes != null && m.Outcomes.Count > 0)
                             {
                                 // One outcome node is created per outcome, with its index as
                                 // OutcomeId. The ladder path later uses that index to pick the
                                 // token, and a missing token becomes an empty string.
                                 for (int i = 0; i < m.Outcomes.Count; i++)
                                 {
                                     var o = m.Outcomes[i];
                                     var tokenId = m.ClobTokenIds != null && m.ClobTokenIds.Count > i ? m.ClobTokenIds[i] : "";
                                     m.Children.Add(new OutcomeNode {
                                         Title = o,
                                         ParentMarket = m,
                                         OutcomeId = i.ToString(),
                                         TokenId = tokenId,
                                         OpenLadderCommand = OpenOrderLadderCommand
                                     });
                                 }
                             }
                             manualEvtNode.Children.Add(m);
                         }
                     }
                     
                     // Add Manual Node into root
                     var rootManual = Events.FirstOrDefault(e => e.Title == "Manual Loaded");
                     if (rootManual == null)
                     {
                         // It doesn't exist, create it and insert at top
                         rootManual = new Models.Event
                         {
                             Title = "Manual Loaded",
                             Children = new ObservableCollection<object>(),
                             IsExpanded = true,
                             IconPath = "pack://application:,,,/Resources/Icons/Application/Search.ico"
                         };
                         // Added to both lists, so the root survives ApplyFilter rebuilding Events
                         // from _allEvents.
                         Events.Insert(0, rootManual);
                         _allEvents.Insert(0, rootManual);
                     }

                     rootManual.Children.Add(manualEvtNode);
                     // The root is expanded again so the newly added match is visible.
                     rootManual.IsExpanded = true;
                 }
                 else
                 {
                     FileLogger.Log($"Manual Load: Event not found for slug '{slug}'");
                 }
             }
             catch (Exception ex)
             {
                 FileLogger.Log($"Manual Load Error: {ex.Message}");
             }
             finally
             {
                 IsLoading = false;
             }
        }



        /// <summary>
        /// Builds the whole tree once. One task per crypto interval and one per sports series run
        /// concurrently. Sports tasks return null on failure, while crypto tasks turn a fetch
        /// failure into an empty category. After both sets finish, the roots are appended in
        /// CryptoIntervals order and then SeriesMap order, because WhenAll keeps task order.
        /// Upcoming crypto windows are then loaded in the background.
        /// </summary>
        private async void LoadData()
        {
            IsLoading = true;
            // Only _allEvents is cleared here. Events is filled by appending as roots arrive.
            _allEvents.Clear();

            // Crypto coin nodes whose upcoming intervals are loaded after the main load
            var concurrentResults = new ConcurrentBag<(ObtaZo.Models.Event Container, ObtaZo.Models.Event Evt, string candle, string cat)>();

            // Crypto Tasks
            var cryptoTasks = CryptoIntervals.Select(async cryptoKvp => 
            {
                // The key is the candle code sent to the API and used by GetCryptoIntervalSeconds;
                // the value is a resource key for the category title.
                var candle = cryptoKvp.Key;
                var cryptoCategoryName = LanguageService.GetString(cryptoKvp.Value);
                List<Event>? cryptoMarkets;
                // A failed fetch is logged and treated as no markets, so the category still
                // appears, with a placeholder child.
                try { cryptoMarkets = await _apiService.GetCryptoMarketsAsync(candle); }
                catch (Exception ex) { FileLogger.Log($"Crypto Load Error ({candle}): {ex.Message}"); cryptoMarkets = new List<Event>(); }

                var cryptoCategory = new Event { 
                    Title = cryptoCategoryName, 
                    Children = new ObservableCollection<object>(),
                    IconPath = "pack://application:,,,/Resources/Icons/Financial/Chart.ICO"
                };

                foreach (var evt in cryptoMarkets ?? new List<Event>())
                {
                    // Each active event gets its own coin node named from its slug prefix. Two
                    // events for the same coin under one interval therefore show as two nodes.
                    var coinNameNode = new Event { 
                        Title = GetCryptoFullName(evt.Slug ?? ""), 
                        Children = new ObservableCollection<object>(),
                        IconPath = ""
                    };

                    // Active event → populate immediately
                    coinNameNode.Children.Add(BuildCryptoMatchNode(evt, candle, cryptoCategoryName, isLive: true));

                    // Queue for deferred upcoming load (run after main load completes)
                    concurrentResults.Add((coinNameNode, evt, candle, cryptoCategoryName));
                    
                    // The coin node is added to the category only after its live window is in
                    // place.
                    cryptoCategory.Children.Add(coinNameNode);
                }
                
                if (cryptoCategory.Children.Count == 0)
                {
                    // A placeholder child keeps an empty category visible and expandable.
                    cryptoCategory.Children.Add(new Event { Title = "No active crypto markets" });
                }
                return cryptoCategory;
            }).ToList();

            // Esportes / Mercado Pré-Jogo: uma task por série, em paralelo
            var sportsTasks = SeriesMap.Select(async kvp => 
            {
                // Each series builds its own root. Events are grouped by base title and match
                // date, and markets are merged and sorted inside each group. Any exception returns
                // null so the other series still load.
                try 
                {
                     var seriesId = kvp.Key;
                     var seriesName = LanguageService.GetString(kvp.Value);
                     var events = await _apiService.GetEventsAsync(seriesId);

                     var rootCategoryNode = new Event {
                         Title = seriesName,
                         Children = new ObservableCollection<object>()
                     };

                     var leagueIconFile = "Global.ICO";
                     var leagueIconType = "International";

                     // Maps listed series to a country or competition icon under International.
                     // The CS2 series (per SeriesMap) and any unlisted series use the Event Types
                     // folder, with the combat and soccer icons respectively.
                     switch(seriesId) {
                         case "10359": leagueIconFile = "Brazil.ICO"; break;
                         case "10289": leagueIconFile = "Brazil.ICO"; break;
                         case "10330": leagueIconFile = "Portugal.ICO"; break;
                         case "10969": leagueIconFile = "Egypt.ICO"; break;
                         case "10361": leagueIconFile = "Saudi.ICO"; break;
                         case "10193": 
                         case "10863":
                         case "10316": leagueIconFile = "Spain.ICO"; break;
                         case "10203": 
                         case "10287": leagueIconFile = "Italy.ICO"; break;
                         case "10230": leagueIconFile = "England.ICO"; break;
                         case "10285": leagueIconFile = "Argentina.ICO"; break;
                         case "10317": leagueIconFile = "Germany.ICO"; break;
                         case "10964": leagueIconFile = "Columbia.ICO"; break;
                         case "10292": leagueIconFile = "Turkey.ICO"; break;
                         case "10286": leagueIconFile = "Netherlands.ICO"; break;
                         case "10209": leagueIconFile = "European Union.ICO"; break;
                         case "10310": 
                             leagueIconType = "Event Types"; leagueIconFile = "Combat.ICO"; break;
                         default:
                             leagueIconType = "Event Types";
                             leagueIconFile = "Soccer.ICO"; break;
                     }
                     rootCategoryNode.IconPath = $"pack://application:,,,/Resources/Icons/{leagueIconType}/{leagueIconFile}";

                     if (events != null)
                     {
                         var eventGroups = new Dictionary<string, ObtaZo.Models.Event>();
                         foreach (var evt in events)
                         {
                             // The CS2 series gets a game emoji and every other series a football
                             // emoji; StripNodeDecorations removes both later.
                             string emoji = seriesId == "10310" ? "🎮" : "⚽";
                             
                             // Agrupa por título base e data, para que mercados do mesmo jogo cheguem JUNTOS.
                             string baseMatchTitle = GetBaseTitle(evt, seriesId);
                             var dt = evt.GameStartTime != DateTime.MinValue ? evt.GameStartTime.Date : evt.StartTime.Date;
                             if (dt == DateTime.MinValue) dt = evt.EndDate.Date;
                             // Events of the same match on the same day share a key. "Slovenia vs.
                             // Albania - More Markets" and "Albania vs Slovenia" on one day both
                             // produce "Albania vs Slovenia_" followed by that day in yyyyMMdd, so
                             // their markets end up in one node.
                             string groupKey = $"{baseMatchTitle}_{dt:yyyyMMdd}";

                             // Missing market liquidity counts as 0, and an event without markets
                             // contributes 0.
                             double evtLiq = evt.Markets?.Sum(m => m.Liquidity ?? 0.0) ?? 0.0;

                             if (!eventGroups.ContainsKey(groupKey))
                             {
                                 // The first event of a group supplies the node's Id, Slug and
                                 // times. The node takes that event's market list itself, and
                                 // markets of later events in the group are appended to that same
                                 // list.
                                 eventGroups[groupKey] = new ObtaZo.Models.Event
                                 {
                                     Title = emoji + " " + baseMatchTitle + (dt != DateTime.MinValue ? $" [{dt:dd/MM}]" : ""),
                                     LiquidityText = evtLiq > 0 ? $" [${FormatLiquidity(evtLiq)}]" : "",
                                     Markets = evt.Markets ?? new List<Market>(),
                                     Id = evt.Id,
                                     Slug = evt.Slug,
                                     GameStartTime = evt.GameStartTime,
                                     StartTime = evt.StartTime,
                                     EndDate = evt.EndDate,
                                     StartDate = evt.StartDate,
                                     Children = new ObservableCollection<object>(),
                                     IconPath = seriesId == "10310" ? "" : rootCategoryNode.IconPath,
                                     LiquidityValue = evtLiq
                                 };
                             }
                             else
                             {
                                 var mainEvt = eventGroups[groupKey];
                                 if (evt.Markets != null)
                                 {
                                     if (mainEvt.Markets == null) mainEvt.Markets = new List<Market>();
                                     mainEvt.Markets.AddRange(evt.Markets);
                                 }
                                 // Liquidity accumulates over the group, and its text is
                                 // recomputed each time, so it always shows the group total.
                                 mainEvt.LiquidityValue += evtLiq;
                                 mainEvt.LiquidityText = mainEvt.LiquidityValue > 0 ? $" [${FormatLiquidity(mainEvt.LiquidityValue)}]" : "";
                             }
                         }

                         // Resource strings are read once per series, not once per market.
                         var drawStr = LanguageService.GetString("Str_Draw");
                         var winPrefix = LanguageService.GetString("Str_WinnerPrefix");

                         foreach (var item in eventGroups)
                         {
                             var evtNode = item.Value;
                             
                             if (evtNode.Markets != null)
                             {
                                 // Customiza Mercados dentro de cada Match: Moneyline primeiro (Time 1, Empate, Time 2), Depois Liquidez descendente
                                 var title = StripNodeDecorations(evtNode.Title);
                                 // Without " vs " in the title no team positions are known, so
                                 // only the draw market is moved ahead of the liquidity order.
                                 string[] teams = title.Contains(" vs ") ? title.Split(new[] { " vs " }, StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
                                 
                                 // Order is first team's winner, draw, second team's winner, then
                                 // the rest by descending liquidity. A market with no liquidity
                                 // value sorts as 0.
                                 evtNode.Markets = evtNode.Markets
                                     .OrderBy(m => {
                                         if (teams.Length > 0 && m.FriendlyName == winPrefix + teams[0].Trim()) return 0;
                                         if (m.FriendlyName == drawStr) return 1;
                                         if (teams.Length > 1 && m.FriendlyName == winPrefix + teams[1].Trim()) return 2;
                                         return 3;
                                     })
                                     .ThenByDescending(m => m.Liquidity ?? 0)
                                     .ToList();

                                 // Each market is linked back to its match node and series title.
                                 // The ladder path reads ParentEvent.Slug from this link, and the
                                 // ladder window title uses the parent titles.
                                 foreach (var market in evtNode.Markets)
                                 {
                                     market.ParentMatchTitle = evtNode.Title;
                                     market.ParentSeriesTitle = rootCategoryNode.Title;
                                     market.ParentEvent = evtNode;
                                     market.OpenLadderCommand = OpenOrderLadderCommand;
                                     
                                     // Mapeia as Opções (Outcomes) como Nodes Filhos dentro do Mercado Esportivo
                                     if (market.Outcomes != null)
                                     {
                                         // Outcome nodes carry their index as OutcomeId, the same
                                         // scheme the ladder path uses when it picks a token from
                                         // a freshly fetched market.
                                         for (int i = 0; i < market.Outcomes.Count; i++)
                                         {
                                             var outcome = market.Outcomes[i];
                                             var tId = market.ClobTokenIds != null && market.ClobTokenIds.Count > i ? market.ClobTokenIds[i] : "";
                                             market.Children.Add(new OutcomeNode {
                                                 Title = outcome,
                                                 ParentMarket = market,
                                                 OutcomeId = i.ToString(),
                                                 TokenId = tId,
                                                 OpenLadderCommand = OpenOrderLadderCommand
                                             });
                                         }
                                     }
                                     
                                     // Markets become direct tree children of the match node,
                                     // after their outcome nodes have been built.
                                     evtNode.Children.Add(market);
                                 }
                             }
                             
                             rootCategoryNode.Children.Add(evtNode);
                         }
                     }

                     // A series with no events, or null events, still shows as a root with a
                     // placeholder child.
                     if (rootCategoryNode.Children.Count == 0)
                         rootCategoryNode.Children.Add(new Event { Title = "Nenhum jogo ativo" });

                     return rootCategoryNode;
                }
                catch (Exception ex)
                {
                     FileLogger.Log($"Parallel Load Error ({kvp.Value}): {ex.Message}");
                     // The null is filtered out when roots are added, so one failing series does
                     // not stop the others from appearing.
                     return null; // Falha segura para de abortar os outros
                }
            }).ToList();

            // Both task lists were started by ToList above, so these awaits only wait for work
            // that is already running.
            var cryptoNodes = await Task.WhenAll(cryptoTasks);
            var sportNodes = await Task.WhenAll(sportsTasks);

            // Add the loaded nodes to the dashboard
            foreach (var node in cryptoNodes)
            {
                // The lock pairs with the lock taken in the ladder lookup that scans _allEvents.
                lock (_allEvents) { _allEvents.Add(node); }
                Application.Current.Dispatcher.Invoke(() => 
                {
                    // If the user typed a filter during loading, the filter is reapplied instead
                    // of appending, so a new root appears only when it has matching children.
                    if (string.IsNullOrWhiteSpace(SearchText))
                        Events.Add(node);
                    else
                        ApplyFilter();
                });
            }

            foreach (var node in sportNodes)
            {
                // Null marks a series whose load failed; it is neither stored nor shown.
                if (node != null) 
                {
                    lock (_allEvents) { _allEvents.Add(node); }
                    Application.Current.Dispatcher.Invoke(() => 
                    {
                        if (string.IsNullOrWhiteSpace(SearchText))
                            Events.Add(node);
                        else
                            ApplyFilter();
                    });
                }
            }

            // IsLoading is cleared only after every root has been added. The placeholder is shown
            // when nothing at all was added.
            Application.Current.Dispatcher.Invoke(() => 
            {
                IsLoading = false;
                // Se as buscas vieram todas nulas ou vazias
                if (Events.Count == 0) Events.Add(new Event { Title = NoLeaguesMessage });
            });

            // Load upcoming intervals in background — doesn't block UI
            _ = Task.Run(() => LoadCryptoUpcomingAsync(concurrentResults.ToList()));
        }

        /// <summary>
        /// Background task: loads N upcoming crypto events per interval and injects them
        /// as sibling nodes into each coin's existing UI node.
        /// </summary>
        private async Task LoadCryptoUpcomingAsync(List<(Event Container, Event ActiveEvent, string Candle, string Cat)> pending)
        {
            // Looks up upcoming windows for every queued coin node in parallel and appends them on
            // the dispatcher as non-live nodes after the live one. Each coin's failure is logged
            // on its own without affecting the others.
            await Task.WhenAll(pending.Select(async p =>
            {
                try
                {
                    // At most four upcoming windows are returned, in time order.
                    var upcoming = await FetchUpcomingCryptoEventsAsync(p.ActiveEvent, p.Candle);
                    if (upcoming.Count == 0) return;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var u in upcoming)
                            p.Container.Children.Add(BuildCryptoMatchNode(u, p.Candle, p.Cat, isLive: false));
                    });
                }
                catch (Exception ex) { FileLogger.Log($"[UpcomingCrypto] {ex.Message}"); }
            }).ToList());
        }

        /// <summary>
        /// Creates a fully-populated Event node for one crypto window (active or upcoming).
        /// </summary>
        private Event BuildCryptoMatchNode(Event evt, string candle, string seriesTitle, bool isLive)
        {
            // Missing liquidity values count as 0, and a total of 0 hides the liquidity text.
            double totalLiq = evt.Markets?.Sum(m => m.Liquidity ?? 0) ?? 0;
            string liquidityText = totalLiq > 0 ? $" [${FormatLiquidity(totalLiq)}]" : "";

            // Falls back to the API title when neither timing rule below applies.
            string rawTitle = evt.Title;
            DateTime candleStartChron = DateTime.MinValue;
            
            // If the slug ends in a Unix timestamp, the title becomes the local start-to-end
            // range. For a "5M" node whose timestamp is 14:05 local time the title is "14:05 -
            // 14:10". A "dd/MM " prefix is added when the start is not today.
            int slugIdx = (evt.Slug ?? "").LastIndexOf('-');
            if (slugIdx >= 0 && long.TryParse((evt.Slug ?? "").Substring(slugIdx + 1), out long originalTs))
            {
                int dur = GetCryptoIntervalSeconds(candle);
                var start = DateTimeOffset.FromUnixTimeSeconds(originalTs).LocalDateTime;
                var end   = start.AddSeconds(dur);
                string prefix = start.Date != DateTime.Today ? $"{start:dd/MM} " : "";
                rawTitle = $"{prefix}{start:HH:mm} - {end:HH:mm}";
                candleStartChron = start;
            }
            else if (candle == "1H" && evt.EndDate != default(DateTime))
            {
                var endUtc = evt.EndDate.ToUniversalTime();
                var end    = endUtc.ToLocalTime();
                var start  = end.AddHours(-1);
                string prefix = start.Date != DateTime.Today ? $"{start:dd/MM} " : "";
                rawTitle = $"{prefix}{start:HH:mm} - {end:HH:mm}";
                candleStartChron = start;
            }

            // StartTime holds the parsed start, or MinValue when none was found. GameStartTime is
            // set only for the live node, so upcoming windows keep MinValue there.
            var coinNode = new Event {
                Title = rawTitle,
                LiquidityText = liquidityText,
                LiquidityValue = totalLiq,
                Markets = evt.Markets ?? new List<Market>(),
                Id = evt.Id, Slug = evt.Slug,
                StartDate = evt.StartDate, EndDate = evt.EndDate,
                StartTime = candleStartChron,
                GameStartTime = isLive && candleStartChron != DateTime.MinValue ? candleStartChron : DateTime.MinValue,
                Children = new ObservableCollection<object>(),
                IconPath = ""
            };

            // Markets are wired the same way as sports markets, so ladder clicks and outcome
            // tokens behave identically.
            foreach (var m in coinNode.Markets)
            {
                m.ParentMatchTitle = rawTitle;
                m.ParentSeriesTitle = seriesTitle;
                m.ParentEvent = coinNode;
                m.OpenLadderCommand = OpenOrderLadderCommand;

                if (m.Outcomes != null)
                {
                    for (int i = 0; i < m.Outcomes.Count; i++)
                    {
                        var tId = m.ClobTokenIds != null && m.ClobTokenIds.Count > i ? m.ClobTokenIds[i] : "";
                        m.Children.Add(new OutcomeNode {
                            Title = m.Outcomes[i],
                            ParentMarket = m,
                            OutcomeId = i.ToString(),
                            TokenId = tId,
                            OpenLadderCommand = OpenOrderLadderCommand
                        });
                    }
                }
                coinNode.Children.Add(m);
            }

            return coinNode;
        }

        /// <summary>
        /// Candle length in seconds. Any unlisted code gives 0, and FetchUpcomingCryptoEventsAsync
        /// then returns no candidates for timestamp slugs.
        /// </summary>
        static int GetCryptoIntervalSeconds(string candle) => candle switch
        {
            "5M"  => 300,
            "15M" => 900,
            "30M" => 1800,
            "1H"  => 3600,
            _     => 0
        };

        /// <summary>
        /// Predicts the slugs of the next windows after the active one and fetches them. Timestamp
        /// slugs advance by whole intervals: a "15M" slug ending in T yields T+900, T+1800, T+2700
        /// and T+3600. Hourly named slugs are rebuilt from the end time in US Eastern time. A
        /// missing slug or unsupported format returns an empty list.
        /// </summary>
        private async Task<List<Event>> FetchUpcomingCryptoEventsAsync(Event activeEvent, string candle, int maxCount = 4)
        {
            var result = new List<Event>();
            string activeSlug = activeEvent?.Slug ?? "";
            if (string.IsNullOrEmpty(activeSlug)) return result;

            var candidateSlugs = new List<string>();

            // --- Timestamp-bearing slugs (5M / 15M / 30M) ---
            int lastDash = activeSlug.LastIndexOf('-');
            // The timestamp is the text after the last '-'; if it does not parse, only the hourly
            // branch below can produce candidates.
            if (lastDash >= 0 && long.TryParse(activeSlug[(lastDash + 1)..], out long activeTs))
            {
                string prefix = activeSlug[..lastDash];
                int secsPerInterval = GetCryptoIntervalSeconds(candle);
                if (secsPerInterval == 0) return result;
                for (int i = 1; i <= maxCount; i++)
                    candidateSlugs.Add($"{prefix}-{activeTs + (long)secsPerInterval * i}");
            }
            // --- Named 1H slugs (btc-up-or-down-april-15-4pm-et) ---
            else if (candle == "1H" && activeEvent.EndDate != default(DateTime))
            {
                // Named hourly slugs are built from the active event's end time, converted to UTC
                // first.
                var activeEndUtc = activeEvent.EndDate.ToUniversalTime();
                System.TimeZoneInfo etZone;
                // Uses the Windows time-zone id. If it cannot be found, no hourly candidates are
                // produced.
                try { etZone = System.TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
                catch { return result; }

                // The kept prefix runs through "-up-or-down-", and the date and hour are appended
                // after it.
                int prefixEnd = activeSlug.IndexOf("-up-or-down-", StringComparison.OrdinalIgnoreCase);
                if (prefixEnd < 0) return result;
                string prefix = activeSlug[..(prefixEnd + "-up-or-down-".Length)];

                for (int i = 1; i <= maxCount; i++)
                {
                    // i = 1 uses the active event's own end, and each later i adds one hour. With
                    // an end of 17:00 Eastern the candidates end in "5pm-et", "6pm-et" and so on.
                    var futureEnd  = activeEndUtc.AddHours(i - 1);
                    var futureEnd_ET = System.TimeZoneInfo.ConvertTimeFromUtc(futureEnd, etZone);

                    // The month is the lower-case invariant full name, and the day has no leading
                    // zero.
                    string month   = futureEnd_ET.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture).ToLower();
                    // Hour 0 maps to "12am" and hour 12 to "12pm".
                    int    hour12  = futureEnd_ET.Hour % 12; if (hour12 == 0) hour12 = 12;
                    string ampm    = futureEnd_ET.Hour < 12 ? "am" : "pm";
                    string slug    = $"{prefix}{month}-{futureEnd_ET.Day}-{hour12}{ampm}-et";
                    candidateSlugs.Add(slug);
                }
            }

            if (candidateSlugs.Count == 0) return result;

            // Fetch all in parallel
            var fetchTasks = candidateSlugs.Select(s => _apiService.GetEventBySlugAsync(s));
            // All candidates are fetched at once; WhenAll returns the results in candidate order.
            var fetched = await Task.WhenAll(fetchTasks);
            foreach (var evt in fetched)
            {
                // Collecting stops at the first missing window, so the result is always an
                // unbroken run that starts at the next window.
                if (evt == null) break;
                result.Add(evt);
            }
            return result;
        }

        /// <summary>
        /// Matches the slug prefix case-insensitively. "bitcoin" is checked separately because it
        /// does not start with "btc". Any other prefix gets the generic crypto label.
        /// </summary>
        private static string GetCryptoFullName(string slug)
        {
            if (slug.StartsWith("btc", StringComparison.OrdinalIgnoreCase) || slug.StartsWith("bitcoin", StringComparison.OrdinalIgnoreCase)) return "₿ Bitcoin";
            if (slug.StartsWith("eth", StringComparison.OrdinalIgnoreCase) || slug.StartsWith("ethereum", StringComparison.OrdinalIgnoreCase)) return "Ξ Ethereum";
            if (slug.StartsWith("sol", StringComparison.OrdinalIgnoreCase) || slug.StartsWith("solana", StringComparison.OrdinalIgnoreCase)) return "◎ Solana";
            if (slug.StartsWith("xrp", StringComparison.OrdinalIgnoreCase)) return "✕ XRP";
            return "🔵 Crypto";
        }

        /// <summary>
        /// Same prefix rules as GetCryptoFullName, returning only the symbol.
        /// </summary>
        private string GetCryptoEmoji(string slug)
        {
            if (slug.StartsWith("btc", StringComparison.OrdinalIgnoreCase) || slug.StartsWith("bitcoin", StringComparison.OrdinalIgnoreCase)) return "₿";
            if (slug.StartsWith("eth", StringComparison.OrdinalIgnoreCase) || slug.StartsWith("ethereum", StringComparison.OrdinalIgnoreCase)) return "Ξ";
            if (slug.StartsWith("sol", StringComparison.OrdinalIgnoreCase) || slug.StartsWith("solana", StringComparison.OrdinalIgnoreCase)) return "◎";
            if (slug.StartsWith("xrp", StringComparison.OrdinalIgnoreCase)) return "✕";
            return "🔵";
        }

        /// <summary>
        /// Thresholds are checked before rounding: 2,500,000 gives "2.5M", 12,345 gives "12k",
        /// 1,250 gives "1k", and 999.6 gives "1000". Output uses the current culture's decimal
        /// separator.
        /// </summary>
        private string FormatLiquidity(double liq)
        {
            if (liq >= 1000000) return $"{liq / 1000000:0.0}M";
            if (liq >= 1000) return $"{liq / 1000:0}k";
            return $"{liq:0}";
        }

        /// <summary>
        /// An empty or whitespace filter restores the original roots. Otherwise only second-level
        /// event nodes whose title contains the text, case-insensitively, are kept, each under a
        /// new root copy with the same title and icon. Titles include emoji and date suffixes, so
        /// typing "05/03" matches every match on that date. Searching "bitcoin" keeps the Bitcoin
        /// coin node together with all of its windows.
        /// </summary>
        private void ApplyFilter()
        {
            Events.Clear();
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                foreach (var evt in _allEvents) Events.Add(evt);
                return;
            }

            var filterText = SearchText.Trim().ToLower();
            
            foreach (var root in _allEvents)
            {
                var filteredChildren = new ObservableCollection<object>();
                
                foreach (var child in root.Children)
                {
                    if (child is Event childEvt) // Match Level
                    {
                        if (childEvt.Title != null && childEvt.Title.ToLower().Contains(filterText))
                        {
                            filteredChildren.Add(childEvt);
                        }
                    }
                }
                
                if (filteredChildren.Count > 0)
                {
                    var newRoot = new Event 
                    { 
                        Title = root.Title, 
                        IconPath = root.IconPath,
                        Children = filteredChildren 
                    };
                    Events.Add(newRoot);
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property; only bound listeners react.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>A match node's title without the emoji prefix and the " [dd/MM]" date suffix that the tree adds.</summary>
        private static string StripNodeDecorations(string title)
        {
            // Removes the football, game and pin emoji prefixes, and the date only when it is a
            // trailing " [dd/MM]". "⚽ A vs B [05/03]" becomes "A vs B".
            return System.Text.RegularExpressions.Regex.Replace(title.Replace("⚽ ", "").Replace("🎮 ", "").Replace("📌 ", ""), @" \[\d\d/\d\d\]$", "");
        }

        /// <summary>
        /// Normalizes an event title to the bare match name, so that side markets of the same game group together.
        /// </summary>
        private string GetBaseTitle(Event evt, string seriesId)
        {
            // A null event yields an empty base title.
            if (evt == null) return "";

            string title = evt.Title;
            // Normalizes the separator to " vs " for both " vs. " and " v ", ignoring case, so
            // that later splits see one form.
            title = title.Replace(" vs. ", " vs ", StringComparison.OrdinalIgnoreCase).Replace(" v ", " vs ", StringComparison.OrdinalIgnoreCase);

            if (seriesId == "10310")
            {
                // For the CS2 series the game names are removed. "Counter-Strike: A vs B" becomes
                // ": A vs B", and the trim below reduces it to "A vs B".
                title = title.Replace("Counter-Strike", "", StringComparison.OrdinalIgnoreCase).Replace("CS2", "", StringComparison.OrdinalIgnoreCase);
            }

            // Each listed suffix cuts the title at its first occurrence, so a side-market title
            // collapses to the match name, for example "A vs B (Corners)" to "A vs B".
            foreach (var suffix in new[] { "- More Markets", "- Mais Mercados", " (Corners)", " (Cards)", " (Goals)", " (Specials)", " (In-Play)", " (Live)" })
            {
                int idx = title.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                if (idx != -1) title = title.Substring(0, idx);
            }

            // Trims spaces, colons, dashes and dots left behind by the removals above.
            title = title.Trim(' ', ':', '-', '.');

            if (title.Contains(" vs ", StringComparison.OrdinalIgnoreCase))
            {
                // Only titles with exactly two sides are reordered. A title with three parts keeps
                // its original form.
                var parts = title.Split(new[] { " vs ", " VS ", " Vs " }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    // Teams are sorted so that "Slovenia vs Albania" and "Albania vs Slovenia"
                    // produce the same base title "Albania vs Slovenia".
                    var sortedTeams = parts.Select(t => t.Trim()).OrderBy(t => t).ToArray();
                    return string.Join(" vs ", sortedTeams);
                }
            }

            return title;
        }

        /// <summary>
        /// LoadData enumerates this to build one crypto category per entry. The key is the candle
        /// code and the value is the resource key for the category title.
        /// </summary>
        public static readonly Dictionary<string, string> CryptoIntervals = new()
        {
            {"5M",  "Crypto_5min"},
            {"15M", "Crypto_15min"},
            {"1H",  "Crypto_1hour"}
        };

        /// <summary>
        /// LoadData enumerates this to build one sports root per entry. The ladder path also uses
        /// it to look up the resource key for a fetched event's series title; each value is a
        /// language resource key.
        /// </summary>
        public static readonly Dictionary<string, string> SeriesMap = new()
        {
            {"10359", "League_BrazilA"},                    // Brazil Serie A
            {"10209", "League_EuropaLeague"},               // Europa League
            {"10969", "League_EgyptPremier"},               // Egypt Premier League
            {"10361", "League_SaudiLeague"},                // Saudi Professional League
            {"10330", "League_PortugalPrimeira"},           // Primeira Liga (Portugal)
            {"10310", "League_CS2"},                         // CS2
            {"10193", "League_LaLiga1"},                    // La Liga
            {"10316", "League_CopaRei"},                    // Copa del Rey
            {"10863", "League_CopaEspanha"},                // Copa España
            {"10203", "League_Italia1"},                    // Serie A
            {"10230", "League_CarabaoCup"},                 // Carabao Cup (EFL)
            {"10285", "League_Argentina1"},                 // Torneo Apertura
            {"10317", "League_GermanCup"},                  // DFB-Pokal
            {"10289", "League_Libertadores"},               // Copa Libertadores
            {"10287", "League_CopaItalia"},                 // TIM Cup
            {"10964", "League_Colombia1"},                  // Colombia Primera A
            {"10292", "League_Turquia1"},                   // Süper Lig
            {"10286", "League_Holland1"}                    // Eredivisie
        };
    }
}
