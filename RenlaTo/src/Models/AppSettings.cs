/*
 * Holds user settings and license state as observable properties, so each change notifies the
 * bound UI. The interval setter clamps its input. The edition, status and session-override setters
 * also announce IsUltimateUnlocked, a computed flag that is left out of JSON.
 */
using System.Text.Json.Serialization;
using RenlaTo.Helpers;

namespace RenlaTo.Models;

/// <summary>
/// Application settings, bound to the UI and saved by the storage service.
/// </summary>
public sealed class AppSettings : ObservableObject
{
    private bool _enableAutostart;
    private LicenseEdition _licenseEdition;
    private LicenseStatus _licenseStatus;
    private DateTime? _licenseActivatedAt;
    private bool _isUltimateSessionOverride;

    public int MonitoringIntervalSeconds
    {
        get => _monitoringIntervalSeconds;
        // Out-of-range input is clamped before storing, so 0 becomes 1 and 120 becomes 60; the
        // default of 3 sits in the backing field and never passes through this setter.
        set => SetProperty(ref _monitoringIntervalSeconds, Math.Clamp(value, 1, 60));
    }

    public bool EnableAutostart { get => _enableAutostart; set => SetProperty(ref _enableAutostart, value); }
    public bool MinimizeToTray { get => _minimizeToTray; set => SetProperty(ref _minimizeToTray, value); }
    public bool IsDarkTheme { get => _isDarkTheme; set => SetProperty(ref _isDarkTheme, value); }
    public bool EnableAlerts { get => _enableAlerts; set => SetProperty(ref _enableAlerts, value); }
    public string Language { get => _language; set => SetProperty(ref _language, value); }

    public string LicenseKey { get => _licenseKey; set => SetProperty(ref _licenseKey, value); }
    public string LicenseOwner { get => _licenseOwner; set => SetProperty(ref _licenseOwner, value); }

    public LicenseEdition LicenseEdition
    {
        get => _licenseEdition;
        set
        {
            // IsUltimateUnlocked is derived from this value, so it is re-announced only when
            // SetProperty reports a change; LicenseStatus and the session override use the same
            // pattern.
            if (SetProperty(ref _licenseEdition, value))
                OnPropertyChanged(nameof(IsUltimateUnlocked));
        }
    }

    public LicenseStatus LicenseStatus
    {
        get => _licenseStatus;
        set
        {
            if (SetProperty(ref _licenseStatus, value))
                OnPropertyChanged(nameof(IsUltimateUnlocked));
        }
    }

    public DateTime? LicenseActivatedAt { get => _licenseActivatedAt; set => SetProperty(ref _licenseActivatedAt, value); }

    /// <summary>
    /// Entwickler-Modus: Ultimate nur für diese Sitzung freischalten (nichts wird auf die Platte geschrieben).
    /// </summary>
    public bool IsUltimateSessionOverride
    {
        get => _isUltimateSessionOverride;
        set
        {
            if (SetProperty(ref _isUltimateSessionOverride, value))
                OnPropertyChanged(nameof(IsUltimateUnlocked));
        }
    }

    /// <summary>
    /// Computed on every read, so it cannot go stale. It is true through the session override, or
    /// through an Ultimate edition whose status is Active; Ultimate with PendingServerValidation
    /// stays locked.
    /// </summary>
    [JsonIgnore]
    public bool IsUltimateUnlocked =>
        IsUltimateSessionOverride || (LicenseEdition == LicenseEdition.Ultimate && LicenseStatus == LicenseStatus.Active);

    // Backing fields
    private int _monitoringIntervalSeconds = 3;
    private bool _minimizeToTray = true;
    private bool _isDarkTheme = true;
    private bool _enableAlerts = true;
    private string _language = "Deutsch";
    private string _licenseKey = string.Empty;
    private string _licenseOwner = string.Empty;
}
