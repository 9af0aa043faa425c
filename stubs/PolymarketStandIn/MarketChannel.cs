// Stand-in for the CLOB market websocket channel (/ws/market): book snapshots of the subscribed
// assets from the seeded books, and "PONG" for the client's "PING" (see StandIn.cs).
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace PolymarketStandIn
{
    public partial class StandInServer
    {
        public int PingsReceived { get; private set; }

        private void MapMarketChannel(WebApplication app)
        {
            app.Map("/ws/market", async (HttpContext ctx) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                var buffer = new byte[65536];
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r;
                    try { r = await ws.ReceiveAsync(buffer, CancellationToken.None); }
                    catch (WebSocketException) { break; }
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    string text = Encoding.UTF8.GetString(buffer, 0, r.Count);

                    if (text == "PING")
                    {
                        lock (_lock) PingsReceived++;
                        await Send(ws, "PONG");
                        continue;
                    }

                    var msg = JObject.Parse(text);
                    if ((string)msg["type"] != "market") continue;
                    // One book snapshot goes out per subscribed seeded asset, unknown assets are
                    // skipped without reply, and no later updates follow, unlike the live channel,
                    // which keeps sending changes.
                    foreach (string asset in msg["assets_ids"] ?? new JArray())
                    {
                        JObject book;
                        lock (_lock)
                        {
                            if (!Books.TryGetValue(asset, out var seeded)) continue;
                            book = new JObject { ["event_type"] = "book", ["asset_id"] = asset, ["bids"] = seeded["bids"], ["asks"] = seeded["asks"] };
                        }
                        await Send(ws, book.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
            });
        }

        private static Task Send(WebSocket ws, string text) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
