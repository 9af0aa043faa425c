/*
 * Writes diagnostic lines to a daily file in a logs folder beside the wallet file. One lock
 * serializes writers within the process, and any I/O failure is swallowed. LogError, LogOrderEvent
 * and LogUserWsEvent only format a message and pass it to Log.
 */
using System;
using System.Globalization;
using System.IO;

namespace ObtaZo.Services
{
    /// <summary>
    /// Appends timestamped lines to logs/obtazo_yyyyMMdd.log beside the executable.
    /// </summary>
    public static class FileLogger
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Derived from WalletEncryptionService.WalletPath, so it follows wherever that path
        /// points.
        /// </summary>
        public static readonly string LogDir = Path.Combine(Path.GetDirectoryName(WalletEncryptionService.WalletPath)!, "logs");

        public static void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    // The folder is recreated on each write if missing. The file name uses the
                    // local date at each call, so writes move to a new file after midnight.
                    Directory.CreateDirectory(LogDir);
                    File.AppendAllText(Path.Combine(LogDir, $"obtazo_{DateTime.Now:yyyyMMdd}.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
                }
            }
            catch { /* logging must never break the app */ }
        }

        public static void LogError(string message, Exception ex)
        {
            // A null exception still logs, with empty type, message and stack trace.
            Log($"[ERROR] {message}: {ex?.GetType().Name}: {ex?.Message}{Environment.NewLine}{ex?.StackTrace}");
        }

        public static void LogOrderEvent(string action, string side, decimal price, decimal stake, decimal size, int feeBps,
            decimal balance, string assetId, string result, string? orderId, string note)
        {
            var c = CultureInfo.InvariantCulture;
            // Invariant culture keeps a dot as decimal point. F4 prints 0.5 as 0.5000, balance
            // uses two places, and a null order id prints as "-".
            Log(string.Format(c, "[ORDER] {0} {1} price={2:F4} stake={3:F4} size={4:F4} feeBps={5} balance={6:F2} asset={7} orderId={8} result={9} | {10}",
                action, side, price, stake, size, feeBps, balance, assetId, orderId ?? "-", result, note));
        }

        public static void LogUserWsEvent(string json)
        {
            Log("[USER WS] " + json);
        }
    }
}
