/*
 * Drives the diagnostics screen's detail pages and runs: one set of methods switches which detail
 * page is visible, others start, stop and finish the CPU stress tests, the RAM stability test and
 * the timed mainboard diagnosis. Each run follows the same pattern: reset the display state, start
 * a stopwatch and a status timer, await or poll the backing service, then publish a result report
 * in a finally or completion step. The CPU run ends in CompleteRunAsync, which the status timer, a
 * manual stop or the CPU suite loop can trigger. The RAM and mainboard runs end inside their own
 * start methods. Progress reports come back through Progress<T> callbacks that rewrite the bound
 * properties.
 */
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Diagnostics.Additional;
using RenlaTo.Services.Diagnostics.Memory;
using RenlaTo.Services.Diagnostics.Mainboard;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed partial class DiagnosticsViewModel : BaseViewModel
{
    private void OpenRamTest()
    {
        // Only one of the seven detail-page flags is true at a time, so each Open method sets its
        // own flag and clears the other six. This one also refreshes the RAM plan so the page
        // shows current sizes on entry.
        IsRamTestOpen = true;
        IsCpuTestsOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsGpuDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
        UpdateRamPlan();
    }
    private void OpenMainboardDiagnostic()
    {
        IsMainboardDiagnosticOpen = true;
        IsCpuTestsOpen = false;
        IsRamTestOpen = false;
        IsGpuDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
    }
    private void OpenGpuDiagnostic()
    {
        IsGpuDiagnosticOpen = true;
        IsCpuTestsOpen = false;
        IsRamTestOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
    }
    private void OpenDriveDiagnostic()
    {
        IsDriveDiagnosticOpen = true;
        IsCpuTestsOpen = false;
        IsRamTestOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsGpuDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
    }
    private void OpenNetworkDiagnostic()
    {
        IsNetworkDiagnosticOpen = true;
        IsCpuTestsOpen = false;
        IsRamTestOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsGpuDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
    }
    private void OpenAdditionalDiagnostic(object? parameter)
    {
        // Parses the command parameter case-insensitively into an area name. A null parameter, or
        // text that does not parse, falls back to Audio, so the page always opens with some area
        // selected.
        var area = Enum.TryParse(parameter?.ToString(), true, out AdditionalDiagnosticArea parsed) ? parsed : AdditionalDiagnosticArea.Audio;
        AdditionalDiagnostics.SelectArea(area);
        IsAdditionalDiagnosticOpen = true;
        IsCpuTestsOpen = false;
        IsRamTestOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsGpuDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
    }
    private void BackToOverview()
    {
        // Clearing all seven flags with none set true is what shows the overview.
        IsCpuTestsOpen = false;
        IsRamTestOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsGpuDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
    }

    /// <summary>
    /// Returns from any active diagnostics detail view to the responsive overview.
    /// </summary>
    /// <remarks>
    /// A running stress or RAM test keeps the user inside its detail page. Test
    /// execution, timers, cancellation events, reports and status ownership are
    /// deliberately left untouched so pressing the back button cannot accidentally
    /// stop a valid run.
    /// </remarks>
    public void ReturnToOverview()
    {
        // Checks six running flags, including those on the drive, network and additional child
        // view models. Any one of them keeps the current page open.
        if (IsStressTestRunning || IsRamTestRunning || IsMainboardDiagnosticRunning || DriveDiagnostics.IsDriveTestRunning || NetworkDiagnostics.IsNetworkTestRunning || AdditionalDiagnostics.IsDiagnosticRunning)
        {
            return;
        }

        BackToOverview();
    }

    private void StartCpuTest(object? parameter)
    {
        // The command parameter must be a test option; anything else, including null, makes the
        // call a no-op.
        if (parameter is not CpuStressTestOption option)
        {
            return;
        }

        ResetRunState(option);

        try
        {
            // The error handler is attached before the start call so errors reported during
            // start-up are not missed. The catch block detaches it again, and CompleteRunAsync
            // detaches it after a normal run.
            _stressTestManager.ErrorReported += OnStressTestError;
            // The returned value is not awaited. The run's end is detected later by the status
            // timer or a stop request, not here.
            _stressTestManager.StartAsync(option.CreateTest(), ThreadCount, TargetLoadPercent);
            _cpuRunStartedAt = DateTime.Now;
            _runStopwatch.Restart();
            IsStressTestRunning = true;
            _statusTimer.Start();
            AddLog("Start", $"{option.Name}: {ThreadCount} Threads, Ziel-Last {TargetLoadPercent}%, Dauer {DurationText}.", "#17D8FF");

            // Only the option named exactly "Mandelbrot" shows the live preview. Any other option
            // stops a preview left over from an earlier run.
            if (option.Name == "Mandelbrot")
            {
                StartMandelbrotPreview();
            }
            else
            {
                StopMandelbrotPreview();
            }
        }
        catch (Exception exception)
        {
            // A failed start produces a report right away because no timer or CompleteRunAsync
            // will follow. During a suite the result is also added to the suite list, and the
            // second argument becomes false so the suite can publish its own combined report at
            // the end.
            _stressTestManager.ErrorReported -= OnStressTestError;
            LastError = exception.Message;
            _runHadErrors = true;
            ErrorCount++;
            SetNegativeResult("Start fehlgeschlagen", exception.Message);
            AddLog("Fehler", exception.Message, "#FF4D78");
            var failedResult = BuildCpuDiagnosticResult(option.Name, "Start fehlgeschlagen", DateTime.Now);
            if (_isCpuSuiteRunning)
            {
                _cpuSuiteResults.Add(failedResult);
            }

            PublishDiagnosticReport(failedResult, !_isCpuSuiteRunning);
            IsStressTestRunning = false;
        }
    }
    private async Task StartAllCpuTestsAsync()
    {
        // Returns if a single test is running or a suite already owns a cancellation source. The
        // non-null source is the marker of an active suite.
        if (IsStressTestRunning || _cpuSuiteCancellation is not null)
        {
            return;
        }

        _cpuSuiteCancellation = new CancellationTokenSource();
        var cancellation = _cpuSuiteCancellation.Token;
        _isCpuSuiteRunning = true;
        _cpuSuiteStartedAt = DateTime.Now;
        _cpuSuiteResults.Clear();
        AddLog("Info", "Alle CPU-Tests werden nacheinander gestartet. Das kann einige Zeit in Anspruch nehmen.", "#FFBD45");
        RaiseCommandStates();
        try
        {
            // Tests run strictly one after another. Each is started, then its running flag is
            // polled every 250 ms until CompleteRunAsync clears it. If StartCpuTest fails, the
            // flag is already false, so the loop falls straight to the error check and stops the
            // suite.
            foreach (var option in CpuStressTests)
            {
                cancellation.ThrowIfCancellationRequested();
                StartCpuTest(option);
                while (IsStressTestRunning)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // ConfigureAwait(true) resumes on the captured context, so the property and
                    // log updates after each delay happen where the bindings expect them.
                    await Task.Delay(250, cancellation).ConfigureAwait(true);
                }

                // Any error in the finished test ends the whole suite. The return still runs the
                // finally block, so results collected so far are reported.
                if (_runHadErrors || ErrorCount > 0)
                {
                    AddLog("Warnung", "Die CPU-Testreihe wurde wegen gemeldeter Fehler nicht fortgesetzt.", "#FFBD45");
                    return;
                }

                // A short pause between tests before the next one starts.
                await Task.Delay(200, cancellation).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // StopCpuTestAsync cancels the token, so the next ThrowIfCancellationRequested or
            // delay lands here instead of starting another test.
            AddLog("Info", "CPU-Testreihe wurde abgebrochen.", "#A8B9D8");
        }
        finally
        {
            // A combined report is built only when at least one test produced a result. Cancelling
            // before the first result publishes nothing.
            if (_cpuSuiteResults.Count > 0)
            {
                var suiteResult = BuildCpuSuiteDiagnosticResult();
                PublishDiagnosticReport(suiteResult, true);
            }

            _isCpuSuiteRunning = false;
            _cpuSuiteCancellation?.Dispose();
            _cpuSuiteCancellation = null;
            RaiseCommandStates();
        }
    }
    private async Task StopCpuTestAsync()
    {
        // The suite is cancelled first so its loop does not start the next test once the current
        // run has completed.
        _cpuSuiteCancellation?.Cancel();
        await CompleteRunAsync("Manuell gestoppt").ConfigureAwait(true);
    }
    private bool CanStartRamTest()
    {
        // Extreme mode can start only after its warning is accepted. The same rule is checked
        // again inside StartRamTestAsync.
        return !IsRamTestRunning && (!IsExtremeRamMode || IsExtremeRamWarningAccepted);
    }

    private async Task StartRamTestAsync()
    {
        if (IsRamTestRunning)
        {
            return;
        }

        var requestedMode = SelectedRamTestMode;
        if (requestedMode == RamTestMode.Extreme && !IsExtremeRamWarningAccepted)
        {
            RamResultStatusText = "Bestätigung erforderlich";
            RamResultForeground = "#FFBD45";
            RamResultSummary = "Bitte bestätige den Warnhinweis, bevor Extreme Mode gestartet wird.";
            RamStatusText = RamResultSummary;
            AddRamLog("Hinweis", RamResultSummary, "#FFBD45");
            return;
        }

        // A size of zero or less means the service cannot reserve enough memory for this mode. The
        // run is refused before any state is reset or any token is created.
        var estimatedSizeBytes = _ramTestService.EstimateTestSizeBytes(requestedMode);
        if (estimatedSizeBytes <= 0)
        {
            RamResultStatusText = requestedMode == RamTestMode.Extreme ? "Nicht genug RAM" : "Nicht gestartet";
            RamResultForeground = "#FFBD45";
            RamResultSummary = requestedMode == RamTestMode.Extreme
                ? "Extreme Mode kann nicht gestartet werden, weil nach der Sicherheitsreserve weniger als 512 MB testbar sind."
                : "Es ist nicht genug sicher reservierbarer Arbeitsspeicher für diesen Modus frei.";
            RamStatusText = RamResultSummary;
            AddRamLog("Hinweis", RamResultSummary, "#FFBD45");
            return;
        }

        // Cancels and disposes any leftover cancellation source before creating a fresh one, so
        // every run gets its own token.
        _ramTestCancellation?.Cancel();
        _ramTestCancellation?.Dispose();
        _ramTestCancellation = new CancellationTokenSource();

        RamLogEntries.Clear();
        AddRamLog("Start", $"{requestedMode}: Testbereich {FormatBytes(estimatedSizeBytes)}.", "#17D8FF");
        RamErrors.Clear();
        RamErrorPanelTitle = "Keine Fehler";
        RamProgressPercent = 0;
        RamCurrentPhase = "Start";
        RamStatusText = "RAM-Stabilitätstest wird vorbereitet.";
        RamTestedBytesText = "0 MB";
        RamTotalBytesText = FormatBytes(estimatedSizeBytes);
        RamPassText = "0 / 0";
        RamErrorCountText = "0";
        RamElapsedTime = TimeSpan.Zero;
        RamResultStatusText = "Läuft";
        RamResultForeground = "#17D8FF";
        RamResultSummary = "Test läuft. Speicher wird kontrolliert reserviert, beschrieben und zurückgelesen.";
        UpdateRamVisualization(0, RamCurrentPhase, 0);

        // Progress<T> captures the synchronization context at construction. Created here, it
        // delivers ApplyRamProgress calls on the same context that owns the bound properties.
        var progress = new Progress<RamTestProgress>(ApplyRamProgress);
        var startedAt = DateTime.Now;
        try
        {
            _ramStopwatch.Restart();
            _ramStatusTimer.Start();
            IsRamTestRunning = true;
            var result = await _ramTestService.RunAsync(requestedMode, _ramTestCancellation.Token, progress).ConfigureAwait(true);
            _ramStopwatch.Stop();
            RamElapsedTime = result.Duration;
            RamErrorCountText = result.ErrorCount.ToString("N0");
            // Prefers the total work volume, which can exceed the reserved size over several
            // passes, and falls back to the tested size when the service reports no work volume.
            RamTestedBytesText = FormatBytes(result.TotalWorkBytes > 0 ? result.TotalWorkBytes : result.TestedBytes);

            // At most the first 50 errors go into the visible list. The count text still shows the
            // full error total.
            foreach (var error in result.Errors.Take(50))
            {
                RamErrors.Add(error);
            }

            if (result.ErrorCount > 0)
            {
                MarkRamErrorBlocks(result.Errors, result.TestedBytes);
                // The panel title names the first recorded error's address. If errors were counted
                // but none were recorded, a placeholder title is shown.
                RamErrorPanelTitle = result.Errors.Count > 0
                    ? $"Fehler: Adresse {result.Errors[0].OffsetText}"
                    : "Fehler: Adresse wird ermittelt";
            }
            else
            {
                RamErrorPanelTitle = "Keine Fehler";
            }

            // Outcome precedence is: insufficient memory, then cancelled, then passed, then
            // failed. A cancelled run is therefore never shown as passed or failed.
            if (result.InsufficientMemory)
            {
                RamResultStatusText = "Nicht genug RAM";
                RamResultForeground = "#FFBD45";
                RamVisualStatusText = "Keine sichere Reservierung möglich.";
            }
            else if (result.Cancelled)
            {
                RamResultStatusText = "Abgebrochen";
                RamResultForeground = "#FFBD45";
                RamVisualStatusText = "Abgebrochen. Der reservierte Speicher wurde freigegeben.";
            }
            else if (result.Passed)
            {
                RamResultStatusText = "Bestanden";
                RamResultForeground = "#25E0A5";
                RamProgressPercent = 100;
                UpdateRamVisualization(100, "Abgeschlossen", 0);
                RamVisualStatusText = "Alle reservierten Abschnitte geprüft.";
            }
            else
            {
                RamResultStatusText = result.ErrorCount > 0 ? "Fehler gefunden" : "Nicht bestanden";
                RamResultForeground = "#FF4D78";
                RamVisualStatusText = result.ErrorCount > 0 ? "Fehler in markierten Abschnitten." : "Test wurde ohne positives Ergebnis beendet.";
            }

            // Hours are printed as total hours so runs longer than a day do not wrap. For example,
            // 26 h 3 min 4 s gives (int)TotalHours = 26 and mm:ss = 03:04, producing "26:03:04".
            RamResultSummary = $"{result.Summary} Dauer {(int)result.Duration.TotalHours:00}:{result.Duration:mm\\:ss}, Fehler {result.ErrorCount:N0}.";
            RamStatusText = RamResultSummary;
            AddRamLog(result.Passed ? "OK" : "Resultat", RamResultSummary, result.Passed ? "#25E0A5" : RamResultForeground);
            PublishDiagnosticReport(BuildRamDiagnosticAreaResult(result, requestedMode, startedAt), false);
        }
        catch (Exception exception)
        {
            _ramStopwatch.Stop();
            RamResultStatusText = "Fehlgeschlagen";
            RamResultForeground = "#FF4D78";
            RamResultSummary = $"RAM-Test fehlgeschlagen: {exception.Message}";
            RamStatusText = RamResultSummary;
            AddRamLog("Fehler", exception.Message, "#FF4D78");
            // Any exception from the service still yields a report for the RAM area, built from
            // the exception and the start time.
            PublishDiagnosticReport(DiagnosticAreaResult.FromException("RAM Speicher", startedAt, exception), false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike: the timer stops, the running flag
            // clears, the token is released and the plan is recomputed for the next run.
            _ramStatusTimer.Stop();
            IsRamTestRunning = false;
            _ramTestCancellation?.Dispose();
            _ramTestCancellation = null;
            UpdateRamPlan();
        }
    }

    private Task StopRamTestAsync()
    {
        if (!IsRamTestRunning)
        {
            return Task.CompletedTask;
        }

        // Only requests the stop. StartRamTestAsync, which is still awaiting the service, sets the
        // final status and publishes the report once the service returns.
        RamStatusText = "Stop angefordert. Der aktuelle Speicherblock wird sauber beendet.";
        AddRamLog("Info", RamStatusText, "#FFBD45");
        _ramTestService.Stop();
        _ramTestCancellation?.Cancel();
        return Task.CompletedTask;
    }

    private async Task StartMainboardDiagnosticAsync()
    {
        if (IsMainboardDiagnosticRunning)
        {
            return;
        }

        // Any earlier source is cancelled and disposed, and the service session is reset, before
        // the flag goes true, so each run starts with fresh counters and its own token.
        _mainboardDiagnosticCancellation?.Cancel();
        _mainboardDiagnosticCancellation?.Dispose();
        _mainboardDiagnosticCancellation = new CancellationTokenSource();
        _mainboardDiagnosticService.ResetSession();
        MainboardStatusText = "Live-Diagnose wird gestartet.";
        MainboardElapsedTime = TimeSpan.Zero;
        MainboardRemainingTime = TimeSpan.FromSeconds(MainboardDiagnosticDurationSeconds);
        MainboardProgressPercent = 0;
        MainboardDurationText = LocalizationManager.Format("Diagnostics.DurationSecondsFormat", MainboardDiagnosticDurationSeconds);
        _mainboardDurationReached = false;
        _mainboardRunStartedAt = DateTime.Now;
        _mainboardStopwatch.Restart();
        _mainboardStatusTimer.Start();
        IsMainboardDiagnosticRunning = true;

        // Created on the current context so snapshot callbacks update the bound collections on
        // that context.
        var progress = new Progress<MainboardDiagnosticSnapshot>(ApplyMainboardSnapshot);
        try
        {
            var runTask = _mainboardDiagnosticService.RunAsync(_mainboardDiagnosticCancellation.Token, progress);
            var durationTask = Task.Delay(TimeSpan.FromSeconds(MainboardDiagnosticDurationSeconds), _mainboardDiagnosticCancellation.Token);
            // Races the diagnosis against the configured duration. If the delay wins and no stop
            // was requested, the run is marked as having reached its duration and is then
            // cancelled on purpose. A user stop also completes the delay task through
            // cancellation, but IsCancellationRequested is then already true, so the duration flag
            // stays false.
            if (await Task.WhenAny(runTask, durationTask).ConfigureAwait(true) == durationTask
                && !_mainboardDiagnosticCancellation.IsCancellationRequested)
            {
                _mainboardDurationReached = true;
                MainboardStatusText = "Dauer erreicht.";
                _mainboardDiagnosticCancellation.Cancel();
            }

            try
            {
                // The cancellation caused by reaching the duration is swallowed here and counts as
                // normal completion. A cancellation from a user stop is rethrown to the outer
                // handler, which reports it as stopped.
                await runTask.ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (_mainboardDiagnosticCancellation.IsCancellationRequested)
            {
                if (!_mainboardDurationReached)
                {
                    throw;
                }
            }

            if (_mainboardDurationReached)
            {
                MainboardStatusText = "Mainboard-Diagnose abgeschlossen.";
            }
        }
        catch (OperationCanceledException)
        {
            // Also reached when the service throws a cancellation without a requested cancel. The
            // wording then depends only on whether the duration was reached.
            MainboardStatusText = _mainboardDurationReached
                ? "Mainboard-Diagnose abgeschlossen."
                : "Mainboard-Diagnose gestoppt.";
        }
        catch (Exception exception)
        {
            MainboardStatusText = $"Mainboard-Diagnose fehlgeschlagen: {exception.Message}";
        }
        finally
        {
            _mainboardStopwatch.Stop();
            _mainboardStatusTimer.Stop();
            // One last timing update after the stopwatch stops, so the final elapsed and remaining
            // values match the published report.
            UpdateMainboardTiming();
            IsMainboardDiagnosticRunning = false;
            var finalResult = BuildMainboardDiagnosticResult();
            PublishDiagnosticReport(finalResult, true);
            _mainboardDiagnosticCancellation?.Dispose();
            _mainboardDiagnosticCancellation = null;
        }
    }

    private Task StopMainboardDiagnosticAsync()
    {
        if (!IsMainboardDiagnosticRunning)
        {
            return Task.CompletedTask;
        }

        MainboardStatusText = "Stop angefordert. Laufende Hardwareabfrage wird sauber beendet.";
        // Only signals the token. StartMainboardDiagnosticAsync handles the cancellation, sets the
        // stopped status and publishes the report.
        _mainboardDiagnosticCancellation?.Cancel();
        return Task.CompletedTask;
    }

    private async Task CompleteRunAsync(string completionReason)
    {
        // The status timer can start a completion without awaiting it while a manual stop starts
        // another. This flag makes the second call return at once, and the finally block clears it
        // even if stopping throws.
        if (_isCompletingRun)
        {
            return;
        }

        _isCompletingRun = true;
        try
        {
            // The timer stops first so no further tick can detect the end again while StopAsync is
            // awaited.
            _statusTimer.Stop();
            await _stressTestManager.StopAsync().ConfigureAwait(true);
            _stressTestManager.ErrorReported -= OnStressTestError;
            StopMandelbrotPreview();

            TotalIterations = _stressTestManager.TotalIterations;
            UpdateLiveMetrics();
            _runStopwatch.Stop();
            IsStressTestRunning = false;
            foreach (var option in CpuStressTests)
            {
                option.IsActive = false;
            }

            // Any error, or zero counted iterations, makes the result negative whatever the reason
            // for stopping. The reason text names the error count when there is one and otherwise
            // reports that no iterations were recorded.
            if (_runHadErrors || ErrorCount > 0 || TotalIterations <= 0)
            {
                var reason = ErrorCount > 0 ? $"{ErrorCountText} im Lauf erkannt" : "Keine Iterationen erfasst";
                SetNegativeResult("Negativ", reason);
                AddLog("Resultat", $"NEGATIV: {reason}.", "#FF4D78");
            }
            else if (completionReason == "Dauer erreicht")
            {
                SetPositiveResult("Positiv", "Der Test lief über die geplante Dauer ohne gemeldete Rechenfehler oder Exceptions.");
                AddLog("Resultat", $"POSITIV: {SelectedCpuTestName} abgeschlossen, keine Probleme gemeldet.", "#25E0A5");
            }
            else
            {
                ResultStatusText = "Gestoppt";
                ResultForeground = "#FFBD45";
                ResultSummary = BuildRunSummary($"{completionReason}. Bis zum Stopp wurden keine Fehler gemeldet.");
                AddLog("Resultat", $"{completionReason}: Keine Probleme bis zum Abbruch gemeldet.", "#FFBD45");
            }

            // The result is built from the test name before that property is overwritten with the
            // completion reason below.
            var finalResult = BuildCpuDiagnosticResult(SelectedCpuTestName, completionReason, _cpuRunStartedAt);
            // During a suite, each result is added to the hub and kept for the combined suite
            // report instead of going through PublishDiagnosticReport.
            if (_isCpuSuiteRunning)
            {
                _cpuSuiteResults.Add(finalResult);
                DiagnosticReportHub.Add(finalResult);
            }
            else
            {
                PublishDiagnosticReport(finalResult, true);
            }

            SelectedCpuTestName = completionReason;
        }
        finally
        {
            _isCompletingRun = false;
        }
    }
    private void OnStatusTimerTick(object? sender, EventArgs e)
    {
        // Copies the iteration total on each tick so the live metrics keep up with the workers.
        TotalIterations = _stressTestManager.TotalIterations;
        UpdateLiveMetrics();

        // A duration of zero or less disables the time limit, so the run lasts until it is stopped
        // or its workers end. The discard starts completion without awaiting it, and the return
        // keeps the worker check below from starting a second completion in the same tick.
        if (IsStressTestRunning && DurationSeconds > 0 && _runStopwatch.Elapsed.TotalSeconds >= DurationSeconds)
        {
            AddLog("Auto", "Geplante Testdauer erreicht, Test wird sauber beendet.", "#17D8FF");
            _ = CompleteRunAsync("Dauer erreicht");
            return;
        }

        // Catches workers that stopped on their own while the view still shows a running test.
        if (IsStressTestRunning && !_stressTestManager.IsRunning)
        {
            AddLog("Warnung", "Worker wurden unerwartet beendet.", "#FFBD45");
            _ = CompleteRunAsync("Worker beendet");
        }
    }

    private void OnRamStatusTimerTick(object? sender, EventArgs e)
    {
        // Ticks may still arrive after the run ends, so the elapsed time changes only while the
        // test runs.
        if (IsRamTestRunning)
        {
            RamElapsedTime = _ramStopwatch.Elapsed;
        }
    }

    private void OnMainboardStatusTimerTick(object? sender, EventArgs e)
    {
        if (IsMainboardDiagnosticRunning)
        {
            UpdateMainboardTiming();
        }
    }

    private void UpdateMainboardTiming()
    {
        MainboardElapsedTime = _mainboardStopwatch.Elapsed;
        var target = TimeSpan.FromSeconds(MainboardDiagnosticDurationSeconds);
        // Remaining time is floored at zero and progress is capped at 100. For example, with a 60
        // s target, 45 s elapsed gives 15 s remaining and 75 %, and 70 s elapsed gives 0 s and 100
        // %.
        MainboardRemainingTime = target > MainboardElapsedTime ? target - MainboardElapsedTime : TimeSpan.Zero;
        MainboardProgressPercent = Math.Min(100, MainboardElapsedTime.TotalSeconds / target.TotalSeconds * 100);
    }

    private void ApplyRamProgress(RamTestProgress progress)
    {
        RamCurrentPhase = progress.CurrentPhase;
        RamProgressPercent = progress.ProgressPercent;
        RamTestedBytesText = FormatBytes(progress.TestedBytes);
        RamTotalBytesText = FormatBytes(progress.TotalBytes);
        RamPassText = $"{progress.Pass} / {progress.TotalPasses}";
        RamErrorCountText = progress.ErrorCount.ToString("N0");
        RamStatusText = progress.StatusText;
        RamElapsedTime = _ramStopwatch.Elapsed;
        // Progress reports give only a count, so the title is a placeholder until the final result
        // supplies the first error address.
        RamErrorPanelTitle = progress.ErrorCount > 0 ? "Fehler: Adresse wird ermittelt" : "Keine Fehler";
        UpdateRamVisualization(progress.ProgressPercent, progress.CurrentPhase, progress.ErrorCount);
    }

    private void ApplyMainboardSnapshot(MainboardDiagnosticSnapshot snapshot)
    {
        // Keeps the newest snapshot so later steps can use the latest values.
        _lastMainboardSnapshot = snapshot;
        MainboardHeaderTitle = LocalizeMainboardText(snapshot.HeaderTitle);
        MainboardHeaderSubtitle = LocalizeMainboardText(snapshot.HeaderSubtitle);
        MainboardStatusText = LocalizeMainboardText(snapshot.StatusText);
        MainboardPollingLatencyText = snapshot.PollingLatencyText;
        MainboardCurrentActivity = LocalizeMainboardText(snapshot.CurrentActivity);
        MainboardCurrentActivityDetail = LocalizeMainboardText(snapshot.CurrentActivityDetail);
        MainboardCommunicationErrorText = snapshot.CommunicationErrorCount.ToString("N0");
        MainboardTimeoutText = snapshot.TimeoutCount.ToString("N0");
        // The Select calls are lazy and run when ReplaceCollection enumerates them. Bus items,
        // diagnostic steps and log entries are passed through without localization.
        ReplaceCollection(MainboardInformationItems, snapshot.InformationItems.Select(LocalizeMainboardInfoItem));
        ReplaceCollection(MainboardSensorItems, snapshot.SensorItems.Select(LocalizeMainboardSensorItem));
        ReplaceCollection(MainboardAllSensorItems, snapshot.AllSensorItems.Select(LocalizeMainboardSensorItem));
        ReplaceCollection(MainboardVoltageItems, snapshot.VoltageItems.Select(LocalizeMainboardVoltageItem));
        ReplaceCollection(MainboardBusItems, snapshot.BusItems);
        ReplaceCollection(MainboardFirmwareItems, snapshot.FirmwareItems.Select(LocalizeMainboardInfoItem));
        ReplaceCollection(MainboardDiagnosticSteps, snapshot.DiagnosticSteps);
        ReplaceCollection(MainboardLogEntries, snapshot.LogEntries);
    }

    /// <summary>
    /// Builds a new item instead of changing the snapshot's own. Only the name and value are
    /// localized; the status is copied unchanged.
    /// </summary>
    private static MainboardInfoItem LocalizeMainboardInfoItem(MainboardInfoItem item) => new()
    {
        Name = LocalizeMainboardText(item.Name),
        Value = LocalizeMainboardText(item.Value),
        Status = item.Status
    };

    /// <summary>
    /// Name, value and source text are localized, while response time and status are copied as they
    /// are.
    /// </summary>
    private static MainboardSensorDiagnosticItem LocalizeMainboardSensorItem(MainboardSensorDiagnosticItem item) => new()
    {
        Name = LocalizeMainboardText(item.Name),
        ValueText = LocalizeMainboardText(item.ValueText),
        Source = LocalizeMainboardText(item.Source),
        ResponseTimeText = item.ResponseTimeText,
        Status = item.Status
    };
    /// <summary>
    /// Name, value and range text are localized. The percentage and status are copied so the gauge
    /// shows the same numbers.
    /// </summary>
    private static MainboardVoltageDiagnosticItem LocalizeMainboardVoltageItem(MainboardVoltageDiagnosticItem item) => new()
    {
        Name = LocalizeMainboardText(item.Name),
        ValueText = LocalizeMainboardText(item.ValueText),
        RangeText = LocalizeMainboardText(item.RangeText),
        Percent = item.Percent,
        Status = item.Status
    };
}
