/*
 * Collects one diagnostic area at a time into a private AreaFindings object. CollectAsync picks
 * the collector for the area; ScanAsync copies the findings into a scan result for display;
 * RunAsync reports progress around the same collection and turns the findings into a
 * DiagnosticAreaResult through AreaFindings.ToResult. The cooling collector samples temperature,
 * fan and clock sensors and rates them against per-class limits, while the report collector and
 * the exporters read the results held by DiagnosticReportHub. RunSystemCommandAsync runs sfc or
 * DISM as a hidden child process and rates its text output against a phrase table. Metric, Log and
 * Device build the display objects and take their status texts and colours from
 * DiagnosticLogEntry.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Audio;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Services.Diagnostics.Additional;

/// <summary>
/// Report is also the fallback of CollectAsync's switch, so any value not listed there, including
/// one cast from an unknown number, is collected as the report.
/// </summary>
public enum AdditionalDiagnosticArea
{
    Audio,
    Display,
    Usb,
    Cooling,
    Energy,
    WindowsIntegrity,
    ErrorCenter,
    Report
}

/// <summary>
/// Schnelltest is 0, the value an unset mode takes.
/// </summary>
public enum AdditionalTestMode
{
    Schnelltest,
    /// <summary>
    /// ScanAsync always collects with Standardtest. For cooling a scan still takes a single sample,
    /// so the mode only changes the sample plan in RunAsync.
    /// </summary>
    Standardtest,
    Intensivtest
}

/// <summary>
/// Reads and tests the additional diagnostic areas. Every area is collected into one set of
/// findings that a scan shows as data and a run turns into a DiagnosticAreaResult. The public
/// methods return results rather than throw: errors become DiagnosticAreaResult.FromException,
/// cancellation an Abgebrochen result.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class AdditionalDiagnosticService
{
    private const string MonitorIconPath = "M5,8 L27,8 L27,21 L5,21 Z M9,25 L23,25 M16,21 L16,25";
    /// <summary>
    /// Taken from a fresh device object, so Device falls back to whatever icon
    /// AdditionalDiagnosticDevice sets by default when no icon is passed.
    /// </summary>
    private static readonly string DefaultDeviceIcon = new AdditionalDiagnosticDevice().IconPathData;
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly ISensorMonitoringService _sensorMonitoringService;
    private readonly AudioDiagnosticService _audioDiagnosticService = new();

    public AdditionalDiagnosticService(IHardwareDetectionService hardwareDetectionService, ISensorMonitoringService sensorMonitoringService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _sensorMonitoringService = sensorMonitoringService;
    }

    /// <summary>
    /// Collection failures do not escape. The findings are copied without a status evaluation, and
    /// cancellation or any other exception becomes a scan result with a German summary and notice.
    /// </summary>
    public async Task<AdditionalDiagnosticScanResult> ScanAsync(AdditionalDiagnosticArea area, CancellationToken cancellationToken)
    {
        try
        {
            // Passes no device and no progress sink and sets isScan; for cooling that means one
            // sample taken at once instead of the mode's series.
            var findings = await CollectAsync(area, AdditionalTestMode.Standardtest, null, null, true, cancellationToken).ConfigureAwait(false);
            return new AdditionalDiagnosticScanResult
            {
                Summary = findings.Summary,
                Notice = findings.Notice,
                Devices = findings.Devices,
                Metrics = findings.Metrics,
                LogEntries = findings.Log
            };
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, whether the caller's token fired or an
            // inner reader cancelled on its own, so the notice names both possibilities.
            return new AdditionalDiagnosticScanResult { Summary = "Einlesen abgebrochen.", Notice = "Das Einlesen wurde abgebrochen oder hat zu lange gedauert." };
        }
        catch (Exception ex)
        {
            // The exception message serves as both the notice and a single log entry rated
            // Warnung; no devices or metrics are returned.
            return new AdditionalDiagnosticScanResult
            {
                Summary = "Systemdaten konnten nicht gelesen werden.",
                Notice = ex.Message,
                LogEntries = [new DiagnosticLogEntry { Category = "Fehler", Message = ex.Message, Status = DiagnosticResultStatus.Warnung }]
            };
        }
    }

    /// <summary>
    /// Progress starts at 2 % and ends at 100 % after the collector returns. Values in between come
    /// from the collector itself; for cooling they run from 5 to 90 %.
    /// </summary>
    public async Task<DiagnosticAreaResult> RunAsync(
        AdditionalDiagnosticArea area,
        AdditionalTestMode mode,
        AdditionalDiagnosticDevice? device,
        IProgress<AdditionalDiagnosticProgress> progress,
        CancellationToken cancellationToken)
    {
        // Taken before collection so the result's time span covers the whole run, including the
        // waits between sensor samples.
        var startTime = DateTime.Now;
        var title = ResultTitle(area);
        try
        {
            Report(progress, 2, "Vorbereitung", $"{title}: {mode} wird gestartet.");
            var findings = await CollectAsync(area, mode, device, progress, false, cancellationToken).ConfigureAwait(false);
            Report(progress, 100, "Auswertung", "Ergebnisse werden zusammengefasst.");
            // ToResult derives the status from the findings' lists unless the collector set
            // StatusOverride.
            return findings.ToResult(title, startTime);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation gets its own result; every other exception goes to
            // DiagnosticAreaResult.FromException below.
            return Cancelled(title, startTime);
        }
        catch (Exception ex)
        {
            return DiagnosticAreaResult.FromException(title, startTime, ex);
        }
    }

    /// <summary>
    /// Runs sfc.exe or DISM.exe hidden, reads its output and rates it by the phrases both tools
    /// print (English and German); a missing elevation shows in their answer.
    /// </summary>
    public async Task<DiagnosticAreaResult> RunSystemCommandAsync(string title, string fileName, string arguments, CancellationToken cancellationToken)
    {
        var startTime = DateTime.Now;
        // Kept for the result's Befehl metric and as the source of the log category, which is the
        // text before the first space.
        var command = $"{fileName} {arguments}";
        try
        {
            // sfc writes UTF-16 into a redirected stream, DISM the console's OEM code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A file name starting with sfc, in any letter case, gets UTF-16. Every other command
            // is decoded with the current culture's OEM code page, which Encoding.GetEncoding can
            // only supply after the code-pages provider above has been registered.
            var encoding = fileName.StartsWith("sfc", StringComparison.OrdinalIgnoreCase)
                ? Encoding.Unicode
                : Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            // The exit code is kept for the fallback rating; output holds standard output followed
            // by standard error in one string.
            var (exitCode, output) = await RunProcessAsync(fileName, arguments, encoding, cancellationToken).ConfigureAwait(false);
            // Rating looks at the text first and falls back to the exit code only when no known
            // phrase appears.
            return EvaluateSystemCommand(title, startTime, command, exitCode, output);
        }
        catch (OperationCanceledException)
        {
            return Cancelled(title, startTime);
        }
        catch (Exception ex)
        {
            return DiagnosticAreaResult.FromException(title, startTime, ex);
        }
    }

    /// <summary>
    /// Writes every result of the report hub with the comment as TXT, JSON or HTML and returns the
    /// path; a failure is returned as text instead of thrown.
    /// </summary>
    public async Task<string> ExportReportAsync(string filePath, string format, string comment, CancellationToken cancellationToken)
    {
        try
        {
            // One snapshot serves every format, so the file reflects the stored results at the
            // moment of the export.
            var snapshot = DiagnosticReportHub.CreateSnapshot();
            // The format is matched without regard to case; any value other than JSON or HTML,
            // including an empty one, gives the plain text report. The JSON form writes enums by
            // name, indents its output and leaves non-ASCII letters such as umlauts unescaped.
            var content = format.ToUpperInvariant() switch
            {
                "JSON" => JsonSerializer.Serialize(
                    new { snapshot.CreatedAt, snapshot.MachineName, Comment = comment, snapshot.Results },
                    new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() } }),
                "HTML" => BuildHtmlReport(snapshot, comment),
                _ => BuildTextReport(snapshot, comment)
            };
            // UTF8Encoding(false) writes no byte order mark; an existing file at the path is
            // overwritten.
            await File.WriteAllTextAsync(filePath, content, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            // On success the caller gets back the path it passed in; on failure it gets the German
            // text below.
            return filePath;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, ends up as this text instead of propagating.
            return $"nicht gespeichert ({ex.Message})";
        }
    }

    /// <summary>
    /// Only Display receives the selected device, and only Display and Cooling receive isScan; the
    /// report is built synchronously on the calling thread. The token passed to Task.Run only stops
    /// a collector that has not started yet, so a running collector has to watch the token itself.
    /// </summary>
    private Task<AreaFindings> CollectAsync(
        AdditionalDiagnosticArea area,
        AdditionalTestMode mode,
        AdditionalDiagnosticDevice? device,
        IProgress<AdditionalDiagnosticProgress>? progress,
        bool isScan,
        CancellationToken token)
    {
        // The Windows readers block (WMI, event log, Core Audio), so they run off the UI thread.
        return area switch
        {
            AdditionalDiagnosticArea.Audio => Task.Run(() => CollectAudio(mode, progress, token), token),
            AdditionalDiagnosticArea.Display => Task.Run(() => CollectDisplay(mode, device, progress, isScan, token), token),
            AdditionalDiagnosticArea.Usb => CollectUsbAsync(progress, token),
            AdditionalDiagnosticArea.Cooling => CollectCoolingAsync(mode, progress, isScan, token),
            AdditionalDiagnosticArea.Energy => CollectEnergyAsync(mode, progress, token),
            AdditionalDiagnosticArea.WindowsIntegrity => Task.Run(() => CollectIntegrity(progress), token),
            AdditionalDiagnosticArea.ErrorCenter => Task.Run(() => CollectErrorCenter(mode, progress, token), token),
            _ => Task.FromResult(CollectReport())
        };
    }

    /// <summary>
    /// Report has a fixed title; every other area takes its title from its descriptor.
    /// </summary>
    private static string ResultTitle(AdditionalDiagnosticArea area) =>
        area == AdditionalDiagnosticArea.Report ? "Diagnosebericht" : AdditionalDiagnosticDescriptor.For(area).Title;

    private async Task<AreaFindings> CollectCoolingAsync(AdditionalTestMode mode, IProgress<AdditionalDiagnosticProgress>? progress, bool isScan, CancellationToken token)
    {
        // A scan takes one sample at once. Otherwise the samples are spaced by waits, and only the
        // gaps between samples are waited for: Schnelltest takes 4 samples over 1.5 s,
        // Standardtest 20 over 28.5 s and Intensivtest 60 over 118 s.
        var (samples, interval) = isScan ? (1, TimeSpan.Zero) : mode switch
        {
            AdditionalTestMode.Schnelltest => (4, TimeSpan.FromMilliseconds(500)),
            AdditionalTestMode.Intensivtest => (60, TimeSpan.FromSeconds(2)),
            _ => (20, TimeSpan.FromSeconds(1.5))
        };
        Report(progress, 5, "Sensoren", "Hardware und Sensoren werden erkannt.");
        // Devices are detected once, and the same list is handed to every sensor read below.
        var devices = await _hardwareDetectionService.DetectDevicesAsync(token).ConfigureAwait(false);
        // Each series collects one sensor's readings across the samples. It is keyed by device,
        // sensor name and kind, without regard to case.
        var series = new Dictionary<string, List<SensorReading>>(StringComparer.OrdinalIgnoreCase);
        for (var sample = 0; sample < samples; sample++)
        {
            // There is no wait before the first sample, so a single-sample scan returns as soon as
            // the sensors answer.
            if (sample > 0) await Task.Delay(interval, token).ConfigureAwait(false);
            var readings = await _sensorMonitoringService.GetLatestReadingsAsync(devices, token).ConfigureAwait(false);
            // Dashboard alias readings, non-finite values and every kind except temperature, fan
            // speed and clock are dropped before they reach a series.
            foreach (var reading in readings.Where(reading => !reading.IsDashboardAlias && double.IsFinite(reading.Value)
                         && reading.Kind is SensorKind.Temperature or SensorKind.FanSpeed or SensorKind.Clock))
            {
                // Several sources may report the same sensor; the first one per sample counts.
                var key = $"{reading.DeviceName}|{reading.SensorName}|{reading.Kind}";
                if (!series.TryGetValue(key, out var values)) series[key] = values = [];
                if (values.Count <= sample) values.Add(reading);
            }

            // Measurement fills 10 to 90 %; with 4 samples the second one reports 10 + 80 × 2 / 4
            // = 50 %.
            Report(progress, 10 + 80d * (sample + 1) / samples, "Messung", $"Messung {sample + 1} von {samples}: {series.Count} Sensorwerte.");
        }

        // Every series has at least one reading here, which EvaluateCooling relies on when it
        // reads values[0].
        return EvaluateCooling(series.Values.ToList(), samples);
    }

    /// <summary>
    /// Series are told apart by the kind of their first reading. Temperature series are rated by
    /// their peak, fan series by their range, and CPU clock series feed the throttling check. The
    /// four summary metrics are inserted at the front last, once their values are known.
    /// </summary>
    private static AreaFindings EvaluateCooling(IReadOnlyList<List<SensorReading>> series, int samples)
    {
        var findings = new AreaFindings();
        // A temperature series whose peak is not above 0 and below 150 °C is treated as a broken
        // sensor and left out of every count and rating below.
        var temperatures = series.Where(values => values[0].Kind == SensorKind.Temperature && values.Max(reading => reading.Value) is > 0 and < 150).ToList();
        var fans = series.Where(values => values[0].Kind == SensorKind.FanSpeed).ToList();
        var peaks = new List<(SensorReading Peak, DiagnosticResultStatus Status)>();
        foreach (var values in temperatures)
        {
            // The peak reading carries the display value, the thresholds and the hardware class
            // used for the rating.
            var peak = values.MaxBy(reading => reading.Value)!;
            var (warning, critical) = TemperatureLimits(peak);
            // For example, a CPU peak of 88 °C with the class limits 85 and 95 rates Warnung, and
            // 95 °C or more rates Kritisch.
            var status = peak.Value >= critical ? DiagnosticResultStatus.Kritisch : peak.Value >= warning ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden;
            var name = $"{peak.DeviceName} – {peak.SensorName}";
            peaks.Add((peak, status));
            findings.Metrics.Add(Metric(name, peak.DisplayValue, status));
            // Each warning or error text added here later decides the area status through
            // AreaFindings.Status.
            if (status == DiagnosticResultStatus.Kritisch) findings.Errors.Add($"{name} erreicht {peak.Value:0} °C (kritisch ab {critical:0} °C).");
            else if (status == DiagnosticResultStatus.Warnung) findings.Warnings.Add($"{name} erreicht {peak.Value:0} °C (Warnung ab {warning:0} °C).");
        }

        // With no temperature series this is the default tuple, whose Peak is null; the Hotspot
        // metric checks for that.
        var hottest = peaks.OrderByDescending(item => item.Peak.Value).FirstOrDefault();
        // Raised means at least one temperature peak reached its warning limit; the fan and
        // throttling checks below depend on it.
        var isHot = peaks.Any(item => item.Status != DiagnosticResultStatus.Bestanden);
        foreach (var values in fans)
        {
            var name = $"{values[0].DeviceName} – {values[0].SensorName}";
            var maximum = values.Max(reading => reading.Value);
            // The value shows the lowest and highest speed seen, e.g. 0–1200 RPM, and Trim drops
            // the trailing space when the reading has no unit. The fan is marked Warnung only when
            // it never turned while a temperature was raised.
            findings.Metrics.Add(Metric(name, $"{values.Min(reading => reading.Value):0}–{maximum:0} {values[0].Unit}".Trim(),
                maximum <= 0 && isHot ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden));
            // A fan that turned in at least one sample needs nothing more than its metric.
            if (maximum > 0) continue;
            // A standing fan is a warning only together with a raised temperature; otherwise it is
            // only logged and does not change the status.
            if (isHot) findings.Warnings.Add($"{name} steht (0 U/min), obwohl die Temperatur erhöht ist.");
            else findings.Log.Add(Log("Lüfter", $"{name} steht (0 U/min); bei niedriger Temperatur ist das im passiven Betrieb normal.", DiagnosticResultStatus.NichtVollstaendigBewertbar));
        }

        // A CPU clock that falls by more than a quarter while a temperature is raised points to
        // thermal throttling.
        var throttling = "n. v.";
        // Throttling needs at least two samples, so a scan or a single-sample run reports n. v.
        if (samples > 1)
        {
            // A CPU clock series counts as dropping when its lowest value is below three quarters
            // of its highest. For example, 3400 MHz against a 4800 MHz peak is below the limit of
            // 3600 MHz.
            var dropping = series.Where(values => values[0].Kind == SensorKind.Clock && values.Count > 1
                && values[0].HardwareCategory.StartsWith("Cpu", StringComparison.OrdinalIgnoreCase)
                && values.Min(reading => reading.Value) < values.Max(reading => reading.Value) * 0.75).ToList();
            // Dropping clocks without a raised temperature give Nicht erkannt, and the warning
            // names only the first dropping series.
            throttling = isHot && dropping.Count > 0 ? "Verdacht" : "Nicht erkannt";
            if (throttling == "Verdacht")
                findings.Warnings.Add($"Mögliches Thermal Throttling: {dropping[0][0].SensorName} fällt von {dropping[0].Max(reading => reading.Value):0} auf {dropping[0].Min(reading => reading.Value):0} MHz bei erhöhter Temperatur.");
        }

        // The four summary rows are inserted at positions 0 to 3 after the per-sensor rows were
        // added, so they lead the list in this order.
        findings.Metrics.Insert(0, Metric("Temperatursensoren", temperatures.Count.ToString(CultureInfo.CurrentCulture)));
        findings.Metrics.Insert(1, Metric("Lüfter", fans.Count.ToString(CultureInfo.CurrentCulture)));
        // A missing hotspot gets no status, which Metric shows as information only.
        findings.Metrics.Insert(2, Metric("Hotspot", hottest.Peak is null ? "n. v." : $"{hottest.Peak.DeviceName} – {hottest.Peak.SensorName}: {hottest.Peak.DisplayValue}", hottest.Peak is null ? null : hottest.Status));
        findings.Metrics.Insert(3, Metric("Thermal Throttling", throttling, throttling == "Verdacht" ? DiagnosticResultStatus.Warnung : null));

        // Each device name gets one device card, showing the hottest sensor's value and status and
        // up to six sensors as badges. The badge colour comes from a throwaway log entry, so it
        // matches the log's colour for that status.
        foreach (var group in peaks.GroupBy(item => item.Peak.DeviceName))
        {
            var worst = group.MaxBy(item => item.Peak.Value);
            findings.Devices.Add(Device(group.Key, group.First().Peak.HardwareCategory, $"{group.Count()} Temperatursensoren, höchster Wert {worst.Peak.DisplayValue}",
                worst.Status, worst.Peak.DisplayValue,
                badges: group.Take(6).Select(item => new AdditionalDiagnosticBadge { Title = item.Peak.SensorName, Detail = item.Peak.DisplayValue, AccentBrush = new DiagnosticLogEntry { Status = item.Status }.AccentBrush }).ToArray()));
        }

        // Without temperature sensors there can be no raised temperature, so no fan or throttling
        // warning exists either, and the area ends as not fully assessable.
        if (temperatures.Count == 0)
        {
            findings.Incomplete = true;
            findings.Notice = "Es wurden keine Temperatursensoren gemeldet; ohne Sensorwerte ist die Kühlung nicht bewertbar.";
            findings.Recommendations.Add("Prüfen, ob der SensorHelper installiert ist und Sensorwerte liefert.");
        }
        else if (findings.Warnings.Count > 0 || findings.Errors.Count > 0)
        {
            // Cleaning advice is added for any warning or error, including a stopped fan or
            // suspected throttling.
            findings.Recommendations.Add("Lüfter, Staubfilter und Kühlkörper reinigen; Wärmeleitpaste und Gehäuse-Airflow prüfen.");
        }

        if (fans.Count == 0) findings.Log.Add(Log("Lüfter", "Es wurden keine Lüfterdrehzahlen gemeldet.", DiagnosticResultStatus.NichtVollstaendigBewertbar));
        // The summary counts only plausible temperature series, but all fan series.
        findings.Summary = $"{temperatures.Count} Temperatursensoren und {fans.Count} Lüfter über {samples} Messungen ausgewertet.";
        return findings;
    }

    /// <summary>
    /// The reading's own thresholds win; otherwise limits by hardware class (°C).
    /// </summary>
    private static (double Warning, double Critical) TemperatureLimits(SensorReading reading)
    {
        // Categories are matched by prefix without regard to case; for example, a category
        // starting with Storage gets a 60 °C warning limit and a 70 °C critical limit.
        var category = reading.HardwareCategory;
        var (warning, critical) = category.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) ? (83d, 92d)
            : category.StartsWith("Storage", StringComparison.OrdinalIgnoreCase) ? (60d, 70d)
            : category.StartsWith("Cpu", StringComparison.OrdinalIgnoreCase) ? (85d, 95d)
            : (80d, 90d);
        // Each threshold is replaced separately, so a reading with only its own warning threshold
        // keeps the class's critical limit.
        return (reading.HasWarningThreshold ? reading.WarningThreshold : warning, reading.HasCriticalThreshold ? reading.CriticalThreshold : critical);
    }

    /// <summary>
    /// Builds the report area from the results stored in DiagnosticReportHub. Every stored result
    /// becomes a device card, a metric and a log entry, and its warnings and errors are copied with
    /// the area title as a prefix.
    /// </summary>
    private static AreaFindings CollectReport()
    {
        var snapshot = DiagnosticReportHub.CreateSnapshot();
        var results = snapshot.Results;
        var findings = new AreaFindings();
        foreach (var result in results)
        {
            // The subtitle combines the status text with the end time in day.month.year
            // hours:minutes form.
            findings.Devices.Add(Device(result.Title, $"{result.StatusText} · {result.EndTime:dd.MM.yyyy HH:mm}", result.Summary, result.Status, result.StatusText));
            findings.Metrics.Add(Metric(result.Title, result.StatusText, result.Status));
            findings.Warnings.AddRange(result.Warnings.Select(warning => $"{result.Title}: {warning}"));
            findings.Errors.AddRange(result.Errors.Select(error => $"{result.Title}: {error}"));
            // Recommendations are copied without a prefix; ToResult later removes exact duplicates
            // across areas.
            findings.Recommendations.AddRange(result.Recommendations);
            findings.Log.Add(new DiagnosticLogEntry { Timestamp = result.EndTime, Category = result.Title, Message = result.Summary, Status = result.Status });
        }

        // The local function counts the results again on every call.
        int Count(DiagnosticResultStatus status) => results.Count(result => result.Status == status);
        // Inserted at the front after the loop, so the area count comes before the per-area
        // metrics.
        findings.Metrics.Insert(0, Metric("Diagnosebereiche", results.Count.ToString(CultureInfo.CurrentCulture)));
        // The overall status follows the area statuses, not the texts: a result that ended with an
        // error is Warnung and carries an error text.
        findings.StatusOverride = Count(DiagnosticResultStatus.Kritisch) > 0 ? DiagnosticResultStatus.Kritisch
            : Count(DiagnosticResultStatus.Warnung) > 0 ? DiagnosticResultStatus.Warnung
            : results.Count == 0 || Count(DiagnosticResultStatus.Bestanden) < results.Count ? DiagnosticResultStatus.NichtVollstaendigBewertbar
            : DiagnosticResultStatus.Bestanden;
        // Only passed, warned and critical areas are named, so the three numbers can add up to
        // less than the total. For example, three results with two Bestanden and one Abgebrochen
        // give the overall status NichtVollstaendigBewertbar, because fewer than all of them
        // passed and none warned.
        findings.Summary = $"{results.Count} Diagnosebereiche im Bericht: {Count(DiagnosticResultStatus.Bestanden)} bestanden, {Count(DiagnosticResultStatus.Warnung)} mit Warnung, {Count(DiagnosticResultStatus.Kritisch)} kritisch.";
        // An empty notice lets ToResult fall back to its generic sentence when the status is not
        // one of the three rated ones.
        findings.Notice = results.Count == 0 ? "Noch keine Diagnoseergebnisse vorhanden. Führe zuerst Tests in den einzelnen Bereichen aus." : string.Empty;
        // The technical details name the machine, the snapshot time and the hub's storage path,
        // one per line.
        findings.TechnicalDetails = $"Computer: {snapshot.MachineName}{Environment.NewLine}Erstellt: {snapshot.CreatedAt:dd.MM.yyyy HH:mm:ss}{Environment.NewLine}Speicherort: {snapshot.StoragePath}";
        return findings;
    }

    /// <summary>
    /// Plain text form of the snapshot: a header with machine, time and comment, then one section
    /// per result. AppendTextList leaves out empty lists.
    /// </summary>
    private static string BuildTextReport(DiagnosticReportSnapshot snapshot, string comment)
    {
        var text = new StringBuilder();
        text.AppendLine("DIAGNOSEBERICHT");
        text.AppendLine($"Computer: {snapshot.MachineName}");
        text.AppendLine($"Erstellt: {snapshot.CreatedAt:dd.MM.yyyy HH:mm:ss}");
        // A blank or whitespace-only comment is written as a dash.
        text.AppendLine($"Kommentar: {(string.IsNullOrWhiteSpace(comment) ? "-" : comment)}");
        foreach (var result in snapshot.Results)
        {
            // A blank line separates each result section from the one before.
            text.AppendLine().AppendLine($"== {result.Title} ==");
            text.AppendLine($"Status: {result.StatusText}");
            text.AppendLine($"Zeitraum: {result.StartTime:dd.MM.yyyy HH:mm:ss} - {result.EndTime:dd.MM.yyyy HH:mm:ss} ({result.DurationText})");
            text.AppendLine($"Zusammenfassung: {result.Summary}");
            AppendTextList(text, "Messwerte", result.Metrics.Select(metric => $"{metric.Name}: {metric.Value} ({metric.StatusText})"));
            AppendTextList(text, "Warnungen", result.Warnings);
            AppendTextList(text, "Fehler", result.Errors);
            AppendTextList(text, "Empfehlungen", result.Recommendations);
            AppendTextList(text, "Protokoll", result.LogEntries.Select(entry => $"{entry.Timestamp:dd.MM.yyyy HH:mm:ss} [{entry.Category}] {entry.Message} ({entry.StatusText})"));
            // Technical details are written only when present, after their own heading line.
            if (!string.IsNullOrWhiteSpace(result.TechnicalDetails)) text.AppendLine("Technische Details:").AppendLine(result.TechnicalDetails);
        }

        return text.ToString();
    }

    /// <summary>
    /// The sequence is materialised once so a lazy query does not run twice; an empty list does not
    /// even write its heading.
    /// </summary>
    private static void AppendTextList(StringBuilder text, string heading, IEnumerable<string> lines)
    {
        var items = lines.ToList();
        if (items.Count == 0) return;
        text.AppendLine($"{heading}:");
        foreach (var line in items) text.AppendLine("  - " + line);
    }

    /// <summary>
    /// HTML form of the same report, with inline dark styling. Every value that comes from a result
    /// or from the comment goes through E, which HTML-encodes it and turns null into an empty
    /// string.
    /// </summary>
    private static string BuildHtmlReport(DiagnosticReportSnapshot snapshot, string comment)
    {
        static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
        var html = new StringBuilder();
        // The style sheet is embedded, so the exported file displays on its own. In the comment,
        // line breaks become br tags only after encoding, so the inserted tags survive while any
        // markup in the comment itself is escaped.
        html.Append("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Diagnosebericht</title><style>")
            .Append("body{font-family:'Segoe UI',sans-serif;background:#0B1220;color:#E6EEFF;margin:32px}section{background:#111A2E;border:1px solid #1F2C48;border-radius:10px;padding:16px;margin:0 0 14px}")
            .Append(".muted{color:#A8B9D8}table{border-collapse:collapse;width:100%}td{padding:4px 8px;border-bottom:1px solid #203B5B;vertical-align:top}</style></head><body>")
            .Append($"<h1>Diagnosebericht</h1><p class=\"muted\">Computer: {E(snapshot.MachineName)} · Erstellt: {snapshot.CreatedAt:dd.MM.yyyy HH:mm:ss}</p>")
            .Append($"<section><h2>Kommentar</h2><p>{(string.IsNullOrWhiteSpace(comment) ? "Kein Kommentar." : E(comment).Replace("\n", "<br>"))}</p></section>");
        foreach (var result in snapshot.Results)
        {
            // Each result becomes a section whose heading shows the title and the status text,
            // with the status brush's text form used as the colour.
            html.Append($"<section><h2>{E(result.Title)} <span style=\"color:{result.StatusBrush}\">{E(result.StatusText)}</span></h2>")
                .Append($"<p class=\"muted\">{result.StartTime:dd.MM.yyyy HH:mm:ss} – {result.EndTime:dd.MM.yyyy HH:mm:ss} ({result.DurationText})</p><p>{E(result.Summary)}</p>");
            // The metrics table appears only when the result has metrics.
            if (result.Metrics.Count > 0)
            {
                html.Append("<table>");
                foreach (var metric in result.Metrics)
                    html.Append($"<tr><td class=\"muted\">{E(metric.Name)}</td><td style=\"color:{metric.AccentBrush}\">{E(metric.Value)}</td><td>{E(metric.StatusText)}</td></tr>");
                html.Append("</table>");
            }

            AppendHtmlList(html, "Warnungen", result.Warnings);
            AppendHtmlList(html, "Fehler", result.Errors);
            AppendHtmlList(html, "Empfehlungen", result.Recommendations);
            // Log lines here use the entry's TimeText, unlike the text report, which formats the
            // timestamp itself. The list is materialised because AppendHtmlList takes a read-only
            // list.
            AppendHtmlList(html, "Protokoll", result.LogEntries.Select(entry => $"{entry.TimeText} [{entry.Category}] {entry.Message} ({entry.StatusText})").ToList());
            html.Append("</section>");
        }

        return html.Append("</body></html>").ToString();
    }

    /// <summary>
    /// Headings are inserted as they are, so only the fixed German headings may be passed; items
    /// are encoded one by one.
    /// </summary>
    private static void AppendHtmlList(StringBuilder html, string heading, IReadOnlyList<string> items)
    {
        if (items.Count == 0) return;
        html.Append($"<h3>{heading}</h3><ul>");
        foreach (var item in items) html.Append($"<li>{WebUtility.HtmlEncode(item)}</li>");
        html.Append("</ul>");
    }

    /// <summary>
    /// Starts the tool without a shell or window, collects both output streams and waits for it to
    /// exit. On cancellation the tool and its child processes are killed and the cancellation is
    /// rethrown to the caller.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunProcessAsync(string fileName, string arguments, Encoding encoding, CancellationToken token)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding
            }
        };
        process.Start();
        // Both streams are read from the start, before waiting, so neither pipe can fill up and
        // stall the tool. The reads ignore the token and end when the process closes its streams.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also stops child processes and closes the pipes, so the
            // pending reads can end.
            process.Kill(entireProcessTree: true);
            throw;
        }

        // Standard output comes first and standard error directly after it, without a separator.
        return (process.ExitCode, await output.ConfigureAwait(false) + await error.ConfigureAwait(false));
    }

    // Phrases sfc and DISM print, English and German; the first match decides. "Cannot be
    // repaired" is checked before "repairable".
    private static readonly (string[] Phrases, DiagnosticResultStatus Status, string Summary, string? Recommendation)[] SystemCommandOutcomes =
    [
        (["did not find any integrity violations", "keine integritätsverletzungen"], DiagnosticResultStatus.Bestanden, "Es wurden keine Integritätsverletzungen gefunden.", null),
        (["unable to fix", "nicht reparieren"], DiagnosticResultStatus.Kritisch, "Beschädigte Systemdateien wurden gefunden und konnten nicht alle repariert werden.", "DISM /Online /Cleanup-Image /RestoreHealth ausführen und danach sfc /scannow wiederholen."),
        (["successfully repaired", "erfolgreich repariert"], DiagnosticResultStatus.Warnung, "Beschädigte Systemdateien wurden gefunden und repariert.", "Den PC neu starten, damit die reparierten Dateien geladen werden."),
        (["no component store corruption detected", "keine komponentenspeicherbeschädigung"], DiagnosticResultStatus.Bestanden, "Im Komponentenspeicher wurde keine Beschädigung erkannt.", null),
        (["cannot be repaired", "kann nicht repariert"], DiagnosticResultStatus.Kritisch, "Der Komponentenspeicher ist beschädigt und nicht reparierbar.", "Eine Windows-Reparaturinstallation (Inplace-Upgrade) in Betracht ziehen."),
        (["is repairable", "kann repariert werden"], DiagnosticResultStatus.Warnung, "Der Komponentenspeicher ist beschädigt, kann aber repariert werden.", "DISM /Online /Cleanup-Image /RestoreHealth ausführen."),
        (["administrator", "elevat", "erhöhte"], DiagnosticResultStatus.Warnung, "Administratorrechte erforderlich.", "RenlaTo als Administrator starten und die Prüfung wiederholen.")
    ];

    /// <summary>
    /// Cleans the captured output, matches it against SystemCommandOutcomes and builds the result.
    /// The cleaned lines also become the technical details and the last part of the log.
    /// </summary>
    private static DiagnosticAreaResult EvaluateSystemCommand(string title, DateTime startTime, string command, int exitCode, string output)
    {
        // Progress lines ("... 37% ...") are rewritten with carriage returns; only the last one is
        // kept.
        var lines = output.Replace("\0", string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var lastProgress = lines.LastOrDefault(line => line.Contains('%'));
        // Any line containing a percent sign is dropped unless it equals the last such line,
        // whatever else it says. Distinct then removes repeated lines and keeps each line at its
        // first position.
        lines = lines.Where(line => !line.Contains('%') || line == lastProgress).Distinct().ToList();
        // The phrase table is written in lower case, so the joined text is lowered with invariant
        // rules before matching.
        var text = string.Join(" ", lines).ToLowerInvariant();
        // With no match, FirstOrDefault gives the default tuple whose Phrases is null, which the
        // next line tests.
        var outcome = SystemCommandOutcomes.FirstOrDefault(item => item.Phrases.Any(text.Contains));
        // Without a matching phrase the exit code decides: 0 rates Bestanden, and any other code
        // rates Warnung with the code named in the summary. A matched phrase wins whatever the
        // exit code is.
        var (status, summary) = outcome.Phrases is not null ? (outcome.Status, outcome.Summary)
            : exitCode == 0 ? (DiagnosticResultStatus.Bestanden, "Die Prüfung wurde ohne Fehler beendet (Exitcode 0).")
            : (DiagnosticResultStatus.Warnung, $"Die Prüfung wurde mit Exitcode {exitCode} beendet.");
        // Depending on the status, the summary is also the only warning or error text. The log
        // keeps at most the last 15 output lines, each filed under the command's first word such
        // as sfc, followed by the rating line.
        return new DiagnosticAreaResult
        {
            Title = title,
            StartTime = startTime,
            EndTime = DateTime.Now,
            Status = status,
            Summary = summary,
            TechnicalDetails = string.Join(Environment.NewLine, lines),
            Metrics = [Metric("Befehl", command), Metric("Exitcode", exitCode.ToString(CultureInfo.InvariantCulture), exitCode == 0 ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung), Metric("Ergebnis", summary, status)],
            Warnings = status == DiagnosticResultStatus.Warnung ? [summary] : [],
            Errors = status == DiagnosticResultStatus.Kritisch ? [summary] : [],
            Recommendations = outcome.Recommendation is null ? [] : [outcome.Recommendation],
            LogEntries = lines.TakeLast(15).Select(line => Log(command.Split(' ')[0], line, DiagnosticResultStatus.NichtVollstaendigBewertbar)).Append(Log("Ergebnis", summary, status)).ToArray()
        };
    }

    /// <summary>
    /// Shared by RunAsync and RunSystemCommandAsync for a cancelled run; it carries no metrics,
    /// only the cancel log entry.
    /// </summary>
    private static DiagnosticAreaResult Cancelled(string title, DateTime startTime) => new()
    {
        Title = title,
        StartTime = startTime,
        EndTime = DateTime.Now,
        Status = DiagnosticResultStatus.Abgebrochen,
        Summary = "Die Diagnose wurde abgebrochen.",
        LogEntries = [Log("Abbruch", "Die Diagnose wurde vom Benutzer abgebrochen.", DiagnosticResultStatus.Abgebrochen)]
    };

    /// <summary>
    /// A null progress sink is allowed; nothing is reported then, as in a scan.
    /// </summary>
    private static void Report(IProgress<AdditionalDiagnosticProgress>? progress, double percent, string phase, string detail) =>
        progress?.Report(new AdditionalDiagnosticProgress { Percent = percent, Phase = phase, Detail = detail });

    /// <summary>
    /// A metric without a status is information only (grey, "Info"); status texts and colours are
    /// the log entry's.
    /// </summary>
    private static DiagnosticMetric Metric(string name, string value, DiagnosticResultStatus? status = null) => new()
    {
        Name = name,
        Value = string.IsNullOrWhiteSpace(value) ? "n. v." : value,
        Status = status ?? DiagnosticResultStatus.NichtVollstaendigBewertbar,
        StatusText = new DiagnosticLogEntry { Status = status ?? DiagnosticResultStatus.NichtVollstaendigBewertbar }.StatusText
    };

    private static DiagnosticLogEntry Log(string category, string message, DiagnosticResultStatus status) =>
        new() { Category = category, Message = message, Status = status };

    /// <summary>
    /// HealthText and AccentBrush come from a log entry with the same status, so a device card uses
    /// the same wording and colour as the log for that status; statusText is shown as given.
    /// </summary>
    private static AdditionalDiagnosticDevice Device(
        string name,
        string subtitle,
        string detail,
        DiagnosticResultStatus status,
        string statusText,
        string technicalId = "",
        string? iconPathData = null,
        IReadOnlyList<AdditionalDiagnosticBadge>? badges = null)
    {
        var entry = new DiagnosticLogEntry { Status = status };
        return new AdditionalDiagnosticDevice
        {
            Name = name,
            Subtitle = subtitle,
            DetailText = detail,
            TechnicalId = technicalId,
            StatusText = statusText,
            HealthText = entry.StatusText,
            AccentBrush = entry.AccentBrush,
            IconPathData = iconPathData ?? DefaultDeviceIcon,
            Badges = badges ?? []
        };
    }

    /// <summary>
    /// What one area yielded; the status follows the lists unless an override is set.
    /// </summary>
    private sealed class AreaFindings
    {
        public List<AdditionalDiagnosticDevice> Devices { get; } = [];
        public List<DiagnosticMetric> Metrics { get; } = [];
        public List<string> Warnings { get; } = [];
        public List<string> Errors { get; } = [];
        public List<string> Recommendations { get; } = [];
        public List<DiagnosticLogEntry> Log { get; } = [];
        public string Summary { get; set; } = string.Empty;
        public string Notice { get; set; } = string.Empty;
        public string TechnicalDetails { get; set; } = string.Empty;
        /// <summary>
        /// Only consulted when there are no errors and no warnings.
        /// </summary>
        public bool Incomplete { get; set; }
        /// <summary>
        /// When set, it replaces the status derived from the lists; the report area uses it to
        /// follow the stored area statuses.
        /// </summary>
        public DiagnosticResultStatus? StatusOverride { get; set; }

        /// <summary>
        /// Errors outrank warnings, and warnings outrank Incomplete; findings with one warning and
        /// Incomplete set rate Warnung.
        /// </summary>
        public DiagnosticResultStatus Status => StatusOverride
            ?? (Errors.Count > 0 ? DiagnosticResultStatus.Kritisch
                : Warnings.Count > 0 ? DiagnosticResultStatus.Warnung
                : Incomplete ? DiagnosticResultStatus.NichtVollstaendigBewertbar
                : DiagnosticResultStatus.Bestanden);

        /// <summary>
        /// Turns the findings into a DiagnosticAreaResult. The summary is the collector's summary
        /// followed by a verdict for the status. For any status other than the three rated ones,
        /// the verdict is the notice, or a generic sentence when the notice is empty.
        /// </summary>
        public DiagnosticAreaResult ToResult(string title, DateTime startTime)
        {
            var status = Status;
            var verdict = status switch
            {
                DiagnosticResultStatus.Bestanden => "Keine Auffälligkeiten gefunden.",
                DiagnosticResultStatus.Warnung => "Es gibt Auffälligkeiten, die geprüft werden sollten.",
                DiagnosticResultStatus.Kritisch => "Es wurden kritische Befunde gefunden.",
                _ => string.IsNullOrWhiteSpace(Notice) ? "Nicht alle Werte waren bewertbar." : Notice
            };
            // A copy is extended, so the findings' own log stays unchanged. Each warning and error
            // is appended after the collector's entries and so appears both in its own list and in
            // the log.
            var log = Log.ToList();
            log.AddRange(Warnings.Select(warning => new DiagnosticLogEntry { Category = "Warnung", Message = warning, Status = DiagnosticResultStatus.Warnung }));
            log.AddRange(Errors.Select(error => new DiagnosticLogEntry { Category = "Fehler", Message = error, Status = DiagnosticResultStatus.Kritisch }));
            // The summary is trimmed so an empty collector summary leaves no leading space;
            // recommendations are deduplicated by exact text.
            return new DiagnosticAreaResult
            {
                Title = title,
                StartTime = startTime,
                EndTime = DateTime.Now,
                Status = status,
                Summary = $"{Summary} {verdict}".Trim(),
                TechnicalDetails = TechnicalDetails,
                Metrics = Metrics.ToArray(),
                Warnings = Warnings.ToArray(),
                Errors = Errors.ToArray(),
                Recommendations = Recommendations.Distinct().ToArray(),
                LogEntries = log
            };
        }
    }
}
