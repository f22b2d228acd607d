/*
 * Contract that asynchronously returns the latest sensor readings for the given devices.
 */
using RenlaTo.Models;

namespace RenlaTo.Services.Monitoring;

public interface ISensorMonitoringService
{
    Task<IReadOnlyList<SensorReading>> GetLatestReadingsAsync(IReadOnlyCollection<HardwareDevice> devices, CancellationToken cancellationToken = default);
}
