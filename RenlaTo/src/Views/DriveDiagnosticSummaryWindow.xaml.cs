/*
 * Shows one finished drive diagnostic result as a read-only German summary window. The constructor
 * loads the XAML and passes the result once to ApplyResult, which fills the status badge, the
 * header lines and the narrative, and sets the ItemsSource of the test, warning, metric and log
 * lists. The static builders and formatters work only from the result. Explicit number formatting
 * uses a fixed de-DE culture. Colours are parsed from hex strings into frozen brushes, and two
 * private records carry the metric and log rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RenlaTo.Services.Diagnostics.Drives;

namespace RenlaTo.Views;

public partial class DriveDiagnosticSummaryWindow : Window
{
    /// <summary>
    /// Used only by explicit ToString calls, so 1234.5 with "N1" prints "1.234,5" whatever the
    /// thread culture is. Interpolated values such as {DiskNumber:N0} still follow the current
    /// culture.
    /// </summary>
    private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");

    public DriveDiagnosticSummaryWindow(DriveDiagnosticResult result)
    {
        // Must run before ApplyResult, because ApplyResult writes to the named elements that the
        // XAML creates.
        InitializeComponent();
        ApplyResult(result);
    }

    private void ApplyResult(DriveDiagnosticResult result)
    {
        // StatusBrush is a colour string from the result. If the string can't be parsed,
        // CreateBrush throws and the window is never built.
        var accent = CreateBrush(result.StatusBrush);
        // Each tint repeats an accent hue with a low leading alpha byte (#AARRGGBB), so the badge
        // fill is translucent. Abgebrochen shares the warning tint, and any unlisted status gets
        // the information blue.
        var background = CreateBrush(result.Status switch
        {
            DriveDiagnosticStatus.Bestanden => "#2025E0A5",
            DriveDiagnosticStatus.Warnung => "#22FFBD45",
            DriveDiagnosticStatus.Kritisch => "#22FF4D78",
            DriveDiagnosticStatus.Abgebrochen => "#22FFBD45",
            _ => "#2217D8FF"
        });

        // The guarded quick-test arms must come before the plain Bestanden arm, or they would
        // never match. Abgebrochen, and Warnung or Kritisch outside the quick test, fall through
        // to the result's own StatusText.
        ResultText.Text = result.Status switch
        {
            DriveDiagnosticStatus.Bestanden when result.Mode == DriveTestMode.Schnelltest => "Schnelltest: keine Fehler",
            DriveDiagnosticStatus.Bestanden => "Bestanden",
            DriveDiagnosticStatus.Warnung when result.Mode == DriveTestMode.Schnelltest => "Schnelltest: Auffälligkeiten",
            DriveDiagnosticStatus.Kritisch when result.Mode == DriveTestMode.Schnelltest => "Schnelltest: Fehler erkannt",
            _ => result.StatusText
        };
        ResultText.Foreground = accent;
        StatusBadge.BorderBrush = accent;
        StatusBadge.Background = background;

        // Fallback turns null or blank values into "n. v.", so every slot in these lines shows
        // text.
        DriveNameText.Text = "Datenträger: " + Fallback(result.DriveName);
        DriveMetaText.Text = $"Seriennummer: {Fallback(result.SerialNumber)} | Datenträger-ID: {Fallback(result.DriveId)} | Disk {result.DiskNumber:N0} | {Fallback(result.DriveLettersText)} | {Fallback(result.DriveType)} | {Fallback(result.InterfaceText)} | {Fallback(result.FileSystemText)} | {Fallback(result.CapacityText)}";
        SummaryText.Text = BuildNarrative(result);
        ExecutedTestsList.ItemsSource = BuildExecutedTests(result);
        // With no reasons, the list gets a single placeholder line and WarningPanel is collapsed
        // next.
        WarningReasonsList.ItemsSource = result.WarningReasons.Count == 0
            ? new[] { "Keine Warn- oder Kritikgründe erkannt." }
            : result.WarningReasons;
        WarningPanel.Visibility = result.WarningReasons.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        MetricsList.ItemsSource = BuildMetrics(result);
        LogList.ItemsSource = BuildLogEntries(result);
    }

    /// <summary>
    /// Builds three paragraphs separated by blank lines: a status sentence, the result's Summary,
    /// and a sentence on how the surface was read and whether data was rewritten, with an optional
    /// SMART note after it. For example, a passed quick test with no full scan and no regeneration
    /// gives "Schnelltest ergab keine Fehler.", then the summary, then the temporary-test-file
    /// sentence followed by "Produktive Daten wurden nicht verändert."
    /// </summary>
    private static string BuildNarrative(DriveDiagnosticResult result)
    {
        string firstSentence;
        if (result.Mode == DriveTestMode.Schnelltest)
        {
            firstSentence = result.Status switch
            {
                DriveDiagnosticStatus.Bestanden => "Schnelltest ergab keine Fehler.",
                DriveDiagnosticStatus.Warnung or DriveDiagnosticStatus.Kritisch => "Schnelltest ergab folgende Fehler oder Auffälligkeiten:",
                _ => $"Schnelltest: {result.StatusText}."
            };
        }
        else
        {
            firstSentence = result.Status == DriveDiagnosticStatus.Bestanden
                ? "Ergebnis: Bestanden."
                : $"Ergebnis: {result.StatusText}.";
        }

        // FullSurfaceScanUsed is read only when a full scan was requested. If the scan ran,
        // regeneration attempts decide between the rewrite text and the read-only text. If it was
        // requested but not used, the text reports that raw access was refused. Without a request,
        // the mode picks the sentence.
        var scanText = result.FullSurfaceScanRequested
            ? result.FullSurfaceScanUsed
                ? result.RegenerationAttempts > 0
                    ? $"Die vollständige Oberflächenprüfung wurde mit direkter Regeneration ausgeführt. {result.RegeneratedBlocks:N0} von {result.RegenerationAttempts:N0} Regenerationsversuchen waren erfolgreich; {result.RegenerationFailures:N0} sind fehlgeschlagen."
                    : "Die vollständige Oberflächenprüfung wurde als rein lesender Rohscan ausgeführt."
                : "Die vollständige Oberflächenprüfung wurde angefordert, aber Windows hat keinen rohen Datenträger- oder Volume-Zugriff zugelassen. Es wurde kein Dateiscan als Ersatz ausgeführt."
            : result.Mode == DriveTestMode.Schnelltest
                ? "Der Schnelltest wurde über eine temporäre Testdatei mit Schreib-, Lese- und Musterprüfung ausgeführt. Ein zusätzlicher Rohzugriff war nicht erforderlich."
                : "Es wurde eine lesende Rohprüfung ausgeführt.";

        // Any regeneration attempt, even one that failed, makes this sentence say that areas were
        // rewritten.
        var regenerationText = result.RegenerationAttempts > 0
            ? "Betroffene Bereiche wurden während des Tests neu geschrieben und anschließend verifiziert."
            : "Produktive Daten wurden nicht verändert.";

        // The mode is interpolated by its enum name, so the note reads like "Schnelltest-Prüfungen".
        var smartNote = result.SmartEvaluationStatus == DriveDiagnosticStatus.NichtBewertbar
            ? $"{Environment.NewLine}{Environment.NewLine}Hinweis: SMART-/NVMe-Gesundheitswerte wurden vom Laufwerk oder Controller nicht bereitgestellt. Diese Zusatzinformation beeinflusst das Ergebnis der erfolgreich durchgeführten {result.Mode}-Prüfungen nicht."
            : string.Empty;

        // The scan and regeneration sentences are joined by one space. smartNote carries its own
        // leading blank line, so nothing is left over when it is empty.
        return $"{firstSentence}{Environment.NewLine}{Environment.NewLine}{Fallback(result.Summary)}{Environment.NewLine}{Environment.NewLine}{scanText} {regenerationText}{smartNote}";
    }

    private static IReadOnlyList<string> BuildExecutedTests(DriveDiagnosticResult result)
    {
        // These four entries are always listed. The last one uses the same scan and mode decision
        // as the narrative's scan sentence.
        var tests = new List<string>
        {
            $"Testmodus: {result.Mode}",
            "SMART-/NVMe-Auswertung",
            "Temperaturüberwachung",
            result.FullSurfaceScanRequested
                ? !result.FullSurfaceScanUsed
                    ? "Vollständige Oberflächenprüfung angefordert, ohne Rohzugriff nicht ausgeführt"
                    : result.RegenerationAttempts > 0
                        ? "Vollständige Oberflächenprüfung mit direkter Regeneration und Verifizierung"
                        : "Vollständige Oberflächenprüfung per Rohscan, nur lesend"
                : result.Mode == DriveTestMode.Schnelltest
                    ? "Dateibasierte Schreib-, Lese- und Musterprüfung"
                    : "Lesende Rohprüfung"
        };

        // NaN fails this comparison just as zero does. For example, read 200 MB/s with write 0
        // yields six entries and no write tests.
        if (result.AverageWriteMbPerSecond > 0)
        {
            tests.Add("Sequenzieller Schreibtest mit temporärer Testdatei");
            tests.Add("Zufälliger Schreibtest mit temporärer Testdatei");
        }

        if (result.AverageReadMbPerSecond > 0)
        {
            tests.Add("Sequenzieller Lesetest");
            tests.Add("Zufälliger Lesetest");
        }

        return tests;
    }

    /// <summary>
    /// Builds 21 fixed rows followed by one row per SMART value, in the result's order. The overall
    /// status maps Abgebrochen to the warning colour and unknown states to information. The surface
    /// and SMART rows use the result's own colour strings, while the temperature, surface-error and
    /// regeneration rows choose normal or warning from the numbers.
    /// </summary>
    private static IReadOnlyList<SummaryMetric> BuildMetrics(DriveDiagnosticResult result)
    {
        // New frozen brushes are created on every call and shared by the rows below.
        var normal = CreateBrush("#25E0A5");
        var information = CreateBrush("#17D8FF");
        var warning = CreateBrush("#FFBD45");
        var critical = CreateBrush("#FF4D78");
        var statusBrush = result.Status switch
        {
            DriveDiagnosticStatus.Bestanden => normal,
            DriveDiagnosticStatus.Kritisch => critical,
            DriveDiagnosticStatus.Warnung or DriveDiagnosticStatus.Abgebrochen => warning,
            _ => information
        };
        var surfaceBrush = CreateBrush(result.SurfaceStatusBrush);
        var smartBrush = CreateBrush(result.SmartEvaluationStatusBrush);

        var metrics = new List<SummaryMetric>
        {
            new("Gesamtstatus", result.StatusText, statusBrush),
            new("Hersteller / Modell", Fallback(result.Manufacturer) + " | " + Fallback(result.DriveName), information),
            new("Seriennummer", Fallback(result.SerialNumber), information),
            new("Datenträger-ID", Fallback(result.DriveId), information),
            new("Disk / Laufwerksbuchstabe", $"Disk {result.DiskNumber:N0} | {Fallback(result.DriveLettersText)}", information),
            new("Firmware", Fallback(result.FirmwareVersion), information),
            new("USB / Verschlüsselung", Fallback(result.UsbVersionText) + " | BitLocker: " + Fallback(result.BitLockerText), information),
            new("Oberflächenstatus", result.SurfaceStatusText + " | " + Fallback(result.SurfaceStatusMessage), surfaceBrush),
            new("SMART/NVMe-Status", result.SmartEvaluationStatusText + " | " + Fallback(result.SmartEvaluationMessage), smartBrush),
            new("Laufzeit", FormatDuration(result.Duration), information),
            new("Lesen", FormatSpeed(result.AverageReadMbPerSecond), information),
            new("Schreiben", FormatSpeed(result.AverageWriteMbPerSecond), information),
            new("Min / Max", "Min " + FormatSpeed(result.MinimumSpeedMbPerSecond) + " | Max " + FormatSpeed(result.MaximumSpeedMbPerSecond), information),
            new("Zugriffszeit", result.AverageAccessTimeMs > 0 ? result.AverageAccessTimeMs.ToString("N2", GermanCulture) + " ms" : "n. v.", information),
            new("IOPS", "Lesen " + result.RandomReadIops.ToString("N0", GermanCulture) + " | Schreiben " + result.RandomWriteIops.ToString("N0", GermanCulture), information),
            new("Temperatur", FormatTemperature(result.MinimumTemperatureCelsius) + " bis " + FormatTemperature(result.MaximumTemperatureCelsius), TemperatureBrush(result, warning, normal)),
            new("Getestet", FormatBytes(result.TestedBytes), information),
            new("Oberfläche", $"Fehler {result.SurfaceErrors:N0} | Langsame Blöcke {result.SlowBlocks:N0}", result.SurfaceErrors == 0 && result.SlowBlocks == 0 ? normal : warning),
            new("Regeneration", $"Versuche {result.RegenerationAttempts:N0} | erfolgreich {result.RegeneratedBlocks:N0} | fehlgeschlagen {result.RegenerationFailures:N0}", result.RegenerationFailures == 0 ? normal : warning),
            new("Oberflächenprüfung", result.SurfaceScanText, surfaceBrush),
            new("SMART-Gesundheit", Fallback(result.SmartStatusText), smartBrush)
        };

        // Each SMART row parses its own AccentBrush string, so one bad colour throws for the whole
        // list.
        metrics.AddRange(result.SmartValues.Select(value =>
            new SummaryMetric("SMART: " + value.Name, value.Value + " | " + value.StatusText, CreateBrush(value.AccentBrush))));

        return metrics;
    }

    private static IReadOnlyList<SummaryLogEntry> BuildLogEntries(DriveDiagnosticResult result)
    {
        // An empty log still shows one grey placeholder row, so the list never renders blank.
        if (result.LogEntries.Count == 0)
        {
            return new[] { new SummaryLogEntry("--:--:--", "Info", "Keine Logeinträge vorhanden.", "#A8B9D8") };
        }

        // Only the first 14 entries in collection order are shown; the rest are dropped silently.
        return result.LogEntries.Take(14)
            .Select(item => new SummaryLogEntry(item.TimeText, item.Type, item.Message, item.AccentBrush))
            .ToArray();
    }

    private static Brush TemperatureBrush(DriveDiagnosticResult result, Brush warningBrush, Brush okBrush)
    {
        // Only the maximum counts. A null value or 59.9 gives the ok brush, while 60.0 and above
        // give warning.
        return result.MaximumTemperatureCelsius is double maximum && maximum >= 60 ? warningBrush : okBrush;
    }

    /// <summary>
    /// The hours count whole days in, so a 26-hour run displays as "26:00:00". Zero or negative
    /// durations show "n. v.".
    /// </summary>
    private static string FormatDuration(TimeSpan duration) => duration.TotalSeconds <= 0 ? "n. v." : $"{(int)duration.TotalHours:00}:{duration:mm\\:ss}";

    private static string FormatSpeed(double value)
    {
        // Non-finite or non-positive speeds show "0 MB/s", not "n. v.". Values of 1024 and above
        // switch units, so 1536 becomes "1,50 GB/s" and 850.4 becomes "850,4 MB/s".
        if (!double.IsFinite(value) || value <= 0) return "0 MB/s";
        return value >= 1024 ? (value / 1024).ToString("N2", GermanCulture) + " GB/s" : value.ToString("N1", GermanCulture) + " MB/s";
    }

    /// <summary>
    /// A missing reading shows "n. v." instead of a number.
    /// </summary>
    private static string FormatTemperature(double? value) => value is null ? "n. v." : value.Value.ToString("N1", GermanCulture) + " °C";

    /// <summary>
    /// Zero or negative sizes show "0 MB". Otherwise the value is divided by 1024 per unit step, so
    /// 1,610,612,736 bytes becomes 1,572,864 KB, then 1,536 MB, then "1,5 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 MB";
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double number = bytes;
        var index = 0;
        // The index stops at PB so it stays inside units; larger sizes just show large PB numbers.
        while (number >= 1024 && index < units.Length - 1)
        {
            number /= 1024;
            index++;
        }
        return number.ToString("N1", GermanCulture) + " " + units[index];
    }


    /// <summary>
    /// Whitespace-only strings count as missing, the same as null or empty ones.
    /// </summary>
    private static string Fallback(string? value) => string.IsNullOrWhiteSpace(value) ? "n. v." : value;

    private static SolidColorBrush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes the brush immutable, which lets one instance be shared by many rows and
        // used from any thread.
        brush.Freeze();
        return brush;
    }

    private sealed record SummaryMetric(string Title, string Value, Brush AccentBrush);
    /// <summary>
    /// Unlike SummaryMetric, this keeps its colour as a string, copied unchanged from the log item
    /// or from the placeholder's grey.
    /// </summary>
    private sealed record SummaryLogEntry(string TimeText, string Type, string Message, string AccentBrush);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
