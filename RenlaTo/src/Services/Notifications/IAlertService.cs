/*
 * Contract for alerts. It keeps active alerts and alert history in ObservableCollections, which
 * raise change notifications. It initialises asynchronously, evaluates readings against the
 * settings, acknowledges single alerts and clears acknowledged ones.
 */
using System.Collections.ObjectModel;
using RenlaTo.Models;

namespace RenlaTo.Services.Notifications;

public interface IAlertService
{
    ObservableCollection<SystemAlert> ActiveAlerts { get; }
    ObservableCollection<SystemAlert> AlertHistory { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task EvaluateReadingsAsync(IEnumerable<SensorReading> readings, AppSettings settings, CancellationToken cancellationToken = default);
    void Acknowledge(SystemAlert alert);
    void ClearAcknowledged();
}
