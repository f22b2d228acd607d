/*
 * Renders an animated Mandelbrot preview on a background loop and hands each frame and a
 * once-per-second FPS figure to the UI dispatcher. It also turns the CPU stress-test counters into
 * DiagnosticAreaResult reports. A single test is reported from the view model's live counters and
 * log. A suite report merges the per-test results held in _cpuSuiteResults, reading back by name
 * the "Test", "Iterationen" and "Fehler" metrics that the single-test report writes. Renaming or
 * reformatting those metrics therefore changes the suite totals and verdicts.
 */
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RenlaTo.Services.Diagnostics.Common;

namespace RenlaTo.ViewModels
{
    public sealed partial class DiagnosticsViewModel : BaseViewModel
    {
        /// <summary>
        /// Runs until the token is cancelled, rendering into one reused buffer, wrapping it as a
        /// frozen bitmap and awaiting the dispatcher before the next frame. Because Task.Delay
        /// receives the token, cancellation during the pause ends the method with a
        /// TaskCanceledException rather than a normal return.
        /// </summary>
        private async Task RenderMandelbrotPreviewAsync(CancellationToken token)
        {
            // The buffer holds 480 × 270 Bgra32 pixels at 4 bytes each, which is 518,400 bytes,
            // and every frame overwrites all of it.
            var pixels = new byte[480 * 270 * 4];
            int frameCounter = 0;
            int fpsFrames = 0;
            var fpsWatch = Stopwatch.StartNew();

            while (!token.IsCancellationRequested)
            {
                long frameStart = Stopwatch.GetTimestamp();

                RenderMandelbrotFrame(pixels, 480, 270, 480 * 4, 128, frameCounter);

                var bitmap = BitmapSource.Create(
                    480,
                    270,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    pixels,
                    480 * 4);

                // A frozen WPF bitmap can be used on the dispatcher thread even though it was
                // created on this worker thread; without Freeze, binding it from the UI would
                // throw a cross-thread exception.
                bitmap.Freeze();

                // Awaiting the invoke keeps frames from piling up on the dispatcher. Background
                // priority lets input and rendering run first.
                await _statusTimer.Dispatcher.InvokeAsync(() =>
                {
                    // The delegate can run after cancellation was requested, so it checks again to
                    // keep a late frame from replacing the image after the preview was stopped.
                    if (!token.IsCancellationRequested)
                    {
                        MandelbrotPreviewImage = bitmap;
                    }
                }, DispatcherPriority.Background);

                frameCounter++;
                fpsFrames++;

                // FPS is averaged over windows of at least one second; for example, 28 frames in
                // 1.02 s gives about 27.5.
                if (fpsWatch.ElapsedMilliseconds >= 1000)
                {
                    double fps = fpsFrames / fpsWatch.Elapsed.TotalSeconds;
                    fpsFrames = 0;
                    fpsWatch.Restart();

                    await _statusTimer.Dispatcher.InvokeAsync(() => MandelbrotFps = fps, DispatcherPriority.Background);
                }

                double frameMilliseconds = (Stopwatch.GetTimestamp() - frameStart) * 1000.0 / Stopwatch.Frequency;
                // Aims at about 33 ms per frame, roughly 30 fps. A 20 ms frame waits 13 ms, and a
                // frame of 32 ms or more waits the 1 ms minimum. ConfigureAwait(false) lets the
                // loop resume on a pool thread instead of the captured context.
                await Task.Delay(Math.Max(1, 33 - (int)frameMilliseconds), token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Escape-time Mandelbrot render. The frame number drives a slow sine-based zoom and pan,
        /// so consecutive calls produce an animation, and every pixel is written in B, G, R, A
        /// order.
        /// </summary>
        private static void RenderMandelbrotFrame(
            byte[] pixels,
            int width,
            int height,
            int stride,
            int maxIterations,
            int frame)
        {
            // Zoom swings between 0.72 and 1.28, so scale, which is the height of the view in the
            // complex plane, ranges from about 3.96 down to about 2.23.
            double zoom = 1.0 + Math.Sin(frame * 0.045) * 0.28;

            // The view centre drifts by at most ±0.025 on each axis around (-0.745, 0.112).
            double offsetX = -0.745 + Math.Sin(frame * 0.021) * 0.025;
            double offsetY = 0.112 + Math.Cos(frame * 0.018) * 0.025;

            double scale = 2.85 / zoom;

            for (int y = 0; y < height; y++)
            {
                double imaginary = offsetY + ((y - height / 2.0) / height) * scale;
                int row = y * stride;

                for (int x = 0; x < width; x++)
                {
                    // The extra 1.78 factor matches the 480/270 aspect ratio, which keeps pixels
                    // roughly square in the complex plane.
                    double real = offsetX + ((x - width / 2.0) / width) * scale * 1.78;

                    double zr = 0;
                    double zi = 0;
                    int iteration = 0;

                    // |z|² > 4 means |z| > 2, after which the point is known to escape. The cap
                    // (128 from the preview) bounds the work per pixel.
                    while (zr * zr + zi * zi <= 4.0 && iteration < maxIterations)
                    {
                        // The new real part is held in a temporary because the imaginary update
                        // must still use the old zr.
                        double nextZr = zr * zr - zi * zi + real;
                        zi = 2.0 * zr * zi + imaginary;
                        zr = nextZr;
                        iteration++;
                    }

                    // p is the byte offset of the pixel. In Bgra32, p is blue, p + 1 green and p +
                    // 2 red.
                    int p = row + x * 4;

                    // Points that reached the cap are treated as inside the set and get one fixed
                    // dark color.
                    if (iteration == maxIterations)
                    {
                        pixels[p] = 9;
                        pixels[p + 1] = 12;
                        pixels[p + 2] = 20;
                    }
                    else
                    {
                        // t lies in [0, 1), which keeps every channel within a byte: blue 40–220,
                        // green 30–240, red 80–240. For example, 64 iterations gives t = 0.5,
                        // which produces B 130, G 240, R 160.
                        double t = (double)iteration / maxIterations;

                        pixels[p] = (byte)(40 + 180 * t);
                        pixels[p + 1] = (byte)(30 + 210 * Math.Sin(t * Math.PI));
                        pixels[p + 2] = (byte)(80 + 160 * (1.0 - t));
                    }

                    // Alpha is fully opaque, so no pixel shows what lies behind the image.
                    pixels[p + 3] = 255;
                }
            }
        }


        /// <summary>
        /// Shares BuildRunSummary with SetNegativeResult; the two differ only in the foreground
        /// color string.
        /// </summary>
        private void SetPositiveResult(string title, string summary)
        {
            ResultStatusText = title;
            ResultForeground = "#25E0A5";
            ResultSummary = BuildRunSummary(summary);
        }

        private void SetNegativeResult(string title, string summary)
        {
            ResultStatusText = title;
            ResultForeground = "#FF4D78";
            ResultSummary = BuildRunSummary(summary);
        }

        /// <summary>
        /// Reads the run counters and texts at call time, so the summary reflects whatever values
        /// they hold at that moment.
        /// </summary>
        private string BuildRunSummary(string leadingText)
        {
            return $"{leadingText} Laufzeit {ElapsedTimeText}, Iterationen {TotalIterations:N0}, Ø CPU {AverageCpuUsagePercentText}, Peak CPU {PeakCpuUsagePercentText}, Fehler {ErrorCount}.";
        }

        /// <summary>
        /// A test that passed cleanly keeps Bestanden in its "Test" metric but is marked
        /// NichtVollstaendigBewertbar at area level, because one test does not cover the whole CPU
        /// area. The suite aggregation reads the per-test status back through TestVerdict.
        /// </summary>
        private DiagnosticAreaResult BuildCpuDiagnosticResult(string testName, string completionReason, DateTime startTime)
        {
            var status = DetermineCpuResultStatus(completionReason);
            var areaStatus = status == DiagnosticResultStatus.Bestanden
                ? DiagnosticResultStatus.NichtVollstaendigBewertbar
                : status;
            var warnings = new List<string>();
            var errors = new List<string>();
            var recommendations = new List<string>();
            // DetermineCpuResultStatus yields only Kritisch, Abgebrochen or Bestanden, so the
            // final else handles the clean case. For Kritisch, LastError is used when present;
            // otherwise a generic message is added.
            if (status == DiagnosticResultStatus.Kritisch)
            {
                errors.Add(string.IsNullOrWhiteSpace(LastError)
                    ? "Der CPU-Test wurde ohne verwertbare Iterationen oder mit gemeldeten Rechenfehlern beendet."
                    : LastError);
                recommendations.Add("CPU-Lasttest mit niedrigerer Ziel-Last wiederholen und Temperaturen sowie Ereignisprotokoll beobachten.");
            }
            else if (status == DiagnosticResultStatus.Abgebrochen)
            {
                warnings.Add("Der CPU-Test wurde vor der geplanten Dauer beendet.");
                recommendations.Add("Test vollständig durchlaufen lassen, wenn ein belastbarer Stabilitätsnachweis benötigt wird.");
            }
            else
            {
                warnings.Add("Es wurde nur ein einzelner CPU-Teiltest ausgeführt. Für ein vollständiges CPU-Ergebnis alle CPU-Tests starten.");
                recommendations.Add("Alle CPU-Tests starten, bevor der Diagnosebereich CPU als vollständig bestanden bewertet wird.");
            }

            // The "Test" metric must stay first-found under that exact name, and "Iterationen" and
            // "Fehler" must stay N0-formatted, because the suite builder parses them back.
            var metrics = new List<DiagnosticMetric>
            {
                Metric("Test", testName, status),
                Metric("Ausgeführte Tests", $"1 / {CpuStressTests.Count}", areaStatus),
                Metric("Abschluss", completionReason, status),
                Metric("Threads", ThreadCount.ToString("N0"), DiagnosticResultStatus.Bestanden),
                Metric("Ziel-Last", $"{TargetLoadPercent}%", DiagnosticResultStatus.Bestanden),
                Metric("Geplante Dauer", DurationText, DiagnosticResultStatus.Bestanden),
                Metric("Laufzeit", ElapsedTimeText, DiagnosticResultStatus.Bestanden),
                Metric("Restzeit", RemainingTimeText, DiagnosticResultStatus.Bestanden),
                Metric("Iterationen", TotalIterations.ToString("N0"), TotalIterations > 0 ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung),
                Metric("Iterationen/s", IterationsPerSecond.ToString("N0"), DiagnosticResultStatus.Bestanden),
                Metric("CPU Durchschnitt", AverageCpuUsagePercentText, DiagnosticResultStatus.Bestanden),
                Metric("CPU Peak", PeakCpuUsagePercentText, DiagnosticResultStatus.Bestanden),
                Metric("Fehler", ErrorCount.ToString("N0"), ErrorCount > 0 ? DiagnosticResultStatus.Kritisch : DiagnosticResultStatus.Bestanden)
            };
            if (!string.IsNullOrWhiteSpace(LastError)) metrics.Add(Metric("Letzter Fehler", LastError, DiagnosticResultStatus.Kritisch));

            // Level is carried over as the category, and MapStressLogStatus derives each entry's
            // status from that level text.
            var logEntries = LogEntries.Reverse().Select(entry => new DiagnosticLogEntry
            {
                Timestamp = entry.Timestamp,
                Category = entry.Level,
                Message = entry.Message,
                Status = MapStressLogStatus(entry)
            }).ToArray();
            var details = string.Join(Environment.NewLine,
                $"CPU: {CpuDisplayName}", $"Test: {testName}", $"Threads: {ThreadCount:N0}",
                $"Ziel-Last: {TargetLoadPercent}%", $"Dauer: {DurationText}", $"Laufzeit: {ElapsedTimeText}",
                $"Iterationen: {TotalIterations:N0}", $"Durchschnitt CPU: {AverageCpuUsagePercentText}",
                $"Peak CPU: {PeakCpuUsagePercentText}", $"Fehler: {ErrorCount:N0}");
            // If no start time was recorded, the current time is used, so start and end then
            // coincide. Only a clean test gets the extra sentence saying the area is not yet fully
            // rated.
            return new DiagnosticAreaResult
            {
                Title = "CPU Tests",
                StartTime = startTime == default ? DateTime.Now : startTime,
                EndTime = DateTime.Now,
                Status = areaStatus,
                Summary = status == DiagnosticResultStatus.Bestanden ? ResultSummary + " Der gesamte CPU-Bereich ist erst nach allen CPU-Tests vollständig bewertet." : ResultSummary,
                TechnicalDetails = details,
                Metrics = metrics,
                Warnings = warnings,
                Errors = errors,
                Recommendations = recommendations,
                LogEntries = logEntries
            };
        }

        /// <summary>
        /// A clean aggregate is downgraded when fewer tests ran than CpuStressTests lists. For
        /// example, 4 of 6 clean tests give NichtVollstaendigBewertbar, and that status falls to
        /// the default summary arm below.
        /// </summary>
        private DiagnosticAreaResult BuildCpuSuiteDiagnosticResult()
        {
            var endTime = DateTime.Now;
            var status = DetermineAggregateStatus(_cpuSuiteResults);
            if (status == DiagnosticResultStatus.Bestanden && _cpuSuiteResults.Count < CpuStressTests.Count)
                status = DiagnosticResultStatus.NichtVollstaendigBewertbar;
            // Totals come from parsing the formatted metric text back; any value that fails to
            // parse counts as 0.
            var totalIterations = _cpuSuiteResults.Sum(result => ParseLongMetric(result, "Iterationen"));
            var totalErrors = _cpuSuiteResults.Sum(result => ParseLongMetric(result, "Fehler"));
            var totalDuration = _cpuSuiteResults.Aggregate(TimeSpan.Zero, (sum, result) => sum + result.Duration);
            var metrics = new List<DiagnosticMetric>
            {
                Metric("Durchlauf", "Alle CPU-Tests nacheinander", status),
                Metric("Ausgeführte Tests", $"{_cpuSuiteResults.Count:N0} / {CpuStressTests.Count:N0}", status),
                Metric("Gesamtlaufzeit", totalDuration.ToString(@"hh\:mm\:ss"), DiagnosticResultStatus.Bestanden),
                Metric("Gesamt-Iterationen", totalIterations.ToString("N0"), totalIterations > 0 ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung),
                Metric("Gesamtfehler", totalErrors.ToString("N0"), totalErrors > 0 ? DiagnosticResultStatus.Kritisch : DiagnosticResultStatus.Bestanden)
            };
            // Adds one row per test, named after the test, showing its verdict text, duration text
            // and iteration count, and carrying the test's own status.
            foreach (var result in _cpuSuiteResults)
            {
                string testName = GetMetricValue(result, "Test");
                var verdict = TestVerdict(result);
                metrics.Add(Metric(testName, $"{verdict.StatusText} | {result.DurationText} | {GetMetricValue(result, "Iterationen")} Iterationen", verdict.Status));
            }

            // Distinct collapses identical texts, so a warning repeated by every single-test
            // result appears once.
            var warnings = _cpuSuiteResults.SelectMany(result => result.Warnings).Distinct().ToList();
            if (_cpuSuiteResults.Count < CpuStressTests.Count) warnings.Add("Nicht alle CPU-Tests wurden ausgeführt.");
            var errors = _cpuSuiteResults.SelectMany(result => result.Errors).Distinct().ToArray();
            var recommendations = _cpuSuiteResults.SelectMany(result => result.Recommendations).Distinct().ToArray();
            // Each log category is prefixed with its test name. The merged logs are sorted by
            // time, and only the newest 180 entries are kept.
            var logs = _cpuSuiteResults.SelectMany(result =>
            {
                string resultTestName = GetMetricValue(result, "Test");
                return result.LogEntries.Select(entry => new DiagnosticLogEntry
                {
                    Timestamp = entry.Timestamp,
                    Category = resultTestName + " / " + entry.Category,
                    Message = entry.Message,
                    Status = entry.Status
                });
            }).OrderBy(entry => entry.Timestamp).TakeLast(180).ToArray();

            // Warnung and NichtVollstaendigBewertbar both fall to the default arm.
            string summary = status switch
            {
                DiagnosticResultStatus.Bestanden => $"Gesamt-Test abgeschlossen: {_cpuSuiteResults.Count:N0} CPU-Tests liefen ohne gemeldete Rechenfehler.",
                DiagnosticResultStatus.Abgebrochen => $"Gesamt-Test wurde beendet, bevor alle CPU-Tests vollständig abgeschlossen waren. Ausgeführte Tests: {_cpuSuiteResults.Count:N0}.",
                DiagnosticResultStatus.Kritisch => $"Gesamt-Test mit Auffälligkeiten abgeschlossen: {totalErrors:N0} Fehler in {_cpuSuiteResults.Count:N0} ausgeführten Tests.",
                _ => $"Gesamt-Test mit Hinweisen abgeschlossen: {_cpuSuiteResults.Count:N0} Tests ausgewertet."
            };
            // Uses the recorded suite start when set, otherwise the earliest test start. Technical
            // details are separated by blank lines, and empty ones are skipped.
            return new DiagnosticAreaResult
            {
                Title = "CPU Tests",
                StartTime = _cpuSuiteStartedAt == default ? _cpuSuiteResults.Min(result => result.StartTime) : _cpuSuiteStartedAt,
                EndTime = endTime,
                Status = status,
                Summary = summary,
                TechnicalDetails = string.Join(Environment.NewLine + Environment.NewLine, _cpuSuiteResults.Select(result => result.TechnicalDetails).Where(value => !string.IsNullOrWhiteSpace(value))),
                Metrics = metrics,
                Warnings = warnings,
                Errors = errors,
                Recommendations = recommendations,
                LogEntries = logs
            };
        }

        /// <summary>
        /// Kritisch when errors were flagged or counted, when no iterations ran, or when the reason
        /// contains "fehlgeschlagen" in any case. Bestanden only for the exact reason "Dauer
        /// erreicht"; every other reason gives Abgebrochen.
        /// </summary>
        private DiagnosticResultStatus DetermineCpuResultStatus(string completionReason) =>
            _runHadErrors || ErrorCount > 0 || TotalIterations <= 0 || completionReason.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase) ? DiagnosticResultStatus.Kritisch : completionReason == "Dauer erreicht" ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Abgebrochen;

        /// <summary>
        /// Worst verdict wins: Kritisch, then Abgebrochen, then Warnung. Each test counts with its
        /// own verdict (its "Test" metric), not with the area status that downgrades a single clean
        /// test to NichtVollstaendigBewertbar, so six clean tests give Bestanden; an empty
        /// collection returns Bestanden too.
        /// </summary>
        private static DiagnosticResultStatus DetermineAggregateStatus(IReadOnlyCollection<DiagnosticAreaResult> results)
        {
            if (results.Any(result => TestVerdict(result).Status == DiagnosticResultStatus.Kritisch)) return DiagnosticResultStatus.Kritisch;
            if (results.Any(result => TestVerdict(result).Status == DiagnosticResultStatus.Abgebrochen)) return DiagnosticResultStatus.Abgebrochen;
            // A per-test NichtVollstaendigBewertbar also lifts the aggregate to Warnung.
            if (results.Any(result => TestVerdict(result).Status == DiagnosticResultStatus.Warnung || TestVerdict(result).Status == DiagnosticResultStatus.NichtVollstaendigBewertbar)) return DiagnosticResultStatus.Warnung;
            return DiagnosticResultStatus.Bestanden;
        }

        /// <summary>
        /// First throws if a result has no metric named exactly "Test" (a case-sensitive match).
        /// Results from BuildCpuDiagnosticResult always include one.
        /// </summary>
        private static DiagnosticMetric TestVerdict(DiagnosticAreaResult result) => result.Metrics.First(metric => metric.Name == "Test");

        private static DiagnosticResultStatus MapStressLogStatus(StressTestLogEntry entry)
        {
            // Matching is by case-insensitive substring. Fehler and Negativ are checked first, so
            // a level containing both "Fehler" and "Warn" maps to Kritisch.
            if (entry.Level.Contains("Fehler", StringComparison.OrdinalIgnoreCase) || entry.Level.Contains("Negativ", StringComparison.OrdinalIgnoreCase)) return DiagnosticResultStatus.Kritisch;
            if (entry.Level.Contains("Warn", StringComparison.OrdinalIgnoreCase) || entry.Level.Contains("Gestoppt", StringComparison.OrdinalIgnoreCase)) return DiagnosticResultStatus.Warnung;
            return DiagnosticResultStatus.Bestanden;
        }
        /// <summary>
        /// Blank values become "n. v.". NichtVollstaendigBewertbar and any other unlisted status
        /// get the text "Info".
        /// </summary>
        private static DiagnosticMetric Metric(string name, string value, DiagnosticResultStatus status = DiagnosticResultStatus.Bestanden) => new()
        {
            Name = name,
            Value = string.IsNullOrWhiteSpace(value) ? "n. v." : value,
            Status = status,
            StatusText = status switch
            {
                DiagnosticResultStatus.Bestanden => "Bestanden",
                DiagnosticResultStatus.Warnung => "Warnung",
                DiagnosticResultStatus.Kritisch => "Kritisch",
                DiagnosticResultStatus.Abgebrochen => "Abgebrochen",
                _ => "Info"
            }
        };
        /// <summary>
        /// Lookup ignores case and returns "n. v." when the metric is absent.
        /// </summary>
        private static string GetMetricValue(DiagnosticAreaResult result, string name) => result.Metrics.FirstOrDefault(metric => string.Equals(metric.Name, name, StringComparison.OrdinalIgnoreCase))?.Value ?? "n. v.";
        /// <summary>
        /// Strips '.' and ',' as group separators, so "1.234.567" parses to 1234567. The "n. v."
        /// fallback becomes "n v" after stripping, fails to parse, and yields 0.
        /// </summary>
        private static long ParseLongMetric(DiagnosticAreaResult result, string name) => long.TryParse(GetMetricValue(result, name).Replace(".", string.Empty, StringComparison.Ordinal).Replace(",", string.Empty, StringComparison.Ordinal), out long value) ? value : 0;
    }
}
