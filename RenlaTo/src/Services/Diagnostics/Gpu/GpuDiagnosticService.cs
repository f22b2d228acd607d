/*
 * Builds one GPU telemetry snapshot. It gets the detected devices, passes that same list to the
 * sensor service for current readings, and keeps only readings that look GPU-related. Each
 * snapshot field is filled by a selector that filters readings by sensor kind and name keywords,
 * then ranks what is left with Score. Ties go to the alphabetically first sensor name. Missing
 * sensors become null values and missing text details become placeholder strings, while VRAM sizes
 * are converted to megabytes.
 */
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Services.Diagnostics.Gpu;

public sealed class GpuDiagnosticService
{
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly ISensorMonitoringService _sensorMonitoringService;

    public GpuDiagnosticService(
        IHardwareDetectionService hardwareDetectionService,
        ISensorMonitoringService sensorMonitoringService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _sensorMonitoringService = sensorMonitoringService;
    }

    /// <summary>
    /// Only the first device of type Gpu is described, even if there are several GPUs. Readings are
    /// requested for every device and then narrowed by IsGpuReading, so detection must finish
    /// before the sensor call, which takes its result.
    /// </summary>
    public async Task<GpuTelemetrySnapshot> ReadTelemetryAsync(CancellationToken cancellationToken = default)
    {
        var devices = await _hardwareDetectionService.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        var gpu = devices.FirstOrDefault(device => device.Type == HardwareDeviceType.Gpu);
        var readings = await _sensorMonitoringService.GetLatestReadingsAsync(devices, cancellationToken).ConfigureAwait(false);
        var gpuReadings = readings
            .Where(reading => IsGpuReading(reading, gpu))
            .ToList();

        // A null, empty or whitespace name gets the fallback label. In the other branch gpu is
        // known to be non-null.
        var gpuName = string.IsNullOrWhiteSpace(gpu?.Name) ? "Grafikkarte nicht erkannt" : gpu.Name;

        var loadSensor = SelectLoad(gpuReadings);
        var gpuTemperatureSensor = SelectCoreTemperature(gpuReadings);
        var hotspotSensor = SelectHotspotTemperature(gpuReadings);
        var memoryTemperatureSensor = SelectVramTemperature(gpuReadings);
        var memoryUsageSensor = SelectVramUsed(gpuReadings);
        var fanReading = SelectFanRpm(gpuReadings);
        var fanPercentReading = SelectFanPercent(gpuReadings);
        return new GpuTelemetrySnapshot
        {
            GpuName = gpuName,
            DriverVersion = GetDetail(gpu, "Treiber"),
            PcieMode = FindPcieMode(gpu),
            GpuLoadPercent = loadSensor?.Value,
            GpuTemperatureCelsius = gpuTemperatureSensor?.Value,
            GpuHotspotCelsius = hotspotSensor?.Value,
            VramTemperatureCelsius = memoryTemperatureSensor?.Value,
            VramUsedMb = NormalizeDataToMb(memoryUsageSensor),
            VramTotalMb = GetVramTotalMb(gpu, gpuReadings),
            FanRpm = fanReading?.Value,
            FanPercent = fanPercentReading?.Value,
            Timestamp = DateTime.Now
        };
    }

    /// <summary>
    /// Only a null name gets the fallback here. An empty or whitespace name is returned unchanged,
    /// unlike in ReadTelemetryAsync.
    /// </summary>
    public async Task<string> ReadGpuDisplayNameAsync(CancellationToken cancellationToken = default)
    {
        var devices = await _hardwareDetectionService.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        var gpu = devices.FirstOrDefault(device => device.Type == HardwareDeviceType.Gpu);
        return gpu?.Name ?? "Grafikkarte nicht erkannt";
    }

    /// <summary>
    /// Earlier tokens rank higher. With these seven tokens, a "GPU Core" reading scores 7, while
    /// "D3D 3D" first matches "3d" at index 3 and scores 4.
    /// </summary>
    private static SensorReading? SelectLoad(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind == SensorKind.Load)
            .OrderByDescending(reading => Score(reading, ["gpu core", "gpu total", "gpu load", "3d", "d3d 3d", "core", "graphics"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    /// <summary>
    /// Hotspot and memory sensors are removed before ranking so the core value cannot pick up a
    /// junction or VRAM reading. Score also checks the device name, so any reading on a device
    /// named "GPU ..." scores at least 1.
    /// </summary>
    private static SensorReading? SelectCoreTemperature(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind == SensorKind.Temperature)
            .Where(reading => !ContainsAny(reading.SensorName, ["hot spot", "hotspot", "memory", "junction", "vram", "mem"]))
            .OrderByDescending(reading => Score(reading, ["gpu core", "gpu temperature", "edge", "core", "gpu"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    /// <summary>
    /// A name like "Memory Junction Temperature" passes the inclusion filter through "junction
    /// temperature". The exclusion filter then removes it, leaving it to SelectVramTemperature.
    /// </summary>
    private static SensorReading? SelectHotspotTemperature(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind == SensorKind.Temperature)
            .Where(reading => ContainsAny(reading.SensorName, ["gpu hot spot", "hot spot", "hotspot", "junction temperature"]))
            .Where(reading => !ContainsAny(reading.SensorName, ["memory junction", "gpu memory", "vram"]))
            .OrderByDescending(reading => Score(reading, ["gpu hot spot", "hot spot", "hotspot", "junction temperature"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    /// <summary>
    /// The broad token "memory" admits any temperature sensor with memory in its name. The ranking
    /// then puts memory junction sensors (score 6) ahead of a plain "memory" match (score 1).
    /// </summary>
    private static SensorReading? SelectVramTemperature(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind == SensorKind.Temperature)
            .Where(reading => ContainsAny(reading.SensorName, ["memory junction", "gpu memory junction", "gpu memory", "vram", "memory temperature", "memory"]))
            .OrderByDescending(reading => Score(reading, ["memory junction", "gpu memory junction", "vram", "memory temperature", "gpu memory", "memory"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    /// <summary>
    /// The keywords are matched against sensor and device name together. Data and SmallData
    /// readings are both accepted, and NormalizeDataToMb later scales them by their Unit string.
    /// </summary>
    private static SensorReading? SelectVramUsed(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind is SensorKind.Data or SensorKind.SmallData)
            .Where(reading => ContainsAny($"{reading.SensorName} {reading.DeviceName}", ["memory used", "gpu memory used", "dedicated memory used", "d3d dedicated memory used", "vram used", "gpu dedicated memory used"]))
            .OrderByDescending(reading => Score(reading, ["gpu dedicated memory used", "gpu memory used", "d3d dedicated memory used", "dedicated memory used", "vram used", "memory used"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    /// <summary>
    /// Only values above zero pass, so a fan at 0 RPM or one reporting NaN gives null instead of 0.
    /// </summary>
    private static SensorReading? SelectFanRpm(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind == SensorKind.FanSpeed && reading.Value > 0)
            .OrderByDescending(reading => Score(reading, ["gpu fan", "fan 1", "fan"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    /// <summary>
    /// Fan percentages come from control, level or unknown-kind sensors whose name contains the
    /// English or German word for fan. A 0 percent value is skipped, as in SelectFanRpm.
    /// </summary>
    private static SensorReading? SelectFanPercent(IEnumerable<SensorReading> readings) =>
        readings.Where(reading => reading.Kind is SensorKind.Unknown or SensorKind.Control or SensorKind.Level)
            .Where(reading => ContainsAny(reading.SensorName, ["fan", "lüfter"]) && reading.Value > 0)
            .OrderByDescending(reading => Score(reading, ["gpu fan", "fan 1", "fan"]))
            .ThenBy(reading => reading.SensorName)
            .FirstOrDefault();

    private static bool IsGpuReading(SensorReading reading, HardwareDevice? gpu)
    {
        var text = $"{reading.HardwareCategory} {reading.DeviceName} {reading.SensorName}";
        // Readings with these two fixed IDs count as GPU data whatever their names are.
        if (reading.SensorId.Equals("sensor-gpu-temp", StringComparison.OrdinalIgnoreCase)
            || reading.SensorId.Equals("sensor-gpu-load", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The case-insensitive keyword match covers category, device and sensor name together, so
        // it accepts readings even when no GPU device was detected.
        if (text.Contains("Gpu", StringComparison.OrdinalIgnoreCase)
            || text.Contains("GPU", StringComparison.OrdinalIgnoreCase)
            || text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || text.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AMD Radeon", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Intel Arc", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return gpu is not null
               && !string.IsNullOrWhiteSpace(gpu.Name)
               && text.Contains(gpu.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, NaN, zero and negative values give null, so a missing sensor shows as unknown rather
    /// than 0 MB.
    /// </summary>
    private static double? NormalizeDataToMb(SensorReading? reading)
    {
        if (reading is null || double.IsNaN(reading.Value) || reading.Value <= 0)
        {
            return null;
        }

        // GB values are scaled by 1024, so 8 GB becomes 8192 MB. MB values and any other unit pass
        // through unchanged.
        if (reading.Unit.Equals("GB", StringComparison.OrdinalIgnoreCase))
        {
            return reading.Value * 1024;
        }

        if (reading.Unit.Equals("MB", StringComparison.OrdinalIgnoreCase))
        {
            return reading.Value;
        }

        return reading.Value;
    }

    /// <summary>
    /// A sensor total takes priority. The VRAM detail text is parsed only if no sensor matches or
    /// the matching sensor normalizes to null. Without ThenBy, equal scores keep the order the
    /// sensor service returned.
    /// </summary>
    private static double? GetVramTotalMb(HardwareDevice? gpu, IReadOnlyList<SensorReading> readings)
    {
        var totalSensor = readings
            .Where(reading => reading.Kind is SensorKind.Data or SensorKind.SmallData)
            .Where(reading => ContainsAny($"{reading.SensorName} {reading.DeviceName}", ["memory total", "gpu memory total", "dedicated memory total", "vram total", "gpu dedicated memory total"]))
            .OrderByDescending(reading => Score(reading, ["gpu dedicated memory total", "gpu memory total", "dedicated memory total", "vram total", "memory total"]))
            .FirstOrDefault();

        var sensorMb = NormalizeDataToMb(totalSensor);
        return sensorMb ?? ParseMemoryToMb(GetDetail(gpu, "VRAM"));
    }

    /// <summary>
    /// Detail names are matched case-insensitively. A null device, a missing detail or a null value
    /// all give the "n. v." placeholder, which ParseMemoryToMb treats as missing.
    /// </summary>
    private static string GetDetail(HardwareDevice? device, string key) =>
        device?.Details.FirstOrDefault(detail => detail.Name.Equals(key, StringComparison.OrdinalIgnoreCase))?.Value ?? "n. v.";

    /// <summary>
    /// Only the bus type is inferred: a PNP-ID containing "PCI" reports "PCIe", and anything else
    /// reports the placeholder. Link generation and width are not read.
    /// </summary>
    private static string FindPcieMode(HardwareDevice? gpu)
    {
        if (gpu is null)
        {
            return "n. v.";
        }

        var hardwareId = GetDetail(gpu, "PNP-ID");
        return hardwareId.Contains("PCI", StringComparison.OrdinalIgnoreCase) ? "PCIe" : "n. v.";
    }

    private static double? ParseMemoryToMb(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("n. v.", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Dots are removed and a comma becomes the decimal point, then digits are kept up to the
        // first other character. For example, "8.192 MB" gives 8192 and "1,5 GB" gives 1.5.
        var numeric = new string(text.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.')
            .TakeWhile(character => char.IsDigit(character) || character == '.').ToArray());

        // Text that does not start with a digit leaves an empty string, which fails to parse and
        // returns null.
        if (!double.TryParse(numeric, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // So "1,5 GB" ends as 1536 MB. KB values are divided by 1024, and text with no unit is
        // taken as MB.
        if (text.Contains("GB", StringComparison.OrdinalIgnoreCase))
        {
            return value * 1024;
        }

        return text.Contains("KB", StringComparison.OrdinalIgnoreCase) ? value / 1024 : value;
    }

    /// <summary>
    /// The token at index i scores tokens.Count minus i, and only the first token found counts. No
    /// match scores 0, which keeps the reading but ranks it below any match.
    /// </summary>
    private static int Score(SensorReading reading, IReadOnlyList<string> tokens)
    {
        var name = $"{reading.SensorName} {reading.DeviceName}";
        for (var i = 0; i < tokens.Count; i++)
        {
            if (name.Contains(tokens[i], StringComparison.OrdinalIgnoreCase))
            {
                return tokens.Count - i;
            }
        }

        return 0;
    }

    private static bool ContainsAny(string text, IReadOnlyList<string> tokens) =>
        tokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
}
