/*
 * Builds the Mainboard result record from the view model's mainboard collections and status texts,
 * translates German mainboard texts into English when English is the active language, and keeps
 * the CPU stress-test run state and Mandelbrot preview. BuildMainboardDiagnosticResult calls
 * DetermineMainboardResultStatus first, then maps each item's own status with MapMainboardStatus
 * and attaches the text from BuildMainboardTechnicalDetails. On the CPU side, ResetRunState zeroes
 * the private accumulators that UpdateLiveMetrics later adds to, so a reset has to come before the
 * first update of a run. Stress-test errors are moved onto the status timer's dispatcher before
 * they touch bound properties.
 */
using RenlaTo.Services.Diagnostics;
using RenlaTo.Services.Diagnostics.Audio;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Diagnostics.Mainboard;
using RenlaTo.Services.Diagnostics.Network;
using RenlaTo.Services.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RenlaTo.ViewModels;

public sealed partial class DiagnosticsViewModel : BaseViewModel
{
    /// <summary>
    /// Translates by chained case-insensitive substring replacement, so the order of the calls
    /// matters: longer phrases come before the shorter words they contain. For example,
    /// "Board-Hersteller: X" becomes "Board manufacturer: X"; if "Hersteller" ran first, the result
    /// would be "Board-Manufacturer: X" and the longer rule would no longer match. In the same way,
    /// "UEFI aktiv" and "Live-Diagnose aktiv" must come before the bare "Aktiv" rule.
    /// </summary>
    private static string LocalizeMainboardText(string text)
    {
        // Null, empty or whitespace text, and any language other than "English", is returned
        // unchanged.
        if (string.IsNullOrWhiteSpace(text) || LocalizationManager.CurrentLanguage != "English")
        {
            return text;
        }

        return text
            .Replace("Mainboard wird gelesen", "Reading mainboard", StringComparison.OrdinalIgnoreCase)
            .Replace("Nicht vorhanden", "Not available", StringComparison.OrdinalIgnoreCase)
            .Replace("Bereit", "Ready", StringComparison.OrdinalIgnoreCase)
            .Replace("Live-Diagnose aktiv", "Live diagnostics active", StringComparison.OrdinalIgnoreCase)
            .Replace("Live-Polling", "Live polling", StringComparison.OrdinalIgnoreCase)
            .Replace("Noch keine Live-Diagnose gestartet.", "No live diagnostics started yet.", StringComparison.OrdinalIgnoreCase)
            .Replace("Systemhersteller", "System manufacturer", StringComparison.OrdinalIgnoreCase)
            .Replace("Board-Hersteller", "Board manufacturer", StringComparison.OrdinalIgnoreCase)
            .Replace("Hersteller", "Manufacturer", StringComparison.OrdinalIgnoreCase)
            .Replace("Board-Modell", "Board model", StringComparison.OrdinalIgnoreCase)
            .Replace("Modell", "Model", StringComparison.OrdinalIgnoreCase)
            .Replace("BIOS-Datum", "BIOS date", StringComparison.OrdinalIgnoreCase)
            .Replace("BIOS-Kennung", "BIOS identifier", StringComparison.OrdinalIgnoreCase)
            .Replace("Chipsatz Temperatur", "Chipset temperature", StringComparison.OrdinalIgnoreCase)
            .Replace("Chip\u00ADsatz", "Chipset", StringComparison.OrdinalIgnoreCase)
            .Replace("Chipsatz", "Chipset", StringComparison.OrdinalIgnoreCase)
            .Replace("TPM Status", "TPM status", StringComparison.OrdinalIgnoreCase)
            .Replace("Secure Boot Status", "Secure Boot status", StringComparison.OrdinalIgnoreCase)
            .Replace("Bootmodus", "Boot mode", StringComparison.OrdinalIgnoreCase)
            .Replace("UEFI aktiv", "UEFI active", StringComparison.OrdinalIgnoreCase)
            .Replace("Über Windows nicht auslesbar", "Not readable through Windows", StringComparison.OrdinalIgnoreCase)
            .Replace("Aktiv", "Active", StringComparison.OrdinalIgnoreCase)
            .Replace("CPU Temperatur", "CPU temperature", StringComparison.OrdinalIgnoreCase)
            .Replace("Mainboard Temperatur", "Mainboard temperature", StringComparison.OrdinalIgnoreCase)
            .Replace("VRM Temperatur", "VRM temperature", StringComparison.OrdinalIgnoreCase)
            .Replace("Lüfterdrehzahlen", "Fan speeds", StringComparison.OrdinalIgnoreCase)
            .Replace("Spannungen", "Voltages", StringComparison.OrdinalIgnoreCase)
            .Replace("Vom Board nicht gemeldet", "Not reported by board", StringComparison.OrdinalIgnoreCase)
            .Replace("Mainboard-Sensor", "Mainboard sensor", StringComparison.OrdinalIgnoreCase)
            .Replace("Keine plausiblen Rail-Sensoren gemeldet", "No plausible rail sensors reported", StringComparison.OrdinalIgnoreCase)
            .Replace("Auslesen nicht möglich", "Readout unavailable", StringComparison.OrdinalIgnoreCase)
            .Replace("Auslesen prüfen", "Check readout", StringComparison.OrdinalIgnoreCase)
            .Replace("Sensorwert unplausibel", "Sensor value implausible", StringComparison.OrdinalIgnoreCase)
            .Replace("Board-Sensor, keine ATX-Toleranz", "Board sensor, no ATX tolerance", StringComparison.OrdinalIgnoreCase)
            .Replace("zuletzt erkannt", "last detected", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Clears the target and adds the items in source order, so bound views see one reset followed
    /// by one add per item.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();

        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// The status is fixed first and then drives the warning, error, recommendation and summary
    /// text. Metrics list fixed run figures first, followed by one metric per information,
    /// firmware, sensor, voltage, bus and step item, each rated by its own mapped status.
    /// </summary>
    private DiagnosticAreaResult BuildMainboardDiagnosticResult()
    {
        var status = DetermineMainboardResultStatus();
        var warnings = new List<string>();
        var errors = new List<string>();
        var recommendations = new List<string>();

        // Take(12) runs before Distinct, so duplicate messages use up slots. Two identical warning
        // entries count twice toward the 12 but leave a single line in Warnings.
        foreach (var entry in MainboardLogEntries.Where(entry => entry.Status == MainboardDiagnosticStatus.Warning).Take(12))
        {
            warnings.Add(entry.Type + ": " + entry.Message);
        }

        foreach (var entry in MainboardLogEntries.Where(entry => entry.Status == MainboardDiagnosticStatus.Critical).Take(12))
        {
            errors.Add(entry.Type + ": " + entry.Message);
        }

        // NichtVollstaendigBewertbar has no branch of its own here, so it gets the generic
        // recommendation to repeat the test under load.
        if (status == DiagnosticResultStatus.Abgebrochen)
        {
            warnings.Add("Die Mainboard-Diagnose wurde vor der geplanten Dauer beendet.");
            recommendations.Add("Diagnose vollständig durchlaufen lassen, wenn Bus- und Sensorstabilität bewertet werden soll.");
        }
        else if (status == DiagnosticResultStatus.Kritisch)
        {
            recommendations.Add("Auffällige Sensor-, Spannungs- oder Busmeldungen mit Ereignisprotokoll und Hardwarezustand abgleichen.");
        }
        else if (status == DiagnosticResultStatus.Warnung)
        {
            recommendations.Add("Hinweise beobachten und den Test bei reproduzierbaren Problemen erneut ausführen.");
        }
        else
        {
            recommendations.Add("Bei sporadischen Fehlern den Test unter CPU- oder GPU-Last wiederholen.");
        }

        var metrics = new List<DiagnosticMetric>
        {
            Metric("Mainboard", MainboardHeaderTitle, status),
            Metric("BIOS", MainboardHeaderSubtitle, DiagnosticResultStatus.Bestanden),
            Metric("Status", MainboardStatusText, status),
            Metric("Geplante Dauer", MainboardDurationText, DiagnosticResultStatus.Bestanden),
            Metric("Laufzeit", MainboardElapsedTimeText, DiagnosticResultStatus.Bestanden),
            Metric("Restzeit", MainboardRemainingTimeText, DiagnosticResultStatus.Bestanden),
            Metric("Fortschritt", $"{MainboardProgressPercent:0}%", DiagnosticResultStatus.Bestanden),
            Metric("Polling", MainboardPollingLatencyText, DiagnosticResultStatus.Bestanden),
            Metric("Kommunikationsfehler", MainboardCommunicationErrorText, ParseIntText(MainboardCommunicationErrorText) > 0 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden),
            Metric("Timeouts", MainboardTimeoutText, ParseIntText(MainboardTimeoutText) > 0 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden),
            Metric("Intervall", "2 Sekunden", DiagnosticResultStatus.Bestanden)
        };

        metrics.AddRange(MainboardInformationItems.Select(item => Metric(item.Name, item.Value, MapMainboardStatus(item.Status))));
        metrics.AddRange(MainboardFirmwareItems.Select(item => Metric("Firmware: " + item.Name, item.Value, MapMainboardStatus(item.Status))));
        metrics.AddRange(MainboardSensorItems.Select(item => Metric("Sensor: " + item.Name, $"{item.ValueText} | {item.Source} | {item.ResponseTimeText}", MapMainboardStatus(item.Status))));
        metrics.AddRange(MainboardVoltageItems.Select(item => Metric("Spannung: " + item.Name, item.ValueText + " | " + item.RangeText, MapMainboardStatus(item.Status))));
        metrics.AddRange(MainboardBusItems.Select(item => Metric("Bus: " + item.Name, $"{item.DeviceCountText} | Antwort {item.LastResponseText} | Fehler {item.ErrorCountText} | {item.Details}", MapMainboardStatus(item.Status))));
        metrics.AddRange(MainboardDiagnosticSteps.Select(item => Metric("Schritt: " + item.Name, item.Detail, MapMainboardStatus(item.Status))));

        // Log entries are emitted in the reverse of the collection's order, with each entry's
        // status translated into the shared result scale.
        var logEntries = MainboardLogEntries
            .Reverse()
            .Select(entry => new DiagnosticLogEntry
            {
                Timestamp = entry.Timestamp,
                Category = entry.Type,
                Message = entry.Message,
                Status = MapMainboardStatus(entry.Status)
            })
            .ToArray();

        // Warnung and NichtVollstaendigBewertbar both fall to the last arm and share the "mit
        // Hinweisen" summary.
        var summary = status switch
        {
            DiagnosticResultStatus.Bestanden => $"Mainboard-Diagnose abgeschlossen. Laufzeit {MainboardElapsedTimeText}, Kommunikationsfehler {MainboardCommunicationErrorText}, Timeouts {MainboardTimeoutText}.",
            DiagnosticResultStatus.Abgebrochen => $"Mainboard-Diagnose gestoppt. Laufzeit {MainboardElapsedTimeText}, Restzeit {MainboardRemainingTimeText}.",
            DiagnosticResultStatus.Kritisch => "Mainboard-Diagnose mit kritischen Hinweisen abgeschlossen. Laufzeit " + MainboardElapsedTimeText + ".",
            _ => "Mainboard-Diagnose mit Hinweisen abgeschlossen. Laufzeit " + MainboardElapsedTimeText + ".",
        };

        return new DiagnosticAreaResult
        {
            Title = "Mainboard",
            StartTime = _mainboardRunStartedAt == default ? DateTime.Now : _mainboardRunStartedAt,
            EndTime = DateTime.Now,
            Status = status,
            Summary = summary,
            TechnicalDetails = BuildMainboardTechnicalDetails(),
            Metrics = metrics,
            Warnings = warnings.Distinct().ToArray(),
            Errors = errors.Distinct().ToArray(),
            Recommendations = recommendations.Distinct().ToArray(),
            LogEntries = logEntries
        };
    }

    /// <summary>
    /// The order of the checks sets precedence: critical beats aborted, aborted beats warning, and
    /// warning beats incomplete. For example, a run stopped with 30 s left that also has a Critical
    /// log entry is rated Kritisch, not Abgebrochen. A finished run whose timeout text is "3" and
    /// that has no warnings is rated NichtVollstaendigBewertbar.
    /// </summary>
    private DiagnosticResultStatus DetermineMainboardResultStatus()
    {
        // A status text containing "fehlgeschlagen" in any casing is enough to make the result
        // critical.
        if (MainboardStatusText.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase) ||
            MainboardDiagnosticSteps.Any(item => item.Status == MainboardDiagnosticStatus.Critical) ||
            MainboardLogEntries.Any(item => item.Status == MainboardDiagnosticStatus.Critical))
        {
            return DiagnosticResultStatus.Kritisch;
        }

        // A run counts as aborted only if the duration flag is unset and time still remains. If
        // the remaining time is zero, the run is not treated as aborted, even when the flag was
        // never set.
        if (!_mainboardDurationReached && MainboardRemainingTime > TimeSpan.Zero)
        {
            return DiagnosticResultStatus.Abgebrochen;
        }

        if (MainboardDiagnosticSteps.Any(item => item.Status == MainboardDiagnosticStatus.Warning) ||
            MainboardLogEntries.Any(item => item.Status == MainboardDiagnosticStatus.Warning))
        {
            return DiagnosticResultStatus.Warnung;
        }

        if (ParseIntText(MainboardCommunicationErrorText) > 0 ||
            ParseIntText(MainboardTimeoutText) > 0 ||
            MainboardDiagnosticSteps.Any(item => item.Status == MainboardDiagnosticStatus.ReadIssue) ||
            MainboardLogEntries.Any(item => item.Status == MainboardDiagnosticStatus.ReadIssue))
        {
            return DiagnosticResultStatus.NichtVollstaendigBewertbar;
        }

        return DiagnosticResultStatus.Bestanden;
    }

    /// <summary>
    /// ReadIssue and Unavailable both map to "not fully assessable". Every other value, including
    /// any value not listed, maps to Bestanden.
    /// </summary>
    private static DiagnosticResultStatus MapMainboardStatus(MainboardDiagnosticStatus status)
    {
        return status switch
        {
            MainboardDiagnosticStatus.Critical => DiagnosticResultStatus.Kritisch,
            MainboardDiagnosticStatus.Warning => DiagnosticResultStatus.Warnung,
            MainboardDiagnosticStatus.ReadIssue => DiagnosticResultStatus.NichtVollstaendigBewertbar,
            MainboardDiagnosticStatus.Unavailable => DiagnosticResultStatus.NichtVollstaendigBewertbar,
            _ => DiagnosticResultStatus.Bestanden
        };
    }

    /// <summary>
    /// Writes the header figures one per line, then a blank line, then one protocol line per log
    /// entry in the reverse of the collection's order.
    /// </summary>
    private string BuildMainboardTechnicalDetails()
    {
        var builder = new StringBuilder();
        builder.AppendLine(MainboardHeaderTitle);
        builder.AppendLine(MainboardHeaderSubtitle);
        builder.AppendLine($"Status: {MainboardStatusText}");
        builder.AppendLine($"Laufzeit: {MainboardElapsedTimeText}");
        builder.AppendLine($"Restzeit: {MainboardRemainingTimeText}");
        builder.AppendLine($"Polling: {MainboardPollingLatencyText}");
        builder.AppendLine($"Kommunikationsfehler: {MainboardCommunicationErrorText}");
        builder.AppendLine($"Timeouts: {MainboardTimeoutText}");
        builder.AppendLine();
        builder.AppendLine("Protokoll:");
        foreach (var entry in MainboardLogEntries.Reverse())
        {
            builder.AppendLine($"{entry.TimeText} [{entry.StatusText}] {entry.Type}: {entry.Message}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Strips '.' and ',' before parsing so that grouped numbers still parse; for example, "1.234"
    /// and "1,234" both give 1234. Null, empty or non-numeric text such as "n/a" yields 0.
    /// </summary>
    private static int ParseIntText(string? text)
    {
        var sanitized = (text ?? string.Empty)
            .Replace(".", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .Trim();

        return int.TryParse(sanitized, out var value) ? value : 0;
    }

    private void OnStressTestError(Exception exception)
    {
        // The callback is raised from outside the dispatcher's context, so the updates are queued
        // onto the status timer's dispatcher and not awaited. The discard drops the operation
        // handle.
        _ = _statusTimer.Dispatcher.InvokeAsync(() =>
        {
            // Marks the run as having had errors. ResetRunState clears this flag again at the
            // start of the next run.
            _runHadErrors = true;
            ErrorCount++;
            LastError = exception.Message;
            ResultStatusText = "Problem erkannt";
            ResultForeground = "#FF4D78";
            ResultSummary = BuildRunSummary($"Aktueller Fehler: {exception.Message}");
            AddLog("Fehler", exception.Message, "#FF4D78");
        });
    }

    private void ResetRunState(CpuStressTestOption option)
    {
        LastError = string.Empty;
        TotalIterations = 0;
        IterationsPerSecond = 0;
        CpuUsagePercent = 0;
        AverageCpuUsagePercent = 0;
        PeakCpuUsagePercent = 0;
        RunProgressPercent = 0;
        ErrorCount = 0;
        ElapsedTime = TimeSpan.Zero;
        // A duration of zero or less gives zero remaining time; otherwise the full duration
        // remains at the start.
        RemainingTime = DurationSeconds <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(DurationSeconds);
        _lastIterationsSample = 0;
        _cpuUsageSamples = 0;
        _cpuUsageSum = 0;
        // Resetting this makes the first live log line appear once elapsed time reaches 10 s.
        _lastDiagnosticLogAt = TimeSpan.Zero;
        _runHadErrors = false;
        SelectedCpuTestName = option.Name;
        ResultStatusText = LocalizationManager.Text("DiagCpu.Running");
        ResultSummary = LocalizationManager.Text("DiagCpu.RunningSummary");
        ResultForeground = "#17D8FF";
        ActiveTestIconPathData = option.IconPathData;
        ActiveTestAccentBrush = option.AccentBrush;
        LogEntries.Clear();
        foreach (var test in CpuStressTests)
        {
            // Only the instance passed in is marked active. The match is by reference, so another
            // option object with the same name stays inactive.
            test.IsActive = ReferenceEquals(test, option);
        }
    }

    private void UpdateLiveMetrics()
    {
        ElapsedTime = _runStopwatch.Elapsed;
        CpuUsagePercent = _stressTestManager.CpuUsagePercent;
        // The peak is updated on every tick, even while no test is running; only the average below
        // is limited to running ticks.
        PeakCpuUsagePercent = Math.Max(PeakCpuUsagePercent, CpuUsagePercent);
        if (IsStressTestRunning)
        {
            _cpuUsageSamples++;
            _cpuUsageSum += CpuUsagePercent;
            // The average is a running mean over running ticks only. For example, samples of 80
            // and 100 give a sum of 180 over 2 samples, so the average is 90.
            AverageCpuUsagePercent = _cpuUsageSum / _cpuUsageSamples;
        }

        if (DurationSeconds > 0)
        {
            var total = TimeSpan.FromSeconds(DurationSeconds);
            RemainingTime = total > ElapsedTime ? total - ElapsedTime : TimeSpan.Zero;
            // With DurationSeconds = 60 and 15 s elapsed, progress is 25% and 45 s remain. Past
            // the duration, progress is capped at 100 and the remaining time stays at zero instead
            // of going negative.
            RunProgressPercent = Math.Min(100, ElapsedTime.TotalSeconds / DurationSeconds * 100);
        }
        else
        {
            RemainingTime = TimeSpan.Zero;
            RunProgressPercent = 0;
        }

        var iterations = TotalIterations;
        var delta = iterations - _lastIterationsSample;
        _lastIterationsSample = iterations;
        // The rate is the iteration delta since the previous tick divided by the timer interval.
        // For example, 50,000 more iterations over a 0.5 s interval give 100,000/s. A negative
        // delta, as after a counter reset, is clamped to 0.
        IterationsPerSecond = Math.Max(0, delta / _statusTimer.Interval.TotalSeconds);
        // The live summary is logged at most once per 10 s of elapsed run time, measured from the
        // last logged point rather than from wall-clock ticks.
        if (IsStressTestRunning && ElapsedTime - _lastDiagnosticLogAt >= TimeSpan.FromSeconds(10))
        {
            _lastDiagnosticLogAt = ElapsedTime;
            AddLog("Live", $"CPU {CpuUsagePercentText}, Ø {AverageCpuUsagePercentText}, Peak {PeakCpuUsagePercentText}, {IterationsPerSecond:N0} Iterationen/s.", "#A8B9D8");
        }
    }

    private void StartMandelbrotPreview()
    {
        // Any earlier preview is cancelled first, so the fields always refer to the newest render
        // loop.
        StopMandelbrotPreview();
        _mandelbrotPreviewCancellation = new CancellationTokenSource();
        // This run's token source is kept in a local, so the finally block disposes it even after
        // Stop or a later Start has replaced the field; it does so only once Stop has cancelled it.
        var cancellation = _mandelbrotPreviewCancellation;
        IsMandelbrotPreviewVisible = true;
        MandelbrotFps = 0;
        AddLog("Preview", "Mandelbrot Live-Ansicht gestartet.", "#FFBD45");
        var token = cancellation.Token;
        // The render loop runs on a pool thread, so it does not block the UI thread. A
        // cancellation exception is swallowed only when this run's own token was cancelled.
        _mandelbrotPreviewTask = Task.Run(async () =>
        {
            try
            {
                await RenderMandelbrotPreviewAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            finally
            {
                // A loop that ended on its own leaves the source to Stop, which still cancels it.
                if (token.IsCancellationRequested) cancellation.Dispose();
            }
        });
    }

    private void StopMandelbrotPreview()
    {
        // Stop only signals cancellation and does not wait for the render task. The task disposes
        // its own token source once it finishes after this cancel.
        _mandelbrotPreviewCancellation?.Cancel();
        // Clearing the fields makes a repeated Stop a no-op, and it keeps a later Start from
        // cancelling a source that has already been handed off.
        _mandelbrotPreviewCancellation = null;
        _mandelbrotPreviewTask = null;
        IsMandelbrotPreviewVisible = false;
        MandelbrotFps = 0;
    }
}
