/*
 * Checks a user's subscription against a remote endpoint and verifies the answer before trusting
 * it. CheckAsync signs a request built from the normalized email and current time, posts it, and
 * recomputes an HMAC-SHA256 over the returned fields. Only a verified response yields a definitive
 * result, which is also stored in Current. An empty email, a non-success HTTP status, a bad
 * signature, unparseable JSON or any exception all produce a blocking, non-definitive result from
 * FailOpen.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ObtaZo.Services
{
    public class SubscriptionResult
    {
        public bool   Allowed       { get; set; }
        /// <summary>
        /// True only for results built from a signature-verified server response; FailOpen results
        /// leave it false, so callers can tell a real expiry from a failed check.
        /// </summary>
        public bool   IsDefinitive  { get; set; }
        public bool   Active        { get; set; }
        public string Plan          { get; set; } = "";
        public long   ExpiresAtUnix { get; set; }
        public int    DaysRemaining { get; set; }
        public string Message       { get; set; } = "";
    }

    public static class SubscriptionService
    {
        private const string SHARED_SECRET = "<SHARED_SECRET>";

        // FAIL_OPEN_ON_ERROR = false → if the server is unreachable, users are blocked (fail-closed).
        private const bool   FAIL_OPEN_ON_ERROR = false;

        /// <summary>
        /// One shared client for every check; a call that exceeds 12 seconds throws and ends in the
        /// blocking failure result.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

        /// <summary>
        /// Set only after a verified response, so a later failed check leaves the previous verified
        /// result in place.
        /// </summary>
        public static SubscriptionResult? Current { get; private set; }

        public static async Task<SubscriptionResult> CheckAsync(string email)
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email))
                return FailOpen("empty email");

            try
            {
                long ts  = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The timestamp is part of the signed text, so the same email signs differently
                // each second.
                string check_sig = Hmac($"check|{email}|{ts}");

                var payload = new
                {
                    action = "check",
                    email  = email,
                    ts     = ts,
                    sig    = check_sig
                };

                var content  = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                const string checkUrl = AppEndpoints.SubscriptionCheck;
                Logger.Log($"[Subscription] Checking '{email}' at {checkUrl}");

                var response = await _client.PostAsync(checkUrl, content);
                var respStr  = await response.Content.ReadAsStringAsync();
                Logger.Log($"[Subscription] HTTP {(int)response.StatusCode} — {respStr}");

                if (!response.IsSuccessStatusCode)
                    return FailOpen($"HTTP {(int)response.StatusCode}");

                // ── PARSE RESPONSE ───────────────────────────────────────────
                var j = Newtonsoft.Json.Linq.JObject.Parse(respStr);

                bool active    = ParseBool(j["active"]);
                string plan    = j["plan"]?.ToString() ?? "";
                long expiresAt  = ParseLong(j["expires_at"]);
                long serverTime = ParseLong(j["server_time"]);
                string sig     = j["sig"]?.ToString() ?? "";

                // Verify signature
                string expected = Hmac($"{email}|{(active ? "1" : "0")}|{expiresAt}|{serverTime}");
                if (!SignaturesMatch(expected, sig))
                {
                    Logger.Log($"[Subscription] Signature mismatch — treating as error.");
                    return FailOpen("bad signature");
                }

                // Prefers server time so a wrong local clock cannot stretch or shorten the
                // licence; a missing or zero server_time falls back to the local clock.
                long now = serverTime > 0 ? serverTime : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Rounds partial days up: 90,000 seconds left gives 90000 / 86400 ≈ 1.04, which
                // becomes 2 days; an expiry at or before now gives 0.
                int daysRemaining = expiresAt > now ? (int)Math.Ceiling((expiresAt - now) / 86400.0) : 0;

                var result = new SubscriptionResult
                {
                    Allowed       = active && expiresAt > now,
                    IsDefinitive  = true,
                    Active        = active,
                    Plan          = plan,
                    ExpiresAtUnix = expiresAt,
                    DaysRemaining = daysRemaining,
                    Message       = (active && expiresAt > now) ? "" : LanguageService.GetString("Str_LicenseExpired"),
                };

                Current = result;
                Logger.Log($"[Subscription] active={active} plan='{plan}' daysLeft={daysRemaining} → allowed={result.Allowed}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Subscription] EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                return FailOpen(ex.Message);
            }
        }

        /// <summary>
        /// Subscription could not be validated: the user is blocked (fail-closed).
        /// </summary>
        private static SubscriptionResult FailOpen(string reason)
        {
            Logger.Log($"[Subscription] Could not validate ({reason}) → blocking (fail-closed)");
            return new SubscriptionResult
            {
                Allowed      = false,
                IsDefinitive = false,
                Message      = LanguageService.GetString("Str_LicenseCheckFailed"),
            };
        }

        private static string Hmac(string message)
        {
            byte[] key  = Encoding.UTF8.GetBytes(SHARED_SECRET);
            byte[] data = Encoding.UTF8.GetBytes(message);
            using var h = new HMACSHA256(key);
            // Produces 64 lowercase hex characters, the same form SignaturesMatch compares
            // against.
            return Convert.ToHexString(h.ComputeHash(data)).ToLowerInvariant();
        }

        private static bool SignaturesMatch(string expected, string actual)
        {
            if (string.IsNullOrEmpty(actual)) return false;
            // The received signature is trimmed and lowercased, so uppercase hex from the server
            // still matches; FixedTimeEquals returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected),
                Encoding.ASCII.GetBytes(actual.Trim().ToLowerInvariant()));
        }

        private static bool ParseBool(Newtonsoft.Json.Linq.JToken? t)
        {
            if (t == null) return false;
            // Accepts a JSON boolean, or the strings "1", "true", "yes" or "active" in any case;
            // anything else, such as "0" or "no", counts as inactive.
            if (t.Type == Newtonsoft.Json.Linq.JTokenType.Boolean) return t.Value<bool>();
            string s = t.ToString().Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "yes" || s == "active";
        }

        private static long ParseLong(Newtonsoft.Json.Linq.JToken? t)
        {
            if (t == null) return 0;
            // Only plain integers parse; a value such as "1.5" or an empty string becomes 0, which
            // makes an expiry count as already past.
            return long.TryParse(t.ToString().Trim(), out var v) ? v : 0;
        }
    }
}
