/*
 * Shows a finished network diagnostic result in a window. The constructor loads the XAML and then
 * calls ApplyResult once. ApplyResult fills the status badge, the adapter lines, the narrative,
 * the list of executed tests, the warning reasons, the metric tiles and the log list. The static
 * helpers turn result fields into German-formatted strings and frozen brushes. Blank values and
 * the literal "n. v." are both treated as unavailable and shown as "n. v.".
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RenlaTo.Services.Diagnostics.Network;

namespace RenlaTo.Views;

public partial class NetworkDiagnosticSummaryWindow : Window
{
    /// <summary>
    /// A fixed de-DE culture makes every number use a comma decimal whatever the machine's culture,
    /// so 12.5 is shown as "12,5".
    /// </summary>
    private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// InitializeComponent has to run before ApplyResult, because the named elements that
    /// ApplyResult writes to are not created until then.
    /// </summary>
    public NetworkDiagnosticSummaryWindow(NetworkDiagnosticResult result)
    {
        InitializeComponent();
        ApplyResult(result);
    }

    private void ApplyResult(NetworkDiagnosticResult result)
    {
        var statusBrush = CreateBrush(result.StatusBrush);
        // These are ARGB strings whose leading byte is a low alpha, giving a faint tint of the
        // status hue behind the badge. Abgebrochen reuses the Warnung tint, and any other status
        // gets the cyan tint.
        var statusBackgroundColor = result.Status switch
        {
            NetworkDiagnosticStatus.Bestanden => "#2025E0A5",
            NetworkDiagnosticStatus.Warnung => "#22FFBD45",
            NetworkDiagnosticStatus.Kritisch => "#22FF4D78",
            NetworkDiagnosticStatus.Abgebrochen => "#22FFBD45",
            _ => "#2217D8FF"
        };

        var statusBackgroundBrush = CreateBrush(statusBackgroundColor);

        // Bestanden always shows a fixed label; every other status shows the result's own
        // StatusText.
        ResultText.Text = result.Status == NetworkDiagnosticStatus.Bestanden
            ? "Bestanden"
            : result.StatusText;
        ResultText.Foreground = statusBrush;
        StatusBadge.BorderBrush = statusBrush;
        StatusBadge.Background = statusBackgroundBrush;

        AdapterNameText.Text = $"Adapter: {Fallback(result.AdapterName)}";
        AdapterMetaText.Text =
            $"{Fallback(result.AdapterType)} | {Fallback(result.LinkSpeedText)} | IPv4 {Fallback(result.Ipv4Text)} | Gateway {Fallback(result.GatewayText)}";

        SummaryText.Text = BuildNarrative(result);

        ExecutedTestsList.ItemsSource = BuildExecutedTests(result);

        // When there are no reasons, the list gets one placeholder line, even though WarningPanel
        // is collapsed in that case.
        WarningReasonsList.ItemsSource = result.WarningReasons.Count > 0
            ? result.WarningReasons
            : new[] { "Keine Warn- oder Kritikgründe erkannt." };

        WarningPanel.Visibility = result.WarningReasons.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        MetricsList.ItemsSource = BuildMetrics(result);
        LogList.ItemsSource = BuildLogEntries(result);
    }

    private static string BuildNarrative(NetworkDiagnosticResult result)
    {
        var statusLine = result.Status == NetworkDiagnosticStatus.Bestanden
            ? "Ergebnis: Bestanden."
            : $"Ergebnis: {result.StatusText}.";

        // A positive upload speed is reported as a speed. Zero or a negative value makes the line
        // report UploadStatusText instead.
        var uploadLine = result.UploadMbPerSecond > 0
            ? $"Der Upload-Test wurde über einen fest konfigurierten HTTPS-Speedtest-Endpunkt durchgeführt. Ergebnis: {FormatSpeed(result.UploadMbPerSecond)}."
            : $"Der Upload-Test wurde nicht erfolgreich abgeschlossen: {Fallback(result.UploadStatusText)}.";

        return $"{statusLine}{Environment.NewLine}{Environment.NewLine}{Fallback(result.Summary)}{Environment.NewLine}{Environment.NewLine}{uploadLine} Es wurden keine Netzwerkeinstellungen verändert und keine Portscans ausgeführt.";
    }

    private static IReadOnlyList<string> BuildExecutedTests(NetworkDiagnosticResult result)
    {
        // These five entries are always listed, whatever the outcome; the entries below are added
        // only under conditions.
        var tests = new List<string>
        {
            $"Testmodus: {result.Mode}",
            "Adapterdaten und Linkgeschwindigkeit",
            "Gateway-Erreichbarkeit mit Latenz, Jitter und Paketverlust",
            "DNS-Auflösung mit Zeitmessung",
            "Internet-Latenztest mit mehreren stabilen Zielen"
        };

        if (result.DownloadMbPerSecond > 0)
        {
            tests.Add("Kontrollierter Download-Test ohne Browser-Speedtest");
        }

        // Exactly one of these two upload entries is always added, unlike the download entry,
        // which is left out when the speed is zero.
        if (result.UploadMbPerSecond > 0)
        {
            tests.Add("Kontrollierter Upload-Test über fest konfigurierten HTTPS-Endpunkt");
        }
        else
        {
            tests.Add("Upload-Test gestartet, aber ohne verwertbares Ergebnis abgeschlossen");
        }

        // An optional test is listed only when its text is neither blank nor "n. v.".
        if (!IsUnavailable(result.BufferbloatText))
        {
            tests.Add("Bufferbloat-Vergleich während Downloadlast");
        }

        if (!IsUnavailable(result.RoutingText))
        {
            tests.Add("Einfache Routingdiagnose ohne Portscan");
        }

        if (!IsUnavailable(result.WifiSignalText))
        {
            tests.Add("WLAN-Qualität und Funkdaten, soweit Windows sie bereitstellt");
        }

        return tests;
    }

    private static IReadOnlyList<SummaryMetric> BuildMetrics(NetworkDiagnosticResult result)
    {
        var success = CreateBrush("#25E0A5");
        var cyan = CreateBrush("#17D8FF");
        var warning = CreateBrush("#FFBD45");
        var danger = CreateBrush("#FF4D78");

        // This mapping mirrors the badge tint in ApplyResult but uses its own full-opacity
        // brushes.
        var statusBrush = result.Status switch
        {
            NetworkDiagnosticStatus.Bestanden => success,
            NetworkDiagnosticStatus.Kritisch => danger,
            NetworkDiagnosticStatus.Warnung or NetworkDiagnosticStatus.Abgebrochen => warning,
            _ => cyan
        };

        // The list order is the display order. Values that are not finite, are at most zero or are
        // missing show as "n. v.". Warning thresholds: latency above 150 ms, jitter above 30 ms,
        // any packet loss above 0, or bufferbloat text containing "hoch" in any case.
        return new List<SummaryMetric>
        {
            new("Status", result.StatusText, statusBrush),
            new("Testmodus", result.Mode.ToString(), cyan),
            new("Laufzeit", FormatDuration(result.Duration), cyan),
            new("Adapter", Fallback(result.AdapterType), cyan),
            new("Linkgeschwindigkeit", Fallback(result.LinkSpeedText), cyan),
            new("IPv4", Fallback(result.Ipv4Text), cyan),
            new("IPv6", Fallback(result.Ipv6Text), cyan),
            new("Gateway", Fallback(result.GatewayText), cyan),
            new("DNS-Server", Fallback(result.DnsServersText), cyan),
            new("Gateway-Ping", FormatLatency(result.GatewayAverageMs), LatencyBrush(result.GatewayAverageMs, warning, success)),
            new("Internet-Ping", FormatLatency(result.InternetAverageMs), LatencyBrush(result.InternetAverageMs, warning, success)),
            new("Paketverlust", $"{result.PacketLossPercent.ToString("N1", GermanCulture)} %", result.PacketLossPercent <= 0 ? success : warning),
            new("Jitter", $"{result.JitterMs.ToString("N1", GermanCulture)} ms", result.JitterMs <= 30 ? success : warning),
            new("DNS-Auflösung", FormatLatency(result.DnsAverageMs), LatencyBrush(result.DnsAverageMs, warning, success)),
            new("Download", FormatSpeed(result.DownloadMbPerSecond), result.DownloadMbPerSecond > 0 ? cyan : warning),
            new("Upload", result.UploadMbPerSecond > 0 ? FormatSpeed(result.UploadMbPerSecond) : result.UploadStatusText, result.UploadMbPerSecond > 0 ? cyan : warning),
            new("WLAN-Signal", Fallback(result.WifiSignalText), IsUnavailable(result.WifiSignalText) ? cyan : success),
            new("Bufferbloat", Fallback(result.BufferbloatText), result.BufferbloatText.Contains("hoch", StringComparison.OrdinalIgnoreCase) ? warning : cyan),
            new("Routing", Fallback(result.RoutingText), cyan)
        };
    }

    private static IReadOnlyList<SummaryLogEntry> BuildLogEntries(NetworkDiagnosticResult result)
    {
        // An empty log still yields one neutral placeholder row, so the list is never blank.
        if (result.LogEntries.Count == 0)
        {
            return new[]
            {
                new SummaryLogEntry("--:--:--", "Info", "Keine Logeinträge vorhanden.", "#A8B9D8")
            };
        }

        // Only the first nine entries are kept, in the order the result holds them.
        return result.LogEntries
            .Take(9)
            .Select(item => new SummaryLogEntry(
                item.TimeText,
                item.Type,
                item.Message,
                item.AccentBrush))
            .ToArray();
    }

    /// <summary>
    /// A missing value counts as OK, so a failed measurement is not colored as a warning. For
    /// example, 151 gives the warning brush and 150 gives the OK brush.
    /// </summary>
    private static Brush LatencyBrush(double? value, Brush warningBrush, Brush okBrush)
        => value.HasValue && value.Value > 150 ? warningBrush : okBrush;

    /// <summary>
    /// A zero or negative duration shows "n. v.". The hh specifier prints only the hours component,
    /// so whole days are not shown.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
        => duration.TotalSeconds > 0
            ? duration.ToString(@"hh\:mm\:ss", GermanCulture)
            : "n. v.";

    private static string FormatLatency(double? value)
        => value.HasValue
            ? $"{value.Value.ToString("N1", GermanCulture)} ms"
            : "n. v.";

    /// <summary>
    /// NaN, infinity and values at or below zero give "n. v.". Values of 1024 or more are divided
    /// by 1024 and shown in GB/s: 2048 gives "2,00 GB/s", while 95.4 gives "95,4 MB/s".
    /// </summary>
    private static string FormatSpeed(double value)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            return "n. v.";
        }

        return value >= 1024
            ? $"{(value / 1024D).ToString("N2", GermanCulture)} GB/s"
            : $"{value.ToString("N1", GermanCulture)} MB/s";
    }

    /// <summary>
    /// The value is trimmed before the comparison, so " n. v. " also counts as unavailable.
    /// </summary>
    private static bool IsUnavailable(string? value)
        => string.IsNullOrWhiteSpace(value) || value.Trim().Equals("n. v.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The null-forgiving operator holds because IsUnavailable returns true for null, so this
    /// branch never sees null.
    /// </summary>
    private static string Fallback(string? value)
        => IsUnavailable(value) ? "n. v." : value!;

    /// <summary>
    /// ConvertFromString throws on a string it cannot parse, so every color literal passed in must
    /// be valid. Freezing makes the brush immutable and lets WPF skip change tracking.
    /// </summary>
    private static SolidColorBrush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Item type for MetricsList; its AccentBrush carries the tile's color.
    /// </summary>
    private sealed record SummaryMetric(string Title, string Value, Brush AccentBrush);

    /// <summary>
    /// Unlike SummaryMetric, this AccentBrush is a color string, copied through unchanged from each
    /// log entry.
    /// </summary>
    private sealed record SummaryLogEntry(string TimeText, string Type, string Message, string AccentBrush);

    /// <summary>
    /// Closes the window; no result is returned to the caller.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();
}
