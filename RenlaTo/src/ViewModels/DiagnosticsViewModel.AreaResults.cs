/*
 * Converts the raw results of the RAM, GPU, drive and network tests into the shared
 * DiagnosticAreaResult shape, with a status, warnings, errors, recommendations, display metrics,
 * technical details and log entries. Each builder first maps the module's own status to
 * DiagnosticResultStatus, then may lower a passing status to NichtVollstaendigBewertbar when only
 * part of the hardware or test modules was covered. It then collects the text lists and metric
 * rows through the shared Metric, FormatBytes and FormatTemperature helpers. The RAM builder takes
 * a caller-supplied start time. The other three derive the start by subtracting the reported
 * duration from the current time, and all four stamp the end with DateTime.Now at build time.
 */
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Diagnostics.Drives;
using RenlaTo.Services.Diagnostics.Gpu;
using RenlaTo.Services.Diagnostics.Memory;
using RenlaTo.Services.Diagnostics.Network;

namespace RenlaTo.ViewModels
{
    /// <summary>
    /// Diagnosebereich mit eigenständigen Prüfmodulen.
    /// </summary>
    public sealed partial class DiagnosticsViewModel : BaseViewModel
    {
        /// <summary>
        /// Builds the RAM area entry from a finished RAM test, the mode it ran in and the time it
        /// started; a default startedAt makes the start time get derived from the duration.
        /// </summary>
        private DiagnosticAreaResult BuildRamDiagnosticAreaResult(
            RamTestResult result,
            RamTestMode mode,
            DateTime startedAt)
        {
            // The checks run in a fixed order, so the first match wins: a cancelled run is
            // Abgebrochen even if it also found errors, and a memory shortage is Warnung even if
            // ErrorCount is above zero. Only a run that is neither cancelled nor short of memory
            // and has zero errors can reach Bestanden, and only when Passed is true.
            DiagnosticResultStatus status;

            if (result is null)
                status = DiagnosticResultStatus.Warnung;
            else if (result.Cancelled)
                status = DiagnosticResultStatus.Abgebrochen;
            else if (result.InsufficientMemory)
                status = DiagnosticResultStatus.Warnung;
            else if (result.ErrorCount > 0)
                status = DiagnosticResultStatus.Kritisch;
            else if (result.Passed)
                status = DiagnosticResultStatus.Bestanden;
            else
                status = DiagnosticResultStatus.Warnung;

            // The three lists are filled independently of the status chain, so a cancelled run
            // with errors gets both the cancellation warning and the error line.
            List<string> warnings = [];
            List<string> errors = [];
            List<string> recommendations = [];

            if (result.InsufficientMemory)
                warnings.Add("Der RAM-Test konnte keinen ausreichend großen sicheren Testbereich reservieren.");

            if (result.Cancelled)
                warnings.Add("Der RAM-Test wurde vorzeitig beendet.");

            // Exactly one recommendation is added: the retest-and-check-hardware advice when
            // errors exist, otherwise the advice to try a heavier mode.
            if (result.ErrorCount > 0)
            {
                errors.Add($"{result.ErrorCount:N0} Speicherabweichungen wurden gefunden.");
                recommendations.Add("RAM-Test wiederholen und bei erneuten Fehlern XMP/EXPO, Takt, Spannung und einzelne Module prüfen.");
            }
            else
            {
                recommendations.Add("Bei sporadischen Systemfehlern den Intensiv- oder Extreme-Modus nach ausreichender Datensicherung ausführen.");
            }

            // Installed and free memory are read live from the service at report time, not taken
            // from the test result, so the free value reflects the moment the report is built.
            long installed = _ramTestService.GetTotalPhysicalMemoryBytes();
            long available = _ramTestService.GetAvailablePhysicalMemoryBytes();

            // Only the Modus row carries the overall status; the other rows get their own status
            // from a single field each. The tested-area row prefers TotalWorkBytes and falls back
            // to TestedBytes only when TotalWorkBytes is zero or less, and it is marked Warnung
            // only when both are zero or less.
            var metrics = new List<DiagnosticMetric>
            {
                Metric("Modus", mode.ToString(), status),
                Metric("Installierter RAM", FormatBytes(installed), DiagnosticResultStatus.Bestanden),
                Metric("Freier RAM beim Bericht", FormatBytes(available), DiagnosticResultStatus.Bestanden),
                Metric(
                    "Getesteter Bereich",
                    FormatBytes(result.TotalWorkBytes > 0 ? result.TotalWorkBytes : result.TestedBytes),
                    result.TestedBytes > 0 || result.TotalWorkBytes > 0
                        ? DiagnosticResultStatus.Bestanden
                        : DiagnosticResultStatus.Warnung),
                Metric("Dauer", result.Duration.ToString(@"hh\:mm\:ss"), DiagnosticResultStatus.Bestanden),
                Metric("Fehler", result.ErrorCount.ToString("N0"), result.ErrorCount > 0 ? DiagnosticResultStatus.Kritisch : DiagnosticResultStatus.Bestanden),
                Metric("Abgebrochen", result.Cancelled ? "Ja" : "Nein", result.Cancelled ? DiagnosticResultStatus.Abgebrochen : DiagnosticResultStatus.Bestanden),
                Metric("Speicherreservierung", result.InsufficientMemory ? "Nicht ausreichend" : "OK", result.InsufficientMemory ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden)
            };

            // At most the first 80 recorded memory errors become log entries, so a run with 5,000
            // errors still yields 80 entries while ErrorCount reports the full number.
            DiagnosticLogEntry[] logEntries = result.Errors
                .Take(80)
                .Select(error => new DiagnosticLogEntry
                {
                    Timestamp = error.Timestamp,
                    Category = "Speicherfehler",
                    Message = $"Offset {error.OffsetText}, Muster {error.PatternName}, erwartet {error.ExpectedText}, gelesen {error.ActualText}",
                    Status = DiagnosticResultStatus.Kritisch
                })
                .ToArray();

            // A plain-text block with one field per line, built directly here rather than from the
            // metrics list as the other areas do.
            string technicalDetails = string.Join(Environment.NewLine,
            [
                $"Modus: {mode}",
                $"Installierter RAM: {FormatBytes(installed)}",
                $"Getesteter Bereich: {FormatBytes(result.TotalWorkBytes > 0 ? result.TotalWorkBytes : result.TestedBytes)}",
                $"Dauer: {result.Duration:hh\\:mm\\:ss}",
                $"Fehler: {result.ErrorCount:N0}",
                $"Zusammenfassung: {result.Summary}"
            ]);

            // With startedAt left at its default and a duration of five minutes, the start is set
            // five minutes before the build time; EndTime is always the build time, not the actual
            // end of the test.
            return new DiagnosticAreaResult
            {
                Title = "RAM Speicher",
                StartTime = startedAt == default ? DateTime.Now - result.Duration : startedAt,
                EndTime = DateTime.Now,
                Status = status,
                Summary = RamResultSummary,
                TechnicalDetails = technicalDetails,
                Metrics = metrics,
                Warnings = warnings,
                Errors = errors,
                Recommendations = recommendations,
                LogEntries = logEntries
            };
        }

        /// <summary>
        /// Builds the GPU area entry; the status comes only from MapGpuStatus plus the
        /// module-coverage rule below, and the later checks add text without changing it.
        /// </summary>
        private DiagnosticAreaResult BuildGpuDiagnosticAreaResult(GpuDiagnosticResult result)
        {
            DiagnosticResultStatus status = MapGpuStatus(result.Status);
            List<string> warnings = [];
            List<string> errors = [];
            List<string> recommendations = [];

            // The list of modules that were run is used both for the coverage check and for the
            // Module and Ausgeführte Module rows.
            IReadOnlyList<string> moduleNames = BuildGpuModuleNames();

            // A pass counts as complete only when every GPU module ran: with 3 of 5 modules a
            // Bestanden result becomes NichtVollstaendigBewertbar, while Warnung or Kritisch
            // results are left as they are.
            if (status == DiagnosticResultStatus.Bestanden && moduleNames.Count < FullGpuModuleCount)
            {
                status = DiagnosticResultStatus.NichtVollstaendigBewertbar;
                warnings.Add("Es wurden nicht alle GPU-Testmodule ausgeführt.");
                recommendations.Add("Alle GPU-Testmodule aktivieren, bevor der GPU-Bereich als vollständig bestanden bewertet wird.");
            }

            // A blank or whitespace-only abort reason is ignored.
            if (!string.IsNullOrWhiteSpace(result.AbortReason))
                warnings.Add($"Abbruchgrund: {result.AbortReason}");

            // Either kind of throttling triggers the same warning and cooling advice.
            if (result.ThermalThrottlingDetected || result.GpuLoadThrottlingWasActive)
            {
                warnings.Add("Thermische Drosselung oder GPU-Lastdrosselung wurde erkannt.");
                recommendations.Add("Kühlung, Lüfterkurve und Gehäuse-Airflow prüfen.");
            }

            // These error lines are added whatever the mapped status is, so a Bestanden area can
            // still list errors here.
            if (!result.SystemRemainedResponsive)
                errors.Add("Das System blieb während des GPU-Tests nicht durchgehend responsiv.");

            if (result.VramErrors > 0 || result.ComputeErrors > 0)
            {
                errors.Add($"GPU-Fehler: VRAM {result.VramErrors:N0}, Compute {result.ComputeErrors:N0}.");
                recommendations.Add("GPU-Test erneut ausführen und Treiber, VRAM-Takt sowie Stromversorgung prüfen.");
            }

            // One combined line lists all three stability counters once any of them is non-zero;
            // it adds no recommendation of its own.
            if (result.DeviceLostEvents > 0 || result.TdrDetected || result.SafetyShutdowns > 0)
            {
                errors.Add($"Stabilitätsereignisse: Device-Lost {result.DeviceLostEvents:N0}, TDR {(result.TdrDetected ? "Ja" : "Nein")}, Schutzstopps {result.SafetyShutdowns:N0}.");
            }

            // Guarantees at least one recommendation: this generic retest advice appears only when
            // no earlier rule added one.
            if (recommendations.Count is 0)
                recommendations.Add("Bei Grafikproblemen den Test mit höherer Last oder längerer Laufzeit wiederholen.");

            // The Grafikkarte, Ausgeführte Module and Sicherheit rows carry the final area status;
            // FPS is Warnung only when the average FPS is zero or less, and the error row turns
            // Kritisch when either error counter is above zero.
            var metrics = new List<DiagnosticMetric>
            {
                Metric("Grafikkarte", result.GpuName, status),
                Metric("Treiber", result.DriverVersion, DiagnosticResultStatus.Bestanden),
                Metric("Auflösung", result.ResolutionText, DiagnosticResultStatus.Bestanden),
                Metric("Modus", result.ModeText, DiagnosticResultStatus.Bestanden),
                Metric("Module", string.Join(", ", moduleNames), DiagnosticResultStatus.Bestanden),
                Metric("Ausgeführte Module", $"{moduleNames.Count:N0} / {FullGpuModuleCount:N0}", status),
                Metric("FPS", $"Avg {result.AverageFps:0} | Min {result.MinimumFps:0} | Max {result.MaximumFps:0}", result.AverageFps > 0d ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung),
                Metric("Frametime", $"Avg {result.AverageFrameTimeMs:0.0} ms | Max {result.MaximumFrameTimeMs:0.0} ms", DiagnosticResultStatus.Bestanden),
                Metric("Temperatur", $"GPU {FormatTemperature(result.MaximumGpuTemperature)} | Hotspot {FormatTemperature(result.MaximumHotspotTemperature)} | VRAM {FormatTemperature(result.MaximumVramTemperature)}", DiagnosticResultStatus.Bestanden),
                Metric("VRAM-Nutzung", result.MaximumVramUsageMb is null ? "n. v." : $"{result.MaximumVramUsageMb.Value:N0} MB", DiagnosticResultStatus.Bestanden),
                Metric("Fehler", $"VRAM {result.VramErrors:N0} | Compute {result.ComputeErrors:N0}", result.VramErrors > 0 || result.ComputeErrors > 0 ? DiagnosticResultStatus.Kritisch : DiagnosticResultStatus.Bestanden),
                Metric("PCIe", result.UploadBandwidthMbPerSecond > 0d || result.DownloadBandwidthMbPerSecond > 0d ? $"Upload {result.UploadBandwidthMbPerSecond:N0} MB/s | Download {result.DownloadBandwidthMbPerSecond:N0} MB/s" : "n. v.", DiagnosticResultStatus.Bestanden),
                Metric("Lüfter", result.FanBehavior, DiagnosticResultStatus.Bestanden),
                Metric("Sicherheit", BuildGpuSafetyResultText(result), status),
                Metric("Dauer", result.Duration.ToString(@"hh\:mm\:ss"), DiagnosticResultStatus.Bestanden)
            };

            // The technical details are derived from the finished metrics list, so a row added or
            // renamed above also changes that text.
            return new DiagnosticAreaResult
            {
                Title = "Grafikkarte / GPU",
                StartTime = DateTime.Now - result.Duration,
                EndTime = DateTime.Now,
                Status = status,
                Summary = result.Summary,
                TechnicalDetails = BuildTechnicalDetails(metrics),
                Metrics = metrics,
                Warnings = warnings,
                Errors = errors,
                Recommendations = recommendations,
                LogEntries = result.LogEntries.Select(MapGpuLogEntry).ToArray()
            };
        }

        /// <summary>
        /// Builds the drive area entry for a single drive result, with coverage judged against the
        /// number of drives known to DriveDiagnostics.
        /// </summary>
        private DiagnosticAreaResult BuildDriveDiagnosticAreaResult(DriveDiagnosticResult result)
        {
            DiagnosticResultStatus status = MapDriveStatus(result.Status);
            // The warnings start as a copy of the module's own reasons, so adding to this list
            // leaves the result object unchanged.
            List<string> warnings = result.WarningReasons.ToList();
            List<string> errors = [];
            List<string> recommendations = [];

            // The drive count is floored at 1, so the "1 / n" row never shows zero even when no
            // drives are listed.
            int expectedDrives = Math.Max(1, DriveDiagnostics.Drives.Count);

            // One result always covers exactly one drive, so a pass becomes
            // NichtVollstaendigBewertbar whenever more than one drive is known: with three drives
            // the row reads "1 / 3" and the area is not fully assessable.
            if (status == DiagnosticResultStatus.Bestanden && expectedDrives > 1)
            {
                status = DiagnosticResultStatus.NichtVollstaendigBewertbar;
                warnings.Add("Es wurde nur ein einzelnes Laufwerk geprüft.");
                recommendations.Add("Alle erkannten Laufwerke prüfen, bevor der Laufwerksbereich als vollständig bestanden bewertet wird.");
            }

            // Surface errors and slow blocks add text only; the area status still comes from the
            // module's status and the coverage rule.
            if (result.SurfaceErrors > 0)
            {
                errors.Add($"{result.SurfaceErrors:N0} Oberflächenfehler wurden erkannt.");
            }

            if (result.SlowBlocks > 0)
            {
                warnings.Add($"{result.SlowBlocks:N0} langsame Blöcke wurden erkannt.");
            }

            // This runs after the coverage downgrade, so the data-backup advice goes only to
            // Warnung or Kritisch and not to NichtVollstaendigBewertbar.
            if (status is DiagnosticResultStatus.Warnung or DiagnosticResultStatus.Kritisch)
            {
                recommendations.Add("Wichtige Daten sichern und Laufwerkstest nach Möglichkeit mit SMART- und Oberflächenprüfung wiederholen.");
            }

            // Read, write and access-time rows show "n. v." when the value is zero or less; the
            // Oberfläche row is Kritisch as soon as any surface error was counted.
            var metrics = new List<DiagnosticMetric>
            {
                Metric("Laufwerk", result.DriveName, status),
                Metric("Typ", result.DriveType, DiagnosticResultStatus.Bestanden),
                Metric("Schnittstelle", result.InterfaceText, DiagnosticResultStatus.Bestanden),
                Metric("Dateisystem", result.FileSystemText, DiagnosticResultStatus.Bestanden),
                Metric("Kapazität", result.CapacityText, DiagnosticResultStatus.Bestanden),
                Metric("Freier Speicher", result.FreeSpaceText, DiagnosticResultStatus.Bestanden),
                Metric("Modus", result.Mode.ToString(), DiagnosticResultStatus.Bestanden),
                Metric("Geprüfte Laufwerke", $"1 / {expectedDrives:N0}", status),
                Metric("Lesen", result.AverageReadMbPerSecond > 0d ? $"{result.AverageReadMbPerSecond:N1} MB/s" : "n. v.", DiagnosticResultStatus.Bestanden),
                Metric("Schreiben", result.AverageWriteMbPerSecond > 0d ? $"{result.AverageWriteMbPerSecond:N1} MB/s" : "n. v.", DiagnosticResultStatus.Bestanden),
                Metric("Geschwindigkeit", $"Min {result.MinimumSpeedMbPerSecond:N1} MB/s | Max {result.MaximumSpeedMbPerSecond:N1} MB/s", DiagnosticResultStatus.Bestanden),
                Metric("Zugriffszeit", result.AverageAccessTimeMs > 0d ? $"{result.AverageAccessTimeMs:0.00} ms" : "n. v.", DiagnosticResultStatus.Bestanden),
                Metric("Temperatur", $"{FormatTemperature(result.MinimumTemperatureCelsius)} bis {FormatTemperature(result.MaximumTemperatureCelsius)}", DiagnosticResultStatus.Bestanden),
                Metric("SMART", result.SmartStatusText, DiagnosticResultStatus.Bestanden),
                Metric("Oberfläche", result.SurfaceScanText, result.SurfaceErrors > 0 ? DiagnosticResultStatus.Kritisch : DiagnosticResultStatus.Bestanden),
                Metric("Geprüfte Daten", FormatBytes(result.TestedBytes), DiagnosticResultStatus.Bestanden),
                Metric("Dauer", result.Duration.ToString(@"hh\:mm\:ss"), DiagnosticResultStatus.Bestanden)
            };

            return new DiagnosticAreaResult
            {
                Title = "Laufwerke",
                StartTime = DateTime.Now - result.Duration,
                EndTime = DateTime.Now,
                Status = status,
                Summary = result.Summary,
                TechnicalDetails = BuildTechnicalDetails(metrics),
                Metrics = metrics,
                Warnings = warnings,
                Errors = errors,
                Recommendations = recommendations,
                LogEntries = result.LogEntries.Select(MapDriveLogEntry).ToArray()
            };
        }

        /// <summary>
        /// Builds the network area entry, combining a fixed set of rows with the extra metrics the
        /// network module reports.
        /// </summary>
        private DiagnosticAreaResult BuildNetworkDiagnosticAreaResult(NetworkDiagnosticResult result)
        {
            DiagnosticResultStatus status = MapNetworkStatus(result.Status);
            List<string> warnings = result.WarningReasons.ToList();
            List<string> errors = [];
            List<string> recommendations = [];

            // Only adapters currently marked as up count as testable, and the count is floored at
            // 1.
            int expectedAdapters = Math.Max(
                1,
                NetworkDiagnostics.Adapters.Count(adapter => adapter.IsUp));
            // The checked count is parsed from the module's own "Geprüfte Adapter" metric, raised
            // to at least 1 and capped at the expected count. For example, with 3 adapters up and
            // a parsed value of 2 the row reads "2 / 3"; a parsed value of 0 becomes 1, and 5
            // becomes 3.
            int checkedAdapters = Math.Min(
                expectedAdapters,
                Math.Max(1, ParseCoverageCompleted(result.Metrics, "Geprüfte Adapter")));

            // A pass is downgraded only when fewer adapters were checked than are up; because of
            // the cap above, reporting more than expected never triggers it.
            if (status == DiagnosticResultStatus.Bestanden && checkedAdapters < expectedAdapters)
            {
                status = DiagnosticResultStatus.NichtVollstaendigBewertbar;
                warnings.Add("Es wurden nicht alle testbaren Netzwerkadapter geprüft.");
                recommendations.Add("Alle testbaren Netzwerkadapter prüfen, bevor der Netzwerkbereich als vollständig bestanden bewertet wird.");
            }

            // Any loss above zero warns; the value shows at most one decimal, so 12.0 appears as
            // "12".
            if (result.PacketLossPercent > 0d)
                warnings.Add($"Paketverlust: {result.PacketLossPercent:0.#} %.");

            // The error line follows only from a Kritisch module status; no individual measurement
            // is checked here.
            if (status == DiagnosticResultStatus.Kritisch)
                errors.Add("Die Netzwerkdiagnose hat kritische Verbindungsprobleme erkannt.");

            if (status is DiagnosticResultStatus.Warnung or DiagnosticResultStatus.Kritisch)
            {
                recommendations.Add("Adapter, Kabel/WLAN-Signal, DNS und Gateway prüfen und Test erneut ausführen.");
            }

            // Latency and DNS rows show "n. v." when the nullable value is missing; Upload falls
            // back to the module's own status text instead of "n. v.".
            var metrics = new List<DiagnosticMetric>
            {
                Metric("Adapter", result.AdapterName, status),
                Metric("Typ", result.AdapterType, DiagnosticResultStatus.Bestanden),
                Metric("Link", result.LinkSpeedText, DiagnosticResultStatus.Bestanden),
                Metric("IPv4", result.Ipv4Text, DiagnosticResultStatus.Bestanden),
                Metric("IPv6", result.Ipv6Text, DiagnosticResultStatus.Bestanden),
                Metric("Gateway", result.GatewayText, DiagnosticResultStatus.Bestanden),
                Metric("DNS", result.DnsServersText, DiagnosticResultStatus.Bestanden),
                Metric("WLAN", result.WifiSignalText, DiagnosticResultStatus.Bestanden),
                Metric("Modus", result.Mode.ToString(), DiagnosticResultStatus.Bestanden),
                Metric("Geprüfte Adapter", $"{checkedAdapters:N0} / {expectedAdapters:N0}", status),
                Metric("Gateway-Latenz", result.GatewayAverageMs is null ? "n. v." : $"{result.GatewayAverageMs.Value:0.#} ms", DiagnosticResultStatus.Bestanden),
                Metric("Internet-Latenz", result.InternetAverageMs is null ? "n. v." : $"{result.InternetAverageMs.Value:0.#} ms", DiagnosticResultStatus.Bestanden),
                Metric("Paketverlust", $"{result.PacketLossPercent:0.#} %", result.PacketLossPercent > 0d ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden),
                Metric("Jitter", $"{result.JitterMs:0.#} ms", DiagnosticResultStatus.Bestanden),
                Metric("DNS-Zeit", result.DnsAverageMs is null ? "n. v." : $"{result.DnsAverageMs.Value:0.#} ms", DiagnosticResultStatus.Bestanden),
                Metric("Download", result.DownloadMbPerSecond > 0d ? $"{result.DownloadMbPerSecond:N1} Mbit/s" : "n. v.", DiagnosticResultStatus.Bestanden),
                Metric("Upload", result.UploadMbPerSecond > 0d ? $"{result.UploadMbPerSecond:N1} Mbit/s" : result.UploadStatusText, DiagnosticResultStatus.Bestanden),
                Metric("Bufferbloat", result.BufferbloatText, DiagnosticResultStatus.Bestanden),
                Metric("Routing", result.RoutingText, DiagnosticResultStatus.Bestanden),
                Metric("Dauer", result.Duration.ToString(@"hh\:mm\:ss"), DiagnosticResultStatus.Bestanden)
            };

            // Appends the module's extra metrics after the fixed rows without duplicating names.
            foreach (NetworkMetricValue metric in result.Metrics)
            {
                // Names are compared case-insensitively, and the fixed rows above take precedence.
                // The module's own "Geprüfte Adapter" entry is therefore dropped in favour of the
                // clamped row, and a second entry of the same name from the module is also
                // skipped.
                if (metrics.Any(existing =>
                        string.Equals(existing.Name, metric.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The module's status text is kept as shown, while the status value is mapped from
                // the whole metric.
                metrics.Add(new DiagnosticMetric
                {
                    Name = metric.Name,
                    Value = metric.Value,
                    StatusText = metric.Status,
                    Status = MapNetworkMetricStatus(metric)
                });
            }

            // Built after the merge loop, so the technical details include the appended module
            // metrics as well.
            return new DiagnosticAreaResult
            {
                Title = "Netzwerk",
                StartTime = DateTime.Now - result.Duration,
                EndTime = DateTime.Now,
                Status = status,
                Summary = result.Summary,
                TechnicalDetails = BuildTechnicalDetails(metrics),
                Metrics = metrics,
                Warnings = warnings,
                Errors = errors,
                Recommendations = recommendations,
                LogEntries = result.LogEntries.Select(MapNetworkLogEntry).ToArray()
            };
        }

        /// <summary>
        /// Maps the GPU module's status one-to-one onto the shared status; any other value is
        /// treated as NichtVollstaendigBewertbar rather than as a pass.
        /// </summary>
        private static DiagnosticResultStatus MapGpuStatus(GpuDiagnosticStatus status)
        {
            return status switch
            {
                GpuDiagnosticStatus.Ok => DiagnosticResultStatus.Bestanden,
                GpuDiagnosticStatus.Warning => DiagnosticResultStatus.Warnung,
                GpuDiagnosticStatus.Critical => DiagnosticResultStatus.Kritisch,
                GpuDiagnosticStatus.Aborted => DiagnosticResultStatus.Abgebrochen,
                _ => DiagnosticResultStatus.NichtVollstaendigBewertbar
            };
        }

        /// <summary>
        /// Same mapping for drive results, with unlisted values also falling back to
        /// NichtVollstaendigBewertbar.
        /// </summary>
        private static DiagnosticResultStatus MapDriveStatus(DriveDiagnosticStatus status)
        {
            return status switch
            {
                DriveDiagnosticStatus.Bestanden => DiagnosticResultStatus.Bestanden,
                DriveDiagnosticStatus.Warnung => DiagnosticResultStatus.Warnung,
                DriveDiagnosticStatus.Kritisch => DiagnosticResultStatus.Kritisch,
                DriveDiagnosticStatus.Abgebrochen => DiagnosticResultStatus.Abgebrochen,
                _ => DiagnosticResultStatus.NichtVollstaendigBewertbar
            };
        }
    }
}
