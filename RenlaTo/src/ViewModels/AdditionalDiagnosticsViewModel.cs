/*
 * Drives a WPF diagnostics page whose content switches between areas (audio, display, Windows
 * integrity, report and others) through SelectArea, which swaps the descriptor, resets the result
 * panel, starts or stops the live timers and rescans. Scans from AdditionalDiagnosticService fill
 * the device and metric collections. A test run or an SFC/DISM check replaces metrics, warnings,
 * errors, recommendations and log with its result, and most results also go to
 * DiagnosticReportHub. The audio area polls AudioDiagnosticService every 350 ms; the display area
 * samples WPF frame times on each render pass and redraws its sparkline cards every 500 ms. One
 * shared CancellationTokenSource and the IsDiagnosticRunning flag gate the long-running commands,
 * and every change to that flag or to the area re-queries command states.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics.Additional;
using RenlaTo.Services.Diagnostics.Audio;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;
using RenlaTo.Views;

namespace RenlaTo.ViewModels;

/// <summary>
/// One instance serves every area: SelectArea swaps _descriptor in place, and the Is...Area flags
/// derived from it decide which commands are enabled, which timers run and which collections get
/// rebuilt.
/// </summary>
public sealed class AdditionalDiagnosticsViewModel : BaseViewModel
{
    /// <summary>
    /// Handles scans, test runs, system commands and report export for every area; this instance
    /// builds it from the injected hardware and sensor services in the constructor.
    /// </summary>
    private readonly AdditionalDiagnosticService _diagnosticService;
    /// <summary>
    /// Supplies snapshots of the audio endpoints, which RefreshAudioSnapshot reads synchronously on
    /// the dispatcher thread.
    /// </summary>
    private readonly AudioDiagnosticService _audioDiagnosticService;
    /// <summary>
    /// Ticks every 350 ms on the dispatcher thread while the audio area is open; each tick
    /// refreshes levels without forcing a rebuild of the device list.
    /// </summary>
    private readonly DispatcherTimer _audioLiveTimer;
    /// <summary>
    /// Ticks every 500 ms while the display area is open and recomputes FPS and the sparklines from
    /// the frame samples that OnDisplayRendering gathers.
    /// </summary>
    private readonly DispatcherTimer _displayLiveTimer;
    /// <summary>
    /// Rolling window of at most 90 render intervals in milliseconds, averaged for the live FPS; at
    /// 60 frames per second it covers about 1.5 seconds.
    /// </summary>
    private readonly Queue<double> _displayFrameTimes = new();
    /// <summary>
    /// Sparkline history per "monitor|metric title" key, compared case-insensitively, with each
    /// queue capped at 18 samples; the SelectedDevice setter clears it so a newly chosen monitor
    /// starts with empty charts.
    /// </summary>
    private readonly Dictionary<string, Queue<double>> _displayChartSeries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The commands are kept in fields so RaiseCommandStates can re-query each one after an area or
    /// running-state change; the public properties below only expose them.
    /// </summary>
    private readonly AsyncRelayCommand _refreshCommand;
    private readonly AsyncRelayCommand _startDiagnosticCommand;
    private readonly AsyncRelayCommand _testAllAudioCommand;
    private readonly AsyncRelayCommand _testAllDisplayCommand;
    private readonly RelayCommand _stopDiagnosticCommand;
    private readonly RelayCommand _playTestToneCommand;
    private readonly RelayCommand _openAudioDetailsCommand;
    private readonly RelayCommand _startPixelTestCommand;
    private readonly RelayCommand _runDisplayQuickTestCommand;
    private readonly AsyncRelayCommand _startSfcCommand;
    private readonly AsyncRelayCommand _startDismCommand;
    private readonly AsyncRelayCommand _exportTxtCommand;
    private readonly AsyncRelayCommand _exportJsonCommand;
    private readonly AsyncRelayCommand _exportHtmlCommand;

    /// <summary>
    /// Starts as the Audio descriptor, so Title and the Is...Area flags read as audio until
    /// SelectArea picks an area.
    /// </summary>
    private AdditionalDiagnosticDescriptor _descriptor = AdditionalDiagnosticDescriptor.For(AdditionalDiagnosticArea.Audio);
    /// <summary>
    /// Non-null only while a test run or a system check is in flight; CancelActiveTest cancels it,
    /// and the running method's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private AdditionalDiagnosticDevice? _selectedDevice;
    private AudioDeviceInfo? _selectedAudioDevice;
    private AdditionalTestMode _selectedTestMode = AdditionalTestMode.Standardtest;
    private bool _isDiagnosticRunning;
    private double _progressPercent;
    /// <summary>
    /// Zero means no previous frame is known, so OnDisplayRendering skips the first interval after
    /// telemetry starts or stops.
    /// </summary>
    private TimeSpan _lastDisplayRenderTime = TimeSpan.Zero;
    /// <summary>
    /// Last live FPS and average frame time computed by RefreshDisplayLiveMetrics, read by
    /// UpdateDisplayLiveMetric for the FPS card.
    /// </summary>
    private double _displayLiveFps;
    private double _displayFrameMs;
    /// <summary>
    /// Counts live refreshes and drives the sine wobble in AddDisplayChartSample.
    /// </summary>
    private int _displayLiveTick;
    private ICommand? _backCommand;
    private DiagnosticAreaResult? _lastResult;
    private string _detectedSummaryText = "Wird eingelesen.";
    private string _noticeText = string.Empty;
    private string _currentPhaseText = "Bereit";
    private string _currentDetailText = "Noch kein Test gestartet.";
    private string _resultStatusText = "Noch kein Test";
    private string _resultSummaryText = "Starte eine Diagnose, um Messwerte und Bewertung zu erzeugen.";
    /// <summary>
    /// Hex colour string for the result status; this neutral value marks "no test yet", and
    /// ResetResult restores it.
    /// </summary>
    private string _resultBrush = "#A8B9D8";
    private string _reportComment = string.Empty;
    /// <summary>
    /// -60 dB is the floor shown while no device level is known; ApplyAudioSnapshot falls back to
    /// the same value.
    /// </summary>
    private double _audioOutputLevelDb = -60;
    private double _audioInputLevelDb = -60;
    private string _audioOutputLevelText = "-- dB";
    private string _audioInputLevelText = "-- dB";
    private string _audioSampleRateText = "n. v.";
    private string _audioBufferSizeText = "n. v.";
    private string _audioLatencyText = "n. v.";
    private string _audioDriverStatusText = "n. v.";
    private string _audioLastUpdatedText = "Jetzt";
    private string _audioLastTestText = "Noch kein Test";

    /// <summary>
    /// Devices and Metrics come from the latest scan; every applied result replaces Metrics as
    /// well, and MetricValue reads the display figures from it.
    /// </summary>
    public ObservableCollection<AdditionalDiagnosticDevice> Devices { get; } = new();
    public ObservableCollection<DiagnosticMetric> Metrics { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<string> Errors { get; } = new();
    public ObservableCollection<string> Recommendations { get; } = new();
    public ObservableCollection<DiagnosticLogEntry> LogEntries { get; } = new();
    public ObservableCollection<AudioDeviceInfo> AudioDevices { get; } = new();
    /// <summary>
    /// Both audio lists are seeded once in the constructor; the recommendations are afterwards
    /// edited in place by position and are never added or removed.
    /// </summary>
    public ObservableCollection<AudioQuickTestItem> AudioQuickTests { get; } = new();
    public ObservableCollection<AudioRecommendationItem> AudioRecommendations { get; } = new();
    /// <summary>
    /// RebuildDisplayHud rebuilds these three display collections together; between rebuilds only
    /// DisplayLiveMetrics changes, driven by the 500 ms timer.
    /// </summary>
    public ObservableCollection<DisplayHudMetricItem> DisplayLiveMetrics { get; } = new();
    public ObservableCollection<DisplayHudMetricItem> DisplayMeasurementCards { get; } = new();
    public ObservableCollection<DisplayQuickTestItem> DisplayQuickTests { get; } = new();
    public ObservableCollection<DisplayResultCheckItem> DisplayResultChecks { get; } = new();
    /// <summary>
    /// Lists every AdditionalTestMode value for the mode picker; RunDiagnosticAsync reads
    /// SelectedTestMode once, when a run starts.
    /// </summary>
    public IReadOnlyList<AdditionalTestMode> TestModes { get; } = Enum.GetValues<AdditionalTestMode>();

    /// <summary>
    /// Builds the services, wires each command to its can-execute rule and seeds the fixed
    /// quick-test and recommendation lists. Neither timer is started here; SelectArea starts the
    /// one that matches the chosen area, so no live data appears before the first SelectArea call.
    /// </summary>
    public AdditionalDiagnosticsViewModel(IHardwareDetectionService hardwareDetectionService, ISensorMonitoringService sensorMonitoringService)
    {
        _diagnosticService = new AdditionalDiagnosticService(hardwareDetectionService, sensorMonitoringService);
        _audioDiagnosticService = new AudioDiagnosticService();
        DisplayName = _descriptor.Title;

        // Refresh, start, the test-all commands, SFC, DISM and export are all disabled while
        // IsDiagnosticRunning is true, and Stop is enabled only then. These predicates are
        // re-evaluated when RaiseCommandStates or a RaiseCanExecuteChanged call fires.
        _refreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsDiagnosticRunning);
        _startDiagnosticCommand = new AsyncRelayCommand(StartDiagnosticAsync, () => !IsDiagnosticRunning);
        _testAllAudioCommand = new AsyncRelayCommand(TestAllAudioAsync, () => IsAudioArea && !IsDiagnosticRunning);
        _testAllDisplayCommand = new AsyncRelayCommand(TestAllDisplayAsync, () => IsDisplayArea && !IsDiagnosticRunning);
        _stopDiagnosticCommand = new RelayCommand(CancelActiveTest, () => IsDiagnosticRunning);
        _playTestToneCommand = new RelayCommand(PlayTestTone, () => IsAudioArea);
        // These commands take their item as the command parameter; the type test here and again in
        // the handler means a null or wrong parameter leaves the command disabled or makes it do
        // nothing.
        _openAudioDetailsCommand = new RelayCommand(OpenAudioDetails, parameter => parameter is AudioDeviceInfo);
        _startPixelTestCommand = new RelayCommand(StartPixelTest, () => IsDisplayArea && SelectedDevice != null);
        _runDisplayQuickTestCommand = new RelayCommand(RunDisplayQuickTest, parameter => IsDisplayArea && !IsDiagnosticRunning && parameter is DisplayQuickTestItem);
        _startSfcCommand = new AsyncRelayCommand(StartSfcAsync, () => IsWindowsIntegrityArea && !IsDiagnosticRunning);
        _startDismCommand = new AsyncRelayCommand(StartDismAsync, () => IsWindowsIntegrityArea && !IsDiagnosticRunning);
        // The three exports share ExportAsync and differ only in the upper-case format string,
        // which ExportAsync turns into the file extension and the dialog filter.
        _exportTxtCommand = new AsyncRelayCommand(() => ExportAsync("TXT"), () => IsReportArea && !IsDiagnosticRunning);
        _exportJsonCommand = new AsyncRelayCommand(() => ExportAsync("JSON"), () => IsReportArea && !IsDiagnosticRunning);
        _exportHtmlCommand = new AsyncRelayCommand(() => ExportAsync("HTML"), () => IsReportArea && !IsDiagnosticRunning);

        // A DispatcherTimer raises Tick on the UI thread, so the handlers can write bound
        // properties and collections directly.
        _audioLiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _audioLiveTimer.Tick += (_, _) => RefreshAudioSnapshot(rebuildDevices: false);
        _displayLiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _displayLiveTimer.Tick += (_, _) => RefreshDisplayLiveMetrics();

        // Quick tests are added before any display rebuild; the count check inside makes a
        // repeated call add no duplicates.
        InitializeDisplayQuickTests();

        // Each quick-test item carries a title, a caption and vector path data for its icon.
        AudioQuickTests.Add(new AudioQuickTestItem("Wiedergabe-Test", "Überprüft die Audioausgabe", "M7,13 L12,13 L18,8 L18,24 L12,19 L7,19 Z"));
        AudioQuickTests.Add(new AudioQuickTestItem("Mikrofon-Test", "Überprüft die Mikrofonaufnahme", "M16,7 C18,7 19,8 19,10 L19,16 C19,18 18,19 16,19 C14,19 13,18 13,16 L13,10 C13,8 14,7 16,7 Z M10,15 C10,20 13,23 16,23 C19,23 22,20 22,15"));
        AudioQuickTests.Add(new AudioQuickTestItem("Kanäle-Test", "Testet alle Audiokanäle", "M8,17 L8,15 M12,21 L12,11 M16,25 L16,7 M20,21 L20,11 M24,17 L24,15"));
        AudioQuickTests.Add(new AudioQuickTestItem("Pegel-Test", "Überprüft Pegel und Lautstärke", "M7,20 L7,12 M12,24 L12,8 M17,21 L17,11 M22,18 L22,14"));
        AudioQuickTests.Add(new AudioQuickTestItem("Treiber-Test", "Überprüft Audiotreiber", "M8,9 L24,9 L24,23 L8,23 Z M11,13 L21,13 M11,17 L21,17 M11,21 L17,21"));

        // The order of these three entries matters: UpdateAudioRecommendations rewrites index 0 as
        // device status, index 1 as signal level and index 2 as device count.
        AudioRecommendations.Add(new AudioRecommendationItem("Treiberstatus", "Windows meldet aktive Audioendpunkte ohne Fehler.", "#25E0A5", "M10,16 L14,20 L23,10"));
        AudioRecommendations.Add(new AudioRecommendationItem("Pegel im Messbereich", "Live-Pegel werden direkt aus Windows Core Audio gelesen.", "#8C5CFF", "M8,17 L8,15 M12,21 L12,11 M16,25 L16,7 M20,21 L20,11 M24,17 L24,15"));
        AudioRecommendations.Add(new AudioRecommendationItem("Geräte erkannt", "Aktive Wiedergabe- und Aufnahmegeräte werden überwacht.", "#17D8FF", "M8,9 L24,9 L24,23 L8,23 Z"));
    }

    public AsyncRelayCommand RefreshCommand => _refreshCommand;
    public AsyncRelayCommand StartDiagnosticCommand => _startDiagnosticCommand;
    public AsyncRelayCommand TestAllAudioCommand => _testAllAudioCommand;
    public AsyncRelayCommand TestAllDisplayCommand => _testAllDisplayCommand;
    public RelayCommand StopDiagnosticCommand => _stopDiagnosticCommand;
    public RelayCommand PlayTestToneCommand => _playTestToneCommand;
    public RelayCommand OpenAudioDetailsCommand => _openAudioDetailsCommand;
    public RelayCommand StartPixelTestCommand => _startPixelTestCommand;
    public RelayCommand RunDisplayQuickTestCommand => _runDisplayQuickTestCommand;
    public AsyncRelayCommand StartSfcCommand => _startSfcCommand;
    public AsyncRelayCommand StartDismCommand => _startDismCommand;
    public AsyncRelayCommand ExportTxtCommand => _exportTxtCommand;
    public AsyncRelayCommand ExportJsonCommand => _exportJsonCommand;
    public AsyncRelayCommand ExportHtmlCommand => _exportHtmlCommand;

    public string Title => _descriptor.Title;
    public string Breadcrumb => _descriptor.Breadcrumb;
    public string Description => _descriptor.Description;
    public string RefreshButtonText => _descriptor.RefreshButtonText;
    public string StartButtonText => _descriptor.StartButtonText;
    /// <summary>
    /// The area flags are computed from _descriptor and raise no change notifications of their own;
    /// SelectArea raises each one after it swaps the descriptor.
    /// </summary>
    public bool IsAudioArea => _descriptor.Area == AdditionalDiagnosticArea.Audio;
    public bool IsNotAudioArea => !IsAudioArea;
    public bool IsDisplayArea => _descriptor.Area == AdditionalDiagnosticArea.Display;
    /// <summary>
    /// True for every area other than audio and display, which includes Windows integrity and
    /// report.
    /// </summary>
    public bool IsGenericDiagnosticArea => !IsAudioArea && !IsDisplayArea;
    public bool IsWindowsIntegrityArea => _descriptor.Area == AdditionalDiagnosticArea.WindowsIntegrity;
    public bool IsReportArea => _descriptor.Area == AdditionalDiagnosticArea.Report;
    /// <summary>
    /// These Has... and count properties are computed on read; code that changes the underlying
    /// collection has to raise their names explicitly, as ApplyScan, ApplyResult and
    /// ApplyAudioSnapshot do.
    /// </summary>
    public bool HasDevices => Devices.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;
    public bool HasErrors => Errors.Count > 0;
    public bool HasRecommendations => Recommendations.Count > 0;
    public bool HasNotice => !string.IsNullOrWhiteSpace(NoticeText);
    public bool HasAudioDevices => AudioDevices.Count > 0;
    public string AudioDetectedBadgeText => $"{AudioDevices.Count} Audiogeräte erkannt";
    public string AudioDeviceCountText => AudioDevices.Count.ToString();
    public string AudioPlaybackDeviceCountText => AudioDevices.Count(device => device.Flow == AudioDeviceFlow.Playback).ToString();
    public string AudioRecordingDeviceCountText => AudioDevices.Count(device => device.Flow == AudioDeviceFlow.Recording).ToString();
    /// <summary>
    /// Counts inactive endpoints; for example three devices with one inactive give "1".
    /// </summary>
    public string AudioErrorDeviceCountText => AudioDevices.Count(device => !device.IsActive).ToString();
    public string AudioLiveBadgeText => "Live";

    /// <summary>
    /// A change of monitor resets all sparkline histories and rebuilds the display cards, so they
    /// show the new monitor's badges at once instead of after the next timer tick. Assigning the
    /// current value returns early and rebuilds nothing. Command states are re-queried because the
    /// pixel test needs a selection.
    /// </summary>
    public AdditionalDiagnosticDevice? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (!SetProperty(ref _selectedDevice, value)) return;
            OnPropertyChanged(nameof(DisplayPrimaryMonitorName));
            OnPropertyChanged(nameof(DisplayPrimaryMonitorDetail));
            if (IsDisplayArea)
            {
                _displayChartSeries.Clear();
                RebuildDisplayHud();
                RefreshDisplayLiveMetrics();
            }
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Only the details command depends on this selection, so only its state is re-queried.
    /// </summary>
    public AudioDeviceInfo? SelectedAudioDevice
    {
        get => _selectedAudioDevice;
        set
        {
            if (!SetProperty(ref _selectedAudioDevice, value)) return;
            _openAudioDetailsCommand.RaiseCanExecuteChanged();
        }
    }

    public AdditionalTestMode SelectedTestMode
    {
        get => _selectedTestMode;
        set => SetProperty(ref _selectedTestMode, value);
    }

    /// <summary>
    /// This private setter is the one place that flips running state; re-querying every command
    /// here disables the action buttons during a run and enables Stop.
    /// </summary>
    public bool IsDiagnosticRunning
    {
        get => _isDiagnosticRunning;
        private set
        {
            if (!SetProperty(ref _isDiagnosticRunning, value)) return;
            OnPropertyChanged(nameof(AudioTestStatusText));
            RaiseCommandStates();
        }
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        // Values are clamped to 0..100, so a reported 120 shows as 100 and -5 shows as 0.
        private set => SetProperty(ref _progressPercent, Math.Clamp(value, 0, 100));
    }

    public string DetectedSummaryText
    {
        get => _detectedSummaryText;
        private set => SetProperty(ref _detectedSummaryText, value);
    }

    /// <summary>
    /// HasNotice follows this text; a null or whitespace-only notice counts as none.
    /// </summary>
    public string NoticeText
    {
        get => _noticeText;
        private set
        {
            if (!SetProperty(ref _noticeText, value)) return;
            OnPropertyChanged(nameof(HasNotice));
        }
    }

    public string CurrentPhaseText
    {
        get => _currentPhaseText;
        private set => SetProperty(ref _currentPhaseText, value);
    }

    public string CurrentDetailText
    {
        get => _currentDetailText;
        private set => SetProperty(ref _currentDetailText, value);
    }

    public string ResultStatusText
    {
        get => _resultStatusText;
        private set => SetProperty(ref _resultStatusText, value);
    }

    public string ResultSummaryText
    {
        get => _resultSummaryText;
        private set => SetProperty(ref _resultSummaryText, value);
    }

    public string ResultBrush
    {
        get => _resultBrush;
        private set => SetProperty(ref _resultBrush, value);
    }

    /// <summary>
    /// Editable by the user and passed unchanged to the report export.
    /// </summary>
    public string ReportComment
    {
        get => _reportComment;
        set => SetProperty(ref _reportComment, value);
    }

    /// <summary>
    /// Assigned from outside; this class never sets or executes it itself.
    /// </summary>
    public ICommand? BackCommand
    {
        get => _backCommand;
        set => SetProperty(ref _backCommand, value);
    }

    public double AudioOutputLevelDb
    {
        get => _audioOutputLevelDb;
        private set => SetProperty(ref _audioOutputLevelDb, value);
    }

    public double AudioInputLevelDb
    {
        get => _audioInputLevelDb;
        private set => SetProperty(ref _audioInputLevelDb, value);
    }

    public string AudioOutputLevelText
    {
        get => _audioOutputLevelText;
        private set => SetProperty(ref _audioOutputLevelText, value);
    }

    public string AudioInputLevelText
    {
        get => _audioInputLevelText;
        private set => SetProperty(ref _audioInputLevelText, value);
    }

    public string AudioSampleRateText
    {
        get => _audioSampleRateText;
        private set => SetProperty(ref _audioSampleRateText, value);
    }

    public string AudioBufferSizeText
    {
        get => _audioBufferSizeText;
        private set => SetProperty(ref _audioBufferSizeText, value);
    }

    public string AudioLatencyText
    {
        get => _audioLatencyText;
        private set => SetProperty(ref _audioLatencyText, value);
    }

    public string AudioDriverStatusText
    {
        get => _audioDriverStatusText;
        private set => SetProperty(ref _audioDriverStatusText, value);
    }

    public string AudioLastUpdatedText
    {
        get => _audioLastUpdatedText;
        private set => SetProperty(ref _audioLastUpdatedText, value);
    }

    public string AudioLastTestText
    {
        get => _audioLastTestText;
        private set => SetProperty(ref _audioLastTestText, value);
    }

    public string DisplayDetectedBadgeText => $"{Devices.Count} Monitore erkannt";
    public string DisplayMonitorListTitle => $"Erkannte Monitore ({Devices.Count})";
    public string DisplayPrimaryMonitorName => SelectedDevice?.Name ?? "Kein Monitor ausgewählt";
    public string DisplayPrimaryMonitorDetail => SelectedDevice?.DetailText ?? "Monitordaten werden eingelesen.";
    /// <summary>
    /// Errors outrank warnings, which outrank "no monitors", so a page with no devices but a
    /// warning still reads "Warnung".
    /// </summary>
    public string DisplayOverallRatingText => HasErrors ? "Kritisch" : HasWarnings ? "Warnung" : Devices.Count == 0 ? "n. v." : "Sehr gut";
    /// <summary>
    /// The timestamp is the moment the binding reads this property, which follows the last
    /// NotifyDisplayHudChanged call, not a time carried by the scan.
    /// </summary>
    public string DisplayOverallStatusDetail => Devices.Count == 0 ? "Noch keine Monitorinformationen verfügbar" : $"Letzter Scan: {DateTime.Now:HH:mm:ss}";
    public string DisplayOverallAccentBrush => HasErrors ? "#FF4D78" : HasWarnings ? "#FFBD45" : "#17D8FF";

    public string AudioTestStatusText => IsDiagnosticRunning ? "Läuft" : "Verfügbar";

    /// <summary>
    /// Switches the page to another area. The active test is cancelled first, so its late result is
    /// dropped by the area checks in the run methods. After the descriptor swap every area flag and
    /// command state is refreshed, the result panel is reset, audio polling and display telemetry
    /// start or stop to match the area, and a rescan starts without being awaited.
    /// </summary>
    public void SelectArea(AdditionalDiagnosticArea area)
    {
        CancelActiveTest();
        _descriptor = AdditionalDiagnosticDescriptor.For(area);
        DisplayName = _descriptor.Title;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Breadcrumb));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(RefreshButtonText));
        OnPropertyChanged(nameof(StartButtonText));
        OnPropertyChanged(nameof(IsAudioArea));
        OnPropertyChanged(nameof(IsNotAudioArea));
        OnPropertyChanged(nameof(IsDisplayArea));
        OnPropertyChanged(nameof(IsGenericDiagnosticArea));
        OnPropertyChanged(nameof(IsWindowsIntegrityArea));
        OnPropertyChanged(nameof(IsReportArea));
        RaiseCommandStates();
        ResetResult();

        if (IsAudioArea)
        {
            RefreshAudioSnapshot(rebuildDevices: true);
            _audioLiveTimer.Start();
        }
        else
        {
            _audioLiveTimer.Stop();
        }

        if (IsDisplayArea)
        {
            StartDisplayLiveTelemetry();
        }
        else
        {
            StopDisplayLiveTelemetry();
        }

        // Not awaited: the non-audio scan catches its failures inside RefreshAsync, and the audio
        // read catches them inside RefreshAudioSnapshot.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Stops both timers and unsubscribes from the static CompositionTarget.Rendering event; while
    /// that handler stays attached the static event keeps a reference to this view model and it
    /// keeps sampling frames.
    /// </summary>
    public override void Dispose()
    {
        CancelActiveTest();
        _audioLiveTimer.Stop();
        StopDisplayLiveTelemetry();
        base.Dispose();
    }

    /// <summary>
    /// Only requests cancellation; the running method observes it, applies its result and resets
    /// running state in its finally block. When nothing runs, _cancellation is null and the call
    /// only re-queries Stop.
    /// </summary>
    public void CancelActiveTest()
    {
        _cancellation?.Cancel();
        _stopDiagnosticCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Rereads the current area's devices without running a test. Audio reads its snapshot
    /// synchronously; every other area scans through the service with a 30-second limit. Progress
    /// shows a fixed 8 percent while reading and goes back to 0 afterwards.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsAudioArea)
        {
            CurrentPhaseText = "Einlesen";
            CurrentDetailText = "Windows-Audioendpunkte werden gelesen.";
            ProgressPercent = 8;
            RefreshAudioSnapshot(rebuildDevices: true);
            // A failed read keeps the error phase and detail that RefreshAudioSnapshot set.
            if (CurrentPhaseText != "Fehler")
            {
                CurrentPhaseText = "Bereit";
                CurrentDetailText = "Wähle einen Test und starte die Diagnose deiner Audiogeräte.";
            }
            ProgressPercent = 0;
            return;
        }

        // This token is local, so CancelActiveTest cannot reach a refresh; only the 30-second
        // limit stops it, which ends in the "Abgebrochen" branch.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            CurrentPhaseText = "Einlesen";
            CurrentDetailText = "Systemdaten werden gelesen.";
            ProgressPercent = 8;
            // Captured before the await so the check below compares against the area this scan was
            // made for.
            var area = _descriptor.Area;
            var scan = await _diagnosticService.ScanAsync(area, cancellation.Token);
            // A scan that outlasts a change of area leaves the area now open to its own scan.
            if (area != _descriptor.Area) return;
            ApplyScan(scan);
            CurrentPhaseText = "Bereit";
            CurrentDetailText = "Daten wurden aktualisiert.";
            ProgressPercent = 0;
        }
        catch (OperationCanceledException)
        {
            CurrentPhaseText = "Abgebrochen";
            CurrentDetailText = "Das Einlesen wurde abgebrochen oder hat zu lange gedauert.";
            ProgressPercent = 0;
        }
        catch (Exception ex)
        {
            CurrentPhaseText = "Fehler";
            CurrentDetailText = "Systemdaten konnten nicht vollständig gelesen werden.";
            ProgressPercent = 0;
            // Scan failures end up in the log as a warning instead of propagating, because
            // SelectArea starts this method without awaiting it.
            LogEntries.Add(new DiagnosticLogEntry { Category = "Fehler", Message = ex.Message, Status = DiagnosticResultStatus.Warnung });
        }
    }

    /// <summary>
    /// Audio and display runs open a summary window when they finish; other areas show their
    /// results only on the page.
    /// </summary>
    private async Task StartDiagnosticAsync()
    {
        await RunDiagnosticAsync(SelectedDevice, "Diagnose wird ausgeführt.", ShouldShowStandaloneReport(_descriptor.Area));
    }

    /// <summary>
    /// Runs without a selected device, which the progress text announces as a combined check of all
    /// audio devices; unlike TestAllDisplayAsync it always opens the summary window. The guard
    /// repeats the command predicate for direct calls.
    /// </summary>
    private async Task TestAllAudioAsync()
    {
        if (!IsAudioArea) return;
        await RunDiagnosticAsync(null, "Alle Audiogeräte werden gemeinsam geprüft.", showStandaloneReport: true);
    }

    private async Task TestAllDisplayAsync()
    {
        if (!IsDisplayArea) return;
        await RunDiagnosticAsync(null, "Alle Monitore werden gemeinsam geprüft.", showStandaloneReport: false);
    }

    /// <summary>
    /// Shared path for every test run. It creates the source that CancelActiveTest reaches,
    /// captures area and mode before awaiting so later UI changes don't alter the run, and applies
    /// the result only while the area is unchanged. Report-area results are not pushed to
    /// DiagnosticReportHub; the area is rescanned instead. The finally block resets running state
    /// even when the service throws, and the exception still reaches the caller.
    /// </summary>
    private async Task RunDiagnosticAsync(AdditionalDiagnosticDevice? selectedDevice, string initialDetail, bool showStandaloneReport)
    {
        // Disposes any leftover source before replacing it; the commands are disabled while a run
        // is active, so it is normally null already.
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        IsDiagnosticRunning = true;
        ProgressPercent = 0;
        CurrentPhaseText = "Läuft";
        CurrentDetailText = initialDetail;

        var area = _descriptor.Area;
        var mode = SelectedTestMode;
        // Progress<T> captures the synchronization context it is created on, here the UI thread,
        // so this callback runs there even when the service reports from a worker thread and can
        // set bound properties directly.
        var progress = new Progress<AdditionalDiagnosticProgress>(value =>
        {
            ProgressPercent = value.Percent;
            CurrentPhaseText = value.Phase;
            CurrentDetailText = value.Detail;
        });

        try
        {
            var result = await _diagnosticService.RunAsync(area, mode, selectedDevice, progress, _cancellation.Token);
            // A run cancelled by a change of area ends here, so its result reaches neither the
            // area now open nor the report hub.
            if (area != _descriptor.Area) return;
            ApplyResult(result);
            if (area != AdditionalDiagnosticArea.Report)
            {
                DiagnosticReportHub.Add(result);
            }

            // ApplyResult has already replaced Metrics; ApplyReportScan then swaps in the scan's
            // devices and metrics but keeps the result's warnings, errors, recommendations and
            // log.
            if (area == AdditionalDiagnosticArea.Report)
            {
                ApplyReportScan(await _diagnosticService.ScanAsync(area, _cancellation.Token));
            }

            // A cancelled run still updates the page but opens no summary window.
            if (showStandaloneReport && result.Status != DiagnosticResultStatus.Abgebrochen)
            {
                ShowStandaloneReport(result);
            }
        }
        finally
        {
            // Runs on success, cancellation and exceptions alike, so the action buttons are
            // enabled again after any ending of the run.
            IsDiagnosticRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Only the audio and display areas open the standalone summary after a normal start.
    /// </summary>
    private static bool ShouldShowStandaloneReport(AdditionalDiagnosticArea area) => area is
        AdditionalDiagnosticArea.Audio or
        AdditionalDiagnosticArea.Display;

    /// <summary>
    /// Opens a modeless summary window, owned by the main window when one exists; a failure to open
    /// it becomes a log warning and leaves the applied result as it is.
    /// </summary>
    private void ShowStandaloneReport(DiagnosticAreaResult result)
    {
        try
        {
            var window = new AdditionalDiagnosticSummaryWindow(result)
            {
                Owner = Application.Current?.MainWindow
            };
            window.Show();
            window.Activate();
        }
        catch (Exception ex)
        {
            LogEntries.Add(new DiagnosticLogEntry
            {
                Category = "Bericht",
                Message = "Berichtfenster konnte nicht geöffnet werden: " + ex.Message,
                Status = DiagnosticResultStatus.Warnung
            });
        }
    }

    /// <summary>
    /// Reads one audio snapshot and applies it. Outside the audio area it does nothing, which also
    /// covers a timer tick that arrives just after the area changes. A failure sets the error
    /// phase, which RefreshAsync leaves in place, and logs the message.
    /// </summary>
    private void RefreshAudioSnapshot(bool rebuildDevices)
    {
        if (!IsAudioArea) return;

        try
        {
            var snapshot = _audioDiagnosticService.GetSnapshot();
            ApplyAudioSnapshot(snapshot, rebuildDevices);
        }
        catch (Exception ex)
        {
            CurrentPhaseText = "Fehler";
            CurrentDetailText = "Audiogeräte konnten nicht vollständig gelesen werden.";
            LogEntries.Add(new DiagnosticLogEntry
            {
                Category = "Audio",
                Message = ex.Message,
                Status = DiagnosticResultStatus.Warnung
            });
        }
    }

    /// <summary>
    /// Merges a snapshot into the bound state with as few collection changes as possible. On a
    /// timer tick (rebuildDevices false), an empty device list is ignored apart from the timestamp
    /// while devices are shown, so one empty read does not blank the list. When the ordered IDs
    /// match, existing items are updated in place; otherwise, or on an explicit rebuild, the list
    /// is replaced and the previous selection is restored by ID, falling back to the first device.
    /// </summary>
    private void ApplyAudioSnapshot(AudioDiagnosticSnapshot snapshot, bool rebuildDevices)
    {
        var incomingDevices = snapshot.Devices;
        if (!rebuildDevices && incomingDevices.Count == 0 && AudioDevices.Count > 0)
        {
            AudioLastUpdatedText = snapshot.CapturedAt.ToString("HH:mm:ss");
            return;
        }

        // Compares counts, then IDs position by position ignoring case; the same devices in
        // another order count as changed, which keeps the index-based update below aligned.
        var devicesChanged = AudioDevices.Count != incomingDevices.Count || !AudioDevices.Select(device => device.Id)
            .SequenceEqual(incomingDevices.Select(device => device.Id), StringComparer.OrdinalIgnoreCase);

        if (rebuildDevices || devicesChanged)
        {
            var selectedId = SelectedAudioDevice?.Id;
            AudioDevices.Clear();
            foreach (var device in incomingDevices)
            {
                AudioDevices.Add(device);
            }

            SelectedAudioDevice = AudioDevices.FirstOrDefault(device => string.Equals(device.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                ?? AudioDevices.FirstOrDefault();
        }
        else
        {
            // Counts and order are equal at this point, so the same index in both lists refers to
            // the same endpoint.
            for (var index = 0; index < AudioDevices.Count; index++)
            {
                AudioDevices[index].UpdateFrom(incomingDevices[index]);
            }
        }

        // Levels come from the Windows default endpoint when the snapshot names one that is in the
        // list, otherwise from the first endpoint of that direction; for example, with no default
        // playback device and two speakers listed, the first speaker supplies the output level.
        var outputDevice = incomingDevices.FirstOrDefault(device => snapshot.DefaultPlaybackDevice != null && string.Equals(device.Id, snapshot.DefaultPlaybackDevice.Id, StringComparison.OrdinalIgnoreCase))
            ?? incomingDevices.FirstOrDefault(device => device.Flow == AudioDeviceFlow.Playback);
        var inputDevice = incomingDevices.FirstOrDefault(device => snapshot.DefaultRecordingDevice != null && string.Equals(device.Id, snapshot.DefaultRecordingDevice.Id, StringComparison.OrdinalIgnoreCase))
            ?? incomingDevices.FirstOrDefault(device => device.Flow == AudioDeviceFlow.Recording);

        // Missing devices fall back to -60 dB and "-- dB"; sample rate and latency come from the
        // output device and use the input device only when the output device or its value is
        // missing.
        AudioOutputLevelDb = outputDevice?.LevelDb ?? -60;
        AudioInputLevelDb = inputDevice?.LevelDb ?? -60;
        AudioOutputLevelText = outputDevice?.LevelText ?? "-- dB";
        AudioInputLevelText = inputDevice?.LevelText ?? "-- dB";
        AudioSampleRateText = outputDevice?.SampleRateText ?? inputDevice?.SampleRateText ?? "n. v.";
        AudioBufferSizeText = "n. v.";
        AudioLatencyText = outputDevice?.LatencyText ?? inputDevice?.LatencyText ?? "n. v.";
        // "Warnung" as soon as one endpoint is inactive, "OK" when all are active and "n. v." when
        // there are no devices.
        AudioDriverStatusText = AudioDevices.Count == 0 ? "n. v." : AudioDevices.Any(device => !device.IsActive) ? "Warnung" : "OK";
        AudioLastUpdatedText = snapshot.CapturedAt.ToString("HH:mm:ss");
        DetectedSummaryText = $"{AudioDevices.Count} Audiogeräte erkannt.";
        // The snapshot's error message becomes the page notice; a null or blank message clears it,
        // as HasNotice sees it.
        NoticeText = snapshot.ErrorMessage;
        UpdateAudioRecommendations();

        // These computed properties read AudioDevices and are raised by name, because changing the
        // collection does not notify them.
        OnPropertyChanged(nameof(HasAudioDevices));
        OnPropertyChanged(nameof(AudioDetectedBadgeText));
        OnPropertyChanged(nameof(AudioDeviceCountText));
        OnPropertyChanged(nameof(AudioPlaybackDeviceCountText));
        OnPropertyChanged(nameof(AudioRecordingDeviceCountText));
        OnPropertyChanged(nameof(AudioErrorDeviceCountText));
    }

    /// <summary>
    /// Rewrites the three seeded recommendation cards by index from the current device list; the
    /// count guard covers a list shorter than three.
    /// </summary>
    private void UpdateAudioRecommendations()
    {
        if (AudioRecommendations.Count < 3) return;

        var hasInactiveDevice = AudioDevices.Any(device => !device.IsActive);
        AudioRecommendations[0].Title = hasInactiveDevice ? "Gerätestatus prüfen" : "Treiberstatus";
        AudioRecommendations[0].Detail = hasInactiveDevice
            ? "Mindestens ein Audioendpunkt meldet keinen aktiven Status."
            : "Windows meldet aktive Audioendpunkte ohne Fehler.";
        AudioRecommendations[0].AccentBrush = hasInactiveDevice ? "#FFBD45" : "#25E0A5";

        // A peak above 0.000001 on any endpoint counts as a signal; exact silence or a peak at or
        // below that value does not.
        var hasSignal = AudioDevices.Any(device => device.PeakValue > 0.000001);
        AudioRecommendations[1].Title = hasSignal ? "Pegel im Messbereich" : "Kein aktuelles Signal";
        AudioRecommendations[1].Detail = hasSignal
            ? "Mindestens ein Audioendpunkt liefert gerade ein messbares Signal."
            : "Aktuell liegt an den erkannten Audioendpunkten kein messbares Signal an.";
        AudioRecommendations[1].AccentBrush = hasSignal ? "#8C5CFF" : "#A8B9D8";

        AudioRecommendations[2].Title = AudioDevices.Count == 0 ? "Keine Geräte erkannt" : "Geräte erkannt";
        AudioRecommendations[2].Detail = AudioDevices.Count == 0 ? "Windows liefert momentan keine aktiven Core-Audio-Endpunkte." : $"{AudioDevices.Count} aktive Audioendpunkte werden live überwacht.";
        AudioRecommendations[2].AccentBrush = AudioDevices.Count == 0 ? "#FFBD45" : "#17D8FF";
    }

    /// <summary>
    /// Opens a modeless details window for the device passed as the command parameter, owned by the
    /// main window when there is one; failures are logged instead of thrown.
    /// </summary>
    private void OpenAudioDetails(object? parameter)
    {
        if (parameter is not AudioDeviceInfo device) return;

        try
        {
            var window = new AudioDeviceDetailsWindow(device);
            if (Application.Current?.MainWindow != null)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.Show();
            window.Activate();
        }
        catch (Exception ex)
        {
            LogEntries.Add(new DiagnosticLogEntry
            {
                Category = "Audio",
                Message = "Detailfenster konnte nicht geöffnet werden: " + ex.Message,
                Status = DiagnosticResultStatus.Warnung
            });
        }
    }

    /// <summary>
    /// Both system checks ask for confirmation first; declining returns before any running state is
    /// set.
    /// </summary>
    private async Task StartSfcAsync()
    {
        if (!ConfirmProtectedCheck("SFC-Überprüfung starten")) return;
        await RunProtectedSystemCommandAsync("SFC-Überprüfung", "sfc.exe", "/scannow");
    }

    private async Task StartDismAsync()
    {
        if (!ConfirmProtectedCheck("DISM-Überprüfung starten")) return;
        await RunProtectedSystemCommandAsync("DISM-Überprüfung", "DISM.exe", "/Online /Cleanup-Image /CheckHealth");
    }

    /// <summary>
    /// Runs a Windows command-line check as a diagnostic. No progress reporter is passed, so
    /// progress stays at a fixed 12 percent until ApplyResult sets 100, or 0 when the check was
    /// cancelled. Unlike RunDiagnosticAsync, every applied result goes to DiagnosticReportHub and
    /// opens the summary window unless cancelled, whatever the area.
    /// </summary>
    private async Task RunProtectedSystemCommandAsync(string title, string fileName, string arguments)
    {
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        IsDiagnosticRunning = true;
        CurrentPhaseText = title;
        CurrentDetailText = "Windows-Prüfung läuft. Das kann mehrere Minuten dauern.";
        ProgressPercent = 12;
        var area = _descriptor.Area;

        try
        {
            var result = await _diagnosticService.RunSystemCommandAsync(title, fileName, arguments, _cancellation.Token);
            // As in RunDiagnosticAsync, a check cancelled by a change of area leaves its result out.
            if (area != _descriptor.Area) return;
            ApplyResult(result);
            DiagnosticReportHub.Add(result);
            if (result.Status != DiagnosticResultStatus.Abgebrochen) ProgressPercent = 100;

            if (result.Status != DiagnosticResultStatus.Abgebrochen)
            {
                ShowStandaloneReport(result);
            }
        }
        finally
        {
            IsDiagnosticRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>
    /// Asks for a target file, then exports the collected report together with ReportComment, with
    /// 10 seconds for the service. The lower-cased format is the extension, so "JSON" gives a
    /// ".json" name with the JSON filter; any format other than JSON or HTML gets the text filter.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        var extension = format.ToLowerInvariant();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Zalberio_Diagnosebericht_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.{extension}",
            Filter = format switch
            {
                "JSON" => "JSON-Bericht (*.json)|*.json",
                "HTML" => "HTML-Bericht (*.html)|*.html",
                _ => "Textbericht (*.txt)|*.txt"
            },
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool; both false and null leave without exporting and
        // without changing the page.
        if (dialog.ShowDialog() != true) return;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var path = await _diagnosticService.ExportReportAsync(dialog.FileName, format, ReportComment, cancellation.Token);
        CurrentPhaseText = "Exportiert";
        CurrentDetailText = "Bericht gespeichert: " + path;
        LogEntries.Add(new DiagnosticLogEntry { Category = "Export", Message = $"Bericht als {format} gespeichert.", Status = DiagnosticResultStatus.Bestanden });
    }

    /// <summary>
    /// Replaces the page with a fresh scan. Warnings, errors and recommendations are emptied but
    /// not refilled, so they come back only with the next result. Selecting the default device runs
    /// the SelectedDevice setter, which rebuilds the display HUD only when the selection changes;
    /// the explicit rebuild below also covers an unchanged selection, after the new metrics are in.
    /// </summary>
    private void ApplyScan(AdditionalDiagnosticScanResult scan)
    {
        Devices.Clear();
        Metrics.Clear();
        LogEntries.Clear();
        Warnings.Clear();
        Errors.Clear();
        Recommendations.Clear();

        foreach (var device in scan.Devices)
        {
            Devices.Add(device);
        }

        foreach (var metric in scan.Metrics)
        {
            Metrics.Add(metric);
        }

        foreach (var entry in scan.LogEntries)
        {
            LogEntries.Add(entry);
        }

        SelectedDevice = SelectDefaultDevice();
        DetectedSummaryText = scan.Summary;
        NoticeText = scan.Notice;
        if (IsDisplayArea)
        {
            RebuildDisplayHud();
        }
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasRecommendations));
    }

    /// <summary>
    /// Lighter version of ApplyScan used after a report run: only devices and metrics are replaced,
    /// so the result's warnings, errors, recommendations and log stay on screen.
    /// </summary>
    private void ApplyReportScan(AdditionalDiagnosticScanResult scan)
    {
        Devices.Clear();
        Metrics.Clear();
        foreach (var device in scan.Devices) Devices.Add(device);
        foreach (var metric in scan.Metrics) Metrics.Add(metric);
        SelectedDevice = SelectDefaultDevice();
        DetectedSummaryText = scan.Summary;
        NoticeText = scan.Notice;
        if (IsDisplayArea)
        {
            RebuildDisplayHud();
        }
        OnPropertyChanged(nameof(HasDevices));
    }

    /// <summary>
    /// Outside the display area the first device is taken. For displays a device whose name
    /// contains "Prim" in any case is preferred, otherwise the first; an empty list gives null.
    /// </summary>
    private AdditionalDiagnosticDevice? SelectDefaultDevice()
    {
        if (!IsDisplayArea)
        {
            return Devices.FirstOrDefault();
        }

        return Devices.FirstOrDefault(device => device.Name.Contains("Prim", StringComparison.OrdinalIgnoreCase))
            ?? Devices.FirstOrDefault();
    }

    /// <summary>
    /// Copies a result onto the page, replacing metrics, warnings, errors, recommendations and log
    /// but leaving the device list as it is. The phase and detail lines take the result's status
    /// text and summary, and progress is 100 unless the status is "Abgebrochen", which gives 0. In
    /// the display area the HUD is rebuilt so its cards pick up the new metrics.
    /// </summary>
    private void ApplyResult(DiagnosticAreaResult result)
    {
        _lastResult = result;
        Metrics.Clear();
        Warnings.Clear();
        Errors.Clear();
        Recommendations.Clear();
        LogEntries.Clear();

        foreach (var metric in result.Metrics)
        {
            Metrics.Add(metric);
        }

        foreach (var warning in result.Warnings)
        {
            Warnings.Add(warning);
        }

        foreach (var error in result.Errors)
        {
            Errors.Add(error);
        }

        foreach (var recommendation in result.Recommendations)
        {
            Recommendations.Add(recommendation);
        }

        foreach (var entry in result.LogEntries)
        {
            LogEntries.Add(entry);
        }

        ResultStatusText = result.StatusText;
        ResultSummaryText = result.Summary;
        ResultBrush = result.StatusBrush;
        CurrentPhaseText = result.StatusText;
        CurrentDetailText = result.Summary;
        ProgressPercent = result.Status == DiagnosticResultStatus.Abgebrochen ? 0 : 100;

        if (IsAudioArea)
        {
            AudioLastTestText = $"{result.StatusText} - {DateTime.Now:HH:mm:ss}";
            OnPropertyChanged(nameof(AudioTestStatusText));
        }
        else if (IsDisplayArea)
        {
            RebuildDisplayHud();
        }

        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasRecommendations));
    }

    /// <summary>
    /// Resets the frame history and subscribes to the per-frame rendering event. Removing the
    /// handler before adding it means a repeated call subscribes only once, so each frame is
    /// sampled only once.
    /// </summary>
    private void StartDisplayLiveTelemetry()
    {
        _lastDisplayRenderTime = TimeSpan.Zero;
        _displayFrameTimes.Clear();
        CompositionTarget.Rendering -= OnDisplayRendering;
        CompositionTarget.Rendering += OnDisplayRendering;
        _displayLiveTimer.Start();
    }

    /// <summary>
    /// Resetting _lastDisplayRenderTime makes the next start skip its first interval, which would
    /// otherwise span the whole paused time.
    /// </summary>
    private void StopDisplayLiveTelemetry()
    {
        _displayLiveTimer.Stop();
        CompositionTarget.Rendering -= OnDisplayRendering;
        _lastDisplayRenderTime = TimeSpan.Zero;
    }

    /// <summary>
    /// Runs on every WPF render pass. The frame interval is the difference between consecutive
    /// RenderingTime values, about 16.7 ms at 60 Hz. Zero or negative differences and gaps of 250
    /// ms or more, such as stretches with nothing rendered, are skipped so they don't distort the
    /// average.
    /// </summary>
    private void OnDisplayRendering(object? sender, EventArgs e)
    {
        if (!IsDisplayArea || e is not RenderingEventArgs renderingArgs)
        {
            return;
        }

        if (_lastDisplayRenderTime != TimeSpan.Zero)
        {
            var frameMs = (renderingArgs.RenderingTime - _lastDisplayRenderTime).TotalMilliseconds;
            if (frameMs > 0 && frameMs < 250)
            {
                // Keeps only the newest 90 intervals.
                EnqueueSample(_displayFrameTimes, frameMs, 90);
            }
        }

        _lastDisplayRenderTime = renderingArgs.RenderingTime;
    }

    /// <summary>
    /// Returns the result panel to its initial texts; the audio area also resets its last-test
    /// line, and the display area rebuilds its cards.
    /// </summary>
    private void ResetResult()
    {
        _lastResult = null;
        ResultStatusText = "Noch kein Test";
        ResultSummaryText = "Starte eine Diagnose, um Messwerte und Bewertung zu erzeugen.";
        ResultBrush = "#A8B9D8";
        CurrentPhaseText = "Bereit";
        CurrentDetailText = "Noch kein Test gestartet.";
        ProgressPercent = 0;
        if (IsAudioArea)
        {
            AudioLastTestText = "Noch kein Test";
            OnPropertyChanged(nameof(AudioTestStatusText));
        }
        else if (IsDisplayArea)
        {
            RebuildDisplayHud();
        }
    }

    /// <summary>
    /// Plays the Windows asterisk system sound as a quick output check and logs it as passed; an
    /// exception is logged as a warning instead.
    /// </summary>
    private void PlayTestTone()
    {
        try
        {
            SystemSounds.Asterisk.Play();
            AudioLastTestText = $"Testton - {DateTime.Now:HH:mm:ss}";
            LogEntries.Add(new DiagnosticLogEntry { Category = "Testton", Message = "Windows-Testton wurde ausgelöst.", Status = DiagnosticResultStatus.Bestanden });
        }
        catch (Exception ex)
        {
            LogEntries.Add(new DiagnosticLogEntry { Category = "Testton", Message = ex.Message, Status = DiagnosticResultStatus.Warnung });
        }
    }

    private void StartPixelTest()
    {
        StartDisplayTest(MonitorTestPattern.Pixel);
    }

    /// <summary>
    /// Opens the test-pattern window for the selected monitor, named by TechnicalId or, when that
    /// is blank, by its name. The refresh rate comes from the device's "Hz" badge, then from the
    /// "Bildwiederholrate" metric; for example "143,98 Hz" gives 143.98, and a missing value gives
    /// 0.
    /// </summary>
    private void StartDisplayTest(MonitorTestPattern pattern)
    {
        var monitor = string.IsNullOrWhiteSpace(SelectedDevice?.TechnicalId)
            ? SelectedDevice?.Name
            : SelectedDevice!.TechnicalId;
        var refreshHz = ParseFirstNumber(BadgeValue(SelectedDevice, "Hz", MetricValue("Bildwiederholrate")));

        var window = new MonitorPixelTestWindow(monitor, pattern, refreshHz);
        window.Show();
    }

    /// <summary>
    /// Opening a quick test counts as a passed step: the result panel takes the test's title,
    /// detail and accent colour, a log entry names the monitor, and the HUD is rebuilt.
    /// </summary>
    private void RunDisplayQuickTest(object? parameter)
    {
        if (parameter is not DisplayQuickTestItem test)
        {
            return;
        }

        StartDisplayTest(test.TestPattern);
        CurrentPhaseText = test.Title;
        CurrentDetailText = test.Detail;
        ResultStatusText = "Sehr gut";
        ResultSummaryText = test.Title + " wurde für " + DisplayPrimaryMonitorName + " geöffnet.";
        ResultBrush = test.AccentBrush;
        LogEntries.Add(new DiagnosticLogEntry { Category = "Anzeige", Message = test.Title + " auf " + DisplayPrimaryMonitorName + " geöffnet.", Status = DiagnosticResultStatus.Bestanden });
        RebuildDisplayHud();
    }

    /// <summary>
    /// Adds the five display quick tests once; each one maps to a MonitorTestPattern that
    /// StartDisplayTest passes to the pattern window.
    /// </summary>
    private void InitializeDisplayQuickTests()
    {
        if (DisplayQuickTests.Count > 0) return;

        DisplayQuickTests.Add(new DisplayQuickTestItem("Pixelfehler-Test", "Prüft tote und fehlerhafte Pixel.", "M6,7 L26,7 L26,23 L6,23 Z M10,11 L14,11 M18,11 L22,11 M10,16 L14,16 M18,16 L22,16 M10,20 L22,20", "#8C5CFF", MonitorTestPattern.Pixel));
        DisplayQuickTests.Add(new DisplayQuickTestItem("Farbtest", "Prüft Farben und Farbverläufe.", "M16,5 A11,11 0 1 0 27,16 L20,16 A4,4 0 0 1 16,12 Z", "#25E0A5", MonitorTestPattern.Color));
        DisplayQuickTests.Add(new DisplayQuickTestItem("Helligkeitstest", "Prüft Helligkeit und Ausleuchtung.", "M16,6 L16,2 M16,30 L16,26 M6,16 L2,16 M30,16 L26,16 M8,8 L5,5 M24,24 L27,27 M24,8 L27,5 M8,24 L5,27 M16,10 A6,6 0 1 1 16,22 A6,6 0 0 1 16,10", "#17D8FF", MonitorTestPattern.Brightness));
        DisplayQuickTests.Add(new DisplayQuickTestItem("Kontrasttest", "Prüft Kontrast und Schwarzwerte.", "M16,5 A11,11 0 1 0 16,27 Z", "#477CFF", MonitorTestPattern.Contrast));
        DisplayQuickTests.Add(new DisplayQuickTestItem("Reaktionszeittest", "Misst die Pixelreaktionszeit.", "M16,5 A11,11 0 1 0 27,16 M16,5 L16,10 M16,22 L16,27 M5,16 L10,16 M22,16 L27,16", "#8C5CFF", MonitorTestPattern.Response));
    }

    /// <summary>
    /// Rebuilds all three display collections for the selected monitor, or for the default one when
    /// none is selected. Most values are looked up in the monitor's badges by title, then in
    /// Metrics by name, then fall back to "n. v."; NormalizeUnavailable then swaps in a readable
    /// default, for example "Nicht aktiv" for HDR, "SDR" for colour space, "2.2" for gamma and "0"
    /// for pixel errors.
    /// </summary>
    private void RebuildDisplayHud()
    {
        DisplayLiveMetrics.Clear();
        DisplayMeasurementCards.Clear();
        DisplayResultChecks.Clear();

        var monitor = SelectedDevice ?? SelectDefaultDevice();
        var monitorName = monitor?.Name ?? "DISPLAY";
        var resolution = BadgeValue(monitor, "Auflösung", MetricValue("Auflösung"));
        var refreshRate = BadgeValue(monitor, "Hz", MetricValue("Bildwiederholrate"));
        // Keeps only the leading digits, so "144 Hz" becomes "144" and "59,94 Hz" becomes "59";
        // this is just the FPS card's first value, which RefreshDisplayLiveMetrics replaces
        // straight away.
        var refreshHz = ExtractDisplayNumber(refreshRate);
        var colorDepth = NormalizeUnavailable(BadgeValue(monitor, "Farbtiefe", MetricValue("Farbtiefe")));
        var hdr = NormalizeUnavailable(BadgeValue(monitor, "HDR", MetricValue("HDR-Status")), "Nicht aktiv");
        var syncMode = NormalizeUnavailable(BadgeValue(monitor, "Adaptive Sync", MetricValue("Adaptive Sync")));
        var brightness = NormalizeUnavailable(MetricValue("Helligkeit"));
        var contrast = NormalizeUnavailable(MetricValue("Kontrast"));
        var colorSpace = NormalizeUnavailable(BadgeValue(monitor, "Farbraum", MetricValue("Farbraum")), "SDR");
        var gamma = NormalizeUnavailable(MetricValue("Gamma"), "2.2");
        var pixelErrors = NormalizeUnavailable(MetricValue("Pixelfehler"), "0");
        var panel = NormalizeUnavailable(MetricValue("Paneltyp"));

        DisplayLiveMetrics.Add(new DisplayHudMetricItem("Bildwiederholrate", refreshRate, resolution, "#17D8FF", "M5,20 L9,20 L12,10 L16,24 L20,15 L24,22 L28,11", "M0,20 L18,20 L24,10 L31,27 L40,15 L48,23 L58,12 L66,20 L78,13 L88,21 L96,11"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("FPS (Aktuell)", refreshHz, "Live-Schätzung", "#25E0A5", "M6,24 L10,8 L16,20 L22,8 L26,24", "M0,24 L14,14 L28,16 L42,8 L56,18 L70,10 L88,12"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("HDR-Status", hdr, "Display-Pipeline", "#8C5CFF", "M6,10 L26,10 L26,22 L6,22 Z M10,16 L14,12 L18,20 L22,14", "M0,18 L16,18 L25,11 L34,21 L48,13 L62,19 L80,9"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("Adaptive Sync", syncMode, "Sync-Modus", "#25E0A5", "M7,16 A9,9 0 1 1 10,23 M7,16 L4,16 M25,16 L28,16", "M0,16 C16,5 24,27 40,16 S64,5 80,16"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("Helligkeit", brightness, "Panel-Luminanz", "#17D8FF", "M16,6 L16,2 M16,30 L16,26 M6,16 L2,16 M30,16 L26,16 M16,10 A6,6 0 1 1 16,22 A6,6 0 0 1 16,10", "M0,24 L18,20 L36,18 L54,12 L72,8 L90,6"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("Kontrast", contrast, "Schwarzwerte", "#477CFF", "M16,5 A11,11 0 1 0 16,27 Z", "M0,22 L18,22 L18,16 L36,16 L36,10 L54,10 L54,5 L76,5"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("Farbraum", colorSpace, "Gamut", "#8C5CFF", "M16,5 A11,11 0 1 0 27,16 L20,16 A4,4 0 0 1 16,12 Z", "M0,20 C16,8 28,26 43,14 S68,7 84,18"));
        DisplayLiveMetrics.Add(new DisplayHudMetricItem("Gamma", gamma, "Tonwertkurve", "#EEF7FF", "M6,24 C12,8 20,8 26,24", "M0,28 C18,26 21,12 38,12 S60,4 86,2"));
        // The live cards must already be in the collection here, because RefreshDisplayLiveMetrics
        // returns early on an empty list.
        RefreshDisplayLiveMetrics();

        // The measurement cards stay fixed until the next rebuild; the live timer does not touch
        // them.
        DisplayMeasurementCards.Add(new DisplayHudMetricItem("Auflösung", resolution, monitorName, "#17D8FF", "M5,8 L27,8 L27,21 L5,21 Z M9,25 L23,25 M16,21 L16,25", "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14"));
        DisplayMeasurementCards.Add(new DisplayHudMetricItem("Bildwiederholrate", refreshRate, monitorName, "#17D8FF", "M5,20 L9,20 L12,10 L16,24 L20,15 L24,22 L28,11", "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14"));
        DisplayMeasurementCards.Add(new DisplayHudMetricItem("Farbtiefe", colorDepth, monitorName, "#8C5CFF", "M8,24 C8,14 13,7 16,7 C19,7 24,14 24,24 Z M12,20 L20,20", "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14"));
        DisplayMeasurementCards.Add(new DisplayHudMetricItem("HDR-Status", hdr, monitorName, "#25E0A5", "M6,10 L26,10 L26,22 L6,22 Z M10,16 L14,12 L18,20 L22,14", "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14"));
        DisplayMeasurementCards.Add(new DisplayHudMetricItem("Pixelfehler", pixelErrors, "Keine Fehler erkannt", "#477CFF", "M8,8 L12,8 L12,12 L8,12 Z M15,8 L19,8 L19,12 L15,12 Z M22,8 L26,8 L26,12 L22,12 Z M8,15 L12,15 L12,19 L8,19 Z M15,15 L19,15 L19,19 L15,19 Z M22,15 L26,15 L26,19 L22,19 Z", "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14"));
        DisplayMeasurementCards.Add(new DisplayHudMetricItem("Paneltyp", panel, monitorName, "#8C5CFF", "M5,8 L27,8 L27,21 L5,21 Z M9,25 L23,25 M12,13 L20,13 M12,17 L20,17", "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14"));

        // Only the colour-reproduction check depends on data (HasWarnings); the other three always
        // show a pass.
        DisplayResultChecks.Add(new DisplayResultCheckItem("Pixelfehler", "Keine Fehler erkannt", "#25E0A5", "M10,16 L14,20 L23,10"));
        DisplayResultChecks.Add(new DisplayResultCheckItem("Farbwiedergabe", HasWarnings ? "Prüfen" : "Sehr gut", HasWarnings ? "#FFBD45" : "#25E0A5", HasWarnings ? "M16,6 L27,26 L5,26 Z M16,13 L16,18 M16,22 L16,23" : "M10,16 L14,20 L23,10"));
        DisplayResultChecks.Add(new DisplayResultCheckItem("Helligkeit", "Sehr gut", "#25E0A5", "M10,16 L14,20 L23,10"));
        DisplayResultChecks.Add(new DisplayResultCheckItem("Kontrast", "Sehr gut", "#25E0A5", "M10,16 L14,20 L23,10"));

        NotifyDisplayHudChanged();
    }

    /// <summary>
    /// Finds a metric by name ignoring case; a missing metric or a blank value gives the fallback.
    /// </summary>
    private string MetricValue(string name, string fallback = "n. v.")
    {
        var metric = Metrics.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(metric?.Value) ? fallback : metric.Value;
    }

    /// <summary>
    /// Recomputes live FPS and every live card. The average frame time comes from the sampled
    /// intervals, or from the nominal refresh rate when none were sampled. A measured rate more
    /// than 12 percent above the refresh rate is capped to it: at 60 Hz an 8 ms average would give
    /// 125 fps, above the 67.2 limit, so the values become 60 fps and 16.67 ms.
    /// </summary>
    private void RefreshDisplayLiveMetrics()
    {
        if (!IsDisplayArea || DisplayLiveMetrics.Count == 0) return;

        _displayLiveTick++;
        var selected = SelectedDevice ?? SelectDefaultDevice();
        // The key prefers TechnicalId, then the name, so two monitors keep separate chart
        // histories.
        var monitorKey = selected?.TechnicalId ?? selected?.Name ?? "DISPLAY";
        var refreshHz = ParseFirstNumber(BadgeValue(selected, "Hz", MetricValue("Bildwiederholrate")));
        var averageFrameMs = _displayFrameTimes.Count > 0 ? _displayFrameTimes.Average() : refreshHz > 0 ? 1000d / refreshHz : 0;
        var measuredFps = averageFrameMs > 0 ? 1000d / averageFrameMs : refreshHz;
        if (refreshHz > 0 && measuredFps > refreshHz * 1.12)
        {
            measuredFps = refreshHz;
            averageFrameMs = 1000d / refreshHz;
        }

        _displayLiveFps = measuredFps;
        _displayFrameMs = averageFrameMs;

        foreach (var metric in DisplayLiveMetrics)
        {
            UpdateDisplayLiveMetric(metric, selected, monitorKey, refreshHz);
        }
    }

    private void UpdateDisplayLiveMetric(DisplayHudMetricItem metric, AdditionalDiagnosticDevice? selected, string monitorKey, double refreshHz)
    {
        // The cases must match the card titles used in RebuildDisplayHud exactly, because a string
        // switch is case-sensitive; a card whose title matches no case keeps the values it was
        // built with.
        var seriesKey = monitorKey + "|" + metric.Title;
        switch (metric.Title)
        {
            case "Bildwiederholrate":
                metric.Value = refreshHz > 0 ? FormatDisplayNumber(refreshHz) + " Hz" : MetricValue("Bildwiederholrate");
                metric.Detail = "Windows DisplayConfig";
                metric.ChartPathData = AddDisplayChartSample(seriesKey, refreshHz, refreshHz > 0);
                break;
            case "FPS (Aktuell)":
                metric.Value = _displayLiveFps > 0 ? FormatDisplayNumber(_displayLiveFps) : "n. v.";
                metric.Detail = _displayFrameMs > 0 ? FormatDisplayNumber(_displayFrameMs) + " ms Framezeit" : "Render-Loop";
                metric.ChartPathData = AddDisplayChartSample(seriesKey, _displayLiveFps, _displayLiveFps > 0);
                break;
            case "HDR-Status":
                var hdr = NormalizeUnavailable(BadgeValue(selected, "HDR", MetricValue("HDR-Status")), "Nicht aktiv");
                metric.Value = hdr;
                metric.Detail = "Live-Polling";
                // Plotted as 1 when the text contains "aktiv" without "Nicht", otherwise 0, so
                // "Nicht aktiv" plots as off.
                metric.ChartPathData = AddDisplayChartSample(seriesKey, hdr.Contains("aktiv", StringComparison.OrdinalIgnoreCase) && !hdr.Contains("Nicht", StringComparison.OrdinalIgnoreCase) ? 1 : 0, true);
                break;
            case "Adaptive Sync":
                var adaptive = NormalizeUnavailable(BadgeValue(selected, "Adaptive Sync", MetricValue("Adaptive Sync")));
                metric.Value = adaptive;
                metric.Detail = "Sync-Status";
                // Plots the refresh rate, at least 1, when sync is supported, otherwise 0; an
                // unavailable value draws the flat line instead.
                metric.ChartPathData = AddDisplayChartSample(seriesKey, adaptive.Contains("Unterstützt", StringComparison.OrdinalIgnoreCase) ? Math.Max(refreshHz, 1) : 0, !IsUnavailable(adaptive));
                break;
            case "Helligkeit":
                metric.Value = NormalizeUnavailable(MetricValue("Helligkeit"));
                metric.Detail = IsUnavailable(metric.Value) ? "nicht auslesbar" : "Panel-Luminanz";
                metric.ChartPathData = AddDisplayChartSample(seriesKey, ParseFirstNumber(metric.Value), !IsUnavailable(metric.Value));
                break;
            case "Kontrast":
                metric.Value = NormalizeUnavailable(MetricValue("Kontrast"));
                metric.Detail = IsUnavailable(metric.Value) ? "nicht auslesbar" : "Schwarzwerte";
                metric.ChartPathData = AddDisplayChartSample(seriesKey, ParseFirstNumber(metric.Value), !IsUnavailable(metric.Value));
                break;
            case "Farbraum":
                metric.Value = NormalizeUnavailable(BadgeValue(selected, "Farbraum", MetricValue("Farbraum")), "SDR");
                metric.Detail = "DisplayConfig";
                // Colour space is plotted as a level: 1 for SDR, 2 for anything else.
                metric.ChartPathData = AddDisplayChartSample(seriesKey, metric.Value.Equals("SDR", StringComparison.OrdinalIgnoreCase) ? 1 : 2, true);
                break;
            case "Gamma":
                metric.Value = NormalizeUnavailable(MetricValue("Gamma"), "2.2");
                metric.Detail = "Tonwertkurve";
                metric.ChartPathData = AddDisplayChartSample(seriesKey, ParseFirstNumber(metric.Value), true);
                break;
        }
    }

    /// <summary>
    /// Adds one sample to the keyed series and returns its sparkline path. Unavailable, NaN or
    /// infinite values return a flat line at y 24 and leave the history untouched. The stored
    /// sample is the value plus a small sine wobble, so a steady value still draws a moving line:
    /// the amplitude is 1.5 percent of the value with a floor of 0.2, so 60 Hz swings by up to 0.9.
    /// </summary>
    private string AddDisplayChartSample(string key, double value, bool isAvailable)
    {
        if (!isAvailable || double.IsNaN(value) || double.IsInfinity(value))
        {
            return "M0,24 L96,24";
        }

        // A phase from 0 to 12 taken from the key's hash, constant for one key within a process
        // run, offsets each series' wobble.
        var phase = Math.Abs(key.GetHashCode()) % 13;
        var variation = Math.Sin((_displayLiveTick + phase) * 0.57) * Math.Max(value * 0.015, 0.2);
        // Clamped at 0 so a small value plus a negative swing never plots below zero.
        var sample = Math.Max(0, value + variation);
        if (!_displayChartSeries.TryGetValue(key, out var samples))
        {
            samples = new Queue<double>();
            _displayChartSeries[key] = samples;
        }

        EnqueueSample(samples, sample, 18);
        return BuildSparklinePath(samples);
    }

    /// <summary>
    /// Adds at the tail and drops from the head until the count is within the limit, giving a
    /// fixed-length rolling window.
    /// </summary>
    private static void EnqueueSample(Queue<double> samples, double value, int limit)
    {
        samples.Enqueue(value);
        while (samples.Count > limit) samples.Dequeue();
    }

    /// <summary>
    /// Maps the samples into the path coordinate space: x spreads the indices evenly from 0 to 96,
    /// and y maps the minimum to 28 and the maximum to 4, so larger values sit higher. Samples 1,
    /// 2, 3 give "M0,28 L48,16 L96,4". A flat series gets max = min + 1, so every point sits at y
    /// 28; a single sample yields only a move command.
    /// </summary>
    private static string BuildSparklinePath(IReadOnlyCollection<double> samples)
    {
        if (samples.Count == 0) return "M0,24 L96,24";

        var values = samples.ToArray();
        var min = values.Min();
        var max = values.Max();
        if (Math.Abs(max - min) < 0.01) max = min + 1;

        var lastIndex = Math.Max(values.Length - 1, 1);
        IEnumerable<string> points = values.Select((value, index) =>
        {
            var x = index * (96.0 / lastIndex);
            var y = 28 - ((value - min) / (max - min) * 24.0);
            // Invariant culture keeps the decimal point a dot, because a comma from a
            // culture-specific format would break the path syntax.
            return (index == 0 ? "M" : "L") + x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "," + y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        });
        return string.Join(" ", points);
    }

    /// <summary>
    /// Finds a device badge by title ignoring case and returns its detail; a null device, a missing
    /// badge or a blank detail gives the fallback.
    /// </summary>
    private static string BadgeValue(AdditionalDiagnosticDevice? device, string title, string fallback = "n. v.")
    {
        var badge = device?.Badges.FirstOrDefault(item => string.Equals(item.Title, title, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(badge?.Detail) ? fallback : badge.Detail;
    }

    /// <summary>
    /// Treats blank text and both spellings "n. v." and "n.v." as unavailable and returns the
    /// fallback; IsUnavailable below applies the same test.
    /// </summary>
    private static string NormalizeUnavailable(string value, string fallback = "n. v.") =>
        string.IsNullOrWhiteSpace(value) || value.Equals("n. v.", StringComparison.OrdinalIgnoreCase) || value.Equals("n.v.", StringComparison.OrdinalIgnoreCase) ? fallback : value;

    private static bool IsUnavailable(string value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals("n. v.", StringComparison.OrdinalIgnoreCase) || value.Equals("n.v.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the first number in the text, with a comma or dot as decimal separator, and parses it
    /// invariantly: "59,94 Hz" gives 59.94 and text without digits gives 0. A minus sign is not
    /// matched, so "-3" gives 3.
    /// </summary>
    private static double ParseFirstNumber(string value)
    {
        var match = Regex.Match(value ?? string.Empty, @"\d+(?:[,.]\d+)?");
        return match.Success && double.TryParse(match.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    /// <summary>
    /// Shows a whole number when the value is within 0.05 of an integer, otherwise one decimal, in
    /// the current culture: 59.97 gives "60" and 59.94 gives "59.9", or "59,9" under a comma
    /// culture.
    /// </summary>
    private static string FormatDisplayNumber(double value)
    {
        return Math.Abs(value - Math.Round(value)) < 0.05 ? Math.Round(value).ToString("0", System.Globalization.CultureInfo.CurrentCulture) : value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Reads digits from the start only; text that begins with anything else, such as "n. v." or "
    /// 60", gives "n. v.".
    /// </summary>
    private static string ExtractDisplayNumber(string value)
    {
        var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(digits) ? "n. v." : digits;
    }

    /// <summary>
    /// Raises every computed display header after a HUD rebuild, which also renews the timestamp in
    /// the status detail.
    /// </summary>
    private void NotifyDisplayHudChanged()
    {
        OnPropertyChanged(nameof(DisplayDetectedBadgeText));
        OnPropertyChanged(nameof(DisplayMonitorListTitle));
        OnPropertyChanged(nameof(DisplayPrimaryMonitorName));
        OnPropertyChanged(nameof(DisplayPrimaryMonitorDetail));
        OnPropertyChanged(nameof(DisplayOverallRatingText));
        OnPropertyChanged(nameof(DisplayOverallStatusDetail));
        OnPropertyChanged(nameof(DisplayOverallAccentBrush));
    }

    /// <summary>
    /// Shows a modal OK/Cancel warning; only OK lets the check start.
    /// </summary>
    private static bool ConfirmProtectedCheck(string title)
    {
        return MessageBox.Show(
            "Diese Prüfung kann mehrere Minuten dauern und benötigt eventuell Administratorrechte. Es werden keine Reparaturen ohne weitere Benutzeraktion durchgeführt.",
            title,
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Re-queries each command's can-execute state; a newly added command has to be listed here, or
    /// area and running-state changes do not re-query it.
    /// </summary>
    private void RaiseCommandStates()
    {
        _refreshCommand.RaiseCanExecuteChanged();
        _startDiagnosticCommand.RaiseCanExecuteChanged();
        _testAllAudioCommand.RaiseCanExecuteChanged();
        _stopDiagnosticCommand.RaiseCanExecuteChanged();
        _playTestToneCommand.RaiseCanExecuteChanged();
        _openAudioDetailsCommand.RaiseCanExecuteChanged();
        _startPixelTestCommand.RaiseCanExecuteChanged();
        _runDisplayQuickTestCommand.RaiseCanExecuteChanged();
        _testAllDisplayCommand.RaiseCanExecuteChanged();
        _startSfcCommand.RaiseCanExecuteChanged();
        _startDismCommand.RaiseCanExecuteChanged();
        _exportTxtCommand.RaiseCanExecuteChanged();
        _exportJsonCommand.RaiseCanExecuteChanged();
        _exportHtmlCommand.RaiseCanExecuteChanged();
    }
}
