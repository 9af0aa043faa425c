/*
 * Wraps Polymarket's public reads and the user's authenticated CLOB calls around one shared
 * HttpClient. Reads from Gamma, the Data API and the site API throw on HTTP errors, except
 * GetEventBySlugAsync, which turns 404 into null. Authenticated calls go through SendL2Async,
 * which signs with ClobAuthSigner from the current configuration. It returns either the response
 * text or a string starting with "Error" instead of throwing. DeriveApiKeyAsync and
 * DeriveBuilderCredentialsAsync write credentials into ConfigurationService.Current without
 * persisting them, and builder derivation signs with the L2 key already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObtaZo.Models;

namespace ObtaZo.Services
{
    /// <summary>
    /// Polymarket reads (Gamma, Data API) and the user's CLOB calls (orders, trades, cancel, API keys).
    /// </summary>
    public class PolymarketApiService
    {
        // polymarket.com's site API: one page of a crypto interval's windows ({ events, hasMore, totalCount }),
        // the interval ("5M", "15M", "1H") as _c; it may also list windows that have already ended.
        public const string CryptoMarketsPath = "/api/crypto/markets";
        /// <summary>
        /// Sent as _l and added to the offset on each loop.
        /// </summary>
        private const int CryptoPageSize = 100;

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Ignoring nulls leaves model properties at their defaults when the JSON holds null.
        /// </summary>
        private static readonly JsonSerializerSettings _json = new() { NullValueHandling = NullValueHandling.Ignore };

        public async Task<SearchResponse?> SearchMarketsAsync(string query)
        {
            string json = await _http.GetStringAsync($"{AppEndpoints.GammaApi}/public-search?q={Uri.EscapeDataString(query)}");
            return JsonConvert.DeserializeObject<SearchResponse>(json, _json);
        }

        /// <summary>The live up-or-down event of each coin for a candle interval.</summary>
        public async Task<List<Event>> GetCryptoMarketsAsync(string candle)
        {
            // Pages until the site reports no more, a page is empty, or a page fails to parse.
            // With 230 windows still flagged hasMore, that is offsets 0, 100 and 200.
            var all = new List<Event>();
            for (int offset = 0; ; offset += CryptoPageSize)
            {
                string json = await _http.GetStringAsync(
                    $"{AppEndpoints.SiteApi}{CryptoMarketsPath}?_c={Uri.EscapeDataString(candle)}&_sts=active&_l={CryptoPageSize}&_offset={offset}");
                var page = JsonConvert.DeserializeObject<CryptoMarketsResponse>(json, _json);
                all.AddRange(page?.Events ?? new List<Event>());
                if (page == null || !page.HasMore || page.Events == null || page.Events.Count == 0) break;
            }

            // Up/down windows: {ticker}-updown-{5m|15m}-{start} and {coin}-up-or-down-{date}-{hour}-et; the coin is the first segment
            var now = DateTime.UtcNow;
            // Keeps up/down slugs that have not ended yet and groups them by the first slug
            // segment. It takes the earliest-ending window of each group, so each coin yields one
            // event whichever slug pattern it uses.
            return all
                .Where(e => e.Slug != null && (e.Slug.Contains("-updown-") || e.Slug.Contains("-up-or-down-")) && e.EndDate.ToUniversalTime() > now)
                .GroupBy(e => e.Slug!.Split('-')[0])
                .Select(g => g.OrderBy(e => e.EndDate).First())
                .ToList();
        }

        public async Task<List<Event>> GetEventsAsync(string seriesId)
        {
            // Only active, unclosed events of the series; a null deserialization becomes an empty
            // list.
            string json = await _http.GetStringAsync($"{AppEndpoints.GammaApi}/events?series_id={Uri.EscapeDataString(seriesId)}&active=true&closed=false");
            return JsonConvert.DeserializeObject<List<Event>>(json, _json) ?? new List<Event>();
        }

        /// <summary>The event with that slug, or null when Gamma does not know it.</summary>
        public async Task<Event?> GetEventBySlugAsync(string slug)
        {
            var resp = await _http.GetAsync($"{AppEndpoints.GammaApi}/events/slug/{Uri.EscapeDataString(slug)}");
            // 404 means the slug is unknown and gives null; any other failure status throws.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<Event>(await resp.Content.ReadAsStringAsync(), _json);
        }

        public async Task<List<GammaMarket>> GetMarketDetailsAsync(string conditionId)
        {
            string json = await _http.GetStringAsync($"{AppEndpoints.GammaApi}/markets?condition_ids={Uri.EscapeDataString(conditionId)}");
            return JsonConvert.DeserializeObject<List<GammaMarket>>(json, _json) ?? new List<GammaMarket>();
        }

        public Task<string> GetPositionsDataAsync(string wallet)
        {
            return _http.GetStringAsync($"{AppEndpoints.DataApi}/positions?user={Uri.EscapeDataString(wallet)}");
        }

        public Task<string> GetOpenOrdersAsync(string? market, string? assetId)
        {
            // Query drops null or empty filters, so with neither set the request is plain
            // /data/orders.
            return SendL2Async(HttpMethod.Get, "/data/orders", Query(("market", market), ("asset_id", assetId)), null, ClobAuthStyle.Data);
        }

        /// <summary>The user's trades as maker ("maker") or as taker ("taker") of the wallet.</summary>
        public Task<string> GetTradesAsync(string? market, string? assetId, string role)
        {
            string wallet = ConfigurationService.Current.WalletAddress;
            // Any role other than "taker" filters by maker_address; with no wallet configured,
            // Query drops that filter entirely.
            var who = role == "taker" ? ("taker", wallet) : ("maker_address", wallet);
            return SendL2Async(HttpMethod.Get, "/data/trades", Query(who, ("market", market), ("asset_id", assetId)), null, ClobAuthStyle.Data);
        }

        public Task<string> CancelOrderAsync(string orderId)
        {
            // The body is JSON with orderID; under Trading style it is part of the HMAC, and the
            // query is empty.
            return SendL2Async(HttpMethod.Delete, "/order", "", JsonConvert.SerializeObject(new { orderID = orderId }), ClobAuthStyle.Trading);
        }

        /// <summary>Derives the trading API key from the private key (L1) into ConfigurationService.Current.</summary>
        public async Task<bool> DeriveApiKeyAsync(bool force)
        {
            var cfg = ConfigurationService.Current;
            // Without force, an already configured key is kept and no request is made.
            if (!force && cfg.IsConfigured) return true;
            if (string.IsNullOrWhiteSpace(cfg.PrivateKey))
            {
                Logger.Log("[ApiKey] No private key — cannot derive API key.");
                return false;
            }

            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, $"{AppEndpoints.ClobApi}/auth/derive-api-key");
                // The L1 POLY_ADDRESS header is read back below as DerivedAddress, so later L2
                // headers report the address the key was derived for.
                ClobAuthSigner.AddL1Headers(req, cfg.PrivateKey);
                var resp = await _http.SendAsync(req);
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Log($"[ApiKey] derive-api-key HTTP {(int)resp.StatusCode}: {body}");
                    return false;
                }

                var j = JObject.Parse(body);
                // A success answer missing a field sets that credential to null, which makes
                // IsConfigured false.
                cfg.ApiKey = (string?)j["apiKey"];
                cfg.ApiSecret = (string?)j["secret"];
                cfg.Passphrase = (string?)j["passphrase"];
                cfg.DerivedAddress = req.Headers.GetValues("POLY_ADDRESS").First();
                Logger.Log($"[ApiKey] Derived API key for {cfg.DerivedAddress}.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"[ApiKey] derive-api-key failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>Creates builder credentials (L2) into BuilderApiKey / BuilderSecret / BuilderPassphrase.</summary>
        public async Task<bool> DeriveBuilderCredentialsAsync()
        {
            // LastDevelopmentBaseline signs the empty body and adds no builder headers; any HTTP
            // or network failure comes back as text starting with "Error".
            string body = await SendL2Async(HttpMethod.Post, "/auth/builder-api-key", "", "", ClobAuthStyle.LastDevelopmentBaseline);
            if (body.StartsWith("Error")) return false;
            try
            {
                var j = JObject.Parse(body);
                var cfg = ConfigurationService.Current;
                cfg.BuilderApiKey = (string?)j["key"];
                cfg.BuilderSecret = (string?)j["secret"];
                cfg.BuilderPassphrase = (string?)j["passphrase"];
                // Success requires a non-empty key; the secret and passphrase are stored whatever
                // they hold.
                return !string.IsNullOrEmpty(cfg.BuilderApiKey);
            }
            catch (Exception ex)
            {
                Logger.Log($"[Builder] Unexpected answer: {ex.Message}");
                return false;
            }
        }

        /// <summary>An L2-authenticated CLOB call; the answer's text, or a text starting "Error".</summary>
        private static async Task<string> SendL2Async(HttpMethod method, string path, string query, string? body, ClobAuthStyle style)
        {
            try
            {
                // The URL includes the query, but the signed path below does not.
                var req = new HttpRequestMessage(method, $"{AppEndpoints.ClobApi}{path}{query}");
                if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // A null body attaches no content and is signed as empty; whether a body is signed
                // at all depends on style.
                ClobAuthSigner.AddAuthHeaders(req, style, method.Method, path, body ?? "");
                var resp = await _http.SendAsync(req);
                string text = await resp.Content.ReadAsStringAsync();
                // Non-success statuses become "Error: HTTP n ..." text, so callers test
                // StartsWith("Error") instead of catching.
                return resp.IsSuccessStatusCode ? text : $"Error: HTTP {(int)resp.StatusCode} {text}";
            }
            catch (Exception ex)
            {
                Logger.Log($"[CLOB] {method} {path} failed: {ex.Message}");
                return "Error: " + ex.Message;
            }
        }

        private static string Query(params (string Name, string? Value)[] parts)
        {
            // Each value is escaped: ("market", "a b") with ("asset_id", null) gives
            // "?market=a%20b".
            var set = parts.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => $"{p.Name}={Uri.EscapeDataString(p.Value!)}").ToList();
            return set.Count == 0 ? "" : "?" + string.Join("&", set);
        }
    }
}
