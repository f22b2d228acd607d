using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenlaTo.Models;
using SysComputer = LibreHardwareMonitor.Hardware.Computer;
using HardwareType = LibreHardwareMonitor.Hardware.HardwareType;
using IHardware = LibreHardwareMonitor.Hardware.IHardware;
using ISensor = LibreHardwareMonitor.Hardware.ISensor;
using SensorType = LibreHardwareMonitor.Hardware.SensorType;

namespace RenlaTo.Services.Monitoring;

public interface ISensorMonitoringService
{
    /// <summary>
    /// Readings are requested for the given devices. The call is asynchronous and can be cancelled
    /// through the optional token.
    /// </summary>
    Task<IReadOnlyList<SensorReading>> GetLatestReadingsAsync(IReadOnlyCollection<HardwareDevice> devices, CancellationToken cancellationToken = default);
}
