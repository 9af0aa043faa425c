/*
 * Reads a remote version manifest and decides whether the running build is older. CheckAsync
 * fetches and deserializes the manifest, returning null on a non-success status or any exception
 * so the app keeps running. IsOutdated then compares its lastversion against CurrentVersion
 * numerically, treating a missing or malformed value as up to date.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ObtaZo.Services
{
    public class VersionInfo
    {
        /// <summary>
        /// Maps the manifest's JSON keys, whose casing differs between fields, onto these
        /// properties.
        /// </summary>
        [JsonProperty("lastversion")]
        public string? LastVersion { get; set; }

        [JsonProperty("Release_data")]
        public string? ReleaseDate { get; set; }

        [JsonProperty("link_what_new")]
        public string? LinkWhatNew { get; set; }

        [JsonProperty("Link_for_new")]
        public string? LinkForNew { get; set; }
    }

    public static class VersionCheckService
    {
        public const string CurrentVersion = "2.1.2";
        public const bool   IsBeta         = false;

        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// With IsBeta false this yields "V 2.1.2".
        /// </summary>
        public static string AppVersionDisplay => IsBeta ? $"V {CurrentVersion} BETA" : $"V {CurrentVersion}";

        public static async Task<VersionInfo?> CheckAsync()
        {
            const string url = AppEndpoints.VersionCheck;
            try
            {
                FileLogger.Log($"[VersionCheck] Fetching manifest from: {url}");

                var response = await _client.GetAsync(url);
                FileLogger.Log($"[VersionCheck] HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    FileLogger.Log($"[VersionCheck] Raw JSON: {json}");

                    // A body of literal "null" deserializes to null, which callers treat the same
                    // as a failed fetch.
                    var info = JsonConvert.DeserializeObject<VersionInfo>(json);
                    FileLogger.Log($"[VersionCheck] Parsed → lastversion='{info?.LastVersion}' | Local='{CurrentVersion}'");

                    return info;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[VersionCheck] EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            }

            FileLogger.Log("[VersionCheck] Returning null — user will be allowed to proceed.");
            return null; // Fail Open: user can still use the app
        }

        /// <summary>
        /// Returns true if the server version is strictly greater than the local version.
        /// </summary>
        public static bool IsOutdated(VersionInfo? info)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.LastVersion))
            {
                FileLogger.Log("[VersionCheck] IsOutdated → false (info is null or lastversion is empty)");
                return false;
            }
            try
            {
                // System.Version compares each number separately, so "2.1.10" is newer than
                // "2.1.2" although a string compare would say otherwise; "2.1" counts as older
                // than "2.1.2".
                var serverVer = new Version(info.LastVersion);
                var localVer  = new Version(CurrentVersion);
                bool result   = serverVer > localVer;
                FileLogger.Log($"[VersionCheck] IsOutdated → {result}  (server={serverVer} vs local={localVer})");
                return result;
            }
            catch (Exception ex)
            {
                // Text that Version cannot parse, such as "v2.2", lands here and is treated as not
                // outdated.
                FileLogger.Log($"[VersionCheck] IsOutdated → false (parse exception: {ex.Message})");
                return false;
            }
        }
    }
}
