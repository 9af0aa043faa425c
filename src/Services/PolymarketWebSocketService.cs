/*
 * Wraps a ClientWebSocket with a 5 s connect timeout and two background loops. The receive loop
 * rebuilds fragmented text messages, queues each one on MessageQueue and raises OnMessageReceived,
 * while the ping loop sends "PING" every 10 s. OnConnectionStatusChanged reports true after a
 * successful connect, and false when a connect fails or the receive loop ends. DisconnectAsync
 * cancels the loops, tries to close within 2 s and disposes the socket. The same instance can then
 * be connected again by calling ConnectAsync.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;

namespace ObtaZo.Services
{
    public class PolymarketWebSocketService
    {
        private ClientWebSocket? _ws;
        /// <summary>
        /// Cancels the receive loop, the ping loop and every send. Each connect replaces it, and
        /// DisconnectAsync disposes it.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _receiveTask;
        private Task? _pingTask;
        /// <summary>
        /// Lets DisconnectAsync run only once until a successful ConnectAsync clears the flag.
        /// </summary>
        private bool _isDisposing = false;
        private readonly object _disposalLock = new object();
        
        // Thread-safe queue for off-thread processing
        public ConcurrentQueue<string> MessageQueue { get; } = new ConcurrentQueue<string>();

        public string? Url { get; private set; }
        /// <summary>
        /// Raised on the receive loop's thread, after the message has been queued.
        /// </summary>
        public event Action<string>? OnMessageReceived;
        public event Action<bool>? OnConnectionStatusChanged;

        /// <summary>
        /// Only the Open state counts, so CloseSent, CloseReceived and a null socket all read as
        /// disconnected.
        /// </summary>
        public bool IsConnected => _ws != null && _ws.State == WebSocketState.Open;

        /// <summary>
        /// Returns at once when the socket is already open; otherwise the old socket is disposed
        /// and a new one is built. Exceptions are logged and reported as a false status, never
        /// rethrown, so callers must check IsConnected afterwards.
        /// </summary>
        public async Task ConnectAsync(string url = "wss://ws-subscriptions-clob.polymarket.com/ws/market")
        {
            try
            {
                Url = url;
                if (_ws != null)
                {
                    if (_ws.State == WebSocketState.Open) return;
                    _ws.Dispose();
                }

                _ws = new ClientWebSocket();
                // Sets 64 KiB receive and send buffers.
                _ws.Options.SetBuffer(65536, 65536);
                _cts = new CancellationTokenSource();

                Logger.Log($"WS Connecting to {url}...");
                
                // Timeout de conexão de 5 segundos para evitar travamentos em rede offline
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The handshake is aborted when the 5 s timeout expires or when _cts is cancelled,
                // whichever comes first.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, timeoutCts.Token);

                await _ws.ConnectAsync(new Uri(url), linkedCts.Token);
                
                Logger.Log($"WS Connected to {url}!");
                OnConnectionStatusChanged?.Invoke(true);
                // Clearing the flag after a successful connect lets a later DisconnectAsync run
                // again.
                _isDisposing = false;

                // Start background loops
                _receiveTask = Task.Run(ReceiveLoop);
                _pingTask = Task.Run(PingLoop);

                // Log task faults
                _ = _receiveTask.ContinueWith(t => { if (t.IsFaulted) Logger.LogError("WS Receive Task Faulted", t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                // These continuations only log faults. Both loops catch their own exceptions, so
                // they normally end without faulting.
                _ = _pingTask.ContinueWith(t => { if (t.IsFaulted) Logger.LogError("WS Ping Task Faulted", t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Logger.Log($"WS Connection EXCEPTION: {ex.Message} | State: {(_ws != null ? _ws.State.ToString() : "Null")} | Stack: {ex.StackTrace}");
                OnConnectionStatusChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Sends the full asset list in a single market-type message. Nothing is sent while the
        /// socket is not open.
        /// </summary>
        public async Task SubscribeToAssets(List<string> assetIds)
        {
            if (!IsConnected) return;
            
            // Market Channel: assets_ids + type: "market"
            var message = JsonConvert.SerializeObject(new 
            { 
                assets_ids = assetIds,
                type = "market"
            });
            await SendMessageAsync(message);
        }

        public async Task SubscribeToUser(string apiKey, string secret, string passphrase, List<string> markets)
        {
            if (!IsConnected) return;
            var message = JsonConvert.SerializeObject(new
            {
                auth = new { apiKey = apiKey, secret = secret, passphrase = passphrase },
                markets = markets,
                type = "user"
            });
            await SendMessageAsync(message);
        }

        private async Task SendMessageAsync(string message)
        {
            // The state is checked again here because the socket can close between a caller's
            // check and the send. _cts is assumed to be set, since only a connect can make the
            // state Open.
            if (_ws?.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(message);
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts!.Token);
        }

        /// <summary>
        /// Fragments are collected in a MemoryStream until EndOfMessage, 16 KiB per read at most,
        /// so a 40 KiB message takes at least three reads. The finally block reports a false status
        /// on every exit, including a normal close.
        /// </summary>
        private async Task ReceiveLoop()
        {
            var buffer = new byte[16384];
            try
            {
                while (_ws?.State == WebSocketState.Open && !_cts!.Token.IsCancellationRequested)
                {
                    using var ms = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    
                    // Accumulate multi-fragment messages
                    do
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                        // A close frame stops the collection at once, and the partial stream is
                        // discarded.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        
                        ms.Write(buffer, 0, result.Count);
                    } 
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.Log($"WS Closed by Server: {result.CloseStatusDescription}");
                        // Completes the close handshake and ends the loop. IsConnected then turns
                        // false, which ends the manager's drain loop too.
                        await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", _cts.Token);
                        return;
                    }

                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    using var reader = new System.IO.StreamReader(ms, Encoding.UTF8);
                    // The whole message is decoded as UTF-8 only after it is complete, so
                    // multibyte characters split across fragments decode correctly.
                    var message = await reader.ReadToEndAsync();
                    
                    if (message == "PONG") continue;

                    // Enqueue for off-thread processing
                    MessageQueue.Enqueue(message);
                    OnMessageReceived?.Invoke(message);
                }
            }
            catch (ObjectDisposedException) { /* Ignore disposal */ }
            catch (WebSocketException ex) 
            { 
                Logger.Log($"WS Connection issue: {ex.Message}"); 
            }
            catch (Exception ex) 
            { 
                // Errors raised after cancellation, as during DisconnectAsync, are not logged.
                if (_cts != null && !_cts.Token.IsCancellationRequested)
                {
                    Logger.Log($"WS Receive Error: {ex.Message}"); 
                }
            }
            finally 
            { 
                // Do NOT auto-dispose here. Let the user/service decide when to DisconnectAsync.
                // If the task exits, IsConnected will eventually become false.
                OnConnectionStatusChanged?.Invoke(false);
                Logger.Log($"WS Loop Ended. State: {(_ws != null ? _ws.State.ToString() : "Null")}");
            }
        }

        /// <summary>
        /// The cancellable delay ends the loop promptly when _cts is cancelled. Send failures are
        /// swallowed along with cancellation.
        /// </summary>
        private async Task PingLoop()
        {
            try
            {
                while (_ws?.State == WebSocketState.Open && !_cts!.Token.IsCancellationRequested)
                {
                    await Task.Delay(10000, _cts.Token); // Tighter keep-alive for market data
                    // The market channel uses the literal "PING".
                    if (_ws.State == WebSocketState.Open)
                    {
                        await SendMessageAsync("PING");
                    }
                }
            }
            catch { /* Task cancelled */ }
        }

        /// <summary>
        /// Cancels first so both loops stop, then sends a close frame with a 2 s limit and disposes
        /// the socket. The finally block nulls _ws and _cts so IsConnected reads false and the next
        /// ConnectAsync builds everything afresh.
        /// </summary>
        public async Task DisconnectAsync()
        {
            lock (_disposalLock)
            {
                if (_isDisposing) return;
                _isDisposing = true;
            }

            try
            {
                _cts?.Cancel();
                if (_ws != null)
                {
                    // A close frame is attempted only in these states, and any error from it is
                    // ignored.
                    if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived || _ws.State == WebSocketState.CloseSent)
                    {
                         using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                         try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Client Disconnect", closeCts.Token); } catch {}
                    }
                    _ws.Dispose();
                }
            }
            finally
            {
                _ws = null;
                _cts?.Dispose();
                _cts = null;
            }
        }
    }
}
