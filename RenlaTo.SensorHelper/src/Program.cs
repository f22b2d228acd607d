/*
 * Gathers hardware sensor readings from two monitoring libraries, LibreHardwareMonitor first and
 * then OpenHardwareMonitor, into one shared list and writes that list to standard output as a
 * single JSON array. Each collector opens its library's Computer, walks every hardware item and
 * its sub-hardware recursively, and closes the Computer in a finally block. Each collector keeps
 * its own visited set, keyed by hardware identifier, so a device is read only once per library.
 * Readings that are null, NaN or implausible are dropped, and the rest become DTOs with a kind, a
 * unit and ids prefixed by their source.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

Console.OutputEncoding = System.Text.Encoding.UTF8;

try
{
    var readings = new List<SensorReadingDto>();

    try
    {
        // Each collector has its own try, so a failure in the first still lets the second run, and
        // readings added before the failure stay in the list.
        CollectLibreReadings(readings);
    }
    catch
    {
        // Keep the bridge resilient even when LibreHardwareMonitor refuses
        // to initialize on a locked-down PC.
    }

    try
    {
        CollectOpenReadings(readings);
    }
    catch
    {
        // Ignore OpenHardwareMonitor failures here.
    }

    // This runs even if both collectors failed, in which case the output is an empty JSON array.
    Console.Write(JsonSerializer.Serialize(readings));
    return 0;
}
catch
{
    // Collector exceptions are swallowed above, so exit code 1 comes only from a failure while
    // creating the list, serializing or writing.
    return 1;
}

static void CollectLibreReadings(List<SensorReadingDto> readings)
{
    // Enables every hardware group this collector sets, a wider set than the OpenHardwareMonitor
    // pass enables.
    var computer = new LibreHardwareMonitor.Hardware.Computer
    {
        IsBatteryEnabled = true,
        IsControllerEnabled = true,
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMemoryEnabled = true,
        IsMotherboardEnabled = true,
        IsNetworkEnabled = true,
        IsPowerMonitorEnabled = true,
        IsPsuEnabled = true,
        IsStorageEnabled = true
    };

    try
    {
        // Any exception from opening or traversal still runs Close in the finally block and then
        // reaches the caller's catch.
        computer.Open();
        // Case-insensitive comparison makes identifiers that differ only in letter case count as
        // the same device.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hardware in computer.Hardware.Where(item => item != null))
        {
            AppendLibreHardware(hardware, readings, visited);
        }
    }
    finally
    {
        computer.Close();
    }
}

static void CollectOpenReadings(List<SensorReadingDto> readings)
{
    var computer = new OpenHardwareMonitor.Hardware.Computer
    {
        IsControllerEnabled = true,
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMotherboardEnabled = true,
        IsRing0Enabled = true
    };

    try
    {
        computer.Open(true);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hardware in computer.Hardware.Where(item => item != null))
        {
            AppendOpenHardware(hardware, readings, visited);
        }
    }
    finally
    {
        computer.Close();
    }
}

// Depth-first walk: claims the identifier, refreshes the device, emits its readings, then recurses
// into sub-hardware.
static void AppendLibreHardware(
    LibreHardwareMonitor.Hardware.IHardware hardware,
    List<SensorReadingDto> readings,
    ISet<string> visited)
{
    // An identifier already in the set ends the walk here, which prevents duplicate readings and
    // endless recursion if sub-hardware refers back to an ancestor.
    if (!visited.Add(GetLibreHardwareIdentifier(hardware)))
    {
        return;
    }

    try
    {
        // If the refresh fails, the sensors are still read with whatever values they already hold.
        hardware.Update();
    }
    catch
    {
        // Continue on so one brittle sensor does not crash the full bridge pass.
    }

    // One timestamp is shared by all sensors of this device, so readings from one device line up
    // exactly.
    var now = DateTime.Now;
    foreach (var sensor in GetLibreSensors(hardware))
    {
        // For example, a temperature of 0, a clock of 0.5 or a power of 0 is skipped, while a load
        // of 0 is kept.
        if (sensor.Value is null || float.IsNaN(sensor.Value.Value) || ShouldIgnoreReading(sensor.SensorType.ToString(), sensor.Name, sensor.Value.Value))
        {
            continue;
        }

        var sensorType = sensor.SensorType.ToString();
        var hardwareType = hardware.HardwareType.ToString();
        // For hardware identifier H and a Temperature sensor at index 2, SensorId becomes
        // "lhm-isolated:H/Temperature/2" and DeviceId becomes "lhm-isolated:H". Blank names fall
        // back to the type names. Thresholds stay at 0 for this source.
        readings.Add(new SensorReadingDto
        {
            SensorId = $"lhm-isolated:{hardware.Identifier}/{sensorType}/{sensor.Index}",
            SensorName = string.IsNullOrWhiteSpace(sensor.Name) ? sensorType : sensor.Name,
            DeviceId = $"lhm-isolated:{hardware.Identifier}",
            DeviceName = string.IsNullOrWhiteSpace(hardware.Name) ? hardwareType : hardware.Name,
            Source = "LibreHardwareMonitor",
            HardwareCategory = hardwareType,
            Kind = ResolveKind(sensorType),
            Unit = ResolveUnit(sensorType),
            Value = sensor.Value.GetValueOrDefault(),
            Timestamp = now
        });
    }

    foreach (var subHardware in GetLibreSubHardware(hardware))
    {
        AppendLibreHardware(subHardware, readings, visited);
    }
}

static void AppendOpenHardware(
    OpenHardwareMonitor.Hardware.IHardware hardware,
    List<SensorReadingDto> readings,
    ISet<string> visited)
{
    if (!visited.Add(GetOpenHardwareIdentifier(hardware)))
    {
        return;
    }

    try
    {
        hardware.Update();
    }
    catch
    {
        // Continue on so one brittle sensor does not crash the full bridge pass.
    }

    var now = DateTime.Now;
    foreach (var sensor in GetOpenSensors(hardware))
    {
        if (sensor.Value is null || float.IsNaN(sensor.Value.Value) || ShouldIgnoreReading(sensor.SensorType.ToString(), sensor.Name, sensor.Value.Value))
        {
            continue;
        }

        var sensorType = sensor.SensorType.ToString();
        var hardwareType = hardware.HardwareType.ToString();
        var hardwareIdentifier = hardware.Identifier.ToString();
        // Same mapping as the Libre pass with the "ohm-isolated:" prefix. Here, however,
        // temperature readings get thresholds of 82 and 94, and all other readings get 0.
        readings.Add(new SensorReadingDto
        {
            SensorId = $"ohm-isolated:{hardwareIdentifier}/{sensorType}/{sensor.Index}",
            SensorName = string.IsNullOrWhiteSpace(sensor.Name) ? sensorType : sensor.Name,
            DeviceId = $"ohm-isolated:{hardwareIdentifier}",
            DeviceName = string.IsNullOrWhiteSpace(hardware.Name) ? hardwareType : hardware.Name,
            Source = "OpenHardwareMonitor",
            HardwareCategory = hardwareType,
            Kind = ResolveKind(sensorType),
            Unit = ResolveUnit(sensorType),
            Value = sensor.Value.GetValueOrDefault(),
            WarningThreshold = sensorType.Equals("Temperature", StringComparison.OrdinalIgnoreCase) ? 82 : 0,
            CriticalThreshold = sensorType.Equals("Temperature", StringComparison.OrdinalIgnoreCase) ? 94 : 0,
            Timestamp = now
        });
    }

    foreach (var subHardware in GetOpenSubHardware(hardware))
    {
        AppendOpenHardware(subHardware, readings, visited);
    }
}

// The type is matched case-insensitively. Temperatures at or below 0 are dropped, as are
// temperatures whose names contain "Critical" or "Warning". Clocks below 1 and powers at or below
// 0 are also dropped. Every other type is kept, including negative values.
static bool ShouldIgnoreReading(string sensorType, string sensorName, float value)
{
    if (sensorType.Equals("Temperature", StringComparison.OrdinalIgnoreCase))
    {
        return value <= 0f ||
               sensorName.Contains("Critical", StringComparison.OrdinalIgnoreCase) ||
               sensorName.Contains("Warning", StringComparison.OrdinalIgnoreCase);
    }

    if (sensorType.Equals("Clock", StringComparison.OrdinalIgnoreCase))
    {
        return value < 1f;
    }

    if (sensorType.Equals("Power", StringComparison.OrdinalIgnoreCase))
    {
        return value <= 0f;
    }

    return false;
}

// Matching is exact and case-sensitive, unlike ShouldIgnoreReading. "Fan" maps to FanSpeed and
// "TimeSpan" maps to Time, while any unlisted type becomes Status. MemoryUsage, Health and
// StorageUsage are never produced here.
static SensorKind ResolveKind(string sensorType)
{
    return sensorType switch
    {
        "Load" => SensorKind.Load,
        "Temperature" => SensorKind.Temperature,
        "Voltage" => SensorKind.Voltage,
        "Fan" => SensorKind.FanSpeed,
        "Clock" => SensorKind.Clock,
        "Power" => SensorKind.Power,
        "Data" => SensorKind.Data,
        "SmallData" => SensorKind.SmallData,
        "Current" => SensorKind.Current,
        "Control" => SensorKind.Control,
        "Level" => SensorKind.Level,
        "Factor" => SensorKind.Factor,
        "Energy" => SensorKind.Energy,
        "Flow" => SensorKind.Flow,
        "TimeSpan" => SensorKind.Time,
        "Noise" => SensorKind.Noise,
        "Throughput" => SensorKind.Throughput,
        _ => SensorKind.Status
    };
}

// Types without a case, including "Factor", get an empty unit. Control, Level and Load all share
// "%".
static string ResolveUnit(string sensorType)
{
    return sensorType switch
    {
        "Voltage" => "V",
        "Current" => "A",
        "Clock" => "MHz",
        "Temperature" => "°C",
        "Fan" => "RPM",
        "Flow" => "L/h",
        "Power" => "W",
        "Data" => "GB",
        "SmallData" => "MB",
        "Throughput" => "B/s",
        "TimeSpan" => "s",
        "Energy" => "Wh",
        "Control" or "Level" or "Load" => "%",
        "Noise" => "dBA",
        _ => string.Empty
    };
}

// Copies the sensors into an array so the caller iterates a fixed snapshot. A null or throwing
// Sensors property yields an empty list, so the walk carries on.
static IReadOnlyList<LibreHardwareMonitor.Hardware.ISensor> GetLibreSensors(LibreHardwareMonitor.Hardware.IHardware hardware)
{
    try
    {
        return hardware.Sensors?.Where(item => item != null).ToArray() ?? Array.Empty<LibreHardwareMonitor.Hardware.ISensor>();
    }
    catch
    {
        return Array.Empty<LibreHardwareMonitor.Hardware.ISensor>();
    }
}

static IReadOnlyList<LibreHardwareMonitor.Hardware.IHardware> GetLibreSubHardware(LibreHardwareMonitor.Hardware.IHardware hardware)
{
    try
    {
        return hardware.SubHardware?.Where(item => item != null).ToArray() ?? Array.Empty<LibreHardwareMonitor.Hardware.IHardware>();
    }
    catch
    {
        return Array.Empty<LibreHardwareMonitor.Hardware.IHardware>();
    }
}

static IReadOnlyList<OpenHardwareMonitor.Hardware.ISensor> GetOpenSensors(OpenHardwareMonitor.Hardware.IHardware hardware)
{
    try
    {
        return hardware.Sensors?.Where(item => item != null).ToArray() ?? Array.Empty<OpenHardwareMonitor.Hardware.ISensor>();
    }
    catch
    {
        return Array.Empty<OpenHardwareMonitor.Hardware.ISensor>();
    }
}

static IReadOnlyList<OpenHardwareMonitor.Hardware.IHardware> GetOpenSubHardware(OpenHardwareMonitor.Hardware.IHardware hardware)
{
    try
    {
        return hardware.SubHardware?.Where(item => item != null).ToArray() ?? Array.Empty<OpenHardwareMonitor.Hardware.IHardware>();
    }
    catch
    {
        return Array.Empty<OpenHardwareMonitor.Hardware.IHardware>();
    }
}

// A null Identifier falls back to "Type:Name", so two nameless devices of the same type collide
// and the second is skipped. If reading the identifier throws, the object's identity hash is
// appended to keep distinct objects apart.
static string GetLibreHardwareIdentifier(LibreHardwareMonitor.Hardware.IHardware hardware)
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

static string GetOpenHardwareIdentifier(OpenHardwareMonitor.Hardware.IHardware hardware)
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
/// IsDashboardAlias and IsLowerValueWorse are never set by this program, so they serialize as
/// false. Timestamp defaults to the creation time but is always overwritten here.
/// </summary>
internal sealed class SensorReadingDto
{
    public string SensorId { get; init; } = string.Empty;
    public string SensorName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string HardwareCategory { get; init; } = string.Empty;
    public bool IsDashboardAlias { get; init; }
    public SensorKind Kind { get; init; }
    public string Unit { get; init; } = string.Empty;
    public double Value { get; init; }
    public double WarningThreshold { get; init; }
    public double CriticalThreshold { get; init; }
    public bool IsLowerValueWorse { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.Now;
}

/// <summary>
/// System.Text.Json writes enums as numbers by default, so reordering these members changes the
/// Kind values in the output.
/// </summary>
internal enum SensorKind
{
    Load,
    Temperature,
    MemoryUsage,
    Health,
    StorageUsage,
    Throughput,
    Voltage,
    FanSpeed,
    Clock,
    Power,
    Data,
    SmallData,
    Current,
    Control,
    Level,
    Factor,
    Energy,
    Flow,
    Time,
    Noise,
    Status
}
