/*
 * Keeps one market socket and one user socket shared by every ladder view model registered under
 * an asset id, and routes their traffic to those view models. RegisterWindow adds a view model,
 * connects whatever is not yet open, starts the watchdog once and resends the subscriptions. A
 * drain loop per socket takes messages off that socket's queue. Market arrays go out as per-asset
 * snapshots and market objects as deltas to the matching view model, while user messages go to
 * every view model. Every 10 s the watchdog reconnects a dropped socket or a market stream silent
 * for over 30 s, then resubscribes.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using System.Threading;

namespace ObtaZo.Services
{
    public static class PolymarketWebSocketManager
    {
        /// <summary>
        /// One view model per asset id. Every read and write takes _lock, and callers that loop
        /// over it copy the keys or values under the lock first, then work on the copy.
        /// </summary>
        private static readonly Dictionary<string, ViewModels.LadderViewModel> _attachedWindows = new();
        private static readonly object _lock = new();
        /// <summary>
        /// Serializes EnsureConnections so that a registration and the watchdog can never create or
        /// connect the same socket at the same time.
        /// </summary>
        private static readonly SemaphoreSlim _connectionSemaphore = new(1, 1);
        
        // No explicit subscription methods needed here if we broadcast all and route locally
        private static PolymarketWebSocketService? _marketWs;
        private static PolymarketWebSocketService? _userWs;
        
        private static CancellationTokenSource _managerCts = new CancellationTokenSource();
        /// <summary>
        /// Set each time a market message is dequeued. DateTime.MinValue means no message has
        /// arrived yet, and the watchdog then skips its staleness test.
        /// </summary>
        private static DateTime _lastMarketMessageTime = DateTime.MinValue;
        private static DateTime _lastUserMessageTime = DateTime.MinValue;
        /// <summary>
        /// Lets only the first RegisterWindow call start the watchdog loop.
        /// </summary>
        private static bool _isWatchdogInitialized = false;
        
        // Loop state
        private static bool _isMarketProcessing = false;
        /// <summary>
        /// These flags keep a socket to at most one drain loop. StartProcessing clears its flag on
        /// exit so that a later reconnect can start a fresh loop.
        /// </summary>
        private static bool _isUserProcessing = false;

        public static bool IsMarketConnected => _marketWs != null && _marketWs.IsConnected;

        /// <summary>
        /// Connecting has to come before SyncSubscriptions, because SyncSubscriptions sends nothing
        /// while the market socket is closed.
        /// </summary>
        public static async Task RegisterWindow(ViewModels.LadderViewModel vm, string assetId, string conditionId)
        {
            lock (_lock)
            {
                // A second registration for an asset already present is ignored: the first view
                // model stays attached and the new one gets no messages.
                if (!_attachedWindows.ContainsKey(assetId))
                {
                    _attachedWindows[assetId] = vm;
                    Logger.Log($"[WS Manager] Registered window for asset: {assetId}");
                    
                    // If already connected, notify the VM
                    if (_marketWs != null && _marketWs.IsConnected)
                    {
                        // A socket that is already open raises no further status event, so the new
                        // view model is told right away.
                        vm.UpdateConnectionStatusExternally(true);
                    }
                }
            }
            
            await EnsureConnections();
            InitializeWatchdog();

            // If already connected, subscribe right away using the new asset list
            await SyncSubscriptions();
        }

        /// <summary>
        /// Removes the asset and resends the remaining list without waiting for the send. When no
        /// assets remain, no market subscription is sent.
        /// </summary>
        public static void UnregisterWindow(string assetId)
        {
            lock (_lock)
            {
                if (_attachedWindows.ContainsKey(assetId))
                {
                    _attachedWindows.Remove(assetId);
                }
            }
            // Cleanup or update subscriptions if needed
            _ = SyncSubscriptions();
        }

        /// <summary>
        /// Sockets are created on first use and connected only when not open. Each successful
        /// connect starts a drain loop unless one is already running. The user socket is touched
        /// only when the configuration reports IsConfigured.
        /// </summary>
        private static async Task EnsureConnections()
        {
            await _connectionSemaphore.WaitAsync();
            try
            {
                // 1. Market WebSocket (Public)
                if (_marketWs == null)
                {
                    _marketWs = new PolymarketWebSocketService();
                    // The status handler is attached only when the instance is created, so later
                    // reconnects of the same instance do not stack duplicate handlers.
                    _marketWs.OnConnectionStatusChanged += (s) => BroadcastMarketStatus(s);
                }

                if (!_marketWs.IsConnected)
                {
                    Logger.Log("[WS Manager] Connecting Market WS...");
                    // ConnectAsync catches its own failures and leaves IsConnected false. In that
                    // case the drain loop started below exits at once, and the watchdog tries
                    // again 10 s later.
                    await _marketWs.ConnectAsync(); // Defaults to market
                    
                    if (!_isMarketProcessing)
                    {
                        _isMarketProcessing = true;
                        _ = StartProcessing(_marketWs, isMarket: true);
                    }
                }

                // 2. User WebSocket (Private)
                var config = ConfigurationService.Current;
                if (config.IsConfigured)
                {
                    // The user socket gets no status handler, so its connection state never
                    // reaches the view models.
                    if (_userWs == null) _userWs = new PolymarketWebSocketService();
                    
                    if (!_userWs.IsConnected)
                    {
                        Logger.Log("[WS Manager] Connecting User WS...");
                        await _userWs.ConnectAsync("wss://ws-subscriptions-clob.polymarket.com/ws/user");
                        
                        if (!_isUserProcessing)
                        {
                            _isUserProcessing = true;
                            _ = StartProcessing(_userWs, isMarket: false);
                        }
                    }
                }
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends the complete asset list and the complete condition-id list each time rather than
        /// only the changes. Both are snapshots taken under _lock.
        /// </summary>
        private static async Task SyncSubscriptions()
        {
            if (_marketWs == null || !_marketWs.IsConnected) return;
            
            List<string> assets;
            lock (_lock) { assets = _attachedWindows.Keys.ToList(); }
            
            if (assets.Count > 0)
            {
                await _marketWs.SubscribeToAssets(assets);
            }

            // User Specific
            if (_userWs != null && _userWs.IsConnected)
            {
                var config = ConfigurationService.Current;
                List<string> markets;
                lock (_lock)
                {
                    // Markets (condition IDs) for User Channel
                    markets = _attachedWindows.Values
                        .Select(v => v.CurrentMarket.ConditionId)
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Distinct()
                        .ToList();
                }
                
                if (markets.Count > 0)
                {
                    // The API credentials travel in the auth object of the subscribe message on
                    // every resync.
                    await _userWs.SubscribeToUser(
                        config.ApiKey,
                        config.ApiSecret,
                        config.Passphrase,
                        markets
                    );
                }
            }
        }

        /// <summary>
        /// Polls the socket's queue, waiting 1 ms whenever it is empty. The loop ends once the
        /// socket is no longer open, and any messages still queued stay where they are. Each
        /// dequeued message stamps the receive time before it is routed.
        /// </summary>
        private static async Task StartProcessing(PolymarketWebSocketService ws, bool isMarket)
        {
            try
            {
                // KEEP PROCESSING as long as the socket is alive
                // IsConnected will be false when the socket is permanently closed
                while (ws.IsConnected && !_managerCts.Token.IsCancellationRequested)
                {
                    if (ws.MessageQueue.TryDequeue(out var msg))
                    {
                        if (isMarket)
                        {
                            _lastMarketMessageTime = DateTime.Now;
                            RouteMarketMessage(msg);
                        }
                        else
                        {
                            _lastUserMessageTime = DateTime.Now;
                            RouteUserMessage(msg);
                        }
                    }
                    else
                    {
                        // Drain delay: active reading loop with adaptive yield
                        await Task.Delay(1); 
                    }
                }
            }
            catch (Exception ex) 
            { 
                Logger.LogError($"[WS Manager] StartProcessing Error ({(isMarket ? "Market" : "User")})", ex); 
            }
            finally
            {
                if (isMarket) _isMarketProcessing = false; else _isUserProcessing = false;
                Logger.Log($"[WS Manager] Stopped processing ({(isMarket ? "Market" : "User")})");
            }
        }

        private static void RouteMarketMessage(string json)
        {
            // ReceiveLoop already drops "PONG"; this check also covers text queued by any other
            // means.
            if (string.IsNullOrWhiteSpace(json) || json == "PONG") return;
            
            try
            {
                // Basic Sanity Check: Must start with { or [
                var trimmed = json.TrimStart();
                // Text that is not JSON is dropped without logging.
                if (!trimmed.StartsWith("{") && !trimmed.StartsWith("[")) return;

                // Arrays are book snapshots. Entries are grouped by asset_id so each view model
                // gets all of its own entries in one call: three entries for asset A and two for
                // asset B make two calls.
                if (trimmed.StartsWith("["))
                {
                    var updates = JsonConvert.DeserializeObject<List<ViewModels.LadderViewModel.BookUpdate>>(json);
                    if (updates == null) return;
                    
                    var groups = updates.GroupBy(u => u.asset_id).ToList();
                    foreach (var group in groups)
                    {
                        if (string.IsNullOrEmpty(group.Key)) continue;
                        
                        lock (_lock) 
                        { 
                            // The view model runs while _lock is held, so registration,
                            // unregistration and the other routing paths wait until it returns.
                            if (_attachedWindows.TryGetValue(group.Key, out var vm))
                            {
                                vm.ProcessSnapshotExternally(group.ToList());
                            }
                        }
                    }
                }
                else
                {
                    // Price_Change or other status messages
                    var delta = JsonConvert.DeserializeObject<ViewModels.LadderViewModel.MarketUpdateMessage>(json);
                    if (delta != null)
                    {
                        // When the top-level asset_id is empty, the first price change's asset_id
                        // is used. That single id decides which view model receives the whole
                        // delta.
                        string assetId = delta.asset_id;
                        
                        // Extract asset_id from price_changes if not directly present
                        if (string.IsNullOrEmpty(assetId) && delta.price_changes != null && delta.price_changes.Count > 0)
                            assetId = delta.price_changes[0].asset_id;
                        
                        if (!string.IsNullOrEmpty(assetId))
                        {
                            lock (_lock)
                            {
                                if (_attachedWindows.TryGetValue(assetId, out var vm))
                                {
                                    vm.ProcessDeltaExternally(delta);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                // Logging truncated payload to avoid massive logs for massive bursts
                var payload = json.Length > 100 ? json.Substring(0, 100) + "..." : json;
                // Only the first 100 characters of the payload are logged, followed by "...".
                Logger.LogError($"[WS Manager] Market Routing Error. Payload: {payload}", ex);
            }
        }

        /// <summary>
        /// User messages are not parsed here. Every view model receives the raw JSON and must
        /// filter it by its own order state. The view model list is copied under the lock, so the
        /// calls run without holding it.
        /// </summary>
        private static void RouteUserMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json == "PONG") return;
            
            try
            {
                var trimmed = json.TrimStart();
                if (!trimmed.StartsWith("{") && !trimmed.StartsWith("[")) return;
                
                // User messages are Trade updates or Order updates
                // We need to know which Window/Order it belongs to.
                // Structure: { "event_type": "trade", "order_id": "...", ... }
                
                // For simplicity, we broadcast to all windows, 
                // each window's VM will filter based on its own active order state.
                List<ViewModels.LadderViewModel> allVms;
                lock (_lock) { allVms = _attachedWindows.Values.ToList(); }
                
                foreach (var vm in allVms)
                {
                    vm.ProcessUserMessageExternally(json);
                }
            }
            catch (Exception ex) 
            { 
                var payload = json.Length > 100 ? json.Substring(0, 100) + "..." : json;
                Logger.Log($"[WS Manager] User Routing Error. Payload: {payload}. Error: {ex.Message}"); 
            }
        }

        /// <summary>
        /// Raised by the market socket's status event, which fires from the connect path and from
        /// the end of its receive loop.
        /// </summary>
        private static void BroadcastMarketStatus(bool status)
        {
            List<ViewModels.LadderViewModel> allVms;
            lock (_lock) { allVms = _attachedWindows.Values.ToList(); }
            foreach (var vm in allVms)
            {
                vm.UpdateConnectionStatusExternally(status);
            }
        }

        /// <summary>
        /// Checks run every 10 s. The market stream counts as stale when messages have arrived
        /// before and the last one is over 30 s old: a message at t=0 and a check at t=35 s gives
        /// 35 &gt; 30, which forces a disconnect and a reconnect.
        /// </summary>
        private static void InitializeWatchdog()
        {
            if (_isWatchdogInitialized) return;
            _isWatchdogInitialized = true;

            _ = Task.Run(async () =>
            {
                Logger.Log("[WS Manager] Watchdog initialized.");
                while (!_managerCts.Token.IsCancellationRequested)
                {
                    await Task.Delay(10000);

                    bool restartMarket = false;
                    bool restartUser = false;

                    // Market Watchdog
                    if (_marketWs == null || !_marketWs.IsConnected)
                    {
                        restartMarket = true;
                    }
                    else if (_lastMarketMessageTime != DateTime.MinValue && (DateTime.Now - _lastMarketMessageTime).TotalSeconds > 30)
                    {
                        Logger.Log("[WS Watchdog] Market stream appears STALE (>30s). Forcing reconnect...");
                        await _marketWs.DisconnectAsync();
                        restartMarket = true;
                    }

                    // User Watchdog
                    var config = ConfigurationService.Current;
                    // The user stream is checked only for being closed, never for staleness.
                    if (config.IsConfigured)
                    {
                        if (_userWs == null || !_userWs.IsConnected)
                        {
                            restartUser = true;
                        }
                        else if (!_userWs.IsConnected)
                        {
                            restartUser = true;
                        }
                    }

                    if (restartMarket || restartUser)
                    {
                        // A reconnected socket starts with no subscriptions, so both lists are
                        // sent again after EnsureConnections.
                        Logger.Log("[WS Watchdog] Connection issue detected. Recovering...");
                        await EnsureConnections();
                        await SyncSubscriptions();
                    }
                }
            });
        }
    }
}
