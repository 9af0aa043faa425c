using System;
using Sentry;

namespace ObtaZo.Services
{
    /// <summary>
    /// In-app log: every line goes to the debug output and to OnLog (the DevWindow console).
    /// </summary>
    public static class Logger
    {
        public static event Action<string>? OnLog;

        public static void Log(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            System.Diagnostics.Debug.WriteLine(line);
            OnLog?.Invoke(line);
        }

        public static void LogError(string message, Exception? ex)
        {
            Log(ex == null ? $"[ERROR] {message}" : $"[ERROR] {message}: {ex.GetType().Name}: {ex.Message}");
            if (ex != null) SentrySdk.CaptureException(ex);
        }

        /// <summary>Records a user action as a Sentry breadcrumb under its category (e.g. "ui.auth").</summary>
        public static void LogAction(string message, string category)
        {
            SentrySdk.AddBreadcrumb(message, category);
            Log($"[{category}] {message}");
        }
    }
}
