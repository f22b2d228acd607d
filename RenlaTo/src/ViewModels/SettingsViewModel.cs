/*
 * Binds a settings page to a shared AppSettings object, writing each edit straight into it and
 * raising change notifications for the bound properties. Nothing reaches storage until SaveCommand
 * runs, or until a license activation returns a result that is not session-only. Language choices
 * go through LocalizationManager, whose LanguageChanged event makes this model re-raise every
 * localized text.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Licensing;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Storage;

namespace RenlaTo.ViewModels;

public sealed class SettingsViewModel : BaseViewModel
{
    private readonly AppSettings _settings;
    private readonly IStorageService _storageService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Called synchronously from the monitoring interval setter; no other member calls it.
    /// </summary>
    private readonly Action _settingsApplied;

    public SettingsViewModel(
        AppSettings settings,
        IStorageService storageService,
        ILicenseService licenseService,
        Action settingsApplied)
    {
        _settings = settings;
        _storageService = storageService;
        _licenseService = licenseService;
        _settingsApplied = settingsApplied;

        DisplayName = LocalizationManager.Text("Nav.Settings");
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // Activation is offered only while the Ultimate tier is not unlocked.
        ActivateLicenseCommand = new AsyncRelayCommand(ActivateLicenseAsync, CanActivateLicense);
        ResetCommand = new RelayCommand(ResetDefaults);
        // The choices are in seconds; ResetDefaults picks 3, which is in this list.
        MonitoringIntervals = new ObservableCollection<int>
        {
            1, 2, 3, 5, 10, 30, 60
        };
        // ResetDefaults looks up the option whose Code is Deutsch, so that entry must stay.
        AvailableLanguages = new ObservableCollection<LanguageOption>
        {
            new("Deutsch", "Language.German"),
            new("English", "Language.English")
        };
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public ObservableCollection<int> MonitoringIntervals { get; }

    public ObservableCollection<LanguageOption> AvailableLanguages { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand ActivateLicenseCommand { get; }

    public RelayCommand ResetCommand { get; }

    public string LicenseProductCode => _licenseService.ProductCode;

    public string LicenseServer => _licenseService.LicenseServer;

    public string LicenseProductCodeText => LocalizationManager.Format("Settings.ProductCodeFormat", LicenseProductCode);

    public string LicenseServerText => LocalizationManager.Format("Settings.LicenseServerFormat", LicenseServer);

    /// <summary>
    /// Active splits into a session-only or a lasting message by the override flag; any status not
    /// listed shows the Foundation message.
    /// </summary>
    public string LicenseStatusText => _settings.LicenseStatus switch
    {
        LicenseStatus.Active => _settings.IsUltimateSessionOverride
            ? LocalizationManager.Text("Settings.LicenseStatusUltimateSession")
            : LocalizationManager.Text("Settings.LicenseStatusUltimateActive"),
        LicenseStatus.PendingServerValidation => LocalizationManager.Text("Settings.LicenseStatusPending"),
        LicenseStatus.Invalid => LocalizationManager.Text("Settings.LicenseStatusInvalid"),
        LicenseStatus.ServerUnavailable => LocalizationManager.Text("Settings.LicenseStatusServerUnavailable"),
        _ => LocalizationManager.Text("Settings.LicenseStatusFoundationActive")
    };

    /// <summary>
    /// Any edition other than Ultimate shows as Foundation, and neither name is translated.
    /// </summary>
    public string LicenseEditionText => _settings.LicenseEdition == LicenseEdition.Ultimate ? "Ultimate" : "Foundation";

    public string DiagnosticsStatusText => _settings.IsUltimateUnlocked
        ? LocalizationManager.Text("Settings.DiagnosticsUnlocked")
        : LocalizationManager.Text("Settings.DiagnosticsLocked");

    public string LicenseOwner => string.IsNullOrWhiteSpace(_settings.LicenseOwner)
        ? LocalizationManager.Text("Common.NotStored")
        : _settings.LicenseOwner;

    /// <summary>
    /// Uses a fixed day.month.year pattern whatever the selected language; a null date shows the
    /// localized not-activated text.
    /// </summary>
    public string LicenseActivatedAtText => _settings.LicenseActivatedAt?.ToString("dd.MM.yyyy HH:mm") ?? LocalizationManager.Text("Settings.NotActivatedYet");

    public string MonitoringIntervalText => LocalizationManager.Format("Settings.MonitoringIntervalText", MonitoringIntervalSeconds);

    public bool IsLicenseActivationAvailable => CanActivateLicense();

    /// <summary>
    /// The setter writes through, refreshes the dependent text, then calls the callback; the value
    /// is not persisted here.
    /// </summary>
    public int MonitoringIntervalSeconds
    {
        get => _settings.MonitoringIntervalSeconds;
        set
        {
            _settings.MonitoringIntervalSeconds = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MonitoringIntervalText));
            _settingsApplied();
        }
    }

    public bool EnableAutostart
    {
        get => _settings.EnableAutostart;
        set
        {
            _settings.EnableAutostart = value;
            OnPropertyChanged();
        }
    }

    public bool MinimizeToTray
    {
        get => _settings.MinimizeToTray;
        set
        {
            _settings.MinimizeToTray = value;
            OnPropertyChanged();
        }
    }

    public bool EnableAlerts
    {
        get => _settings.EnableAlerts;
        set
        {
            _settings.EnableAlerts = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The getter maps the stored value through NormalizeLanguage and returns null when no option
    /// matches. The setter ignores null and an unchanged code; otherwise it stores the code and
    /// applies it globally.
    /// </summary>
    public LanguageOption? SelectedLanguage
    {
        get => AvailableLanguages.FirstOrDefault(option => option.Code == LocalizationManager.NormalizeLanguage(_settings.Language));
        set
        {
            if (value is null || _settings.Language == value.Code)
            {
                return;
            }

            _settings.Language = value.Code;
            LocalizationManager.ApplyLanguage(value.Code);
            OnPropertyChanged();
        }
    }

    public string LicenseKey
    {
        get => _settings.LicenseKey;
        set
        {
            _settings.LicenseKey = value;
            OnPropertyChanged();
            // Re-evaluates whether the activate command is available after each key edit.
            ActivateLicenseCommand.RaiseCanExecuteChanged();
        }
    }

    public override void Dispose()
    {
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        base.Dispose();
    }

    private async Task SaveAsync()
    {
        await _storageService.SaveSettingsAsync(_settings);
        StatusMessage = LocalizationManager.Text("Settings.StatusSaved");
    }

    /// <summary>
    /// The guard repeats the availability check so an unlocked state also stops calls that skip
    /// CanExecute. Settings are only assigned after the await returns, so a thrown activation
    /// leaves them unchanged. The finally block still clears IsBusy in that case.
    /// </summary>
    private async Task ActivateLicenseAsync()
    {
        if (!CanActivateLicense())
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _licenseService.ActivateUltimateAsync(LicenseKey);
            _settings.LicenseStatus = result.Status;
            _settings.LicenseEdition = result.Edition;
            _settings.LicenseOwner = result.Owner;
            _settings.LicenseActivatedAt = result.ActivatedAt;
            _settings.IsUltimateSessionOverride = result.IsSessionOnly;
            // Session-only results live only in memory; any other result is saved at once, along
            // with every other unsaved edit in the shared settings object.
            if (!result.IsSessionOnly)
            {
                await _storageService.SaveSettingsAsync(_settings);
            }
            StatusMessage = result.Message;
            OnLicensePropertiesChanged();
            ActivateLicenseCommand.RaiseCanExecuteChanged();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanActivateLicense()
    {
        return !_settings.IsUltimateUnlocked;
    }

    /// <summary>
    /// Goes through the public setters so each change notifies bindings and the interval callback
    /// fires; nothing is saved until SaveCommand runs.
    /// </summary>
    private void ResetDefaults()
    {
        MonitoringIntervalSeconds = 3;
        EnableAutostart = false;
        MinimizeToTray = true;
        EnableAlerts = true;
        SelectedLanguage = AvailableLanguages.First(option => option.Code == "Deutsch");
        StatusMessage = LocalizationManager.Text("Settings.StatusDefaultsLoaded");
    }

    /// <summary>
    /// Shared by activation and language changes, because every one of these texts depends on the
    /// license state and most are also localized.
    /// </summary>
    private void OnLicensePropertiesChanged()
    {
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(LicenseEditionText));
        OnPropertyChanged(nameof(DiagnosticsStatusText));
        OnPropertyChanged(nameof(LicenseOwner));
        OnPropertyChanged(nameof(LicenseActivatedAtText));
        OnPropertyChanged(nameof(IsLicenseActivationAvailable));
        ActivateLicenseCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-raises every text property so bindings read it again in the new language.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        DisplayName = LocalizationManager.Text("Nav.Settings");
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(MonitoringIntervalText));
        OnPropertyChanged(nameof(LicenseProductCodeText));
        OnPropertyChanged(nameof(LicenseServerText));
        OnLicensePropertiesChanged();
    }
}
