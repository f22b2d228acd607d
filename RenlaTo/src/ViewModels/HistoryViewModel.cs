/*
 * Shows the alert service's history collection as it is, without a copy, so the view reflects
 * alerts as the service adds them. The display name is translated again each time the language
 * changes, and the handler is detached in Dispose.
 */
using System.Collections.ObjectModel;
using RenlaTo.Models;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Notifications;

namespace RenlaTo.ViewModels;

public sealed class HistoryViewModel : BaseViewModel
{
    private readonly IAlertService _alertService;

    public HistoryViewModel(IAlertService alertService)
    {
        _alertService = alertService;
        DisplayName = LocalizationManager.Text("Nav.History");
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// This returns the service's own collection on each get, not a snapshot.
    /// </summary>
    public ObservableCollection<SystemAlert> AlertHistory => _alertService.AlertHistory;

    public override void Dispose()
    {
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        DisplayName = LocalizationManager.Text("Nav.History");
    }
}
