// Stand-in for Polymarket's servers (Gamma, Data API, CLOB REST and market websocket, relayer) and
// for the Polygon JSON-RPC node. It is not Polymarket's code: a small in-process server on 127.0.0.1
// that answers the requests ObtaZo makes, from state the tests seed and earlier requests changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace PolymarketStandIn
{
    public partial class StandInServer : IAsyncDisposable
    {
        public const string PUSD = "0xc011a7e12a19f7b1f670d46f03b03f3342e82dfb";
        public const string CtfExchange = "0xe111180000d2663c0091e4f400237545b87b996b";
        public const string NegRiskExchange = "0xe2222d279d744050d28e00520010520000310f59";

        private readonly object _lock = new();
        private WebApplication _app;

        public string Url { get; private set; }
        public string WsUrl => "ws" + Url.Substring(4);

        /// <summary>When set, every request answers this status, as a host in an outage does.</summary>
        public int? OutageStatus { get; set; }

        // ── Gamma / Data API ──
        public List<JObject> Events { get; } = new();
        public Dictionary<string, JArray> Positions { get; } = new(StringComparer.OrdinalIgnoreCase);

        // ── CLOB ──
        public Dictionary<string, JObject> Books { get; } = new();      // token id → { bids, asks, neg_risk }
        public Dictionary<string, int> FeeRates { get; } = new();        // token id → base fee (bps)
        public HashSet<string> DynamicFeeTokens { get; } = new();        // tokens whose fee is price-dependent
        public List<JObject> Trades { get; } = new();
        public List<JObject> Orders { get; } = new();                    // open orders
        public Dictionary<string, Credentials> Keys { get; } = new();    // issued API and builder keys

        public record Credentials(string Key, string Secret, string Passphrase, string Address, bool IsBuilder);

        public static async Task<StandInServer> StartAsync()
        {
            var server = new StandInServer();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            server._app = builder.Build();
            server._app.Use(async (ctx, next) =>
            {
                if (server.OutageStatus is int status) ctx.Response.StatusCode = status;
                else await next();
            });
            server._app.UseWebSockets();
            server.MapGamma(server._app);
            server.MapClob(server._app);
            server.MapRelayer(server._app);
            server.MapRpc(server._app);
            server.MapMarketChannel(server._app);
            await server._app.StartAsync();
            server.Url = server._app.Urls.First();
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private static IResult Json(JToken body, int status = 200) =>
            Results.Content(body.ToString(Newtonsoft.Json.Formatting.None), "application/json", null, status);

        private static IResult Error(int status, string message) => Json(new JObject { ["error"] = message }, status);

        private static bool Flag(HttpRequest req, string name, JToken value) =>
            !req.Query.ContainsKey(name) || string.Equals(req.Query[name], ((bool?)value ?? false).ToString(), StringComparison.OrdinalIgnoreCase);

        private void MapGamma(WebApplication app)
        {
            app.MapGet("/", () => Results.Text("OK"));

            app.MapGet("/events", (HttpRequest req) =>
            {
                lock (_lock)
                    return Json(new JArray(Events.Where(e =>
                        (string)e.SelectToken("series[0].id") == req.Query["series_id"] &&
                        Flag(req, "active", e["active"]) && Flag(req, "closed", e["closed"]))));
            });

            // polymarket.com's site API: the crypto up/down windows of one interval (_c, the events' tag slug);
            // _sts=active keeps the events that are not closed.
            app.MapGet("/api/crypto/markets", (HttpRequest req) =>
            {
                int limit = int.Parse(req.Query["_l"].FirstOrDefault() ?? "20");
                int offset = int.Parse(req.Query["_offset"].FirstOrDefault() ?? "0");
                lock (_lock)
                {
                    var hits = Events.Where(e =>
                        (e["tags"] as JArray ?? new JArray()).Any(t => string.Equals((string)t["slug"], req.Query["_c"], StringComparison.OrdinalIgnoreCase)) &&
                        (req.Query["_sts"] != "active" || !((bool?)e["closed"] ?? false))).ToList();
                    return Json(new JObject
                    {
                        ["events"] = new JArray(hits.Skip(offset).Take(limit)),
                        ["hasMore"] = offset + limit < hits.Count,
                        ["totalCount"] = hits.Count
                    });
                }
            });

            app.MapGet("/events/slug/{slug}", (string slug) =>
            {
                lock (_lock)
                {
                    var evt = Events.FirstOrDefault(e => (string)e["slug"] == slug);
                    return evt == null ? Error(404, "not found") : Json(evt);
                }
            });

            app.MapGet("/public-search", (HttpRequest req) =>
            {
                string q = req.Query["q"];
                lock (_lock)
                {
                    var hits = Events.Where(e => ((string)e["title"] ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                    return Json(new JObject
                    {
                        ["events"] = new JArray(hits),
                        ["pagination"] = new JObject { ["hasMore"] = false, ["totalResults"] = hits.Count }
                    });
                }
            });

            app.MapGet("/markets", (HttpRequest req) =>
            {
                var ids = ((string)req.Query["condition_ids"] ?? "").Split(',');
                var result = new JArray();
                lock (_lock)
                    foreach (var e in Events)
                        foreach (var m in (e["markets"] as JArray ?? new JArray()).OfType<JObject>().Where(m => ids.Contains((string)m["conditionId"])))
                        {
                            var market = (JObject)m.DeepClone();
                            market["events"] = new JArray(new JObject { ["id"] = e["id"], ["title"] = e["title"], ["slug"] = e["slug"] });
                            result.Add(market);
                        }
                return Json(result);
            });

            // Query parameters other than user are ignored, so the seeded list comes back whole,
            // with no limit, offset or size filtering as the real Data API applies.
            app.MapGet("/positions", (HttpRequest req) =>
            {
                lock (_lock)
                    return Json(Positions.TryGetValue(req.Query["user"].ToString(), out var list) ? list : new JArray());
            });
        }

        internal static string Hex(BigInteger value) => "0x" + (value.IsZero ? "0" : value.ToString("x").TrimStart('0'));
    }
}
