/*
 * Reads GPU fan, temperature and vendor data through LibreHardwareMonitor and drives a
 * vendor-specific fan controller, allowing manual fan speeds only after a test write has been
 * confirmed by readback. The public async methods run synchronous cores on the thread pool. Each
 * core takes _syncRoot and then the shared LibreHardwareMonitorAccess.SyncRoot, reads a hardware
 * snapshot, makes sure a controller matches the detected vendor, and probes that controller once.
 * The probe writes a nearby test percentage, waits, and accepts it if the backend verifies it or
 * readback is within 5 points; its finally block then returns the fan to automatic. SetFanPercent
 * raises requests to a temperature-based minimum and, if verification fails, restores automatic
 * control and blocks further sets.
 */
using System.Runtime.CompilerServices;
using LibreHardwareMonitor.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Services.Diagnostics.Gpu;

/// <summary>
/// Holds one Computer and one controller at a time; every mutable field is read and written under
/// _syncRoot.
/// </summary>
public sealed class GpuFanControlService : IDisposable
{
    /// <summary>
    /// The token only affects whether Task.Run starts the work; a running read cannot be cancelled,
    /// and the first call can spend 1.5 s sleeping inside the probe.
    /// </summary>
    public Task<GpuFanControlInfo> ReadFanInfoAsync(CancellationToken cancellationToken = default)
        => Task.Run(ReadFanInfoAndProbe, cancellationToken);

    /// <summary>
    /// Completes with false when control was never verified, the backend write fails or the
    /// readback check fails; a successful call blocks for at least one second.
    /// </summary>
    public Task<bool> SetFanPercentAsync(int percent, CancellationToken cancellationToken = default)
        => Task.Run(() => SetFanPercent(percent), cancellationToken);

    public Task RestoreAutomaticAsync(CancellationToken cancellationToken = default)
        => Task.Run(RestoreAutomatic, cancellationToken);

    /// <summary>
    /// Clears the manual-mode fields but keeps _controlState and the probe flags, so after a
    /// restore SetFanPercent can write again without reprobing.
    /// </summary>
    public void RestoreAutomatic()
    {
        lock (_syncRoot)
        {
            try
            {
                // With no controller there is nothing to undo, so the result counts as restored.
                var restored = _controller?.RestoreAutomaticFanControl() ?? true;
                GpuFanControlLogger.Log($"restore_automatic restored={restored} backend={_controller?.BackendName ?? "none"} error={_controller?.GetLastError()}");
            }
            catch (Exception exception)
            {
                // The message becomes _lastApiError, which BuildInfo shows as the status text
                // whenever control is not available.
                _lastApiError = exception.Message;
                GpuFanControlLogger.Log($"restore_automatic exception={exception.Message}");
            }
            finally
            {
                // These run in finally so BuildInfo stops reporting a safety override even when
                // the backend threw.
                _manualModeActive = false;
                _userRequestedPercent = null;
                _lastAppliedPercent = null;
            }
        }
    }

    /// <summary>
    /// Restores automatic control before the controller is disposed so the fan is not left at a
    /// manual value; any exception is swallowed so the controller and Computer are still released.
    /// </summary>
    public void Dispose()
    {
        try
        {
            RestoreAutomatic();
        }
        catch
        {
        }

        lock (_syncRoot)
        {
            _controller?.Dispose();
            _controller = null;

            // Takes the locks in the same order as the read and set paths, _syncRoot then the
            // shared monitor lock, so these paths cannot deadlock each other.
            lock (LibreHardwareMonitorAccess.SyncRoot)
            {
                _computer?.Close();
                _computer = null;
            }
        }
    }

    /// <summary>
    /// Holds both locks for the whole read, so the snapshot, controller and probe state seen by
    /// BuildInfo belong together.
    /// </summary>
    private GpuFanControlInfo ReadFanInfoAndProbe()
    {
        lock (_syncRoot)
        {
            lock (LibreHardwareMonitorAccess.SyncRoot)
            {
                var snapshot = ReadHardwareSnapshotCore();
                // Runs before the probe check because a vendor change resets _probeCompleted and
                // the new controller must be probed.
                EnsureController(snapshot);
                if (!_probeCompleted)
                {
                    ProbeFanControl(snapshot);
                    // Re-reading with the backend status lets the snapshot's ActualPercent come
                    // from the controller instead of the sensors.
                    snapshot = ReadHardwareSnapshotCore(_controller?.GetFanStatus());
                }

                return BuildInfo(snapshot);
            }
        }
    }

    /// <summary>
    /// A first call that has to probe first takes about 2.5 s: 1.5 s for the probe and 1 s for its
    /// own verification.
    /// </summary>
    private bool SetFanPercent(int percent)
    {
        lock (_syncRoot)
        {
            lock (LibreHardwareMonitorAccess.SyncRoot)
            {
                var snapshot = ReadHardwareSnapshotCore();
                EnsureController(snapshot);
                if (!_probeCompleted)
                    ProbeFanControl(snapshot);

                // A failed verified set below clears both Supported and _probeWriteSucceeded, so
                // from then on every request stops here until a vendor change triggers a new
                // probe.
                if (_controlState != GpuFanControlState.Supported || !_probeWriteSucceeded || _controller is null)
                {
                    _lastApiError = "Direkte Lüftersteuerung ist nicht verifiziert verfügbar.";
                    GpuFanControlLogger.Log($"set_rejected reason={_lastApiError}");
                    return false;
                }

                // Out-of-range requests are clamped, e.g. 120 becomes 100 and -5 becomes 0; the
                // request is recorded even if the write later fails.
                var requestedPercent = Math.Clamp(percent, 0, 100);
                _userRequestedPercent = requestedPercent;
                var minimumPercent = GpuFanSafetyPolicy.GetMinimumFanPercent(snapshot.Temperatures.Gpu, snapshot.Temperatures.Hotspot, snapshot.Temperatures.Vram);
                // The safety policy can only raise the value: a request of 30 with a minimum of 45
                // writes 45 and logs safety_override=True.
                var appliedPercent = Math.Max(requestedPercent, minimumPercent);
                var safetyOverrideActive = appliedPercent != requestedPercent;
                GpuFanControlLogger.Log($"set_request vendor={_vendor} backend={_controller.BackendName} user={requestedPercent} applied={appliedPercent} safety_override={safetyOverrideActive}");

                if (!_controller.SetManualFanPercent(appliedPercent))
                {
                    _lastApiError = _controller.GetLastError();
                    GpuFanControlLogger.Log($"set_failed backend={_controller.BackendName} error={_lastApiError}");
                    return false;
                }

                // Gives the fan and sensors a second to reflect the new value before readback.
                Thread.Sleep(1000);
                var afterWrite = ReadHardwareSnapshotCore(_controller.GetFanStatus());
                // The snapshot's ActualPercent already prefers the backend percent and falls back
                // to the sensor value.
                var actualPercent = afterWrite.ActualPercent ?? afterWrite.SensorPercent;
                // Accepted if either the backend confirms the write or readback is within 5
                // points: applied 60 with readback 64 passes, 66 fails unless VerifyWrite is true.
                if (!_controller.VerifyWrite(appliedPercent) && !IsWithinTolerance(actualPercent, appliedPercent))
                {
                    // Further sets are rejected from here on, so the fan is not left at an
                    // unverified manual value.
                    RestoreAutomatic();
                    // RestoreAutomatic re-enters _syncRoot, which Monitor locks allow on the same
                    // thread; its finally has already cleared the manual fields before this state
                    // is set.
                    _controlState = GpuFanControlState.DriverBlocked;
                    _probeWriteSucceeded = false;
                    _lastActualPercent = actualPercent;
                    _lastApiError = actualPercent.HasValue
                        ? $"Der Treiber hat den Lüfterwert nicht übernommen. Soll {appliedPercent} %, Ist {actualPercent.Value} %."
                        : "Der Treiber liefert keinen verifizierbaren Lüfter-Istwert nach dem Schreibzugriff.";
                    GpuFanControlLogger.Log($"set_verify_failed expected={appliedPercent} actual={actualPercent?.ToString() ?? "n/a"} error={_lastApiError}");
                    return false;
                }

                _manualModeActive = true;
                _lastAppliedPercent = appliedPercent;
                // Readback can be missing here only when VerifyWrite confirmed the write, so the
                // applied value stands in for it.
                _lastActualPercent = actualPercent ?? appliedPercent;
                _lastApiError = string.Empty;
                GpuFanControlLogger.Log($"set_verified expected={appliedPercent} actual={_lastActualPercent}");
                return true;
            }
        }
    }

    /// <summary>
    /// Vendor is detected on every call; the same vendor keeps the controller and its probe result,
    /// while any change disposes the old controller and resets the probe state. An unknown vendor
    /// gets an UnsupportedFanController, so _controller is non-null afterwards.
    /// </summary>
    private void EnsureController(GpuFanHardwareSnapshot snapshot)
    {
        var vendor = DetectVendor(snapshot.GpuHardware, snapshot.GpuName);
        if (_controller is not null && vendor == _vendor)
            return;

        _controller?.Dispose();
        _vendor = vendor;
        _controller = CreateController(vendor);
        _controlState = GpuFanControlState.Checking;
        _probeCompleted = false;
        _probeWriteSucceeded = false;
        _lastApiError = string.Empty;
        GpuFanControlLogger.Log($"detect vendor={_vendor} gpu={snapshot.GpuName} backend={_controller.BackendName}");
    }

    /// <summary>
    /// Marks the probe complete first, so a failed probe is not retried until EnsureController sees
    /// a vendor change; the state starts as Unsupported and only a verified write raises it to
    /// Supported.
    /// </summary>
    private void ProbeFanControl(GpuFanHardwareSnapshot snapshot)
    {
        _probeCompleted = true;
        _probeWriteSucceeded = false;
        _controlState = GpuFanControlState.Unsupported;

        if (_controller is null)
        {
            _lastApiError = "Kein Vendor-Backend verfügbar.";
            return;
        }

        var detected = _controller.Detect();
        // IsSupported is only asked once Detect has succeeded.
        var supported = detected && _controller.IsSupported();
        GpuFanControlLogger.Log($"probe_start vendor={_vendor} backend={_controller.BackendName} detected={detected} backend_supported={supported}");
        if (!supported)
        {
            _lastApiError = _controller.GetLastError();
            // A backend that reports error text is shown as Error; one that fails silently counts
            // as Unsupported.
            _controlState = string.IsNullOrWhiteSpace(_lastApiError)
                ? GpuFanControlState.Unsupported
                : GpuFanControlState.Error;
            GpuFanControlLogger.Log($"probe_unsupported error={_lastApiError}");
            return;
        }

        var backendStatus = _controller.GetFanStatus();
        var currentPercent = backendStatus.Percent ?? snapshot.ActualPercent;
        // Without a current value there is nothing to compare a test write against, so no write is
        // attempted and the try/finally restore is not needed.
        if (!currentPercent.HasValue)
        {
            _lastApiError = "Kein verifizierbarer Lüfter-Readback verfügbar. Manuelle Steuerung bleibt deaktiviert.";
            _controlState = GpuFanControlState.DriverBlocked;
            GpuFanControlLogger.Log($"probe_no_readback error={_lastApiError}");
            return;
        }

        // The target always lies between 50 and 70 and at least 3 points from the current value,
        // so a change shows up in readback.
        var probePercent = BuildProbePercent(currentPercent.Value);
        try
        {
            // The write sits inside try so the finally restore also runs after a failed write or
            // an exception.
            if (!_controller.SetManualFanPercent(probePercent))
            {
                _lastApiError = _controller.GetLastError();
                _controlState = GpuFanControlState.DriverBlocked;
                GpuFanControlLogger.Log($"probe_write_failed target={probePercent} error={_lastApiError}");
                return;
            }

            // Waits longer than SetFanPercent, 1.5 s, before reading back the probe value.
            Thread.Sleep(1500);
            var afterWrite = ReadHardwareSnapshotCore(_controller.GetFanStatus());
            var actualPercent = afterWrite.ActualPercent ?? afterWrite.SensorPercent;

            // Same acceptance rule as in SetFanPercent: backend verification, or readback within 5
            // points.
            if (!_controller.VerifyWrite(probePercent) && !IsWithinTolerance(actualPercent, probePercent))
            {
                _lastApiError = actualPercent.HasValue
                    ? $"Der Treiber hat den Lüfterwert nicht übernommen. Probe Soll {probePercent} %, Ist {actualPercent.Value} %."
                    : "Der Treiber liefert nach dem Probe-Schreibvorgang keinen verifizierbaren Lüfter-Istwert.";
                _controlState = GpuFanControlState.DriverBlocked;
                GpuFanControlLogger.Log($"probe_verify_failed target={probePercent} actual={actualPercent?.ToString() ?? "n/a"} error={_lastApiError}");
                return;
            }

            _probeWriteSucceeded = true;
            _controlState = GpuFanControlState.Supported;
            _lastApiError = string.Empty;
            GpuFanControlLogger.Log($"probe_verified target={probePercent} actual={actualPercent?.ToString() ?? "backend"}");
        }
        catch (Exception exception)
        {
            _lastApiError = exception.Message;
            _controlState = GpuFanControlState.Error;
            GpuFanControlLogger.Log($"probe_exception error={exception.Message}");
        }
        finally
        {
            // Runs after a successful probe too, so probing always ends in automatic mode; the
            // restore result is only logged and does not change _controlState.
            var restored = _controller.RestoreAutomaticFanControl();
            GpuFanControlLogger.Log($"probe_restore_automatic restored={restored} error={_controller.GetLastError()}");
        }
    }

    /// <summary>
    /// Combines the snapshot with the service state; control is offered only when the state is
    /// Supported and the probe write was verified.
    /// </summary>
    private GpuFanControlInfo BuildInfo(GpuFanHardwareSnapshot snapshot)
    {
        var visualFanCount = EstimatePhysicalFanCount(snapshot.GpuName, snapshot.Fans.Count, _vendor);
        var visualFans = ExpandFanReadingsForVisuals(snapshot.Fans, visualFanCount);
        var canControl = _controlState == GpuFanControlState.Supported && _probeWriteSucceeded;

        return new GpuFanControlInfo
        {
            GpuName = snapshot.GpuName,
            VendorName = _vendor.ToString(),
            BackendName = _controller?.BackendName ?? "Unsupported",
            FanCount = visualFanCount,
            CanControlFans = canControl,
            ControlState = _controlState,
            ControlStateText = BuildControlStateText(_controlState),
            StatusText = BuildStatusText(visualFanCount, canControl, _lastApiError),
            LastApiError = _lastApiError,
            UserRequestedPercent = _userRequestedPercent,
            ActualPercent = snapshot.ActualPercent ?? _lastActualPercent,
            LastAppliedPercent = _lastAppliedPercent,
            ProbeWriteSucceeded = _probeWriteSucceeded,
            SafetyOverrideActive = _manualModeActive
                && _lastAppliedPercent.HasValue
                && _userRequestedPercent.HasValue
                && _lastAppliedPercent.Value > _userRequestedPercent.Value,
            Fans = visualFans,
            GpuTemperatureCelsius = snapshot.Temperatures.Gpu,
            GpuHotspotCelsius = snapshot.Temperatures.Hotspot,
            VramTemperatureCelsius = snapshot.Temperatures.Vram
        };
    }

    /// <summary>
    /// Every caller holds both locks; this updates hardware and may open the Computer. When no
    /// Computer is available it returns a placeholder with no hardware, which DetectVendor then
    /// treats as an unknown vendor.
    /// </summary>
    private GpuFanHardwareSnapshot ReadHardwareSnapshotCore(GpuFanBackendStatus? backendStatus = null)
    {
        var computer = EnsureComputer();
        if (computer is null)
        {
            return new GpuFanHardwareSnapshot("Grafikkarte nicht erkannt", [], [], new GpuFanTemperatures(null, null, null), backendStatus?.Percent, null);
        }

        var gpuHardware = ReadGpuHardware(computer);
        var gpuName = gpuHardware.FirstOrDefault()?.Name ?? "Grafikkarte nicht erkannt";
        var fanSensors = new List<GpuFanSensorInfo>();
        var percentSensors = new List<ISensor>();
        var temperatureSensors = new List<ISensor>();

        foreach (var hardware in gpuHardware)
        {
            CollectFanData(hardware, fanSensors, percentSensors, temperatureSensors);
        }

        // Pairs RPM and percent sensors by index.
        var fans = MergeFanReadings(fanSensors, percentSensors);
        var actualPercent = SelectActualPercent(fans);
        return new GpuFanHardwareSnapshot(
            gpuName,
            gpuHardware,
            fans,
            SelectTemperatures(temperatureSensors),
            backendStatus?.Percent ?? actualPercent,
            actualPercent);
    }

    /// <summary>
    /// Opens the Computer lazily once; if opening throws, _isUnavailable is set and is never reset,
    /// so later calls return null without retrying.
    /// </summary>
    private Computer? EnsureComputer()
    {
        if (_isUnavailable)
            return null;

        if (_computer is not null)
            return _computer;

        try
        {
            _computer = new Computer
            {
                IsControllerEnabled = true,
                IsGpuEnabled = true
            };
            _computer.Open();
            return _computer;
        }
        catch
        {
            _computer?.Close();
            _computer = null;
            _isUnavailable = true;
            return null;
        }
    }

    private static IGpuFanController CreateController(GpuVendor vendor) => vendor switch
    {
        GpuVendor.Amd => new AmdFanController(),
        GpuVendor.Nvidia => new NvidiaFanController(),
        _ => new UnsupportedFanController("Direkte Lüftersteuerung wird von dieser Grafikkarte, diesem Treiber oder den aktuellen Berechtigungen nicht unterstützt.")
    };

    /// <summary>
    /// Examples: 20 gives 50; 60 gives 65; 80 gives 70. When the first choice is under 3 points
    /// away it steps by 5 instead: 48 gives 53, 68 gives 63, 70 gives 65.
    /// </summary>
    private static int BuildProbePercent(int currentPercent)
    {
        var clampedCurrent = Math.Clamp(currentPercent, 0, 100);
        var probePercent = clampedCurrent < 50
            ? 50
            : Math.Min(clampedCurrent + 5, 70);

        if (Math.Abs(probePercent - clampedCurrent) >= 3)
            return probePercent;

        return clampedCurrent < 55
            ? Math.Min(clampedCurrent + 5, 70)
            : clampedCurrent - 5;
    }

    /// <summary>
    /// The 5-point window is inclusive on both sides, and a missing readback never passes.
    /// </summary>
    private static bool IsWithinTolerance(int? actualPercent, int expectedPercent)
        => actualPercent.HasValue && Math.Abs(actualPercent.Value - expectedPercent) <= 5;

    /// <summary>
    /// Rounds each fan's percent and returns the first value from 0 to 100, so out-of-range percent
    /// sensors are skipped; null when no fan has a usable percent.
    /// </summary>
    private static int? SelectActualPercent(IReadOnlyList<GpuFanSensorInfo> fans)
        => fans
            .Select(fan => fan.Percent.HasValue
                ? (int)Math.Round(fan.Percent.Value)
                : (int?)null)
            .FirstOrDefault(value => value is >= 0 and <= 100);

    /// <summary>
    /// Walks the whole hardware tree in order; the first GPU found supplies the name shown in the
    /// snapshot.
    /// </summary>
    private static IReadOnlyList<IHardware> ReadGpuHardware(Computer computer)
    {
        var result = new List<IHardware>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var hardware in computer.Hardware)
            CollectGpuHardware(hardware, result, visited);

        return result;
    }

    private static void CollectGpuHardware(IHardware hardware, ICollection<IHardware> hardwareItems, ISet<string> visited)
    {
        // The visited keys stop a node from being processed twice within one walk.
        if (!visited.Add(GetHardwareKey(hardware)))
            return;

        // Updating before the GPU check refreshes each node's sensor values for this snapshot.
        TryUpdateHardware(hardware);

        if (IsGpuHardware(hardware))
            hardwareItems.Add(hardware);

        foreach (var child in GetSubHardware(hardware))
            CollectGpuHardware(child, hardwareItems, visited);
    }

    private static void CollectFanData(
        IHardware hardware,
        ICollection<GpuFanSensorInfo> fanSensors,
        ICollection<ISensor> percentSensors,
        ICollection<ISensor> temperatureSensors)
    {
        // Each top-level call gets its own visited set.
        CollectFanData(hardware, fanSensors, percentSensors, temperatureSensors, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    private static void CollectFanData(
        IHardware hardware,
        ICollection<GpuFanSensorInfo> fanSensors,
        ICollection<ISensor> percentSensors,
        ICollection<ISensor> temperatureSensors,
        ISet<string> visited)
    {
        if (!visited.Add(GetHardwareKey(hardware)))
            return;

        TryUpdateHardware(hardware);

        foreach (var sensor in GetSensors(hardware))
        {
            var displayName = string.IsNullOrWhiteSpace(sensor.Name) ? "GPU-Lüfter" : sensor.Name;
            // Each sensor goes into at most one list, checked in this order: fan sensors with an
            // RPM above 0 (stopped fans are left out), then fan-like percent sensors at 0 or
            // above, then temperatures within the plausible range.
            if (sensor.SensorType == SensorType.Fan && sensor.Value is > 0)
                fanSensors.Add(new GpuFanSensorInfo(displayName, sensor.Value.Value, null));
            else if (LooksLikeFanPercentSensor(sensor) && sensor.Value is >= 0)
                percentSensors.Add(sensor);
            else if (sensor.SensorType == SensorType.Temperature && sensor.Value is not null && IsPlausibleTemperature(sensor.Value.Value))
                temperatureSensors.Add(sensor);
        }

        foreach (var child in GetSubHardware(hardware))
            CollectFanData(child, fanSensors, percentSensors, temperatureSensors, visited);
    }

    /// <summary>
    /// The core lookup excludes hotspot and memory names so "GPU Hot Spot" cannot count as core;
    /// with only "GPU Core" and "GPU Hot Spot", VRAM comes out null.
    /// </summary>
    private static GpuFanTemperatures SelectTemperatures(IReadOnlyList<ISensor> sensors)
        => new(
            SelectTemperature(sensors, ["gpu core", "core", "gpu temperature", "edge", "gpu"], ["hot spot", "hotspot", "memory", "junction", "vram"]),
            SelectTemperature(sensors, ["hot spot", "hotspot"], []),
            SelectTemperature(sensors, ["memory junction", "gpu memory", "vram", "memory"], ["hot spot", "hotspot"]));

    /// <summary>
    /// Keeps sensors whose name matches a token and no excluded token, prefers the earliest-listed
    /// token, breaks ties by name, and returns null when nothing matches.
    /// </summary>
    private static double? SelectTemperature(IEnumerable<ISensor> sensors, IReadOnlyList<string> tokens, IReadOnlyList<string> excludedTokens)
        => sensors
            .Where(sensor => tokens.Any(token => sensor.Name.Contains(token, StringComparison.OrdinalIgnoreCase)))
            .Where(sensor => !excludedTokens.Any(token => sensor.Name.Contains(token, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(sensor => ScoreSensorName(sensor.Name, tokens))
            .ThenBy(sensor => sensor.Name)
            .Select(sensor => (double?)sensor.Value.GetValueOrDefault())
            .FirstOrDefault();

    /// <summary>
    /// The first matching token in list order decides the score: with five tokens, a match on index
    /// 0 scores 5 and a match on index 3 scores 2.
    /// </summary>
    private static int ScoreSensorName(string name, IReadOnlyList<string> tokens)
    {
        for (var index = 0; index < tokens.Count; index++)
        {
            if (name.Contains(tokens[index], StringComparison.OrdinalIgnoreCase))
                return tokens.Count - index;
        }

        return 0;
    }

    /// <summary>
    /// Values at or below 0, at or above 130, NaN or infinite are rejected.
    /// </summary>
    private static bool IsPlausibleTemperature(float value) => value > 0 && value < 130 && !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// The list is as long as the longer input, and entries missing on one side get null; e.g. two
    /// RPM sensors and one percent sensor give one entry with both values and one with RPM only.
    /// </summary>
    private static IReadOnlyList<GpuFanSensorInfo> MergeFanReadings(
        IReadOnlyList<GpuFanSensorInfo> fanSensors,
        IReadOnlyList<ISensor> percentSensors)
    {
        var count = Math.Max(fanSensors.Count, percentSensors.Count);
        var result = new List<GpuFanSensorInfo>();

        for (var index = 0; index < count; index++)
        {
            var fan = index < fanSensors.Count ? fanSensors[index] : null;
            var percent = index < percentSensors.Count ? percentSensors[index] : null;
            var name = fan?.Name ?? percent?.Name ?? $"GPU-Lüfter {index + 1}";
            result.Add(new GpuFanSensorInfo(name, fan?.Rpm, percent?.Value));
        }

        return result;
    }

    /// <summary>
    /// A name containing "7900 XTX" always reports 3 fans; otherwise the detected count is capped
    /// at 3, and a known vendor with no detected fans still shows 1.
    /// </summary>
    private static int EstimatePhysicalFanCount(string gpuName, int detectedFanCount, GpuVendor vendor)
    {
        if (gpuName.Contains("7900 XTX", StringComparison.OrdinalIgnoreCase))
            return 3;

        var normalized = Math.Clamp(detectedFanCount, 0, 3);
        if (normalized > 0)
            return normalized;

        return vendor is GpuVendor.Amd or GpuVendor.Nvidia ? 1 : 0;
    }

    /// <summary>
    /// Returns exactly visualFanCount entries, renamed in sequence. A single reading is copied to
    /// the extra slots, e.g. one 1200 RPM reading becomes three entries of 1200 RPM; with any other
    /// number of readings the extra slots stay empty.
    /// </summary>
    private static IReadOnlyList<GpuFanSensorInfo> ExpandFanReadingsForVisuals(
        IReadOnlyList<GpuFanSensorInfo> readings,
        int visualFanCount)
    {
        if (visualFanCount <= 0)
            return Array.Empty<GpuFanSensorInfo>();

        var result = readings.Take(visualFanCount).ToList();
        if (readings.Count == 1)
        {
            var first = readings[0];
            while (result.Count < visualFanCount)
                result.Add(new GpuFanSensorInfo($"GPU-Lüfter {result.Count + 1}", first.Rpm, first.Percent));
        }
        else
        {
            while (result.Count < visualFanCount)
                result.Add(new GpuFanSensorInfo($"GPU-Lüfter {result.Count + 1}", null, null));
        }

        for (var index = 0; index < result.Count; index++)
        {
            result[index] = new GpuFanSensorInfo($"GPU-Lüfter {index + 1}", result[index].Rpm, result[index].Percent);
        }

        return result;
    }

    /// <summary>
    /// Checks AMD before NVIDIA, so text that contains both resolves to Amd; the match is by
    /// substring, so "RTX" or "GTX" anywhere in the names selects Nvidia.
    /// </summary>
    private static GpuVendor DetectVendor(IEnumerable<IHardware> hardware, string gpuName)
    {
        var haystack = gpuName + " " + string.Join(' ', hardware.Select(item => $"{item.HardwareType} {item.Name}"));
        if (haystack.Contains("AMD", StringComparison.OrdinalIgnoreCase) || haystack.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return GpuVendor.Amd;

        if (haystack.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("RTX", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("GTX", StringComparison.OrdinalIgnoreCase))
            return GpuVendor.Nvidia;

        return GpuVendor.Unknown;
    }

    /// <summary>
    /// Matching "Gpu" in the HardwareType text also catches LibreHardwareMonitor's GPU hardware
    /// types, whatever the device name is.
    /// </summary>
    private static bool IsGpuHardware(IHardware hardware)
    {
        var text = $"{hardware.HardwareType} {hardware.Name}";
        return text.Contains("Gpu", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Intel Arc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A snapshot array with null entries removed; an exception while enumerating yields an empty
    /// list, so the walk continues past that node.
    /// </summary>
    private static IReadOnlyList<IHardware> GetSubHardware(IHardware hardware)
    {
        try
        {
            return hardware.SubHardware?.Where(item => item is not null).ToArray() ?? Array.Empty<IHardware>();
        }
        catch
        {
            return Array.Empty<IHardware>();
        }
    }

    /// <summary>
    /// If Identifier throws, the object's reference hash keeps distinct objects with the same type
    /// and name from sharing a key.
    /// </summary>
    private static string GetHardwareKey(IHardware hardware)
    {
        try
        {
            return hardware.Identifier?.ToString() ?? $"{hardware.HardwareType}:{hardware.Name}";
        }
        catch
        {
            return $"{hardware.HardwareType}:{hardware.Name}:{RuntimeHelpers.GetHashCode(hardware)}";
        }
    }

    /// <summary>
    /// Same pattern as GetSubHardware: null sensors are dropped, and a failure yields no sensors
    /// instead of aborting the snapshot.
    /// </summary>
    private static IReadOnlyList<ISensor> GetSensors(IHardware hardware)
    {
        try
        {
            return hardware.Sensors?.Where(item => item is not null).ToArray() ?? Array.Empty<ISensor>();
        }
        catch
        {
            return Array.Empty<ISensor>();
        }
    }

    /// <summary>
    /// Update errors are ignored so that one failing device does not stop the snapshot; its sensors
    /// keep whatever values they already had.
    /// </summary>
    private static void TryUpdateHardware(IHardware hardware)
    {
        try
        {
            hardware.Update();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Percent-like sensor types count only when the name mentions a fan.
    /// </summary>
    private static bool LooksLikeFanPercentSensor(ISensor sensor)
        => sensor.SensorType is SensorType.Load or SensorType.Control or SensorType.Level && LooksLikeFanSensor(sensor);

    private static bool LooksLikeFanSensor(ISensor sensor)
    {
        var haystack = $"{sensor.Name} {sensor.SensorType}";
        return haystack.Contains("fan", StringComparison.OrdinalIgnoreCase) ||
               haystack.Contains("lüfter", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildControlStateText(GpuFanControlState state) => state switch
    {
        GpuFanControlState.Checking => "Lüftersteuerung wird geprüft ...",
        GpuFanControlState.Supported => "Direkte Lüftersteuerung verfügbar",
        GpuFanControlState.Unsupported => "Direkte Lüftersteuerung nicht unterstützt",
        GpuFanControlState.Error => "Lüftersteuerung konnte nicht initialisiert werden",
        GpuFanControlState.DriverBlocked => "Der Treiber hat den Lüfterwert nicht übernommen",
        _ => "Direkte Lüftersteuerung nicht unterstützt"
    };

    /// <summary>
    /// The checks go in this order: no fans, then controllable, then the last error, then a generic
    /// unsupported message.
    /// </summary>
    private static string BuildStatusText(int fanCount, bool canControl, string lastApiError)
    {
        if (fanCount <= 0)
            return "Keine GPU-Lüfter erkannt. Möglich sind Wasserkühlung, Zero-RPM-Modus oder ein Treiber ohne Lüftersensoren.";

        if (canControl)
            return $"GPU mit {fanCount} Lüftern dargestellt. Manuelle Vorgaben werden erst nach verifiziertem Vendor-Schreibzugriff an die Lüftergruppe gesendet.";

        if (!string.IsNullOrWhiteSpace(lastApiError))
            return lastApiError;

        return "Direkte Lüftersteuerung wird von dieser Grafikkarte, diesem Treiber oder den aktuellen Berechtigungen nicht unterstützt.";
    }

    /// <summary>
    /// ActualPercent may come from the backend status; SensorPercent always comes only from the
    /// LibreHardwareMonitor sensors.
    /// </summary>
    private sealed record GpuFanHardwareSnapshot(
        string GpuName,
        IReadOnlyList<IHardware> GpuHardware,
        IReadOnlyList<GpuFanSensorInfo> Fans,
        GpuFanTemperatures Temperatures,
        int? ActualPercent,
        int? SensorPercent);

    private readonly record struct GpuFanTemperatures(double? Gpu, double? Hotspot, double? Vram);

    private enum GpuVendor
    {
        Unknown,
        Amd,
        Nvidia
    }

    /// <summary>
    /// Guards every field below; code that also needs LibreHardwareMonitorAccess.SyncRoot takes
    /// this one first.
    /// </summary>
    private readonly object _syncRoot = new();
    private Computer? _computer;
    private IGpuFanController? _controller;
    private GpuVendor _vendor = GpuVendor.Unknown;
    private GpuFanControlState _controlState = GpuFanControlState.Checking;
    private bool _isUnavailable;
    /// <summary>
    /// Set by ProbeFanControl and reset only when EnsureController switches to a new controller.
    /// </summary>
    private bool _probeCompleted;
    private bool _probeWriteSucceeded;
    /// <summary>
    /// True only after a verified SetFanPercent; RestoreAutomatic clears it.
    /// </summary>
    private bool _manualModeActive;
    /// <summary>
    /// The clamped user request before the safety minimum, kept so BuildInfo can detect a safety
    /// override.
    /// </summary>
    private int? _userRequestedPercent;
    private int? _lastAppliedPercent;
    private int? _lastActualPercent;
    private string _lastApiError = string.Empty;
}
