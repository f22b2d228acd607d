/*
 * Shared enumerations for alert severity, hardware device category, license edition, license
 * activation state, metric status and sensor kind. The values are numbered from zero in
 * declaration order, so AlertSeverity and MetricStatus have Critical as their highest value.
 */
namespace RenlaTo.Models;

public enum AlertSeverity
{
    Info,
    Warning,
    Critical
}

public enum HardwareDeviceType
{
    Cpu,
    Gpu,
    Memory,
    Storage,
    Network,
    Mainboard,
    Controller,
    Unknown
}

public enum LicenseEdition
{
    Foundation,
    Ultimate
}

public enum LicenseStatus
{
    NotActivated,
    PendingServerValidation,
    Active,
    Invalid,
    ServerUnavailable
}

public enum MetricStatus
{
    Normal,
    Info,
    Warning,
    Critical
}

public enum SensorKind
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
    Status,
    Unknown
}
