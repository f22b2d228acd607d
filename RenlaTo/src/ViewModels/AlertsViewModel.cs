/*
 * Shows the alert service's active alerts and offers commands to acknowledge a single alert or
 * clear acknowledged ones. A localized summary line is kept current by raising a change
 * notification after each command, on every collection change and whenever the application
 * language switches.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Notifications;

namespace RenlaTo.ViewModels;

public sealed class AlertsViewModel : BaseViewModel
{
    private readonly IAlertService _alertService;

    public AlertsViewModel(IAlertService alertService)
    {
        _alertService = alertService;
        DisplayName = LocalizationManager.Text("Nav.Alerts");
        // LanguageChanged is a static event, so it holds a reference to this instance until
        // Dispose removes the handler.
        LocalizationManager.LanguageChanged += OnLanguageChanged;

        AcknowledgeCommand = new RelayCommand(parameter =>
        {
            // Any parameter that is not a SystemAlert, including null, is ignored and nothing is
            // raised.
            if (parameter is SystemAlert alert)
            {
                _alertService.Acknowledge(alert);
                OnPropertyChanged(nameof(AlertSummary));
            }
        });

        ClearAcknowledgedCommand = new RelayCommand(() =>
        {
            _alertService.ClearAcknowledged();
            OnPropertyChanged(nameof(AlertSummary));
        });

        // The handler is attached to the collection returned here, and Dispose detaches it from
        // the collection returned at that time.
        Alerts.CollectionChanged += OnAlertsChanged;
    }

    public ObservableCollection<SystemAlert> Alerts => _alertService.ActiveAlerts;

    public ICommand AcknowledgeCommand { get; }

    public ICommand ClearAcknowledgedCommand { get; }

    /// <summary>
    /// With no alerts this shows the "none" text; with 3 alerts the count format is filled with 3.
    /// </summary>
    public string AlertSummary =>
        Alerts.Count == 0
            ? LocalizationManager.Text("Alerts.SummaryNone")
            : LocalizationManager.Format("Alerts.SummaryCountFormat", Alerts.Count);

    private void OnAlertsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(AlertSummary));

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        DisplayName = LocalizationManager.Text("Nav.Alerts");
        OnPropertyChanged(nameof(AlertSummary));
    }

    public override void Dispose()
    {
        Alerts.CollectionChanged -= OnAlertsChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }
}
