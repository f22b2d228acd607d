/*
 * Holds the state and commands behind the diagnostics page. The page shows either an overview or
 * one panel for CPU, RAM, mainboard, GPU, drive, network or additional checks. The constructor
 * wires start and stop commands whose can-execute checks read the running flags, so each
 * running-flag setter calls RaiseCommandStates. Three 500 ms dispatcher timers, three stopwatches
 * and nullable cancellation sources keep the state of the CPU, RAM and mainboard runs. The drive,
 * network and additional panels are child view models owned here; their events are subscribed and
 * they share one back command that stays blocked while any test runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Licensing;
using RenlaTo.Services.Diagnostics.Memory;
using RenlaTo.Services.Diagnostics.Mainboard;
using RenlaTo.Services.Diagnostics.Gpu;
using RenlaTo.Services.Monitoring;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed partial class DiagnosticsViewModel : BaseViewModel
{
    /// <summary>
    /// Default load target for CPU runs; it is the initial value of _targetLoadPercent, which the
    /// TargetLoadPercent setter later keeps in 0..100.
    /// </summary>
    private const int DefaultTargetLoadPercent = 70;
    /// <summary>
    /// Default run length in seconds. It seeds both _durationSeconds and _remainingTime, so before
    /// any run the remaining time reads one minute.
    /// </summary>
    private const int DefaultDurationSeconds = 60;
    /// <summary>
    /// Fixed length of a mainboard diagnostic run. It seeds _mainboardRemainingTime and the
    /// localized _mainboardDurationText.
    /// </summary>
    private const int MainboardDiagnosticDurationSeconds = 60;
    private const int MaximumLogEntries = 250;
    private const int RamVisualBlockCount = 32;
    /// <summary>
    /// Matches the six GPU module switches below (rendering, fractal, VRAM, compute, cooling,
    /// PCIe), all of which start enabled.
    /// </summary>
    private const int FullGpuModuleCount = 6;
    /// <summary>
    /// Path geometry in WPF path markup (M = move, L = line, Z = close). It draws a square chip
    /// with pins on all four sides and is the starting value of _activeTestIconPathData.
    /// </summary>
    private const string DefaultCpuIconPathData = "M9,9 L23,9 L23,23 L9,23 Z M12,12 L20,12 L20,20 L12,20 Z M4,11 L8,11 M4,16 L8,16 M4,21 L8,21 M24,11 L28,11 M24,16 L28,16 M24,21 L28,21 M11,4 L11,8 M16,4 L16,8 M21,4 L21,8 M11,24 L11,28 M16,24 L16,28 M21,24 L21,28";
    /// <summary>
    /// Created inline rather than injected, so each view model instance owns its own stress-test
    /// manager and RAM test service.
    /// </summary>
    private readonly StressTestManager _stressTestManager = new();
    private readonly RamStabilityTestService _ramTestService = new();
    private readonly AppSettings _settings;
    private readonly ILicenseService _licenseService;
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly ISensorMonitoringService _sensorMonitoringService;
    /// <summary>
    /// Built in the constructor from the injected hardware detection and sensor monitoring
    /// services, so both diagnostic services read the same sources as the rest of the app.
    /// </summary>
    private readonly MainboardDiagnosticService _mainboardDiagnosticService;
    private readonly GpuDiagnosticService _gpuDiagnosticService;
    /// <summary>
    /// All three status timers are created with a 500 ms interval in the constructor. Only their
    /// Tick handlers are attached there; none is started during construction.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _ramStatusTimer;
    private readonly DispatcherTimer _mainboardStatusTimer;
    private readonly RelayCommand _openCpuTestsCommand;
    private readonly RelayCommand _openRamTestCommand;
    private readonly RelayCommand _openMainboardDiagnosticCommand;
    private readonly RelayCommand _openGpuDiagnosticCommand;
    private readonly RelayCommand _openDriveDiagnosticCommand;
    private readonly RelayCommand _openNetworkDiagnosticCommand;
    private readonly RelayCommand _openAdditionalDiagnosticCommand;
    private readonly RelayCommand _backToOverviewCommand;
    private readonly RelayCommand _startCpuTestCommand;
    private readonly AsyncRelayCommand _startAllCpuTestsCommand;
    private readonly AsyncRelayCommand _stopCpuTestCommand;
    private readonly AsyncRelayCommand _startRamTestCommand;
    private readonly AsyncRelayCommand _stopRamTestCommand;
    private readonly AsyncRelayCommand _startMainboardDiagnosticCommand;
    private readonly AsyncRelayCommand _stopMainboardDiagnosticCommand;
    /// <summary>
    /// One stopwatch per kind of run (CPU, RAM, mainboard), each paired with one of the timers
    /// above.
    /// </summary>
    private readonly Stopwatch _runStopwatch = new();
    private readonly Stopwatch _ramStopwatch = new();
    private readonly Stopwatch _mainboardStopwatch = new();
    /// <summary>
    /// Collects per-area results while the full CPU suite runs.
    /// </summary>
    private readonly List<DiagnosticAreaResult> _cpuSuiteResults = [];
    /// <summary>
    /// A null cancellation source means no such operation is active. The start-all command's
    /// can-execute check relies on _cpuSuiteCancellation being null.
    /// </summary>
    private CancellationTokenSource? _mandelbrotPreviewCancellation;
    private CancellationTokenSource? _cpuSuiteCancellation;
    private CancellationTokenSource? _ramTestCancellation;
    private CancellationTokenSource? _mainboardDiagnosticCancellation;
    private Task? _mandelbrotPreviewTask;
    private DateTime _cpuRunStartedAt;
    private DateTime _cpuSuiteStartedAt;
    private DateTime _mainboardRunStartedAt;
    private MainboardDiagnosticSnapshot? _lastMainboardSnapshot;
    private bool _isCompletingRun;
    private bool _runHadErrors;
    private bool _isCpuSuiteRunning;
    private bool _mainboardDurationReached;
    private bool _isCpuTestsOpen;
    private bool _isRamTestOpen;
    private bool _isMainboardDiagnosticOpen;
    private bool _isGpuDiagnosticOpen;
    private bool _isDriveDiagnosticOpen;
    private bool _isNetworkDiagnosticOpen;
    private bool _isAdditionalDiagnosticOpen;
    private bool _isStressTestRunning;
    private bool _isRamTestRunning;
    private bool _isMainboardDiagnosticRunning;
    private bool _isExtremeRamWarningAccepted;
    private bool _isMandelbrotPreviewVisible;
    /// <summary>
    /// Defaults to the logical processor count. Later writes through ThreadCount are clamped to
    /// between 1 and twice that count.
    /// </summary>
    private int _threadCount = Environment.ProcessorCount;
    private int _targetLoadPercent = DefaultTargetLoadPercent;
    private int _durationSeconds = DefaultDurationSeconds;
    private int _errorCount;
    private long _totalIterations;
    private long _lastIterationsSample;
    private double _iterationsPerSecond;
    private double _cpuUsagePercent;
    private double _averageCpuUsagePercent;
    private double _peakCpuUsagePercent;
    private double _runProgressPercent;
    private double _mandelbrotFps;
    private double _ramProgressPercent;
    private double _mainboardProgressPercent;
    private double _cpuUsageSum;
    private int _cpuUsageSamples;
    private RamTestMode _selectedRamTestMode;
    /// <summary>
    /// Starts at the default duration so the countdown display has a value before the first run.
    /// </summary>
    private TimeSpan _remainingTime = TimeSpan.FromSeconds(DefaultDurationSeconds);
    private TimeSpan _mainboardRemainingTime = TimeSpan.FromSeconds(MainboardDiagnosticDurationSeconds);
    private TimeSpan _elapsedTime;
    private TimeSpan _ramElapsedTime;
    private TimeSpan _mainboardElapsedTime;
    /// <summary>
    /// Elapsed-time mark of the last diagnostic log write; it starts at zero.
    /// </summary>
    private TimeSpan _lastDiagnosticLogAt = TimeSpan.Zero;
    private ImageSource? _mandelbrotPreviewImage;
    /// <summary>
    /// Initial texts are looked up once through LocalizationManager when the instance is created.
    /// </summary>
    private string _selectedCpuTestName = LocalizationManager.Text("DiagCpu.Ready");
    private string _cpuDisplayName = LocalizationManager.Text("DiagCpu.CpuDetecting");
    private string _lastError = string.Empty;
    private string _resultStatusText = LocalizationManager.Text("DiagCpu.NoTest");
    private string _resultSummary = LocalizationManager.Text("DiagCpu.NoTestSummary");
    /// <summary>
    /// Colours are kept as hex strings and bound to the view as brushes.
    /// </summary>
    private string _resultForeground = "#A8B9D8";
    private string _activeTestIconPathData = DefaultCpuIconPathData;
    private string _activeTestAccentBrush = "#17D8FF";
    private string _ramPlannedSizeText = "Wird berechnet";
    private string _ramAvailableMemoryText = "Wird berechnet";
    private string _ramAvailablePercentText = "-";
    private string _ramTotalPhysicalMemoryText = "Wird gelesen";
    private string _ramUsedMemoryText = "Wird gelesen";
    private string _ramCurrentPhase = "Bereit";
    private string _ramStatusText = "RAM-Stabilitätstest bereit.";
    private string _ramTestedBytesText = "0 MB";
    private string _ramTotalBytesText = "0 MB";
    private string _ramPassText = "0 / 0";
    private string _ramErrorCountText = "0";
    private string _ramResultStatusText = "Noch kein RAM-Test";
    private string _ramResultSummary = "Wähle einen Modus und starte den RAM-Stabilitätstest.";
    private string _ramResultForeground = "#A8B9D8";
    private string _ramVisualStatusText = "Reservierter Testbereich bereit.";
    private string _ramPhysicalMemorySummary = "Physischer Arbeitsspeicher wird gelesen.";
    private string _ramInstalledMemoryText = "Eingebauter RAM: wird gelesen";
    private string _ramErrorPanelTitle = "Keine Fehler";
    private string _mainboardHeaderTitle = LocalizationManager.Text("DiagMainboard.HeaderLoading");
    private string _mainboardHeaderSubtitle = LocalizationManager.Text("DiagMainboard.BiosVersionMissing");
    private string _mainboardStatusText = LocalizationManager.Text("DiagMainboard.Ready");
    private string _mainboardPollingLatencyText = "-";
    private string _mainboardCurrentActivity = LocalizationManager.Text("DiagMainboard.Ready");
    private string _mainboardCurrentActivityDetail = LocalizationManager.Text("DiagMainboard.InitialDetail");
    private string _mainboardCommunicationErrorText = "0";
    private string _mainboardTimeoutText = "0";
    private string _mainboardDurationText = LocalizationManager.Format("Diagnostics.DurationSecondsFormat", MainboardDiagnosticDurationSeconds);
    /// <summary>
    /// GPU options start in the standard mode, with no resolution chosen and zero custom dimensions
    /// until InitializeGpuResolutionOptions runs.
    /// </summary>
    private GpuTestMode _selectedGpuTestMode = GpuTestMode.Standardtest;
    private GpuResolutionOption? _selectedGpuResolutionOption;
    private int _gpuCustomWidth;
    private int _gpuCustomHeight;
    private bool _gpuRenderingTestEnabled = true;
    private bool _gpuFractalTestEnabled = true;
    private bool _gpuVramTestEnabled = true;
    private bool _gpuComputeTestEnabled = true;
    private bool _gpuCoolingTestEnabled = true;
    private bool _gpuPcieTestEnabled = true;
    /// <summary>
    /// Both safety options start enabled alongside the six module flags.
    /// </summary>
    private bool _gpuAutoAbortOnCriticalTemperature = true;
    private bool _gpuAdaptiveSafetyControlEnabled = true;
    private string _gpuDisplayName = "Grafikkarte wird erkannt";
    private string _gpuResultStatusText = "Noch kein GPU-Test";
    private string _gpuResultSummary = "Wähle Auflösung, Testmodus und Module. Danach startet der Test in einem eigenen Fenster.";
    private string _gpuResultForeground = "#A8B9D8";
    private string _gpuResultGpuName = "n. v.";
    private string _gpuResultResolution = "n. v.";
    private string _gpuResultMode = "n. v.";
    private string _gpuResultFps = "n. v.";
    private string _gpuResultFrametime = "n. v.";
    private string _gpuResultTemperature = "n. v.";
    private string _gpuResultVram = "n. v.";
    private string _gpuResultErrors = "n. v.";
    private string _gpuResultPcie = "n. v.";
    private string _gpuResultFan = "n. v.";
    private string _gpuResultSafety = "n. v.";
    private string _gpuResultDuration = "n. v.";
    private string _gpuHardwareVramText = "n. v.";
    private string _gpuHardwareDriverText = "n. v.";
    private string _gpuHardwareBiosText = "n. v.";
    private string _gpuHardwareBusText = "n. v.";
    private string _gpuHardwareDirectXText = "12 (12_2)";

    /// <summary>
    /// Observable collections raise change notifications, so adding or removing entries updates
    /// bound lists without any extra property-changed call.
    /// </summary>
    public ObservableCollection<CpuStressTestOption> CpuStressTests { get; } = [];
    public ObservableCollection<StressTestLogEntry> LogEntries { get; } = [];
    public ObservableCollection<StressTestLogEntry> RamLogEntries { get; } = [];
    public ObservableCollection<RamTestError> RamErrors { get; } = [];
    public ObservableCollection<RamVisualBlock> RamVisualBlocks { get; } = [];
    public ObservableCollection<RamVisualBlock> RamPhysicalBlocks { get; } = [];
    public ObservableCollection<MainboardInfoItem> MainboardInformationItems { get; } = [];
    public ObservableCollection<MainboardSensorDiagnosticItem> MainboardSensorItems { get; } = [];
    public ObservableCollection<MainboardSensorDiagnosticItem> MainboardAllSensorItems { get; } = [];
    public ObservableCollection<MainboardVoltageDiagnosticItem> MainboardVoltageItems { get; } = [];
    public ObservableCollection<MainboardBusDiagnosticItem> MainboardBusItems { get; } = [];
    public ObservableCollection<MainboardInfoItem> MainboardFirmwareItems { get; } = [];
    public ObservableCollection<MainboardDiagnosticStepItem> MainboardDiagnosticSteps { get; } = [];
    public ObservableCollection<MainboardDiagnosticLogEntry> MainboardLogEntries { get; } = [];
    /// <summary>
    /// Enum.GetValues&lt;T&gt;() returns a T[], which satisfies IReadOnlyList&lt;T&gt;. The list
    /// holds every RamTestMode value in declaration order.
    /// </summary>
    public IReadOnlyList<RamTestMode> RamTestModes { get; } = Enum.GetValues<RamTestMode>();
    public ObservableCollection<GpuResolutionOption> GpuResolutionOptions { get; } = [];
    public IReadOnlyList<GpuTestMode> GpuTestModes { get; } = Enum.GetValues<GpuTestMode>();
    public ObservableCollection<GpuDiagnosticLogEntry> GpuLogEntries { get; } = [];
    /// <summary>
    /// Exposes the service instance itself so the view can bind to it directly.
    /// </summary>
    public GpuDiagnosticService GpuDiagnosticService => _gpuDiagnosticService;
    /// <summary>
    /// Created inline because it needs no arguments. DriveDiagnostics and AdditionalDiagnostics
    /// need settings or services, so they are set in the constructor.
    /// </summary>
    public NetworkDiagnosticsViewModel NetworkDiagnostics { get; } = new();
    public DriveDiagnosticsViewModel DriveDiagnostics { get; }
    public AdditionalDiagnosticsViewModel AdditionalDiagnostics { get; }
    /// <summary>
    /// Each public command is the matching private field typed as ICommand, keeping the concrete
    /// RelayCommand or AsyncRelayCommand available internally.
    /// </summary>
    public ICommand OpenCpuTestsCommand => _openCpuTestsCommand;
    public ICommand OpenRamTestCommand => _openRamTestCommand;
    public ICommand OpenMainboardDiagnosticCommand => _openMainboardDiagnosticCommand;
    public ICommand OpenGpuDiagnosticCommand => _openGpuDiagnosticCommand;
    public ICommand OpenDriveDiagnosticCommand => _openDriveDiagnosticCommand;
    public ICommand OpenNetworkDiagnosticCommand => _openNetworkDiagnosticCommand;
    public ICommand OpenAdditionalDiagnosticCommand => _openAdditionalDiagnosticCommand;
    public ICommand BackToOverviewCommand => _backToOverviewCommand;
    public ICommand StartCpuTestCommand => _startCpuTestCommand;
    public ICommand StartAllCpuTestsCommand => _startAllCpuTestsCommand;
    public ICommand StopCpuTestCommand => _stopCpuTestCommand;
    public ICommand StartRamTestCommand => _startRamTestCommand;
    public ICommand StopRamTestCommand => _stopRamTestCommand;
    public ICommand StartMainboardDiagnosticCommand => _startMainboardDiagnosticCommand;
    public ICommand StopMainboardDiagnosticCommand => _stopMainboardDiagnosticCommand;

    /// <summary>
    /// The order of steps matters. AdditionalDiagnostics must exist before its BackCommand is
    /// assigned, and every command and timer is built before the first log entries and RAM plan are
    /// produced.
    /// </summary>
    public DiagnosticsViewModel(
        AppSettings settings,
        ILicenseService licenseService,
        IHardwareDetectionService hardwareDetectionService,
        ISensorMonitoringService sensorMonitoringService)
    {
        _settings = settings;
        _licenseService = licenseService;
        _hardwareDetectionService = hardwareDetectionService;
        _sensorMonitoringService = sensorMonitoringService;
        DriveDiagnostics = new DriveDiagnosticsViewModel(settings);
        // The mainboard and GPU services receive the same detection and monitoring instances that
        // were passed in.
        _mainboardDiagnosticService = new MainboardDiagnosticService(hardwareDetectionService, sensorMonitoringService);
        _gpuDiagnosticService = new GpuDiagnosticService(hardwareDetectionService, sensorMonitoringService);
        DisplayName = LocalizationManager.Text("Nav.Diagnostics");
        // Subscribes to settings changes and language changes; both handlers stay attached for the
        // life of this instance.
        _settings.PropertyChanged += OnSettingsChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        // The CPU test list is filled before any command exists, so StartCpuTest can always
        // receive a CpuStressTestOption from it.
        RebuildCpuStressTests();
        // Must come before the back command is handed to AdditionalDiagnostics.
        AdditionalDiagnostics = new AdditionalDiagnosticsViewModel(hardwareDetectionService, sensorMonitoringService);
        _openCpuTestsCommand = new RelayCommand(OpenCpuTests);
        _openRamTestCommand = new RelayCommand(OpenRamTest);
        _openMainboardDiagnosticCommand = new RelayCommand(OpenMainboardDiagnostic);
        _openGpuDiagnosticCommand = new RelayCommand(OpenGpuDiagnostic);
        _openDriveDiagnosticCommand = new RelayCommand(OpenDriveDiagnostic);
        _openNetworkDiagnosticCommand = new RelayCommand(OpenNetworkDiagnostic);
        _openAdditionalDiagnosticCommand = new RelayCommand(OpenAdditionalDiagnostic);
        // Leaving a panel is blocked while any test runs here or in the drive, network or
        // additional child view models. The lambda reads their current state each time it is
        // evaluated.
        _backToOverviewCommand = new RelayCommand(BackToOverview, () => !IsStressTestRunning && !IsRamTestRunning && !IsMainboardDiagnosticRunning && !DriveDiagnostics.IsDriveTestRunning && !NetworkDiagnostics.IsNetworkTestRunning && !AdditionalDiagnostics.IsDiagnosticRunning);
        // The network and additional panels reuse this command instead of their own, so they go
        // back to the same overview under the same running-test rule.
        NetworkDiagnostics.BackCommand = _backToOverviewCommand;
        AdditionalDiagnostics.BackCommand = _backToOverviewCommand;
        // A single CPU test starts only when no stress test runs and the command parameter is a
        // CpuStressTestOption. Any other parameter, including null, disables it.
        _startCpuTestCommand = new RelayCommand(StartCpuTest, parameter => !IsStressTestRunning && parameter is CpuStressTestOption);
        // Running the whole suite also requires _cpuSuiteCancellation to be null, so a second
        // suite cannot start while one is still being set up or torn down.
        _startAllCpuTestsCommand = new AsyncRelayCommand(StartAllCpuTestsAsync, () => !IsStressTestRunning && _cpuSuiteCancellation is null);
        _stopCpuTestCommand = new AsyncRelayCommand(StopCpuTestAsync, () => IsStressTestRunning);
        // RAM start uses CanStartRamTest; IsExtremeRamWarningAccepted calls RaiseCommandStates
        // when it changes.
        _startRamTestCommand = new AsyncRelayCommand(StartRamTestAsync, CanStartRamTest);
        _stopRamTestCommand = new AsyncRelayCommand(StopRamTestAsync, () => IsRamTestRunning);
        _startMainboardDiagnosticCommand = new AsyncRelayCommand(StartMainboardDiagnosticAsync, () => !IsMainboardDiagnosticRunning);
        _stopMainboardDiagnosticCommand = new AsyncRelayCommand(StopMainboardDiagnosticAsync, () => IsMainboardDiagnosticRunning);
        // Created here but not started. Ticks every 500 ms call the matching status handler on the
        // UI dispatcher.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _statusTimer.Tick += OnStatusTimerTick;
        _ramStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _ramStatusTimer.Tick += OnRamStatusTimerTick;
        _mainboardStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _mainboardStatusTimer.Tick += OnMainboardStatusTimerTick;
        // Property changes and completion events from the child panels reach this view model
        // through these handlers.
        DriveDiagnostics.PropertyChanged += OnDriveDiagnosticsPropertyChanged;
        DriveDiagnostics.DriveDiagnosticCompleted += OnDriveDiagnosticCompleted;
        NetworkDiagnostics.PropertyChanged += OnNetworkDiagnosticsPropertyChanged;
        NetworkDiagnostics.NetworkDiagnosticCompleted += OnNetworkDiagnosticCompleted;
        AdditionalDiagnostics.PropertyChanged += OnAdditionalDiagnosticsPropertyChanged;
        // Seeds the CPU and RAM logs with a ready entry; the two entries use different colours.
        AddLog("Info", LocalizationManager.Text("DiagCpu.ModuleReady"), "#A8B9D8");
        AddRamLog("Info", LocalizationManager.Text("DiagCpu.ModuleReady"), "#17D8FF");
        // Builds the RAM block displays and the GPU resolution list, then calculates the initial
        // RAM plan.
        InitializeRamVisualBlocks();
        InitializeRamPhysicalBlocks();
        InitializeGpuResolutionOptions();
        UpdateRamPlan();
    }

    /// <summary>
    /// Pass-through values. IsUltimateUnlocked reads the settings object each time; the product
    /// code and license server come from the license service.
    /// </summary>
    public bool IsUltimateUnlocked => _settings.IsUltimateUnlocked;
    public string ProductCode => _licenseService.ProductCode;
    public string LicenseServer => _licenseService.LicenseServer;

    /// <summary>
    /// Each panel flag has a private setter. When the value really changes (SetProperty returned
    /// true), it also raises IsOverviewOpen, because that property is derived from all seven flags.
    /// </summary>
    public bool IsCpuTestsOpen
    {
        get => _isCpuTestsOpen;
        private set
        {
            if (SetProperty(ref _isCpuTestsOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    public bool IsRamTestOpen
    {
        get => _isRamTestOpen;
        private set
        {
            if (SetProperty(ref _isRamTestOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    public bool IsMainboardDiagnosticOpen
    {
        get => _isMainboardDiagnosticOpen;
        private set
        {
            if (SetProperty(ref _isMainboardDiagnosticOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    public bool IsGpuDiagnosticOpen
    {
        get => _isGpuDiagnosticOpen;
        private set
        {
            if (SetProperty(ref _isGpuDiagnosticOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    public bool IsDriveDiagnosticOpen
    {
        get => _isDriveDiagnosticOpen;
        private set
        {
            if (SetProperty(ref _isDriveDiagnosticOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    public bool IsNetworkDiagnosticOpen
    {
        get => _isNetworkDiagnosticOpen;
        private set
        {
            if (SetProperty(ref _isNetworkDiagnosticOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    public bool IsAdditionalDiagnosticOpen
    {
        get => _isAdditionalDiagnosticOpen;
        private set
        {
            if (SetProperty(ref _isAdditionalDiagnosticOpen, value))
            {
                OnPropertyChanged(nameof(IsOverviewOpen));
            }
        }
    }
    /// <summary>
    /// True only when none of the seven panel flags is set. For example, opening the RAM panel sets
    /// IsRamTestOpen, which makes this false.
    /// </summary>
    public bool IsOverviewOpen => !IsCpuTestsOpen && !IsRamTestOpen && !IsMainboardDiagnosticOpen && !IsGpuDiagnosticOpen && !IsDriveDiagnosticOpen && !IsNetworkDiagnosticOpen && !IsAdditionalDiagnosticOpen;
    /// <summary>
    /// A change raises RaiseCommandStates so the start, stop and back commands that read this flag
    /// can be re-checked. StressStatusText is refreshed as well.
    /// </summary>
    public bool IsStressTestRunning
    {
        get => _isStressTestRunning;
        private set
        {
            if (SetProperty(ref _isStressTestRunning, value))
            {
                RaiseCommandStates();
                OnPropertyChanged(nameof(StressStatusText));
            }
        }
    }
    /// <summary>
    /// A change also refreshes CanEditRamSettings, which is its negation, so RAM options lock while
    /// a run is active.
    /// </summary>
    public bool IsRamTestRunning
    {
        get => _isRamTestRunning;
        private set
        {
            if (SetProperty(ref _isRamTestRunning, value))
            {
                RaiseCommandStates();
                OnPropertyChanged(nameof(CanEditRamSettings));
            }
        }
    }
    /// <summary>
    /// Only command states depend on this flag. The start and stop mainboard commands are mutually
    /// exclusive through it.
    /// </summary>
    public bool IsMainboardDiagnosticRunning
    {
        get => _isMainboardDiagnosticRunning;
        private set
        {
            if (SetProperty(ref _isMainboardDiagnosticRunning, value))
            {
                RaiseCommandStates();
            }
        }
    }
    public bool CanEditRamSettings => !IsRamTestRunning;
    /// <summary>
    /// Derived from SelectedRamTestMode; true only for RamTestMode.Extreme.
    /// </summary>
    public bool IsExtremeRamMode => SelectedRamTestMode == RamTestMode.Extreme;
    /// <summary>
    /// Public setter so the view can bind the warning checkbox. A change re-checks command states,
    /// since the RAM start command uses CanStartRamTest.
    /// </summary>
    public bool IsExtremeRamWarningAccepted
    {
        get => _isExtremeRamWarningAccepted;
        set
        {
            if (SetProperty(ref _isExtremeRamWarningAccepted, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string CpuDisplayName
    {
        get => _cpuDisplayName;
        private set => SetProperty(ref _cpuDisplayName, value);
    }

    /// <summary>
    /// Values are clamped to between 1 and twice the logical processor count. With 8 processors the
    /// range is 1..16, so 20 becomes 16 and 0 becomes 1. Math.Max keeps the upper bound at least 1.
    /// </summary>
    public int ThreadCount
    {
        get => _threadCount;
        set => SetProperty(ref _threadCount, Math.Clamp(value, 1, Math.Max(1, Environment.ProcessorCount * 2)));
    }

    /// <summary>
    /// Values are clamped to 0..100 before storing. For example, -5 is stored as 0 and 130 as 100,
    /// and only a real change raises notification.
    /// </summary>
    public int TargetLoadPercent
    {
        get => _targetLoadPercent;
        set => SetProperty(ref _targetLoadPercent, Math.Clamp(value, 0, 100));
    }
}
