/*
 * Turns sensor readings into alerts and keeps two observable lists in step with storage.
 * InitializeAsync reloads stored alerts newest first and also puts every unacknowledged one into
 * ActiveAlerts. EvaluateReadingsAsync rates each reading against its thresholds and skips repeats
 * of an open alert. It inserts each new alert at the top of both lists and then saves it.
 * Acknowledge and ClearAcknowledged change the lists at once and start the storage write without
 * awaiting it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using RenlaTo.Models;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Storage;

namespace RenlaTo.Services.Notifications;

public sealed class AlertService : IAlertService
{
    private readonly IStorageService _storageService;

    public AlertService(IStorageService storageService)
    {
        _storageService = storageService;
    }

    public ObservableCollection<SystemAlert> ActiveAlerts { get; } = [];
    public ObservableCollection<SystemAlert> AlertHistory { get; } = [];

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var history = await _storageService.LoadAlertHistoryAsync(cancellationToken);
        // Both lists are cleared first, so calling this again replaces their contents instead of
        // appending. The same SystemAlert instance goes into both lists, so acknowledging it
        // changes what both show.
        AlertHistory.Clear();
        ActiveAlerts.Clear();
        foreach (var alert in history.OrderByDescending(alert => alert.CreatedAt))
        {
            AlertHistory.Add(alert);
            if (!alert.IsAcknowledged)
            {
                ActiveAlerts.Add(alert);
            }
        }
    }

    public async Task EvaluateReadingsAsync(
        IEnumerable<SensorReading> readings,
        AppSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (!settings.EnableAlerts)
        {
            return;
        }

        foreach (var reading in readings)
        {
            var severity = DetermineSeverity(reading);
            if (severity is null)
            {
                continue;
            }

            // This suppresses a repeat only while an unacknowledged alert with the same device,
            // sensor and severity exists (the message starts with the device name); once a reading
            // moves from warning to critical, a new alert is raised.
            var alreadyActive = ActiveAlerts.Any(alert =>
                !alert.IsAcknowledged &&
                alert.Source == reading.SensorName &&
                alert.Message.StartsWith(reading.DeviceName + ":", StringComparison.Ordinal) &&
                alert.Severity == severity);

            if (alreadyActive)
            {
                continue;
            }

            var alert = new SystemAlert
            {
                Severity = severity.Value,
                Source = reading.SensorName,
                Title = severity == AlertSeverity.Critical
                    ? LocalizationManager.Text("Alerts.TitleCriticalSensorValue")
                    : LocalizationManager.Text("Alerts.TitleThresholdReached"),
                Message = LocalizationManager.Format(
                    "Alerts.MessageReadingFormat",
                    reading.DeviceName,
                    reading.SensorName,
                    reading.Value,
                    reading.Unit),
                CreatedAt = DateTime.Now
            };

            // Inserting at index 0 keeps both lists newest first, the same order InitializeAsync
            // builds.
            ActiveAlerts.Insert(0, alert);
            AlertHistory.Insert(0, alert);

            // Alerts are saved one at a time inside the loop, so an exception from storage ends
            // evaluation of the remaining readings while earlier alerts stay saved.
            await _storageService.SaveAlertAsync(alert, cancellationToken);
        }
    }

    public void Acknowledge(SystemAlert alert)
    {
        alert.IsAcknowledged = true;
        ActiveAlerts.Remove(alert);

        // The returned task is discarded and not awaited, so the list change is visible before the
        // write finishes.
        _ = _storageService.UpdateAlertAsync(alert);
    }

    public void ClearAcknowledged()
    {
        // ToList takes a snapshot of the matches first, because removing items from AlertHistory
        // while enumerating it would throw.
        foreach (var alert in AlertHistory.Where(alert => alert.IsAcknowledged).ToList())
        {
            ActiveAlerts.Remove(alert);
            AlertHistory.Remove(alert);
        }

        _ = _storageService.ClearAcknowledgedActiveAlertsAsync();
    }

    /// <summary>
    /// Critical is tested before warning, so a reading past both thresholds counts as Critical. For
    /// example, with warning 80 and critical 90 and higher values worse, 85 gives Warning and 90
    /// gives Critical because the comparisons are inclusive. When lower values are worse, the same
    /// checks use &lt;= instead. Returns null when no threshold is set or none is crossed.
    /// </summary>
    private static AlertSeverity? DetermineSeverity(SensorReading reading)
    {
        if (!reading.HasThresholds)
        {
            return null;
        }

        if (reading.IsLowerValueWorse)
        {
            if (reading.HasCriticalThreshold && reading.Value <= reading.CriticalThreshold)
            {
                return AlertSeverity.Critical;
            }

            if (reading.HasWarningThreshold && reading.Value <= reading.WarningThreshold)
            {
                return AlertSeverity.Warning;
            }

            return null;
        }

        if (reading.HasCriticalThreshold && reading.Value >= reading.CriticalThreshold)
        {
            return AlertSeverity.Critical;
        }

        if (reading.HasWarningThreshold && reading.Value >= reading.WarningThreshold)
        {
            return AlertSeverity.Warning;
        }

        return null;
    }
}
