using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObtaZo.Services
{
    /// <summary>
    /// Service lights of the login: Online when a host answers below 500 (the relayer has no root route and may
    /// answer 404 while up), Error on a 5xx, Offline when unreachable.
    /// </summary>
    public static class ConnectivityService
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

        public static Task<ServiceStatus> CheckClobStatusAsync() => CheckAsync(AppEndpoints.ClobApi);

        public static Task<ServiceStatus> CheckRelayerStatusAsync() => CheckAsync(AppEndpoints.Relayer);

        public static Task<ServiceStatus> CheckWalletApiStatusAsync() => CheckAsync(AppEndpoints.DataApi);

        private static async Task<ServiceStatus> CheckAsync(string host)
        {
            try
            {
                var resp = await _http.GetAsync(host + "/");
                return (int)resp.StatusCode < 500 ? ServiceStatus.Online : ServiceStatus.Error;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Connectivity] {host} unreachable: {ex.Message}");
                return ServiceStatus.Offline;
            }
        }
    }
}
