/*
 * Turns one GPU diagnostic result into a read-only summary window with a colored pass/fail badge,
 * GPU and driver lines, a German narrative, a list of tests inferred from the log, metric tiles
 * and up to twelve log rows. The constructor loads the XAML and then fills every control once
 * through ApplyResult, and nothing is refreshed afterwards. Pass or fail depends only on whether
 * Status equals Ok. That flag is passed into the narrative and metric builders so their text and
 * colors match the badge. Missing strings fall back to "n. v.", and the numeric helpers format
 * with the de-DE culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RenlaTo.Services.Diagnostics.Gpu;

namespace RenlaTo.Views;

/// <summary>
/// GPU-Lasttest-Zusammenfassung als modulare Detailansicht.
/// </summary>
public partial class GpuDiagnosticSummaryWindow : Window
{
    /// <summary>
    /// A fixed de-DE culture gives decimal commas and dot thousand separators on any machine, but
    /// the interpolated {…:N0} counts elsewhere use the current culture instead.
    /// </summary>
    private static readonly System.Globalization.CultureInfo GermanCulture =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Erstellt die GPU-Zusammenfassung aus einem Diagnoseergebnis.
    /// </summary>
    /// <param name="result">Diagnoseergebnis.</param>
    public GpuDiagnosticSummaryWindow(GpuDiagnosticResult result)
    {
        // Must run before ApplyResult, because the named XAML elements it writes to do not exist
        // until the component is initialized.
        InitializeComponent();
        ApplyResult(result);
    }

    private void ApplyResult(GpuDiagnosticResult result)
    {
        // Only Ok counts as passed, so every other status value is shown as a failure.
        var passed = result.Status == GpuDiagnosticStatus.Ok;

        var successBrush = CreateBrush("#25E0A5");
        var errorBrush = CreateBrush("#FF4D78");
        var successBackground = CreateBrush("#2025E0A5");
        var badgeBrush = passed ? successBrush : errorBrush;
        // The eight-digit colors are ARGB, so the badge backgrounds are translucent tints of the
        // green or red badge colors.
        var badgeBackground = passed ? successBackground : CreateBrush("#22FF4D78");

        ResultText.Text = passed
            ? "Bestanden"
            : "Nicht bestanden";
        ResultText.Foreground = badgeBrush;
        StatusBadge.BorderBrush = badgeBrush;
        StatusBadge.Background = badgeBackground;

        GpuNameText.Text = "GPU: " + Fallback(result.GpuName);
        DriverText.Text = "Treiber: " + Fallback(result.DriverVersion);

        SummaryText.Text = BuildNarrative(result, passed);
        ExecutedTestsList.ItemsSource = BuildExecutedTests(result);
        MetricsList.ItemsSource = BuildMetrics(result, passed);
        LogList.ItemsSource = BuildLogEntries(result);
    }

    /// <summary>
    /// Builds the narrative from a status line with an optional abort reason, a blank line, the
    /// result's own summary, a blank line, and then three verdict sentences joined by spaces.
    /// </summary>
    private static string BuildNarrative(GpuDiagnosticResult result, bool passed)
    {
        var statusLine = passed
            ? "Ergebnis: Bestanden."
            : "Ergebnis: Nicht bestanden.";

        // The leading space makes the abort reason continue on the same line as the status
        // sentence.
        var abortLine = !string.IsNullOrWhiteSpace(result.AbortReason)
            ? " Abbruchgrund: " + result.AbortReason
            : string.Empty;

        var responsiveness = result.SystemRemainedResponsive
            ? "Das System blieb während der Diagnose reaktionsfähig."
            : "Während der Diagnose wurde eine eingeschränkte Systemreaktion erkannt.";

        // Both counts are printed as soon as either is nonzero, so 3 VRAM errors and 0 compute
        // errors reads "3 VRAM-Fehler und 0 Compute-Fehler".
        var errors = result.VramErrors == 0 && result.ComputeErrors == 0
            ? "Es wurden keine VRAM- oder Compute-Fehler gemeldet."
            : $"Es wurden {result.VramErrors:N0} VRAM-Fehler und {result.ComputeErrors:N0} Compute-Fehler gemeldet.";

        // Any single nonzero counter or active throttling switches to the intervention sentence;
        // TdrDetected is not part of this check, only of the Device Lost tile.
        var safety = result.WatchdogInterventions == 0
                     && result.FanSafetyOverrides == 0
                     && result.DeviceLostEvents == 0
                     && result.SafetyShutdowns == 0
                     && !result.GpuLoadThrottlingWasActive
            ? "Die Schutzsysteme mussten nicht eingreifen."
            : "Die Schutzsysteme haben während der Diagnose eingegriffen und die Messung entsprechend abgesichert.";

        return $"{statusLine}{abortLine}{Environment.NewLine}{Environment.NewLine}{Fallback(result.Summary)}{Environment.NewLine}{Environment.NewLine}{responsiveness} {errors} {safety}";
    }

    private static IReadOnlyList<string> BuildExecutedTests(GpuDiagnosticResult result)
    {
        // These three entries always appear; the ones added below are inferred only from keywords
        // found in the log.
        var tests = new List<string>
        {
            "Testmodus: " + Fallback(result.ModeText),
            "Auflösung: " + Fallback(result.ResolutionText),
            "Sensorik und Sicherheitsüberwachung"
        };

        // HasLog matches substrings case-insensitively in both type and message, so a message such
        // as "Rendering gestartet" is enough to list the rendering test.
        if (HasLog(result, "Rendering"))
        {
            tests.Add("Rendering-Test");
        }

        if (HasLog(result, "Fraktal"))
        {
            tests.Add("Fraktal-Test");
        }

        if (HasLog(result, "VRAM"))
        {
            tests.Add("VRAM-Speichertest");
        }

        if (HasLog(result, "Compute"))
        {
            tests.Add("Compute-Test");
        }

        if (HasLog(result, "Kühlung") || HasLog(result, "Lüfter"))
        {
            tests.Add("Kühlungs- und Lüftertest");
        }

        if (HasLog(result, "PCIe"))
        {
            tests.Add("PCIe-Kommunikationstest");
        }

        // This line is derived from the counters rather than the log; device-lost events alone do
        // not add it.
        if (result.WatchdogInterventions > 0
            || result.FanSafetyOverrides > 0
            || result.SafetyShutdowns > 0)
        {
            tests.Add("Watchdog- und Schutzkurvenprüfung");
        }

        return tests.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns fourteen tiles in a fixed order. Green marks a good value, orange a soft warning,
    /// red a hard failure, and cyan plain information.
    /// </summary>
    private static IReadOnlyList<SummaryMetric> BuildMetrics(GpuDiagnosticResult result, bool passed)
    {
        var accent = CreateBrush("#25E0A5");
        var neutral = CreateBrush("#17D8FF");
        var warning = CreateBrush("#FFB86C");
        var danger = CreateBrush("#FF4D78");

        return new[]
        {
            new SummaryMetric(
                "Status",
                passed ? "Bestanden" : result.StatusText,
                passed ? accent : danger),
            new SummaryMetric(
                "Laufzeit",
                FormatDuration(result.Duration),
                neutral),
            new SummaryMetric(
                "FPS",
                $"Ø {FormatNumber(result.AverageFps)} | Min {FormatNumber(result.MinimumFps)} | Max {FormatNumber(result.MaximumFps)}",
                neutral),
            new SummaryMetric(
                "Frametime",
                $"Ø {FormatNumber(result.AverageFrameTimeMs)} ms | Max {FormatNumber(result.MaximumFrameTimeMs)} ms",
                neutral),
            new SummaryMetric(
                "Temperaturen",
                $"GPU {FormatTemperature(result.MaximumGpuTemperature)} | Hotspot {FormatTemperature(result.MaximumHotspotTemperature)} | VRAM {FormatTemperature(result.MaximumVramTemperature)}",
                TemperatureBrush(result, warning, accent)),
            new SummaryMetric(
                "VRAM",
                FormatMegabytes(result.MaximumVramUsageMb),
                neutral),
            new SummaryMetric(
                "Fehler",
                $"VRAM {result.VramErrors:N0} | Compute {result.ComputeErrors:N0}",
                result.VramErrors == 0 && result.ComputeErrors == 0 ? accent : danger),
            new SummaryMetric(
                "PCIe",
                $"Upload {FormatNumber(result.UploadBandwidthMbPerSecond)} MB/s | Download {FormatNumber(result.DownloadBandwidthMbPerSecond)} MB/s",
                neutral),
            new SummaryMetric(
                "Lüfter",
                Fallback(result.FanBehavior),
                neutral),
            new SummaryMetric(
                "Systemreaktion",
                result.SystemRemainedResponsive ? "Stabil" : "Eingeschränkt",
                result.SystemRemainedResponsive ? accent : danger),
            new SummaryMetric(
                "Watchdog",
                $"{result.WatchdogInterventions:N0} Eingriffe",
                result.WatchdogInterventions == 0 ? accent : warning),
            new SummaryMetric(
                "Schutzabschaltungen",
                $"{result.SafetyShutdowns:N0}",
                result.SafetyShutdowns == 0 ? accent : danger),
            new SummaryMetric(
                "Device Lost / TDR",
                result.DeviceLostEvents == 0 && !result.TdrDetected ? "Nein" : "Erkannt",
                result.DeviceLostEvents == 0 && !result.TdrDetected ? accent : danger),
            new SummaryMetric(
                "GPU-Drosselung",
                result.GpuLoadThrottlingWasActive ? "Aktiv gewesen" : "Nein",
                result.GpuLoadThrottlingWasActive ? warning : accent)
        };
    }

    private static IReadOnlyList<SummaryLogEntry> BuildLogEntries(GpuDiagnosticResult result)
    {
        // An empty log still yields one placeholder row, so the list never renders blank.
        if (result.LogEntries.Count == 0)
        {
            return
            [
                new SummaryLogEntry("--:--:--", "Info", "Keine Logeinträge vorhanden.", "#A8B9D8")
            ];
        }

        // Only the first twelve entries in stored order are shown, and any later entries are
        // dropped from this view.
        return result.LogEntries
            .Take(12)
            .Select(item => new SummaryLogEntry(
                item.TimeText,
                item.Type,
                item.Message,
                item.AccentBrush))
            .ToArray();
    }

    private static bool HasLog(GpuDiagnosticResult result, string text)
    {
        return result.LogEntries.Any(entry =>
            entry.Type.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Message.Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    private static Brush TemperatureBrush(
        GpuDiagnosticResult result,
        Brush warningBrush,
        Brush okBrush)
    {
        // A null reading never matches a relational pattern, so missing sensors count as fine. For
        // example, GPU 87.9 with hotspot 98.0 still turns the tile orange because of the hotspot
        // alone.
        return result.MaximumGpuTemperature is >= 88
               || result.MaximumHotspotTemperature is >= 98
               || result.MaximumVramTemperature is >= 98
            ? warningBrush
            : okBrush;
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Zero or negative durations show "n. v.". The hh specifier takes only the hours
        // component, so a run of 25 hours prints 01:00:00.
        return duration.TotalSeconds <= 0
            ? "n. v."
            : duration.ToString(@"hh\:mm\:ss", GermanCulture);
    }

    private static string FormatTemperature(double? value)
    {
        return value.HasValue
            ? value.Value.ToString("N1", GermanCulture) + " °C"
            : "n. v.";
    }

    private static string FormatMegabytes(double? value)
    {
        return value.HasValue
            ? value.Value.ToString("N0", GermanCulture) + " MB"
            : "n. v.";
    }

    private static string FormatNumber(double value)
    {
        // NaN, infinity, zero and negative values all print "0,0" rather than "n. v."; a valid
        // 59.96 prints "60,0".
        return double.IsFinite(value) && value > 0
            ? value.ToString("N1", GermanCulture)
            : "0,0";
    }

    private static string Fallback(string value)
    {
        // Null, empty and whitespace-only strings are all replaced by "n. v.".
        return !string.IsNullOrWhiteSpace(value)
            ? value
            : "n. v.";
    }

    private static SolidColorBrush CreateBrush(string color)
    {
        // ColorConverter accepts both #RRGGBB and #AARRGGBB strings and throws on anything it
        // cannot parse.
        var brush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(color));

        // Freezing makes the brush immutable, which lets WPF share it across threads and skip
        // change tracking.
        brush.Freeze();
        return brush;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Immutable row of the metric list; AccentBrush holds the color chosen per tile in
    /// BuildMetrics.
    /// </summary>
    private sealed record SummaryMetric(
        string Title,
        string Value,
        Brush AccentBrush);

    /// <summary>
    /// Unlike SummaryMetric, the accent here is a color string copied unchanged from the log entry,
    /// or a fixed hex value for the placeholder row.
    /// </summary>
    private sealed record SummaryLogEntry(
        string TimeText,
        string Type,
        string Message,
        string AccentBrush);
}
