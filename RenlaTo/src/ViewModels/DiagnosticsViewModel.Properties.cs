/*
 * Holds the bindable state of the diagnostics screen for the CPU stress test, RAM test, mainboard
 * check and GPU test, with its startup and teardown. Most setters go through SetProperty, often
 * clamping the value first. Only when the stored value really changes do they raise the names of
 * the computed text properties built from it, so the view refreshes derived strings such as
 * percentages and time labels. InitializeAsync first reads hardware devices and then a mainboard
 * snapshot, each in its own try block, and finishes by updating the RAM plan. Dispose stops the
 * timers, detaches event handlers, disposes child view models and cancels pending work.
 */
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Gpu;
using RenlaTo.Services.Diagnostics.Memory;
using RenlaTo.Services.Diagnostics.Mainboard;
using RenlaTo.Services.Localization;
using System.Windows.Media;

namespace RenlaTo.ViewModels;

public sealed partial class DiagnosticsViewModel : BaseViewModel
{
    /// <summary>
    /// The value is clamped to 0..86,400 seconds (24 hours) before SetProperty compares it, so
    /// 90,000 is stored as 86,400. Setting a value that clamps to the one already stored raises
    /// nothing. A real change resets RemainingTime to the full new duration. Zero stands for no
    /// limit and leaves RemainingTime at zero.
    /// </summary>
    public int DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            if (SetProperty(ref _durationSeconds, Math.Clamp(value, 0, 86_400)))
            {
                // Updating RemainingTime here also raises RemainingTimeText, because that setter
                // reports its own change. This matters because RemainingTimeText reads
                // DurationSeconds, for example when switching between limited and unlimited.
                RemainingTime = TimeSpan.FromSeconds(_durationSeconds);
                OnPropertyChanged(nameof(DurationText));
            }
        }
    }

    /// <summary>
    /// Zero means no time limit and shows "Unbegrenzt". Whole hours lead, so 5,400 seconds shows
    /// as "01:30:00" and the 24-hour limit as "24:00:00".
    /// </summary>
    public string DurationText => DurationSeconds > 0
        ? $"{DurationSeconds / 3600:00}:{TimeSpan.FromSeconds(DurationSeconds):mm\\:ss}"
        : "Unbegrenzt";

    /// <summary>
    /// Changing the RAM test mode always withdraws any earlier acceptance of the extreme-mode
    /// warning, so a new mode needs a fresh confirmation.
    /// </summary>
    public RamTestMode SelectedRamTestMode
    {
        get => _selectedRamTestMode;
        set
        {
            if (SetProperty(ref _selectedRamTestMode, value))
            {
                // The acceptance is cleared before RaiseCommandStates runs, so command
                // availability is evaluated against the withdrawn flag rather than the stale one.
                IsExtremeRamWarningAccepted = false;
                OnPropertyChanged(nameof(IsExtremeRamMode));
                RaiseCommandStates();
                // The planned RAM texts are recomputed last, after the mode and the acceptance
                // flag are both settled.
                UpdateRamPlan();
            }
        }
    }

    /// <summary>
    /// These RAM memory texts have private setters: the view only reads them, and code inside this
    /// class writes them.
    /// </summary>
    public string RamPlannedSizeText
    {
        get => _ramPlannedSizeText;
        private set => SetProperty(ref _ramPlannedSizeText, value);
    }

    public string RamAvailableMemoryText
    {
        get => _ramAvailableMemoryText;
        private set => SetProperty(ref _ramAvailableMemoryText, value);
    }

    public string RamAvailablePercentText
    {
        get => _ramAvailablePercentText;
        private set => SetProperty(ref _ramAvailablePercentText, value);
    }

    public string RamTotalPhysicalMemoryText
    {
        get => _ramTotalPhysicalMemoryText;
        private set => SetProperty(ref _ramTotalPhysicalMemoryText, value);
    }

    public string RamUsedMemoryText
    {
        get => _ramUsedMemoryText;
        private set => SetProperty(ref _ramUsedMemoryText, value);
    }


    public long TotalIterations
    {
        get => _totalIterations;
        private set => SetProperty(ref _totalIterations, value);
    }

    public double IterationsPerSecond
    {
        get => _iterationsPerSecond;
        private set => SetProperty(ref _iterationsPerSecond, value);
    }

    /// <summary>
    /// Usage is clamped to 0..100 before storage. The text uses the "0" format, which rounds to
    /// whole percent, so 99.6 shows as "100%" and a raw 104 is stored and shown as 100.
    /// </summary>
    public double CpuUsagePercent
    {
        get => _cpuUsagePercent;
        private set
        {
            if (SetProperty(ref _cpuUsagePercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(CpuUsagePercentText));
            }
        }
    }
    public string CpuUsagePercentText => $"{CpuUsagePercent:0}%";

    /// <summary>
    /// This follows the same clamp-then-notify pattern as CpuUsagePercent, so its text is only
    /// raised when the clamped average actually changes.
    /// </summary>
    public double AverageCpuUsagePercent
    {
        get => _averageCpuUsagePercent;
        private set
        {
            if (SetProperty(ref _averageCpuUsagePercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(AverageCpuUsagePercentText));
            }
        }
    }

    public string AverageCpuUsagePercentText => $"{AverageCpuUsagePercent:0}%";

    /// <summary>
    /// The peak is clamped like the current usage. This setter does not compare against the current
    /// value; it stores whatever it is given within 0..100.
    /// </summary>
    public double PeakCpuUsagePercent
    {
        get => _peakCpuUsagePercent;
        private set
        {
            if (SetProperty(ref _peakCpuUsagePercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(PeakCpuUsagePercentText));
            }
        }
    }

    public string PeakCpuUsagePercentText => $"{PeakCpuUsagePercent:0}%";
    /// <summary>
    /// Progress is clamped to 0..100 and has no dependent text to raise.
    /// </summary>
    public double RunProgressPercent
    {
        get => _runProgressPercent;
        private set => SetProperty(ref _runProgressPercent, Math.Clamp(value, 0, 100));
    }

    /// <summary>
    /// A real change raises ElapsedTimeText. Because that text takes its hours from TotalHours,
    /// days are folded into the hour count: 25 hours 3 minutes shows as "25:03:00".
    /// </summary>
    public TimeSpan ElapsedTime
    {
        get => _elapsedTime;
        private set
        {
            if (SetProperty(ref _elapsedTime, value))
            {
                OnPropertyChanged(nameof(ElapsedTimeText));
            }
        }
    }

    /// <summary>
    /// Elapsed time leads with whole hours, so 61 minutes shows as "01:01:00".
    /// </summary>
    public string ElapsedTimeText => $"{(int)ElapsedTime.TotalHours:00}:{ElapsedTime:mm\\:ss}";

    /// <summary>
    /// Only a change of this value raises RemainingTimeText and not DurationText. The
    /// DurationSeconds setter keeps the two in step by assigning RemainingTime itself.
    /// </summary>
    public TimeSpan RemainingTime
    {
        get => _remainingTime;
        private set
        {
            if (SetProperty(ref _remainingTime, value))
            {
                OnPropertyChanged(nameof(RemainingTimeText));
            }
        }
    }

    /// <summary>
    /// This follows DurationSeconds rather than RemainingTime, so a limitless run shows
    /// "Unbegrenzt" even while RemainingTime holds a value. Like DurationText, it leads with whole
    /// hours.
    /// </summary>
    public string RemainingTimeText => DurationSeconds > 0
        ? $"{(int)RemainingTime.TotalHours:00}:{RemainingTime:mm\\:ss}"
        : "Unbegrenzt";

    /// <summary>
    /// A new test name also raises StressStatusText, because that text embeds the name.
    /// </summary>
    public string SelectedCpuTestName
    {
        get => _selectedCpuTestName;
        private set
        {
            if (SetProperty(ref _selectedCpuTestName, value))
            {
                OnPropertyChanged(nameof(StressStatusText));
            }
        }
    }

    /// <summary>
    /// A change also raises HasLastError, which treats null, empty and whitespace-only messages
    /// alike as no error.
    /// </summary>
    public string? LastError
    {
        get => _lastError;
        private set
        {
            if (SetProperty(ref _lastError, value))
            {
                OnPropertyChanged(nameof(HasLastError));
            }
        }
    }

    public bool HasLastError => !string.IsNullOrWhiteSpace(LastError);

    /// <summary>
    /// A change raises ErrorCountText. Only exactly 1 uses the singular, so 0 shows as "0
    /// Probleme".
    /// </summary>
    public int ErrorCount
    {
        get => _errorCount;
        private set
        {
            if (SetProperty(ref _errorCount, value))
            {
                OnPropertyChanged(nameof(ErrorCountText));
            }
        }
    }

    public string ErrorCountText => ErrorCount == 1
        ? "1 Problem"
        : $"{ErrorCount} Probleme";

    public string ResultStatusText
    {
        get => _resultStatusText;
        private set => SetProperty(ref _resultStatusText, value);
    }

    public string ResultSummary
    {
        get => _resultSummary;
        private set => SetProperty(ref _resultSummary, value);
    }
    public string ResultForeground
    {
        get => _resultForeground;
        private set => SetProperty(ref _resultForeground, value);
    }

    public string ActiveTestIconPathData
    {
        get => _activeTestIconPathData;
        private set => SetProperty(ref _activeTestIconPathData, value);
    }

    public string ActiveTestAccentBrush
    {
        get => _activeTestAccentBrush;
        private set => SetProperty(ref _activeTestAccentBrush, value);
    }
    public bool IsMandelbrotPreviewVisible
    {
        get => _isMandelbrotPreviewVisible;
        private set => SetProperty(ref _isMandelbrotPreviewVisible, value);
    }

    public ImageSource? MandelbrotPreviewImage
    {
        get => _mandelbrotPreviewImage;
        private set => SetProperty(ref _mandelbrotPreviewImage, value);
    }

    /// <summary>
    /// Negative frame rates are stored as 0. The text shows one decimal, so 59.94 becomes "59.9
    /// FPS".
    /// </summary>
    public double MandelbrotFps
    {
        get => _mandelbrotFps;
        private set
        {
            if (SetProperty(ref _mandelbrotFps, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(MandelbrotFpsText));
            }
        }
    }

    public string MandelbrotFpsText => $"{MandelbrotFps:0.0} FPS";

    /// <summary>
    /// This is computed from both IsStressTestRunning and SelectedCpuTestName. In this file only
    /// the name setter raises it, so a change of the running state needs its own notification for
    /// the text to refresh.
    /// </summary>
    public string StressStatusText => IsStressTestRunning
        ? LocalizationManager.Format("DiagCpu.RunningFormat", SelectedCpuTestName)
        : SelectedCpuTestName;
    /// <summary>
    /// Progress is clamped to 0..100. The text shows one decimal, so 42.36 becomes "42.4%".
    /// </summary>
    public double RamProgressPercent
    {
        get => _ramProgressPercent;
        private set
        {
            if (SetProperty(ref _ramProgressPercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(RamProgressPercentText));
            }
        }
    }

    public string RamCurrentPhase
    {
        get => _ramCurrentPhase;
        private set => SetProperty(ref _ramCurrentPhase, value);
    }

    public string RamStatusText
    {
        get => _ramStatusText;
        private set => SetProperty(ref _ramStatusText, value);
    }

    public string RamTestedBytesText
    {
        get => _ramTestedBytesText;
        private set => SetProperty(ref _ramTestedBytesText, value);
    }

    public string RamTotalBytesText
    {
        get => _ramTotalBytesText;
        private set => SetProperty(ref _ramTotalBytesText, value);
    }

    public string RamPassText
    {
        get => _ramPassText;
        private set => SetProperty(ref _ramPassText, value);
    }

    public string RamErrorCountText
    {
        get => _ramErrorCountText;
        private set => SetProperty(ref _ramErrorCountText, value);
    }

    /// <summary>
    /// A change raises RamElapsedTimeText. That text uses the hh custom format, which is the hours
    /// component only (0..23), so 25 hours shows as "01:00:00".
    /// </summary>
    public TimeSpan RamElapsedTime
    {
        get => _ramElapsedTime;
        private set
        {
            if (SetProperty(ref _ramElapsedTime, value))
            {
                OnPropertyChanged(nameof(RamElapsedTimeText));
            }
        }
    }

    public string RamElapsedTimeText => RamElapsedTime.ToString(@"hh\:mm\:ss");

    public string RamResultStatusText
    {
        get => _ramResultStatusText;
        private set => SetProperty(ref _ramResultStatusText, value);
    }

    public string RamResultSummary
    {
        get => _ramResultSummary;
        private set => SetProperty(ref _ramResultSummary, value);
    }

    public string RamResultForeground
    {
        get => _ramResultForeground;
        private set => SetProperty(ref _ramResultForeground, value);
    }

    public string RamProgressPercentText => $"{RamProgressPercent:0.0}%";

    public string RamVisualStatusText
    {
        get => _ramVisualStatusText;
        private set => SetProperty(ref _ramVisualStatusText, value);
    }

    public string RamPhysicalMemorySummary
    {
        get => _ramPhysicalMemorySummary;
        private set => SetProperty(ref _ramPhysicalMemorySummary, value);
    }

    public string RamInstalledMemoryText
    {
        get => _ramInstalledMemoryText;
        private set => SetProperty(ref _ramInstalledMemoryText, value);
    }

    public string RamErrorPanelTitle
    {
        get => _ramErrorPanelTitle;
        private set => SetProperty(ref _ramErrorPanelTitle, value);
    }
    public string MainboardHeaderTitle
    {
        get => _mainboardHeaderTitle;
        private set => SetProperty(ref _mainboardHeaderTitle, value);
    }

    public string MainboardHeaderSubtitle
    {
        get => _mainboardHeaderSubtitle;
        private set => SetProperty(ref _mainboardHeaderSubtitle, value);
    }

    public string MainboardStatusText
    {
        get => _mainboardStatusText;
        private set => SetProperty(ref _mainboardStatusText, value);
    }

    public string MainboardPollingLatencyText
    {
        get => _mainboardPollingLatencyText;
        private set => SetProperty(ref _mainboardPollingLatencyText, value);
    }

    public string MainboardCurrentActivity
    {
        get => _mainboardCurrentActivity;
        private set => SetProperty(ref _mainboardCurrentActivity, value);
    }

    public string MainboardCurrentActivityDetail
    {
        get => _mainboardCurrentActivityDetail;
        private set => SetProperty(ref _mainboardCurrentActivityDetail, value);
    }

    public string MainboardCommunicationErrorText
    {
        get => _mainboardCommunicationErrorText;
        private set => SetProperty(ref _mainboardCommunicationErrorText, value);
    }

    public string MainboardTimeoutText
    {
        get => _mainboardTimeoutText;
        private set => SetProperty(ref _mainboardTimeoutText, value);
    }

    /// <summary>
    /// A change also raises MainboardDurationDisplayText, because the display text is this value
    /// inserted into a localized format.
    /// </summary>
    public string MainboardDurationText
    {
        get => _mainboardDurationText;
        private set
        {
            if (SetProperty(ref _mainboardDurationText, value))
            {
                OnPropertyChanged(nameof(MainboardDurationDisplayText));
            }
        }
    }

    public string MainboardDurationDisplayText =>
        LocalizationManager.Format("Diagnostics.PlannedDurationFormat", MainboardDurationText);

    /// <summary>
    /// The text uses mm\:ss, which shows only the minute and second components: 1 hour 5 minutes
    /// shows as "05:00".
    /// </summary>
    public TimeSpan MainboardElapsedTime
    {
        get => _mainboardElapsedTime;
        private set
        {
            if (SetProperty(ref _mainboardElapsedTime, value))
            {
                OnPropertyChanged(nameof(MainboardElapsedTimeText));
            }
        }
    }

    /// <summary>
    /// Both the plain text and the localized display text are raised, since the display text is
    /// built from the plain one.
    /// </summary>
    public TimeSpan MainboardRemainingTime
    {
        get => _mainboardRemainingTime;
        private set
        {
            if (SetProperty(ref _mainboardRemainingTime, value))
            {
                OnPropertyChanged(nameof(MainboardRemainingTimeText));
                OnPropertyChanged(nameof(MainboardRemainingTimeDisplayText));
            }
        }
    }

    public string MainboardElapsedTimeText => MainboardElapsedTime.ToString(@"mm\:ss");
    public string MainboardRemainingTimeText => MainboardRemainingTime.ToString(@"mm\:ss");
    public string MainboardRemainingTimeDisplayText =>
        LocalizationManager.Format("Diagnostics.RemainingTimeFormat", MainboardRemainingTimeText);

    /// <summary>
    /// Progress is clamped to 0..100 and has no dependent text to raise.
    /// </summary>
    public double MainboardProgressPercent
    {
        get => _mainboardProgressPercent;
        private set => SetProperty(ref _mainboardProgressPercent, Math.Clamp(value, 0, 100));
    }

    public string GpuDisplayName
    {
        get => _gpuDisplayName;
        private set => SetProperty(ref _gpuDisplayName, value);
    }

    /// <summary>
    /// The option may be null. IsGpuCustomResolution then yields false through the null-conditional
    /// comparison, and CanStartGpuDiagnostic yields false because it requires a selection. Both are
    /// raised on every real change.
    /// </summary>
    public GpuResolutionOption SelectedGpuResolutionOption
    {
        get => _selectedGpuResolutionOption;
        set
        {
            if (SetProperty(ref _selectedGpuResolutionOption, value))
            {
                OnPropertyChanged(nameof(IsGpuCustomResolution));
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
            }
        }
    }

    public bool IsGpuCustomResolution => SelectedGpuResolutionOption?.IsCustom == true;

    /// <summary>
    /// The mode feeds the estimated-duration text, and that text is part of the preparation
    /// summary, so both are raised.
    /// </summary>
    public GpuTestMode SelectedGpuTestMode
    {
        get => _selectedGpuTestMode;
        set
        {
            if (SetProperty(ref _selectedGpuTestMode, value))
            {
                OnPropertyChanged(nameof(GpuEstimatedDurationText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    /// <summary>
    /// The value passes through ClampGpuWidth before SetProperty compares it. A change is
    /// re-announced through CanStartGpuDiagnostic, which requires at least 800 for a custom
    /// resolution.
    /// </summary>
    public int GpuCustomWidth
    {
        get => _gpuCustomWidth;
        set
        {
            if (SetProperty(ref _gpuCustomWidth, ClampGpuWidth(value)))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
            }
        }
    }

    /// <summary>
    /// The value passes through ClampGpuHeight before comparison. CanStartGpuDiagnostic requires at
    /// least 600 for a custom resolution.
    /// </summary>
    public int GpuCustomHeight
    {
        get => _gpuCustomHeight;
        set
        {
            if (SetProperty(ref _gpuCustomHeight, ClampGpuHeight(value)))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
            }
        }
    }

    /// <summary>
    /// Each module flag raises three names: the start condition (at least one module must be on),
    /// the module sequence text, and the summary that embeds that sequence. The other module flags
    /// below follow the same pattern.
    /// </summary>
    public bool GpuRenderingTestEnabled
    {
        get => _gpuRenderingTestEnabled;
        set
        {
            if (SetProperty(ref _gpuRenderingTestEnabled, value))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
                OnPropertyChanged(nameof(GpuModuleSequenceText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    public bool GpuFractalTestEnabled
    {
        get => _gpuFractalTestEnabled;
        set
        {
            if (SetProperty(ref _gpuFractalTestEnabled, value))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
                OnPropertyChanged(nameof(GpuModuleSequenceText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    public bool GpuVramTestEnabled
    {
        get => _gpuVramTestEnabled;
        set
        {
            if (SetProperty(ref _gpuVramTestEnabled, value))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
                OnPropertyChanged(nameof(GpuModuleSequenceText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    public bool GpuComputeTestEnabled
    {
        get => _gpuComputeTestEnabled;
        set
        {
            if (SetProperty(ref _gpuComputeTestEnabled, value))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
                OnPropertyChanged(nameof(GpuModuleSequenceText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    public bool GpuCoolingTestEnabled
    {
        get => _gpuCoolingTestEnabled;
        set
        {
            if (SetProperty(ref _gpuCoolingTestEnabled, value))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
                OnPropertyChanged(nameof(GpuModuleSequenceText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    public bool GpuPcieTestEnabled
    {
        get => _gpuPcieTestEnabled;
        set
        {
            if (SetProperty(ref _gpuPcieTestEnabled, value))
            {
                OnPropertyChanged(nameof(CanStartGpuDiagnostic));
                OnPropertyChanged(nameof(GpuModuleSequenceText));
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    /// <summary>
    /// No computed text reads this flag, so it raises only its own change.
    /// </summary>
    public bool GpuAutoAbortOnCriticalTemperature
    {
        get => _gpuAutoAbortOnCriticalTemperature;
        set => SetProperty(ref _gpuAutoAbortOnCriticalTemperature, value);
    }

    /// <summary>
    /// The summary shows "aktiv" when this is on and "Basis-Schutz" when it is off, so a change
    /// raises the summary.
    /// </summary>
    public bool GpuAdaptiveSafetyControlEnabled
    {
        get => _gpuAdaptiveSafetyControlEnabled;
        set
        {
            if (SetProperty(ref _gpuAdaptiveSafetyControlEnabled, value))
            {
                OnPropertyChanged(nameof(GpuPreparationSummaryText));
            }
        }
    }

    /// <summary>
    /// Starting requires three things: at least one module enabled, a resolution option selected,
    /// and, for a custom resolution, at least 800×600. For example, custom 1024×576 is rejected
    /// because the height is below 600, while any non-custom option ignores the custom size
    /// entirely.
    /// </summary>
    public bool CanStartGpuDiagnostic =>
        (GpuRenderingTestEnabled || GpuFractalTestEnabled || GpuVramTestEnabled || GpuComputeTestEnabled || GpuCoolingTestEnabled || GpuPcieTestEnabled) &&
        SelectedGpuResolutionOption is not null &&
        (!IsGpuCustomResolution || (GpuCustomWidth >= 800 && GpuCustomHeight >= 600));

    /// <summary>
    /// Any mode not matched here falls back to the standard five-minute estimate.
    /// </summary>
    public string GpuEstimatedDurationText => SelectedGpuTestMode switch
    {
        GpuTestMode.Schnelltest => "ca. 1 Minute",
        GpuTestMode.Standardtest => "ca. 5 Minuten",
        GpuTestMode.Intensivtest => "ca. 10 Minuten",
        GpuTestMode.Extremtest => "max. 30 Minuten oder bis zum manuellen Abbruch",
        _ => "ca. 5 Minuten"
    };

    /// <summary>
    /// BuildGpuModuleNames is called on every read, so this text always reflects the current flags.
    /// An empty list gives the placeholder; otherwise names are joined with "; ".
    /// </summary>
    public string GpuModuleSequenceText
    {
        get
        {
            IReadOnlyList<string> modules = BuildGpuModuleNames();
            return modules.Count == 0 ? "Keine Testmodule ausgewählt" : string.Join("; ", modules);
        }
    }

    /// <summary>
    /// The summary combines duration, module sequence and safety setting. This is why changes to
    /// the mode, the module flags or the safety flag each raise it.
    /// </summary>
    public string GpuPreparationSummaryText =>
        $"Geschätzte Laufzeit: {GpuEstimatedDurationText}. Ablauf: {GpuModuleSequenceText}. Sicherheitssteuerung: {(GpuAdaptiveSafetyControlEnabled ? "aktiv" : "Basis-Schutz")}.";

    public string GpuResultStatusText
    {
        get => _gpuResultStatusText;
        private set => SetProperty(ref _gpuResultStatusText, value);
    }

    public string GpuResultSummary
    {
        get => _gpuResultSummary;
        private set => SetProperty(ref _gpuResultSummary, value);
    }

    public string GpuResultForeground
    {
        get => _gpuResultForeground;
        private set => SetProperty(ref _gpuResultForeground, value);
    }

    public string GpuResultGpuName
    {
        get => _gpuResultGpuName;
        private set => SetProperty(ref _gpuResultGpuName, value);
    }

    public string GpuResultResolution
    {
        get => _gpuResultResolution;
        private set => SetProperty(ref _gpuResultResolution, value);
    }

    public string GpuResultMode
    {
        get => _gpuResultMode;
        private set => SetProperty(ref _gpuResultMode, value);
    }

    public string GpuResultFps
    {
        get => _gpuResultFps;
        private set => SetProperty(ref _gpuResultFps, value);
    }

    public string GpuResultFrametime
    {
        get => _gpuResultFrametime;
        private set => SetProperty(ref _gpuResultFrametime, value);
    }

    public string GpuResultTemperature
    {
        get => _gpuResultTemperature;
        private set => SetProperty(ref _gpuResultTemperature, value);
    }

    public string GpuResultVram
    {
        get => _gpuResultVram;
        private set => SetProperty(ref _gpuResultVram, value);
    }

    public string GpuResultErrors
    {
        get => _gpuResultErrors;
        private set => SetProperty(ref _gpuResultErrors, value);
    }

    public string GpuResultPcie
    {
        get => _gpuResultPcie;
        private set => SetProperty(ref _gpuResultPcie, value);
    }

    public string GpuResultFan
    {
        get => _gpuResultFan;
        private set => SetProperty(ref _gpuResultFan, value);
    }

    public string GpuResultSafety
    {
        get => _gpuResultSafety;
        private set => SetProperty(ref _gpuResultSafety, value);
    }

    public string GpuResultDuration
    {
        get => _gpuResultDuration;
        private set => SetProperty(ref _gpuResultDuration, value);
    }

    public string GpuHardwareVramText
    {
        get => _gpuHardwareVramText;
        private set => SetProperty(ref _gpuHardwareVramText, value);
    }

    public string GpuHardwareDriverText
    {
        get => _gpuHardwareDriverText;
        private set => SetProperty(ref _gpuHardwareDriverText, value);
    }

    public string GpuHardwareBiosText
    {
        get => _gpuHardwareBiosText;
        private set => SetProperty(ref _gpuHardwareBiosText, value);
    }

    public string GpuHardwareBusText
    {
        get => _gpuHardwareBusText;
        private set => SetProperty(ref _gpuHardwareBusText, value);
    }

    public string GpuHardwareDirectXText
    {
        get => _gpuHardwareDirectXText;
        private set => SetProperty(ref _gpuHardwareDirectXText, value);
    }

    /// <summary>
    /// Device detection and the mainboard load sit in separate try blocks, so a failure in one does
    /// not skip the other. ConfigureAwait(true) resumes on the captured context, which in WPF is
    /// normally the UI thread, so the bound property setters run there.
    /// </summary>
    public async override Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<HardwareDevice> devices = await _hardwareDetectionService
                .DetectDevicesAsync(cancellationToken)
                .ConfigureAwait(true);

            // Only the first device of each type is used. With no CPU entry, a placeholder name is
            // shown instead of building one.
            HardwareDevice? cpu = devices.FirstOrDefault(device => device.Type == HardwareDeviceType.Cpu);
            CpuDisplayName = cpu is null
                ? "CPU nicht erkannt"
                : BuildCpuDisplayName(cpu);

            HardwareDevice? gpu = devices.FirstOrDefault(device => device.Type == HardwareDeviceType.Gpu);
            GpuDisplayName = gpu is null
                ? "Grafikkarte nicht erkannt"
                : gpu.Name;
            // Called with null when no GPU was found, so the same call also serves the catch block
            // below.
            ApplyGpuHardwareDevice(gpu);
        }
        catch (Exception ex)
        {
            // Any exception from detection, including an OperationCanceledException if one is
            // thrown, lands here. Both names get read-failure texts, and the GPU details are
            // handled as if no GPU were present.
            CpuDisplayName = "CPU konnte nicht gelesen werden";
            GpuDisplayName = "Grafikkarte konnte nicht gelesen werden";
            ApplyGpuHardwareDevice(null);
            AddLog(
                "Warnung",
                "CPU-Information konnte nicht geladen werden: " + ex.Message,
                "#FFBD45");
        }

        try
        {
            MainboardDiagnosticSnapshot snapshot = await _mainboardDiagnosticService
                .LoadInitialAsync(cancellationToken)
                .ConfigureAwait(true);

            ApplyMainboardSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            MainboardStatusText =
                "Mainboard-Informationen konnten nicht geladen werden.";

            AddLog(
                "Warnung",
                "Mainboard-Information konnte nicht geladen werden: " + ex.Message,
                "#FFBD45");
        }

        // This runs after both try blocks, whether or not they failed, so the RAM plan texts are
        // filled in either way.
        UpdateRamPlan();
    }
    /// <summary>
    /// The timers are stopped and their Tick handlers detached first, so no tick runs against parts
    /// that are being disposed below. Event handlers are detached before the child view models are
    /// disposed.
    /// </summary>
    public override void Dispose()
    {
        _statusTimer.Stop();
        _statusTimer.Tick -= OnStatusTimerTick;
        _ramStatusTimer.Stop();
        _ramStatusTimer.Tick -= OnRamStatusTimerTick;
        _mainboardStatusTimer.Stop();
        _mainboardStatusTimer.Tick -= OnMainboardStatusTimerTick;
        _settings.PropertyChanged -= OnSettingsChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        DriveDiagnostics.PropertyChanged -= OnDriveDiagnosticsPropertyChanged;
        DriveDiagnostics.DriveDiagnosticCompleted -= OnDriveDiagnosticCompleted;
        NetworkDiagnostics.PropertyChanged -= OnNetworkDiagnosticsPropertyChanged;
        NetworkDiagnostics.NetworkDiagnosticCompleted -= OnNetworkDiagnosticCompleted;
        AdditionalDiagnostics.PropertyChanged -= OnAdditionalDiagnosticsPropertyChanged;
        DriveDiagnostics.Dispose();
        NetworkDiagnostics.Dispose();
        AdditionalDiagnostics.Dispose();
        _stressTestManager.Dispose();
        // Each CancellationTokenSource is cancelled before it is disposed, because calling Cancel
        // after Dispose throws. The null-conditional calls cover runs that were never started.
        _cpuSuiteCancellation?.Cancel();
        _cpuSuiteCancellation?.Dispose();
        // The RAM service is told to stop before its token is cancelled.
        _ramTestService.Stop();
        _ramTestCancellation?.Cancel();
        _ramTestCancellation?.Dispose();
        _mainboardDiagnosticCancellation?.Cancel();
        _mainboardDiagnosticCancellation?.Dispose();
        // The Mandelbrot preview is stopped before the base class disposes.
        StopMandelbrotPreview();
        base.Dispose();
    }
    /// <summary>
    /// Opens the CPU panel and sets the six other panel flags to false, so the CPU panel is the
    /// only one of these seven left open.
    /// </summary>
    private void OpenCpuTests()
    {
        IsCpuTestsOpen = true;
        IsRamTestOpen = false;
        IsMainboardDiagnosticOpen = false;
        IsGpuDiagnosticOpen = false;
        IsDriveDiagnosticOpen = false;
        IsNetworkDiagnosticOpen = false;
        IsAdditionalDiagnosticOpen = false;
    }
}
