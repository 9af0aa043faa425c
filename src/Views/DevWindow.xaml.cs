/*
 * Shows a live developer log in a WPF window, with filtering, copying, saving and two calls to the
 * CLOB Builder key endpoint. Each message raised by Logger.OnLog gets a level from keyword
 * matching, goes into the locked _allLogs list, and is drawn as a colored paragraph if it passes
 * the level checkboxes and the search text. Any change to a filter clears the document and redraws
 * it from a snapshot of _allLogs. The Builder key buttons send a signed request and write their
 * results back through Logger, so the output shows up in this window through the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using ObtaZo.Services;

namespace ObtaZo.Views;

public partial class DevWindow : Window
{
    // ─── Modelo ───────────────────────────────────────────────
    private enum LogLevel { Info, Warn, Error, WS, Order }

    /// <summary>
    /// The level is worked out once, when the message arrives, and is stored with the text so that
    /// redraws never reclassify it.
    /// </summary>
    private sealed record LogEntry(string Text, LogLevel Level);

    // ─── Estado ───────────────────────────────────────────────
    private readonly List<LogEntry> _allLogs = new();
    /// <summary>
    /// Set by the AutoScroll checkbox handlers and read every time a paragraph is added or the log
    /// is redrawn.
    /// </summary>
    private bool _autoScroll = true;

    // ─── Paleta ───────────────────────────────────────────────
    private static readonly SolidColorBrush ClrInfo    = Brush("#00DD66");
    /// <summary>
    /// Every brush is frozen by the Brush helper, so one static instance can be shared by all
    /// windows and all runs.
    /// </summary>
    private static readonly SolidColorBrush ClrError   = Brush("#FF5555");
    private static readonly SolidColorBrush ClrWarn    = Brush("#FFAA00");
    private static readonly SolidColorBrush ClrWs      = Brush("#44AAFF");
    private static readonly SolidColorBrush ClrOrder   = Brush("#FF88FF");
    private static readonly SolidColorBrush ClrDefault = Brush("#B0B0B0");
    private static readonly SolidColorBrush ClrTime    = Brush("#555555");

    // ─── Keywords ─────────────────────────────────────────────
    private static readonly string[] WsKeywords = { "websocket", "[ws]", "ws:", "ws_", "socket" };
    /// <summary>
    /// DetectLevel checks these arrays in a fixed order (errors, warn, WS, order), so a message
    /// that matches more than one list gets the first level that matches.
    /// </summary>
    private static readonly string[] OrderKeywords =
        { "order", "ordem", "clob", "buy", "sell", "bid", "ask", "eip-712", "eip712", "signed" };
    private static readonly string[] WarnKeywords =
        { "[warn]", "warning", "timeout", "retry", "reconnect", "fallback" };

    // ─── Construtor ───────────────────────────────────────────
    public DevWindow()
    {
        InitializeComponent();
        // Unsubscribing on Closed stops the logger from calling into a closed window and from
        // holding a reference to it.
        Logger.OnLog += AppendLog;

        Closed += (_, _) => Logger.OnLog -= AppendLog;

        // Emptying the document first makes Blocks.Count equal to the number of displayed entries,
        // and UpdateCounts relies on that.
        LogOutput.Document.Blocks.Clear();
        UpdateCounts();
    }

    // ─── Recepção (background thread) ────────────────────────
    private void AppendLog(string msg)
    {
        // Classification runs on the caller's thread, and only the UI work is marshalled.
        var entry = new LogEntry(msg, DetectLevel(msg));

        // InvokeAsync queues the add, render and count update on the UI thread without blocking
        // the logging caller.
        Dispatcher.InvokeAsync(() =>
        {
            // Every read or write of _allLogs takes this same lock.
            lock (_allLogs) _allLogs.Add(entry);
            if (PassesFilter(entry)) AppendParagraph(entry);
            UpdateCounts();
        });
    }

    // ═══════════════════════════════════════════════════════════
    //  FILTROS
    // ═══════════════════════════════════════════════════════════

    private bool PassesFilter(LogEntry e)
    {
        // A checkbox that is unchecked or indeterminate (IsChecked false or null) hides entries of
        // its level.
        if (e.Level == LogLevel.Error && ChkError.IsChecked != true) return false;
        if (e.Level == LogLevel.Warn  && ChkWarn.IsChecked  != true) return false;
        if (e.Level == LogLevel.WS    && ChkWs.IsChecked    != true) return false;
        if (e.Level == LogLevel.Order && ChkOrder.IsChecked != true) return false;
        if (e.Level == LogLevel.Info  && ChkInfo.IsChecked  != true) return false;

        // An empty or whitespace-only search matches everything; otherwise the match is a
        // case-insensitive substring test, so "Retry" matches "[warn] retry 2".
        string search = TxtSearch.Text;
        if (!string.IsNullOrWhiteSpace(search) &&
            !e.Text.Contains(search, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    // ─── Renderizar um parágrafo ─────────────────────────────
    private void AppendParagraph(LogEntry e)
    {
        string   text    = e.Text;
        Brush    msgBrush = LevelColor(e.Level);

        var para = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };

        // [HH:mm:ss] sempre em cinza
        if (text.Length > 11 && text[0] == '[' && text[9] == ']')
        {
            // For "[12:34:56] sent" the guard sees '[' at index 0 and ']' at index 9, so the first
            // 11 characters "[12:34:56] " (space included) get the gray time brush and "sent" gets
            // the level color. Length > 11 ensures the rest is not empty.
            para.Inlines.Add(new Run(text[..11]) { Foreground = ClrTime });
            para.Inlines.Add(new Run(text[11..]) { Foreground = msgBrush });
        }
        else
        {
            para.Inlines.Add(new Run(text) { Foreground = msgBrush });
        }

        // Each entry becomes its own block, which keeps the block count used by UpdateCounts
        // correct.
        LogOutput.Document.Blocks.Add(para);

        if (_autoScroll)
            LogOutput.ScrollToEnd();
    }

    // ─── Redesenhar tudo ──────────────────────────────────────
    private void RefreshDisplay()
    {
        LogOutput.Document.Blocks.Clear();
        List<LogEntry> snap;
        // The snapshot is copied under the lock, so the loop below runs on a stable list.
        lock (_allLogs) snap = new List<LogEntry>(_allLogs);

        foreach (var e in snap)
            if (PassesFilter(e)) AppendParagraph(e);

        // AppendParagraph has already scrolled for each entry; this call also covers the case
        // where no entry passed the filter.
        if (_autoScroll) LogOutput.ScrollToEnd();
        UpdateCounts();
    }

    // ─── Contadores ───────────────────────────────────────────
    private void UpdateCounts()
    {
        int total;
        lock (_allLogs) total = _allLogs.Count;
        // With 50 entries and 12 shown, the label reads "mostrando: 12  |  ". When everything is
        // shown it stays empty.
        int shown = LogOutput.Document.Blocks.Count;
        TxtTotalCount.Text    = $"total: {total}";
        TxtFilteredCount.Text = shown < total ? $"mostrando: {shown}  |  " : string.Empty;
    }

    // ═══════════════════════════════════════════════════════════
    //  HANDLERS DE UI
    // ═══════════════════════════════════════════════════════════

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        // Clears both the stored history and the view, so a later filter change cannot bring back
        // old lines.
        lock (_allLogs) _allLogs.Clear();
        LogOutput.Document.Blocks.Clear();
        TxtStatus.Text = $"Log limpo em {DateTime.Now:HH:mm:ss}.";
        UpdateCounts();
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        List<LogEntry> snap;
        lock (_allLogs) snap = new List<LogEntry>(_allLogs);

        // The query is lazy, so lines.Count() below enumerates and filters the snapshot again. The
        // number it reports is still the number copied.
        var lines = snap.Where(PassesFilter).Select(x => x.Text);
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
        TxtStatus.Text = $"Copiado: {lines.Count()} linhas.";
    }

    private async void BtnListBuilderKeys_Click(object sender, RoutedEventArgs e)
    {
        await CallBuilderEndpointAsync(method: "GET", label: "List existing Builder keys");
    }

    private async void BtnCreateBuilderKey_Click(object sender, RoutedEventArgs e)
    {
        // A confirmation is asked first because the POST creates a new credential rather than
        // reading the existing ones.
        var r = MessageBox.Show(
            "Isso vai criar UMA NOVA credencial Builder no Polymarket via POST /auth/builder-api-key.\n\n" +
            "Use o resultado para sobrescrever BuilderApiKey/BuilderSecret/BuilderPassphrase no config.json.\n\n" +
            "Prosseguir?",
            "Create Builder Key",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;
        await CallBuilderEndpointAsync(method: "POST", label: "Create new Builder key");
    }

    /// <summary>
    /// All output goes through Logger, so it appears in this and any other open DevWindow through
    /// AppendLog.
    /// </summary>
    private static async System.Threading.Tasks.Task CallBuilderEndpointAsync(string method, string label)
    {
        Logger.Log("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
        Logger.Log("[Builder API] " + label);
        Logger.Log($"[Builder API] {method} https://clob.polymarket.com/auth/builder-api-key");

        var cfg = ConfigurationService.Current;
        // Stops before building any request when the trading credentials are not set up.
        if (cfg is null || !cfg.IsConfigured)
        {
            Logger.Log("[Builder API] ❌ ConfigurationService not configured (missing ApiKey/Secret/Passphrase).");
            return;
        }

        try
        {
            // A client is created and disposed for each click.
            using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri("https://clob.polymarket.com") };
            var req = new System.Net.Http.HttpRequestMessage(method: method == "POST"
                ? System.Net.Http.HttpMethod.Post
                : System.Net.Http.HttpMethod.Get, "/auth/builder-api-key");

            // POST /auth/builder-api-key is sent with an empty JSON body
            if (method == "POST")
                req.Content = new System.Net.Http.StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");

            // The two methods sign with different ClobAuthStyle values, but both pass an empty
            // body string to the signer.
            var authStyle = method == "POST"
                ? ClobAuthStyle.LastDevelopmentBaseline
                : ClobAuthStyle.EmptyBody;
            ClobAuthSigner.AddAuthHeaders(req, authStyle, method, "/auth/builder-api-key", string.Empty);

            // Non-success status codes do not throw here. They are logged and handled by the
            // branches below.
            var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();

            Logger.Log($"[Builder API] HTTP {(int)resp.StatusCode} {resp.StatusCode}");
            Logger.Log($"[Builder API] Response body:");
            Logger.Log(body);

            // The copy instructions are logged only after a successful POST, while a successful
            // GET logs just the status and body.
            if (resp.IsSuccessStatusCode && method == "POST")
            {
                Logger.Log("");
                Logger.Log("[Builder API] ✅ COPY the JSON above into config.json:");
                Logger.Log("[Builder API]    'BuilderApiKey'      ← key        (NOTE: JSON field is 'key', not 'apiKey')");
                Logger.Log("[Builder API]    'BuilderSecret'      ← secret");
                Logger.Log("[Builder API]    'BuilderPassphrase'  ← passphrase");
                Logger.Log("[Builder API] Restart the app, then try a close to test the Relayer.");
            }
            else if (!resp.IsSuccessStatusCode)
            {
                Logger.Log("[Builder API] ❌ Endpoint rejected the request.");
                Logger.Log("[Builder API]    If 401/403: your Trading API credentials may also be stale, OR");
                Logger.Log("[Builder API]    this endpoint requires a different auth/path in V2.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so the async void click handlers that await
            // this method do not raise them.
            Logger.Log("[Builder API] ❌ Exception: " + ex.Message);
        }
        Logger.Log("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title      = "Salvar log",
            Filter     = "Texto (*.txt)|*.txt|Todos (*.*)|*.*",
            FileName   = $"devlog_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };
        // A cancelled dialog leaves the log and the status text unchanged.
        if (dlg.ShowDialog() != true) return;

        List<LogEntry> snap;
        lock (_allLogs) snap = new List<LogEntry>(_allLogs);
        // The file holds every stored entry whatever the filters are, unlike the copy button,
        // which uses only the filtered lines.
        System.IO.File.WriteAllLines(dlg.FileName, snap.Select(x => x.Text));
        TxtStatus.Text = $"Salvo → {dlg.FileName}";
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the box raises TextChanged, and that handler redraws the view.
        TxtSearch.Clear();
    }

    private void AutoScroll_Checked(object sender, RoutedEventArgs e)
    {
        _autoScroll = true;
        // The null-conditional operator covers the case where this handler runs before LogOutput
        // has been assigned.
        LogOutput?.ScrollToEnd();
    }

    private void AutoScroll_Unchecked(object sender, RoutedEventArgs e)
        => _autoScroll = false;

    // ─── Filtros "Todos" ──────────────────────────────────────

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Checkbox events can fire while the window is still loading, before the other controls
        // and the document are ready for a redraw.
        if (!IsLoaded) return;
        bool all = ChkInfo.IsChecked == true && ChkError.IsChecked == true &&
                   ChkWarn.IsChecked == true && ChkWs.IsChecked    == true &&
                   ChkOrder.IsChecked == true;
        // When not all five levels are on, ChkAll is set to null (indeterminate) rather than
        // false, so ChkAll_Unchecked does not run and clear every box.
        ChkAll.IsChecked = all ? true : null;
        RefreshDisplay();
    }

    private void ChkAll_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // All five boxes are set in one chained assignment and then the view is redrawn once.
        ChkInfo.IsChecked  = ChkError.IsChecked  =
        ChkWarn.IsChecked  = ChkWs.IsChecked     = ChkOrder.IsChecked = true;
        RefreshDisplay();
    }

    private void ChkAll_Unchecked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        ChkInfo.IsChecked  = ChkError.IsChecked  =
        ChkWarn.IsChecked  = ChkWs.IsChecked     = ChkOrder.IsChecked = false;
        RefreshDisplay();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke redraws the whole log from the stored entries.
        if (IsLoaded) RefreshDisplay();
    }

    // ═══════════════════════════════════════════════════════════
    //  HELPERS
    // ═══════════════════════════════════════════════════════════

    private static LogLevel DetectLevel(string msg)
    {
        // Order of checks: "ws reconnect" is Warn because "reconnect" is tested before the WS
        // words, and "[error] order failed" is Error because errors are tested first.
        string lower = msg.ToLowerInvariant();

        if (lower.Contains("[error]") || lower.Contains("exception") ||
            lower.Contains("crash"))
            return LogLevel.Error;

        if (WarnKeywords.Any(k => lower.Contains(k)))
            return LogLevel.Warn;

        if (WsKeywords.Any(k => lower.Contains(k)))
            return LogLevel.WS;

        if (OrderKeywords.Any(k => lower.Contains(k)))
            return LogLevel.Order;

        return LogLevel.Info;
    }

    /// <summary>
    /// Info and any other level fall through to the green Info brush.
    /// </summary>
    private SolidColorBrush LevelColor(LogLevel level) => level switch
    {
        LogLevel.Error => ClrError,
        LogLevel.Warn  => ClrWarn,
        LogLevel.WS    => ClrWs,
        LogLevel.Order => ClrOrder,
        _              => ClrInfo,
    };

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, which lets the static instances be read from any
        // thread and shared.
        b.Freeze();
        return b;
    }
}
