/*
 * Holds descriptive string constants for planned hardware data sources: WMI and CIM system
 * information, LibreHardwareMonitor sensors, SMART and NVMe health, and GPU vendor telemetry. It
 * also defines the contract for detecting devices asynchronously. Detection returns the devices as
 * a read-only list, and the cancellation token may be omitted.
 */
using RenlaTo.Models;

namespace RenlaTo.Services.Hardware;

/// <summary>
/// Reserved namespace for hardware detection adapters.
/// </summary>
public static class HardwareIntegrationRoadmap
{
    public const string WmiSystemInformation = "Prepared adapter slot for WMI and CIM system information queries.";
    public const string LibreHardwareMonitorSensors = "Prepared adapter slot for LibreHardwareMonitor sensor discovery.";
    public const string SmartDriveData = "Prepared adapter slot for SMART and NVMe health data.";
    public const string GpuVendorData = "Prepared adapter slot for NVIDIA, AMD and Intel GPU telemetry.";
}

public interface IHardwareDetectionService
{
    Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken = default);
}
