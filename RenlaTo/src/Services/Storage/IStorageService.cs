/*
 * Declares asynchronous loading and saving of settings, monitoring profiles and alerts, where
 * every call accepts an optional cancellation token. Loaded collections come back as read-only
 * lists.
 */
using RenlaTo.Models;
namespace RenlaTo.Services.Storage;
public interface IStorageService
{
    Task<AppSettings> LoadSettingsAsync(CancellationToken cancellationToken = default);
    Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MonitoringProfile>> LoadMonitoringProfilesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SystemAlert>> LoadAlertHistoryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// SaveAlertAsync and UpdateAlertAsync have the same shape, so the method called, not the
    /// argument, chooses which operation runs.
    /// </summary>
    Task SaveAlertAsync(SystemAlert alert, CancellationToken cancellationToken = default);
    Task UpdateAlertAsync(SystemAlert alert, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no alert argument, so which records are affected is decided entirely by the
    /// implementation.
    /// </summary>
    Task ClearAcknowledgedActiveAlertsAsync(CancellationToken cancellationToken = default);
}
