/*
 * Runs a timed GPU stress test in a WPF window. RunAsync walks the enabled modules in order,
 * giving each an equal share of the time left; a module either shows a scene drawn from
 * CompositionTarget.Rendering or runs a ComputeSharp check on a worker thread. Meanwhile a
 * one-second timer reads telemetry, tracks maxima, may stop the run at a critical temperature and,
 * with adaptive control, moves a shared load level that every module uses to pause or scale its
 * work, while a 250 ms timer spots UI stalls. Complete runs once, stops everything, builds the
 * result from the collected counters and raises TestCompleted.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ComputeSharp;
using RenlaTo.Services.Diagnostics.Gpu;

namespace RenlaTo.Views;

/// <summary>
/// GPU-Last- und Stabilitätstest: führt die gewählten Module nacheinander aus, überwacht dabei
/// Temperaturen und Lüfter und meldet am Ende ein <see cref="GpuDiagnosticResult"/>.
/// </summary>
public partial class GpuDiagnosticWindow : Window
{
    /// <summary>
    /// Windows resets a GPU that does not answer within two seconds (TDR); a UI stall that long
    /// counts as the system not responding.
    /// </summary>
    private const double UnresponsiveThresholdMs = 2000;
    /// <summary>
    /// Adaptive control lowers the load at 88 °C and raises it only below 80 °C, so between 80 and
    /// 88 °C the level stays where it is.
    /// </summary>
    private const double ThrottleTemperatureCelsius = 88;
    private const double RecoverTemperatureCelsius = 80;
    /// <summary>
    /// A performance drop counts as thermal throttling only at 85 °C or more.
    /// </summary>
    private const double ThermalThrottlingTemperatureCelsius = 85;
    /// <summary>
    /// The load never falls below 25 %, so PauseForLoad never divides by zero and waits at most
    /// three times the busy time.
    /// </summary>
    private const double MinimumLoadLevel = 0.25;
    /// <summary>
    /// Each verify thread counts over 1024 cells, so the mismatch buffer holds one counter per 1024
    /// cells.
    /// </summary>
    private const int VramChunkLength = 1024;
    /// <summary>
    /// 1 &lt;&lt; 22 gives 4,194,304 results per compute pass, each hashed 256 times.
    /// </summary>
    private const int ComputeLength = 1 << 22;
    private const int ComputeIterations = 256;
    /// <summary>
    /// 16 Mi uint elements, which is 64 MB per transfer direction.
    /// </summary>
    private const int PcieTransferLength = 16 * 1024 * 1024;
    private const double BytesPerMb = 1024 * 1024;

    /// <summary>
    /// Solid, alternating-bit and address-derived patterns (and their inverse); the address
    /// patterns catch cells that answer for the wrong address.
    /// </summary>
    private static readonly (uint Pattern, uint AddressMix)[] VramPatterns =
    [
        (0x00000000u, 0u),
        (0xFFFFFFFFu, 0u),
        (0xAAAAAAAAu, 0u),
        (0x55555555u, 0u),
        (0x00000000u, 2654435761u),
        (0xFFFFFFFFu, 2654435761u)
    ];

    /// <summary>
    /// At least five seconds lie between two load changes.
    /// </summary>
    private static readonly TimeSpan LoadChangeCooldown = TimeSpan.FromSeconds(5);

    private readonly GpuTestSettings _settings;
    private readonly GpuDiagnosticService _service;
    /// <summary>
    /// One source for the whole window: a user abort, a safety shutdown and Complete all cancel it,
    /// and it is never renewed, so each window runs one test.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ObservableCollection<GpuDiagnosticLogEntry> _logEntries = [];
    /// <summary>
    /// Every telemetry reading of the run; the cooling module looks only at the readings taken
    /// during its own scene, and the result's fan text uses all of them.
    /// </summary>
    private readonly List<GpuTelemetrySnapshot> _samples = [];
    private readonly List<double> _fpsSamples = [];
    private readonly Stopwatch _runClock = new();
    private readonly DispatcherTimer _monitorTimer;
    private readonly DispatcherTimer _heartbeatTimer;
    /// <summary>
    /// Redrawn on each Rendering frame and shown through a DrawingImage.
    /// </summary>
    private readonly DrawingGroup _renderingScene = new();
    private readonly Brush[] _particleBrushes;
    private WriteableBitmap? _fractalBitmap;
    private int[]? _fractalPixels;
    /// <summary>
    /// The fractal image still being computed; while it runs, Rendering events skip the fractal.
    /// </summary>
    private Task? _fractalFrame;
    private int _fractalFrameIndex;
    /// <summary>
    /// Opened by the first compute module and reused; set to null when the device is lost, so the
    /// next module opens a fresh one.
    /// </summary>
    private GraphicsDevice? _device;
    private GpuTelemetrySnapshot _lastTelemetry = GpuTelemetrySnapshot.Empty;

    private Scene _scene;
    private TimeSpan _lastRenderingTime;
    /// <summary>
    /// −1 means no frame yet in this scene, and RecordFrame then only starts timing.
    /// </summary>
    private double _lastFrameMs = -1;
    private double _fpsWindowStartMs;
    private int _fpsWindowFrames;
    private long _frameCount;
    private double _frameTimeSumMs;
    private double _maxFrameTimeMs;
    /// <summary>
    /// Per-scene maximum, reset by StartScene; _maxFrameTimeMs covers the whole run.
    /// </summary>
    private double _sceneMaxFrameTimeMs;
    private double _currentFps;
    private double _currentFrameTimeMs;
    /// <summary>
    /// Written by the compute worker or by RecordFrame and read in CheckThermalThrottling, hence
    /// the Volatile access; the best rate is the reference at the current load.
    /// </summary>
    private double _performanceRate;
    private double _bestPerformanceRate;
    private double _lastHeartbeatMs;
    /// <summary>
    /// WPF render tier level, compared on each tier change.
    /// </summary>
    private int _renderTier;

    /// <summary>
    /// Read by worker threads in PauseForLoad, hence the Volatile access.
    /// </summary>
    private double _loadLevel = 1.0;
    /// <summary>
    /// Starting one cooldown in the past lets the first load change happen at once.
    /// </summary>
    private TimeSpan _lastLoadChange = -LoadChangeCooldown;
    private double? _maxGpuTemperature;
    private double? _maxHotspotTemperature;
    private double? _maxVramTemperature;
    private double? _maxVramUsageMb;
    private long _vramErrors;
    private long _computeErrors;
    private double _uploadMbPerSecond;
    private double _downloadMbPerSecond;
    private bool _thermalThrottling;
    private bool _loadThrottling;
    private bool _responsive = true;
    private bool _tdrDetected;
    private bool _fanBelowCurve;
    /// <summary>
    /// Keeps a slow sensor read from overlapping the next timer tick.
    /// </summary>
    private bool _telemetryBusy;
    private bool _userAborted;
    private bool _completed;
    private int _watchdogInterventions;
    private int _fanSafetyOverrides;
    private int _deviceLostEvents;
    private int _safetyShutdowns;
    private int _executedModules;
    private string _abortReason = string.Empty;

    public GpuDiagnosticWindow(GpuTestSettings settings, GpuDiagnosticService service)
    {
        _settings = settings;
        _service = service;
        InitializeComponent();

        if (settings.IsFullscreen)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            Width = settings.Width;
            Height = settings.Height;
        }

        // The scene is drawn at the chosen resolution and scaled to the window by the Viewbox.
        SceneImage.Width = settings.Width;
        SceneImage.Height = settings.Height;
        LogList.ItemsSource = _logEntries;
        GpuNameText.Text = GpuTelemetrySnapshot.Empty.GpuName;
        // The duration shows minutes and seconds only.
        SettingsText.Text = $"{settings.Mode} · {settings.ResolutionText} · max. {MaximumDuration:mm\\:ss} min";
        _particleBrushes = CreateParticleBrushes();

        _monitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _monitorTimer.Tick += OnMonitorTick;
        // At Normal priority the tick queues behind other UI work, so a long gap between ticks
        // shows that the UI thread was held.
        _heartbeatTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(250) };
        _heartbeatTimer.Tick += OnHeartbeatTick;
    }

    public event EventHandler<GpuDiagnosticResult>? TestCompleted;

    private enum Scene
    {
        None,
        Rendering,
        Fractal
    }

    /// <summary>
    /// Five minutes when the settings give none.
    /// </summary>
    private TimeSpan MaximumDuration => _settings.MaximumDuration ?? TimeSpan.FromMinutes(5);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // RunAsync catches the errors of its modules and logs them.
        await RunAsync().ConfigureAwait(true);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing a running test counts as a user abort; the result is still handed back.
        if (_completed)
            return;

        // Complete builds the result and raises TestCompleted before the window closes; the close
        // itself is not cancelled.
        RequestUserAbort();
        Complete();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // After the end the button closes the window; before it, it only cancels, and the run then
        // reaches Complete.
        if (_completed)
            Close();
        else
            RequestUserAbort();
    }

    private void RequestUserAbort()
    {
        // Once the run is cancelled, by the user or by a safety shutdown, a later request changes
        // neither the abort flag nor the reason.
        if (_cancellation.IsCancellationRequested)
            return;

        _userAborted = true;
        _abortReason = "Vom Benutzer abgebrochen.";
        AddLog("Abbruch", "Test vom Benutzer abgebrochen.", GpuDiagnosticStatus.Aborted);
        _cancellation.Cancel();
    }

    private async Task RunAsync()
    {
        var token = _cancellation.Token;
        var modules = _settings.EnabledModuleNames;
        var total = MaximumDuration;

        _runClock.Start();
        // The tier level sits in the high word of RenderCapability.Tier.
        _renderTier = RenderCapability.Tier >> 16;
        AddLog("Start", $"Test gestartet: {_settings.Mode}, {_settings.ResolutionText}, {modules.Count} Module, höchstens {total:mm\\:ss} min.", GpuDiagnosticStatus.Info);
        AddLog("Sicherheit",
            $"Abbruch ab {GpuFanSafetyPolicy.CriticalStopTemperatureCelsius} °C: {(_settings.AutoAbortOnCriticalTemperature ? "an" : "aus")}, adaptive Laststeuerung: {(_settings.AdaptiveSafetyControlEnabled ? "an" : "aus")}.",
            GpuDiagnosticStatus.Info);

        CompositionTarget.Rendering += OnRendering;
        RenderCapability.TierChanged += OnRenderTierChanged;
        // The baseline for the first heartbeat gap.
        _lastHeartbeatMs = _runClock.Elapsed.TotalMilliseconds;
        _monitorTimer.Start();
        _heartbeatTimer.Start();

        try
        {
            // A first reading gives the overlay and the VRAM size figure values before the timer
            // first ticks.
            await PollTelemetryAsync().ConfigureAwait(true);
            UpdateOverlay();

            // The loop also stops when Complete has already run, for example after the window was
            // closed.
            for (var i = 0; i < modules.Count && !_completed; i++)
            {
                // Each module gets an equal share of the time still left, so the run ends within
                // the maximum duration.
                var remaining = total - _runClock.Elapsed;
                if (remaining <= TimeSpan.Zero)
                    break;

                // Example: with 5:00 and three modules the first deadline is 1:40; if it ends at
                // 1:42, the second gets (5:00 − 1:42) / 2 = 1:39 and ends at 3:21.
                var deadline = _runClock.Elapsed + remaining / (modules.Count - i);
                ModuleText.Text = $"Modul {i + 1} / {modules.Count}: {modules[i]}";
                await RunModuleAsync(modules[i], deadline, token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other error is logged as critical, and the run still goes on to Complete.
            AddLog("Fehler", "Der Test wurde unerwartet beendet: " + ex.Message, GpuDiagnosticStatus.Critical);
        }

        // Reached after a normal end, a cancellation or an error; a second call, as after
        // OnClosing, does nothing.
        Complete();
    }

    private async Task RunModuleAsync(string module, TimeSpan deadline, CancellationToken token)
    {
        // A module name not handled here is skipped without a log entry and counts as not executed
        // in the result.
        switch (module)
        {
            case "Rendering-Test":
            {
                var (frames, fps, maxFrameMs) = await RunSceneAsync(Scene.Rendering, deadline, token).ConfigureAwait(true);
                AddLog("Rendering", $"Rendering-Test: {frames:N0} Frames, Ø {fps:N1} FPS, Frametime max. {maxFrameMs:N1} ms.",
                    frames > 0 ? GpuDiagnosticStatus.Ok : GpuDiagnosticStatus.Warning);
                // A scene that counted no frame is logged as a warning and does not count as
                // executed.
                if (frames > 0)
                    _executedModules++;
                break;
            }
            case "Fraktal-Test":
            {
                var (frames, fps, maxFrameMs) = await RunSceneAsync(Scene.Fractal, deadline, token).ConfigureAwait(true);
                AddLog("Fraktal", $"Fraktal-Test: {frames:N0} Bilder, Ø {fps:N1} FPS, Frametime max. {maxFrameMs:N1} ms.",
                    frames > 0 ? GpuDiagnosticStatus.Ok : GpuDiagnosticStatus.Warning);
                if (frames > 0)
                    _executedModules++;
                break;
            }
            case "Kühlungs- und Lüftertest":
            {
                // Sustained fractal load while the temperature and fan curve are recorded.
                var firstSample = _samples.Count;
                await RunSceneAsync(Scene.Fractal, deadline, token).ConfigureAwait(true);
                var samples = _samples.Skip(firstSample).ToList();
                var temperatures = samples.Select(EffectiveTemperature).OfType<double>().ToList();
                var (fanText, concern) = DescribeFanBehavior(samples);
                var temperatureText = temperatures.Count == 0
                    ? "keine Temperaturwerte"
                    : $"Temperatur {temperatures[0]:N0} → {temperatures[^1]:N0} °C (max. {temperatures.Max():N0} °C)";
                // Hot means an effective temperature of 88 °C or more.
                var hot = temperatures.Count > 0 && temperatures.Max() >= ThrottleTemperatureCelsius;
                AddLog("Kühlung", $"Kühlungs- und Lüftertest: {temperatureText}, Lüfter: {fanText}.",
                    temperatures.Count == 0 ? GpuDiagnosticStatus.Info
                    : concern || hot ? GpuDiagnosticStatus.Warning : GpuDiagnosticStatus.Ok);
                // Counted as executed even when no temperature could be read.
                _executedModules++;
                break;
            }
            case "VRAM-Speichertest":
            {
                // Null means the device could not be used, and the module is then left uncounted.
                var outcome = await RunOnDeviceAsync("VRAM", device => RunVramTest(device, deadline, token), token).ConfigureAwait(true);
                if (outcome is not { } vram)
                    break;

                // Added to the run total that BuildResult reports.
                _vramErrors += vram.Errors;
                _executedModules++;
                AddLog("VRAM", $"VRAM-Speichertest: {vram.Passes:N0} Durchläufe über {vram.TestedMb:N0} MB mit {VramPatterns.Length} Mustern, {vram.Errors:N0} Fehler.",
                    vram.Errors == 0 ? GpuDiagnosticStatus.Ok : GpuDiagnosticStatus.Critical);
                break;
            }
            case "Compute-Test":
            {
                var outcome = await RunOnDeviceAsync("Compute", device => RunComputeTest(device, deadline, token), token).ConfigureAwait(true);
                if (outcome is not { } compute)
                    break;

                _computeErrors += compute.Errors;
                _executedModules++;
                AddLog("Compute", $"Compute-Test: {compute.Passes:N0} Durchläufe mit je {ComputeLength:N0} bekannten Ergebnissen, {compute.Errors:N0} Abweichungen.",
                    compute.Errors == 0 ? GpuDiagnosticStatus.Ok : GpuDiagnosticStatus.Critical);
                break;
            }
            case "PCIe-Kommunikationstest":
            {
                var outcome = await RunOnDeviceAsync("PCIe", device => RunPcieTest(device, deadline, token), token).ConfigureAwait(true);
                if (outcome is not { } pcie)
                    break;

                // The last PCIe measurement replaces any earlier one.
                _uploadMbPerSecond = pcie.UploadMbPerSecond;
                _downloadMbPerSecond = pcie.DownloadMbPerSecond;
                _executedModules++;
                AddLog("PCIe", $"PCIe-Kommunikationstest ({_lastTelemetry.PcieMode}): Upload {pcie.UploadMbPerSecond:N0} MB/s, Download {pcie.DownloadMbPerSecond:N0} MB/s, {pcie.Passes:N0} Übertragungen.",
                    GpuDiagnosticStatus.Ok);
                break;
            }
        }
    }

    /// <summary>
    /// Shows the scene until the deadline and returns its frame count, average FPS and longest
    /// frame.
    /// </summary>
    private async Task<(long Frames, double Fps, double MaxFrameMs)> RunSceneAsync(Scene scene, TimeSpan deadline, CancellationToken token)
    {
        // Frame counters add up over the whole run; the scene's share is the difference from these
        // values.
        var startFrames = _frameCount;
        var startSumMs = _frameTimeSumMs;
        StartScene(scene);
        try
        {
            // Waits out the time left without blocking the UI thread, while OnRendering produces
            // frames; cancellation ends the wait by throwing, and the finally block still stops
            // the scene.
            var wait = deadline - _runClock.Elapsed;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, token).ConfigureAwait(true);
        }
        finally
        {
            _scene = Scene.None;
            // Cleared so a later compute module or throttling check does not use the scene's FPS.
            Volatile.Write(ref _performanceRate, 0);
            _bestPerformanceRate = 0;
        }

        var frames = _frameCount - startFrames;
        var sumMs = _frameTimeSumMs - startSumMs;
        // Example: 600 frames over 10,000 ms of frame time give 60 FPS; no frame time gives 0.
        return (frames, sumMs > 0 ? frames * 1000.0 / sumMs : 0, _sceneMaxFrameTimeMs);
    }

    private void StartScene(Scene scene)
    {
        var width = _settings.Width;
        var height = _settings.Height;
        if (scene == Scene.Fractal)
        {
            // Allocated by the first fractal scene and reused by later ones at the same
            // resolution.
            _fractalBitmap ??= new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            _fractalPixels ??= new int[width * height];
            SceneImage.Source = _fractalBitmap;
        }
        else
        {
            // Each rendering scene gets a new DrawingImage around the same DrawingGroup.
            SceneImage.Source = new DrawingImage(_renderingScene);
        }

        // Reset so the gap between scenes is not counted as one long frame.
        _lastFrameMs = -1;
        _sceneMaxFrameTimeMs = 0;
        _bestPerformanceRate = 0;
        // Set last, so OnRendering only draws once the image source is in place.
        _scene = scene;
    }

    /// <summary>
    /// Runs a ComputeSharp module off the UI thread. A lost device is counted; any other failure
    /// leaves the module unexecuted and returns null.
    /// </summary>
    private async Task<T?> RunOnDeviceAsync<T>(string type, Func<GraphicsDevice, T> test, CancellationToken token)
        where T : struct
    {
        try
        {
            if (_device is null)
            {
                // Takes the first device ComputeSharp lists; if there is none, the exception is
                // logged below as a warning.
                _device = GraphicsDevice.EnumerateDevices().FirstOrDefault()
                          ?? throw new InvalidOperationException("Kein Compute-fähiges Grafikgerät gefunden.");
                AddLog("Gerät", $"Rechengerät der GPU-Prüfungen: {_device.Name}.", GpuDiagnosticStatus.Info);
            }

            var device = _device;
            // The test runs on a pool thread; the token only keeps it from starting, and after
            // that the test checks the token in PauseForLoad.
            return await Task.Run(() => test(device), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Rethrown so RunAsync ends the module loop.
            throw;
        }
        catch (Exception ex) when (IsDeviceLost(ex, out var hung))
        {
            _deviceLostEvents++;
            _tdrDetected |= hung;
            // Dropped so the next module opens a fresh device; a hung or reset device also sets
            // the TDR flag for the result.
            _device = null;
            AddLog(type, $"{type}-Prüfung: Grafikgerät verloren{(hung ? " (TDR)" : string.Empty)}: {ex.Message}", GpuDiagnosticStatus.Critical);
        }
        catch (Exception ex)
        {
            AddLog(type, $"{type}-Prüfung konnte nicht ausgeführt werden: {ex.Message}", GpuDiagnosticStatus.Warning);
        }

        return null;
    }

    private (long Errors, int Passes, long TestedMb) RunVramTest(GraphicsDevice device, TimeSpan deadline, CancellationToken token)
    {
        // Half of the free video memory, between 64 MB and 1 GB; 256 MB when the sensors give no
        // figure.
        var freeMb = _lastTelemetry.VramTotalMb - _lastTelemetry.VramUsedMb;
        // Example: 8192 MB total with 2048 MB used leaves 6144 free, half is 3072, clamped to
        // 1024; 100 MB free gives 50, raised to 64. Unknown or non-positive free memory gives 256.
        var testMb = freeMb is > 0 ? Math.Clamp(freeMb.Value / 2, 64, 1024) : 256;
        // 1024 MB makes 268,435,456 uint cells.
        var length = (int)(testMb * BytesPerMb / sizeof(uint));

        using var buffer = device.AllocateReadWriteBuffer<uint>(length);
        // Rounded up so a partial last chunk still gets a counter: 2500 cells give 3 counters.
        using var mismatches = device.AllocateReadWriteBuffer<uint>((length + VramChunkLength - 1) / VramChunkLength);
        var download = new uint[mismatches.Length];
        long errors = 0;
        var passes = 0;
        // The do-while runs at least one pass even when the deadline has already passed.
        do
        {
            var started = Stopwatch.GetTimestamp();
            // The passes cycle through the six patterns, so the seventh pass starts again with the
            // first.
            var (pattern, addressMix) = VramPatterns[passes % VramPatterns.Length];
            FillVramPattern(device, buffer, pattern, addressMix);
            errors += CountVramMismatches(device, buffer, mismatches, download, pattern, addressMix);
            passes++;
            // The pause is scaled to this pass's busy time.
            PauseForLoad(Stopwatch.GetElapsedTime(started), token);
        }
        while (_runClock.Elapsed < deadline);

        // The tested size comes from the allocated cell count, so a clamped 1024 MB reports 1024.
        return (errors, passes, (long)(length * (double)sizeof(uint) / BytesPerMb));
    }

    private (long Errors, int Passes) RunComputeTest(GraphicsDevice device, TimeSpan deadline, CancellationToken token)
    {
        // The reference is computed once per module on the CPU, before any pass.
        var expected = BuildComputeReference(ComputeLength, ComputeIterations);
        using var results = device.AllocateReadWriteBuffer<uint>(ComputeLength);
        var download = new uint[ComputeLength];
        long errors = 0;
        var passes = 0;
        do
        {
            var started = Stopwatch.GetTimestamp();
            errors += RunComputePass(device, results, download, expected, ComputeIterations);
            passes++;
            var busy = Stopwatch.GetElapsedTime(started);
            // Passes per second feed the thermal throttling check.
            Volatile.Write(ref _performanceRate, 1 / Math.Max(busy.TotalSeconds, 1e-6));
            PauseForLoad(busy, token);
        }
        while (_runClock.Elapsed < deadline);

        // Cleared so the throttling check stops comparing once the module ends.
        Volatile.Write(ref _performanceRate, 0);
        return (errors, passes);
    }

    private (double UploadMbPerSecond, double DownloadMbPerSecond, int Passes) RunPcieTest(GraphicsDevice device, TimeSpan deadline, CancellationToken token)
    {
        using var buffer = device.AllocateReadWriteBuffer<uint>(PcieTransferLength);
        var upload = new uint[PcieTransferLength];
        var download = new uint[PcieTransferLength];
        var uploadTime = TimeSpan.Zero;
        var downloadTime = TimeSpan.Zero;
        var passes = 0;
        do
        {
            var (up, down) = MeasureTransfer(buffer, upload, download);
            uploadTime += up;
            downloadTime += down;
            passes++;
            // Both directions together make up the busy time for the pause.
            PauseForLoad(up + down, token);
        }
        while (_runClock.Elapsed < deadline);

        // Example: 10 passes move 640 MB each way, and 2.5 s of total upload time gives 256 MB/s.
        var totalMb = PcieTransferLength * (double)sizeof(uint) * passes / BytesPerMb;
        return (totalMb / Math.Max(uploadTime.TotalSeconds, 1e-6), totalMb / Math.Max(downloadTime.TotalSeconds, 1e-6), passes);
    }

    /// <summary>
    /// With the load lowered, each busy stretch is followed by a pause, so 50 % load means the
    /// device works half of the time.
    /// </summary>
    private void PauseForLoad(TimeSpan busy, CancellationToken token)
    {
        var load = Volatile.Read(ref _loadLevel);
        if (load < 1)
            token.WaitHandle.WaitOne(busy * ((1 - load) / load));

        // Checked after every pass, so a cancelled module ends with OperationCanceledException.
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// DXGI_ERROR_DEVICE_REMOVED, _HUNG and _RESET; hung and reset are the device timing out
    /// (TDR).
    /// </summary>
    private static bool IsDeviceLost(Exception exception, out bool hung)
    {
        // HResult is a signed int, so it is cast to compare against the unsigned constants.
        var result = (uint)exception.HResult;
        hung = result is 0x887A0006 or 0x887A0007;
        return hung || result == 0x887A0005;
    }

    /// <summary>
    /// Writes pattern ^ (index * addressMix) into every cell of the buffer.
    /// </summary>
    private static void FillVramPattern(GraphicsDevice device, ReadWriteBuffer<uint> buffer, uint pattern, uint addressMix)
    {
        // One thread per cell.
        device.For(buffer.Length, new VramPatternShader(buffer, pattern, addressMix));
    }

    /// <summary>
    /// Checks the buffer against the pattern on the device, one chunk per thread, and returns the
    /// number of cells that differ.
    /// </summary>
    private static long CountVramMismatches(GraphicsDevice device, ReadWriteBuffer<uint> buffer, ReadWriteBuffer<uint> mismatches, uint[] download, uint pattern, uint addressMix)
    {
        // One thread per chunk, each writing its count into its own slot.
        device.For(mismatches.Length, new VramVerifyShader(buffer, mismatches, pattern, addressMix, VramChunkLength));
        // Only the counters come back, 262,144 values for a 1024 MB test instead of every cell.
        mismatches.CopyTo(download, 0, 0, mismatches.Length);
        long errors = 0;
        foreach (var count in download)
            errors += count;

        return errors;
    }

    /// <summary>
    /// The results the compute shader must produce, worked out on the CPU.
    /// </summary>
    private static uint[] BuildComputeReference(int length, int iterations)
    {
        var expected = new uint[length];
        // Calls the same static Hash the shader runs, so the CPU and the device compute the same
        // formula.
        Parallel.For(0, length, index => expected[index] = ComputeCheckShader.Hash((uint)index, iterations));
        return expected;
    }

    /// <summary>
    /// Runs the compute shader once, reads its results back and returns how many differ from the
    /// expected ones.
    /// </summary>
    private static long RunComputePass(GraphicsDevice device, ReadWriteBuffer<uint> results, uint[] download, uint[] expected, int iterations)
    {
        device.For(results.Length, new ComputeCheckShader(results, iterations));
        results.CopyTo(download, 0, 0, results.Length);
        return CountMismatches(download, expected);
    }

    /// <summary>
    /// Times one upload to the device and one download back.
    /// </summary>
    private static (TimeSpan Upload, TimeSpan Download) MeasureTransfer(ReadWriteBuffer<uint> buffer, uint[] upload, uint[] download)
    {
        var started = Stopwatch.GetTimestamp();
        buffer.CopyFrom(upload, 0, 0, upload.Length);
        var uploadTime = Stopwatch.GetElapsedTime(started);

        started = Stopwatch.GetTimestamp();
        buffer.CopyTo(download, 0, 0, upload.Length);
        var downloadTime = Stopwatch.GetElapsedTime(started);

        return (uploadTime, downloadTime);
    }

    private static long CountMismatches(uint[] actual, uint[] expected)
    {
        long errors = 0;
        for (var i = 0; i < expected.Length; i++)
        {
            if (actual[i] != expected[i])
                errors++;
        }

        return errors;
    }

    /// <summary>
    /// Describes how the fans followed the temperature over the samples; Concern is set when they
    /// ran below the safety curve or did not react to a clear rise.
    /// </summary>
    private static (string Text, bool Concern) DescribeFanBehavior(IReadOnlyList<GpuTelemetrySnapshot> samples)
    {
        // Samples with at least one fan value above zero.
        var fanSamples = samples.Where(sample => sample.FanRpm is > 0 || sample.FanPercent is > 0).ToList();
        if (fanSamples.Count < 2)
            return ("Nicht bewertbar", false);

        // RPM is used only when every fan sample has it, so all values share one unit.
        var useRpm = fanSamples.All(sample => sample.FanRpm is > 0);
        var values = fanSamples.Select(sample => useRpm ? sample.FanRpm!.Value : sample.FanPercent!.Value).ToList();
        var unit = useRpm ? "RPM" : "%";
        var range = $"{values.Min():N0}–{values.Max():N0} {unit}";
        var temperatures = samples.Select(EffectiveTemperature).OfType<double>().ToList();
        if (temperatures.Count < 2)
            return ($"{range}, ohne Temperaturverlauf", false);

        var highest = temperatures.Max();
        // Any one sample below the safety curve makes the whole module a concern.
        if (samples.Any(sample => sample.FanPercent is { } percent && percent < GpuFanSafetyPolicy.GetMinimumFanPercent(sample)))
            return ($"Unter der Schutzkurve ({range} bei max. {highest:N0} °C)", true);

        // A rise of 5 % over the first value counts as the fan reacting.
        var reacted = values.Max() > values[0] * 1.05;
        if (reacted)
            return ($"Regelt mit: {values[0]:N0} → {values.Max():N0} {unit} bei {temperatures[0]:N0} → {highest:N0} °C", false);

        // Flat fans are a concern only after a rise of at least 10 K up to 60 °C or more: 50 → 65
        // °C is flagged, 40 → 55 °C is not.
        return highest - temperatures[0] >= 10 && highest >= 60
            ? ($"Keine Reaktion auf {highest - temperatures[0]:N0} K Temperaturanstieg ({range})", true)
            : ($"Stabil: {range} bei max. {highest:N0} °C", false);
    }

    private static double? EffectiveTemperature(GpuTelemetrySnapshot sample) =>
        GpuFanSafetyPolicy.GetEffectiveTemperature(sample.GpuTemperatureCelsius, sample.GpuHotspotCelsius, sample.VramTemperatureCelsius);

    private static double? Highest(double? current, double? value) =>
        value is { } reading && double.IsFinite(reading) && (current is null || reading > current) ? reading : current;

    private async void OnMonitorTick(object? sender, EventArgs e)
    {
        // PollTelemetryAsync catches its own errors.
        await PollTelemetryAsync().ConfigureAwait(true);
        UpdateOverlay();
    }

    private async Task PollTelemetryAsync()
    {
        // Skips a tick while the previous read is still running, and every tick after the end.
        if (_telemetryBusy || _completed)
            return;

        _telemetryBusy = true;
        try
        {
            var telemetry = await _service.ReadTelemetryAsync(_cancellation.Token).ConfigureAwait(true);
            // A reading that arrives after Complete is dropped, so the result stays as it was
            // built.
            if (!_completed)
                ApplyTelemetry(telemetry);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AddLog("Sensorik", "Sensorwerte konnten nicht gelesen werden: " + ex.Message, GpuDiagnosticStatus.Warning);
        }
        finally
        {
            _telemetryBusy = false;
        }
    }

    private void ApplyTelemetry(GpuTelemetrySnapshot telemetry)
    {
        _lastTelemetry = telemetry;
        _samples.Add(telemetry);
        _maxGpuTemperature = Highest(_maxGpuTemperature, telemetry.GpuTemperatureCelsius);
        _maxHotspotTemperature = Highest(_maxHotspotTemperature, telemetry.GpuHotspotCelsius);
        _maxVramTemperature = Highest(_maxVramTemperature, telemetry.VramTemperatureCelsius);
        _maxVramUsageMb = Highest(_maxVramUsageMb, telemetry.VramUsedMb);
        GpuNameText.Text = $"{telemetry.GpuName} · Treiber {telemetry.DriverVersion}";

        var temperature = EffectiveTemperature(telemetry);
        // Only with auto-abort enabled; the stop condition itself is decided by
        // GpuFanSafetyPolicy.
        if (_settings.AutoAbortOnCriticalTemperature && GpuFanSafetyPolicy.RequiresImmediateStop(telemetry))
        {
            if (!_cancellation.IsCancellationRequested)
            {
                _safetyShutdowns++;
                _abortReason = $"Kritische Temperatur von {temperature:N0} °C erreicht (Grenze {GpuFanSafetyPolicy.CriticalStopTemperatureCelsius} °C).";
                AddLog("Sicherheit", "Schutzabschaltung: " + _abortReason, GpuDiagnosticStatus.Critical);
                _cancellation.Cancel();
            }

            // Returns even when the run is already cancelled, so a critical reading never changes
            // the load or triggers a throttling check.
            return;
        }

        var minimumFanPercent = GpuFanSafetyPolicy.GetMinimumFanPercent(telemetry);
        var belowCurve = telemetry.FanPercent is { } fanPercent && fanPercent < minimumFanPercent;
        // Counts and logs only the step below the curve, so three low readings in a row count
        // once.
        if (belowCurve && !_fanBelowCurve)
        {
            _fanSafetyOverrides++;
            AddLog("Sicherheit", $"Schutzkurve unterschritten: Drehzahlvorgabe {telemetry.FanPercent:N0} %, mindestens {minimumFanPercent} % bei {temperature:N0} °C.", GpuDiagnosticStatus.Warning);
        }

        _fanBelowCurve = belowCurve;

        if (_settings.AdaptiveSafetyControlEnabled)
        {
            // Temperature comes first, then the fan curve, then recovery; a null temperature fails
            // both comparisons, so the level only drops for the curve.
            if (temperature >= ThrottleTemperatureCelsius)
                ChangeLoad(-0.25, $"{temperature:N0} °C nahe der Grenze");
            else if (belowCurve)
                ChangeLoad(-0.25, "Schutzkurve unterschritten");
            else if (temperature < RecoverTemperatureCelsius)
                ChangeLoad(0.25, $"{temperature:N0} °C");
        }

        CheckThermalThrottling(temperature);
    }

    private void ChangeLoad(double delta, string reason)
    {
        var level = Math.Clamp(_loadLevel + delta, MinimumLoadLevel, 1.0);
        // Example: at 25 % a further −0.25 clamps to the same level and is ignored, and within
        // five seconds of the last change every request is dropped.
        if (level == _loadLevel || _runClock.Elapsed - _lastLoadChange < LoadChangeCooldown)
            return;

        Volatile.Write(ref _loadLevel, level);
        _lastLoadChange = _runClock.Elapsed;
        // The performance reference belongs to the old load level.
        _bestPerformanceRate = 0;
        // Only lowering counts as a watchdog intervention.
        if (delta < 0)
        {
            _watchdogInterventions++;
            _loadThrottling = true;
            AddLog("Watchdog", $"Last auf {level:P0} gesenkt: {reason}.", GpuDiagnosticStatus.Warning);
        }
        else
        {
            AddLog("Watchdog", $"Last wieder auf {level:P0} erhöht: {reason}.", GpuDiagnosticStatus.Info);
        }
    }

    /// <summary>
    /// At constant load, performance falling below 70 % of its best while the card is hot means
    /// the card clocks itself down.
    /// </summary>
    private void CheckThermalThrottling(double? temperature)
    {
        var rate = Volatile.Read(ref _performanceRate);
        // Zero while no compute module runs and no FPS window has closed in the rendering scene,
        // so there is nothing to compare.
        if (rate <= 0)
            return;

        // A rising rate only raises the reference, which scene starts and load changes reset.
        if (rate > _bestPerformanceRate)
        {
            _bestPerformanceRate = rate;
            return;
        }

        // Example: with a best of 60, 41 at 86 °C flags throttling, while 43, or 41 at 84 °C, does
        // not; it is logged once per run.
        if (_thermalThrottling || temperature is not >= ThermalThrottlingTemperatureCelsius || rate >= _bestPerformanceRate * 0.7)
            return;

        _thermalThrottling = true;
        AddLog("Drosselung", $"Thermische Drosselung: Leistung bei {temperature:N0} °C auf {rate / _bestPerformanceRate:P0} des Bestwerts gefallen.", GpuDiagnosticStatus.Warning);
    }

    private void OnHeartbeatTick(object? sender, EventArgs e)
    {
        var now = _runClock.Elapsed.TotalMilliseconds;
        var gap = now - _lastHeartbeatMs;
        _lastHeartbeatMs = now;
        // Ticks are 250 ms apart, so a gap of 2 s or more means the UI thread was held; a gap of
        // 3100 ms is logged as 3.1 s.
        if (gap < UnresponsiveThresholdMs)
            return;

        _responsive = false;
        AddLog("System", $"Die Oberfläche reagierte {gap / 1000:N1} s lang nicht.", GpuDiagnosticStatus.Warning);
    }

    private void OnRenderTierChanged(object? sender, EventArgs e)
    {
        // A drop of the render tier means WPF lost its hardware device.
        var tier = RenderCapability.Tier >> 16;
        // A rise of the tier is only stored.
        if (tier < _renderTier)
        {
            _deviceLostEvents++;
            AddLog("Grafik", $"Hardwarebeschleunigung verloren (Render-Tier {_renderTier} → {tier}).", GpuDiagnosticStatus.Critical);
        }

        _renderTier = tier;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // WPF can raise Rendering more than once per frame; only a new frame time counts.
        if (e is RenderingEventArgs args)
        {
            // Identical rendering times are the same frame.
            if (args.RenderingTime == _lastRenderingTime)
                return;

            _lastRenderingTime = args.RenderingTime;
        }

        switch (_scene)
        {
            case Scene.Rendering:
                // The vector scene counts a frame on every event; the fractal counts only when a
                // finished image is shown.
                DrawRenderingScene(_runClock.Elapsed.TotalSeconds);
                RecordFrame();
                break;
            case Scene.Fractal:
                PresentFractalFrame();
                break;
        }
    }

    private void DrawRenderingScene(double seconds)
    {
        double width = _settings.Width;
        double height = _settings.Height;
        var bounds = new Rect(0, 0, width, height);
        // 4000 particles at full load, 1300 at 25 %.
        var count = (int)(400 + 3600 * _loadLevel);

        // Open replaces the group's content, and disposing the context commits it.
        using var context = _renderingScene.Open();
        context.PushClip(new RectangleGeometry(bounds));
        context.DrawRectangle(Brushes.Black, null, bounds);
        for (var i = 0; i < count; i++)
        {
            // The golden angle spreads the start phases evenly.
            var phase = i * 2.399963;
            var speed = 0.2 + i % 11 * 0.05;
            var x = width * (0.5 + 0.45 * Math.Sin(seconds * speed + phase));
            var y = height * (0.5 + 0.45 * Math.Cos(seconds * speed * 1.3 + phase * 0.7));
            // At a width of 1600 the radii run from 4 to 32.
            var radius = (4 + i % 29) * width / 1600.0;
            context.DrawEllipse(_particleBrushes[i % _particleBrushes.Length], null, new Point(x, y), radius, radius);
        }

        context.Pop();
    }

    /// <summary>
    /// The next fractal image is computed in the background; each finished image is shown and
    /// counted as a frame.
    /// </summary>
    private void PresentFractalFrame()
    {
        // Nothing happens while an image is still being computed or before StartScene has made the
        // buffers.
        if (_fractalFrame is { IsCompleted: false } || _fractalBitmap is null || _fractalPixels is null)
            return;

        var width = _settings.Width;
        var height = _settings.Height;
        // A faulted task and the very first call show nothing; both go on to start a new image.
        if (_fractalFrame is { IsCompletedSuccessfully: true })
        {
            // Stride is four bytes per Bgra32 pixel.
            _fractalBitmap.WritePixels(new Int32Rect(0, 0, width, height), _fractalPixels, width * 4, 0);
            RecordFrame();
        }

        // The task writes into the same array that WritePixels reads; the completion check above
        // keeps the two from overlapping.
        var pixels = _fractalPixels;
        var frameIndex = _fractalFrameIndex++;
        // 512 iterations at full load, 176 at 25 %.
        var iterations = (int)(64 + 448 * _loadLevel);
        _fractalFrame = Task.Run(() => RenderFractal(pixels, width, height, frameIndex, iterations));
    }

    /// <summary>
    /// Mandelbrot zoom into the seahorse valley, starting over every 240 images.
    /// </summary>
    private static void RenderFractal(int[] pixels, int width, int height, int frameIndex, int maxIterations)
    {
        const double centerX = -0.743643887037151;
        const double centerY = 0.131825904205330;
        // Each image zooms in by 4 %: image 0 spans 3.0 units across the width, image 239 about
        // 0.00017.
        var scale = 3.0 / width * Math.Pow(0.96, frameIndex % 240);

        // Rows run in parallel, and each row writes only its own slice.
        Parallel.For(0, height, y =>
        {
            var ci = centerY + (y - height / 2.0) * scale;
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var cr = centerX + (x - width / 2.0) * scale;
                double zr = 0, zi = 0;
                var n = 0;
                // Stops once |z| exceeds 2, or at the iteration limit.
                while (n < maxIterations && zr * zr + zi * zi <= 4)
                {
                    var next = zr * zr - zi * zi + cr;
                    zi = 2 * zr * zi + ci;
                    zr = next;
                    n++;
                }

                // t is 0 for points escaping at once and 1 for points that never escape; each
                // curve is zero at both ends, so the set is black. The peaks stay within a byte:
                // red about 242, green 239, blue 228.
                var t = (double)n / maxIterations;
                var r = (int)(9 * (1 - t) * t * t * t * 255);
                var g = (int)(15 * (1 - t) * (1 - t) * t * t * 255);
                var b = (int)(8.5 * (1 - t) * (1 - t) * (1 - t) * t * 255);
                // Alpha in the top byte, then red, green and blue, matching Bgra32 in memory.
                pixels[row + x] = unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
            }
        });
    }

    private void RecordFrame()
    {
        var now = _runClock.Elapsed.TotalMilliseconds;
        // The first frame of a scene only starts the clock and the FPS window.
        if (_lastFrameMs < 0)
        {
            _lastFrameMs = now;
            _fpsWindowStartMs = now;
            _fpsWindowFrames = 0;
            return;
        }

        var frameMs = now - _lastFrameMs;
        _lastFrameMs = now;
        _frameCount++;
        _frameTimeSumMs += frameMs;
        _maxFrameTimeMs = Math.Max(_maxFrameTimeMs, frameMs);
        _sceneMaxFrameTimeMs = Math.Max(_sceneMaxFrameTimeMs, frameMs);
        _currentFrameTimeMs = frameMs;
        _fpsWindowFrames++;

        // Current FPS is updated once per window of at least one second.
        if (now - _fpsWindowStartMs < 1000)
            return;

        // Example: 58 frames over 1010 ms give 57.4 FPS.
        _currentFps = _fpsWindowFrames * 1000.0 / (now - _fpsWindowStartMs);
        _fpsSamples.Add(_currentFps);
        _fpsWindowStartMs = now;
        _fpsWindowFrames = 0;
        // The fractal's cost changes with the zoom depth, so only the vector scene is a steady
        // reference for throttling.
        if (_scene == Scene.Rendering)
            Volatile.Write(ref _performanceRate, _currentFps);
    }

    private void UpdateOverlay()
    {
        var elapsed = _runClock.Elapsed;
        // Share of the maximum duration, capped at 100.
        RunProgress.Value = Math.Min(100, elapsed / MaximumDuration * 100);
        ElapsedText.Text = $"{elapsed:mm\\:ss} / {MaximumDuration:mm\\:ss}";
        FpsText.Text = _scene == Scene.None ? "–" : $"{_currentFps:N1}";
        FrameTimeText.Text = _scene == Scene.None ? "–" : $"{_currentFrameTimeMs:N1} ms";
        TemperatureText.Text = $"GPU {_lastTelemetry.GpuTemperatureText} · Hotspot {_lastTelemetry.GpuHotspotText} · Speicher {_lastTelemetry.VramTemperatureText}";
        FanText.Text = _lastTelemetry.FanText;
        VramText.Text = _lastTelemetry.VramText;
        LoadLevelText.Text = $"{_loadLevel:P0}{(_settings.AdaptiveSafetyControlEnabled ? " (adaptiv)" : string.Empty)}";
    }

    private void Complete()
    {
        if (_completed)
            return;

        _completed = true;
        // Cancelling ends any module that is waiting or running.
        _cancellation.Cancel();
        _monitorTimer.Stop();
        _heartbeatTimer.Stop();
        // These events are static, so leaving the handlers attached would keep the window
        // referenced.
        CompositionTarget.Rendering -= OnRendering;
        RenderCapability.TierChanged -= OnRenderTierChanged;
        _scene = Scene.None;
        _runClock.Stop();

        // BuildResult adds the final log entry first, so LogEntries[0] below carries the accent of
        // the final status.
        var result = BuildResult();
        UpdateOverlay();
        ModuleText.Text = "Test beendet";
        StatusText.Text = $"{result.StatusText}: {result.Summary}";
        StatusText.Foreground = (Brush)new BrushConverter().ConvertFromString(result.LogEntries[0].AccentBrush)!;
        CancelButton.Content = "Schließen und Ergebnis anzeigen";
        TestCompleted?.Invoke(this, result);
    }

    private GpuDiagnosticResult BuildResult()
    {
        var moduleCount = _settings.EnabledModuleNames.Count;
        var duration = _runClock.Elapsed;
        // Missing readings compare as false and do not count as high.
        var highTemperature = _maxGpuTemperature >= 88 || _maxHotspotTemperature >= 98 || _maxVramTemperature >= 98;

        var problems = new List<string>();
        if (_safetyShutdowns > 0) problems.Add("Schutzabschaltung wegen kritischer Temperatur");
        if (_vramErrors > 0) problems.Add($"{_vramErrors:N0} Speicherfehler");
        if (_computeErrors > 0) problems.Add($"{_computeErrors:N0} Rechenfehler");
        if (_deviceLostEvents > 0 || _tdrDetected) problems.Add("Grafikgerät verloren");
        // Critical is decided before the softer problems are added.
        var critical = problems.Count > 0;

        if (_thermalThrottling) problems.Add("thermische Drosselung");
        if (_loadThrottling) problems.Add($"Last {_watchdogInterventions}-mal vom Watchdog gesenkt");
        if (_fanSafetyOverrides > 0) problems.Add("Schutzkurve unterschritten");
        if (!_responsive) problems.Add("Oberfläche zeitweise blockiert");
        if (highTemperature) problems.Add("hohe Temperaturen");
        // Modules skipped because of a user abort are not listed.
        if (!_userAborted && _executedModules < moduleCount) problems.Add($"{moduleCount - _executedModules} Module nicht ausgeführt");

        // Critical outranks an abort: a user abort with VRAM errors is reported as Critical.
        var status = critical ? GpuDiagnosticStatus.Critical
            : _userAborted ? GpuDiagnosticStatus.Aborted
            : problems.Count > 0 ? GpuDiagnosticStatus.Warning
            : GpuDiagnosticStatus.Ok;
        var statusText = status switch
        {
            GpuDiagnosticStatus.Ok => "Bestanden",
            GpuDiagnosticStatus.Warning => "Warnung",
            GpuDiagnosticStatus.Critical => "Kritisch",
            _ => "Abgebrochen"
        };

        // Averages over every frame of the run, across all scenes.
        var averageFps = _frameTimeSumMs > 0 ? _frameCount * 1000.0 / _frameTimeSumMs : 0;
        var highest = GpuFanSafetyPolicy.GetEffectiveTemperature(_maxGpuTemperature, _maxHotspotTemperature, _maxVramTemperature);
        var summary = $"{_executedModules} von {moduleCount} Modulen in {duration:mm\\:ss} min ausgeführt."
                      + (_frameCount > 0 ? $" Ø {averageFps:N1} FPS, Frametime max. {_maxFrameTimeMs:N1} ms." : string.Empty)
                      + (highest is null ? string.Empty : $" Höchste Temperatur {highest:N0} °C.")
                      + (problems.Count > 0 ? " Auffällig: " + string.Join(", ", problems) + "." : " Keine Auffälligkeiten.");

        AddLog("Ergebnis", $"Test beendet: {statusText}, Dauer {duration:mm\\:ss} min.", status);

        return new GpuDiagnosticResult
        {
            Status = status,
            StatusText = statusText,
            Summary = summary,
            AverageFps = averageFps,
            MinimumFps = _fpsSamples.Count > 0 ? _fpsSamples.Min() : 0,
            MaximumFps = _fpsSamples.Count > 0 ? _fpsSamples.Max() : 0,
            AverageFrameTimeMs = _frameCount > 0 ? _frameTimeSumMs / _frameCount : 0,
            MaximumFrameTimeMs = _maxFrameTimeMs,
            MaximumGpuTemperature = _maxGpuTemperature,
            MaximumHotspotTemperature = _maxHotspotTemperature,
            MaximumVramTemperature = _maxVramTemperature,
            MaximumVramUsageMb = _maxVramUsageMb,
            VramErrors = _vramErrors,
            ComputeErrors = _computeErrors,
            UploadBandwidthMbPerSecond = _uploadMbPerSecond,
            DownloadBandwidthMbPerSecond = _downloadMbPerSecond,
            ThermalThrottlingDetected = _thermalThrottling,
            WatchdogInterventions = _watchdogInterventions,
            FanSafetyOverrides = _fanSafetyOverrides,
            DeviceLostEvents = _deviceLostEvents,
            TdrDetected = _tdrDetected,
            SafetyShutdowns = _safetyShutdowns,
            GpuLoadThrottlingWasActive = _loadThrottling,
            SystemRemainedResponsive = _responsive,
            FanBehavior = DescribeFanBehavior(_samples).Text,
            Duration = duration,
            GpuName = _samples.Count > 0 ? _lastTelemetry.GpuName : "n. v.",
            DriverVersion = _lastTelemetry.DriverVersion,
            ResolutionText = _settings.ResolutionText,
            ModeText = _settings.Mode.ToString(),
            AbortReason = _abortReason,
            LogEntries = _logEntries.ToArray()
        };
    }

    /// <summary>
    /// Newest first, as the summary window shows the first entries.
    /// </summary>
    private void AddLog(string type, string message, GpuDiagnosticStatus status)
    {
        // Insert at 0 keeps the newest entry first.
        _logEntries.Insert(0, new GpuDiagnosticLogEntry(DateTime.Now, type, message, status));
    }

    private static Brush[] CreateParticleBrushes()
    {
        return new[] { "#17D8FF", "#25E0A5", "#FFBD45", "#FF4D78", "#8C5CFF" }
            .Select(color =>
            {
                var center = (Color)ColorConverter.ConvertFromString(color);
                // Alpha 200 at the centre fading to 0; frozen brushes can be shared across draws.
                var brush = new RadialGradientBrush(Color.FromArgb(200, center.R, center.G, center.B), Color.FromArgb(0, center.R, center.G, center.B));
                brush.Freeze();
                return (Brush)brush;
            })
            .ToArray();
    }

    [GeneratedComputeShaderDescriptor]
    [ThreadGroupSize(DefaultThreadGroupSizes.X)]
    internal readonly partial struct VramPatternShader : IComputeShader
    {
        private readonly ReadWriteBuffer<uint> buffer;
        private readonly uint pattern;
        private readonly uint addressMix;

        public VramPatternShader(ReadWriteBuffer<uint> buffer, uint pattern, uint addressMix)
        {
            this.buffer = buffer;
            this.pattern = pattern;
            this.addressMix = addressMix;
        }

        public void Execute()
        {
            // With addressMix 0 every cell holds the plain pattern; the uint product wraps.
            buffer[ThreadIds.X] = pattern ^ ((uint)ThreadIds.X * addressMix);
        }
    }

    [GeneratedComputeShaderDescriptor]
    [ThreadGroupSize(DefaultThreadGroupSizes.X)]
    internal readonly partial struct VramVerifyShader : IComputeShader
    {
        private readonly ReadWriteBuffer<uint> buffer;
        private readonly ReadWriteBuffer<uint> mismatches;
        private readonly uint pattern;
        private readonly uint addressMix;
        private readonly int chunkLength;

        public VramVerifyShader(ReadWriteBuffer<uint> buffer, ReadWriteBuffer<uint> mismatches, uint pattern, uint addressMix, int chunkLength)
        {
            this.buffer = buffer;
            this.mismatches = mismatches;
            this.pattern = pattern;
            this.addressMix = addressMix;
            this.chunkLength = chunkLength;
        }

        public void Execute()
        {
            // The last chunk is trimmed: with 2500 cells, thread 2 checks cells 2048 to 2499.
            int start = ThreadIds.X * chunkLength;
            int end = start + chunkLength;
            if (end > buffer.Length)
                end = buffer.Length;

            uint count = 0;
            for (int i = start; i < end; i++)
            {
                // The same formula as the fill shader, so an unchanged cell always matches.
                if (buffer[i] != (pattern ^ ((uint)i * addressMix)))
                    count++;
            }

            mismatches[ThreadIds.X] = count;
        }
    }

    [GeneratedComputeShaderDescriptor]
    [ThreadGroupSize(DefaultThreadGroupSizes.X)]
    internal readonly partial struct ComputeCheckShader : IComputeShader
    {
        private readonly ReadWriteBuffer<uint> results;
        private readonly int iterations;

        public ComputeCheckShader(ReadWriteBuffer<uint> results, int iterations)
        {
            this.results = results;
            this.iterations = iterations;
        }

        public void Execute()
        {
            results[ThreadIds.X] = Hash((uint)ThreadIds.X, iterations);
        }

        /// <summary>
        /// Xorshift and a linear congruential step: integer arithmetic that device and CPU must
        /// agree on bit for bit.
        /// </summary>
        public static uint Hash(uint value, int iterations)
        {
            // Depends on uint arithmetic wrapping modulo 2^32 both on the device and on the CPU.
            uint state = value * 2654435761u + 1u;
            for (int i = 0; i < iterations; i++)
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                state = state * 1664525u + 1013904223u;
            }

            return state;
        }
    }
}
