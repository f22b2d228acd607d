using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using RenlaTo.Helpers;
using RenlaTo.Services.Localization;
using Microsoft.Win32;

namespace RenlaTo.Services.Diagnostics.Drives;

public sealed class DriveDeviceInfo : ObservableObject
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public int DiskNumber { get; init; } = -1;

    public string Model { get; init; } = "Datenträger";
    public string Manufacturer { get; init; } = "n. v.";
    public string SerialNumber { get; init; } = "n. v.";
    public string FirmwareVersion { get; init; } = "n. v.";
    public string InterfaceText { get; init; } = "n. v.";
    public string DriveTypeText { get; init; } = "n. v.";
    public string DriveLettersText { get; init; } = "n. v.";
    public string PrimaryRootPath { get; init; } = string.Empty;
    public string FileSystemText { get; init; } = "n. v.";
    public string VolumeLabelText { get; init; } = "n. v.";
    public long CapacityBytes { get; init; }
    public long FreeBytes { get; init; }
    public bool IsSystemDrive { get; init; }
    public bool IsUsb { get; init; }
    public bool IsVirtual { get; init; }
    public bool IsNetwork { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsOffline { get; init; }
    /// <summary>
    /// File tests need a local, online volume with a root path; network and offline drives are
    /// excluded even if they have a path.
    /// </summary>
    public bool CanRunFileTests => !IsNetwork && !IsOffline && !string.IsNullOrWhiteSpace(PrimaryRootPath);
    public string UsbVersionText { get; init; } = "n. v.";
    public string BitLockerText { get; init; } = "n. v.";
    public double? TemperatureCelsius { get; init; }
    public double? TemperatureSensor1Celsius { get; init; }
    public double? TemperatureSensor2Celsius { get; init; }
    public double? MaximumTemperatureCelsius { get; init; }
    public double? RemainingLifePercent { get; init; }
    public double? WearLevelPercent { get; init; }
    public long? PowerOnHours { get; init; }
    public long? PowerOnCount { get; init; }
    public long? ReallocatedSectors { get; init; }
    public long? PendingSectors { get; init; }
    public long? UncorrectableErrors { get; init; }
    public long? CrcErrors { get; init; }
    public long? ReadErrorsTotal { get; init; }
    public long? WriteErrorsTotal { get; init; }
    public long? PercentageUsed { get; init; }
    public long? DataUnitsRead { get; init; }
    public long? DataUnitsWritten { get; init; }
    public long? CriticalWarning { get; init; }
    public long? MediaErrors { get; init; }
    public long? UnsafeShutdowns { get; init; }
    public long? AvailableSpare { get; init; }
    public bool? SmartFailurePredicted { get; init; }
    public ObservableCollection<DriveSmartValue> SmartValues { get; } = [];

    public string CapacityText => FormatBytes(CapacityBytes);
    /// <summary>
    /// A free size of zero is shown as not available, not as "0 B".
    /// </summary>
    public string FreeSpaceText => FreeBytes > 0 ? FormatBytes(FreeBytes) : T("Common.NotAvailableShort");
    public string BadgeText
    {
        get
        {
            var badges = new List<string>();
            if (IsSystemDrive)
            {
                badges.Add(T("DriveDiag.BadgeSystem"));
            }

            if (IsUsb)
            {
                badges.Add("USB");
            }

            if (IsVirtual)
            {
                badges.Add(T("DriveDiag.BadgeVirtual"));
            }

            if (IsReadOnly)
            {
                badges.Add(T("DriveDiag.BadgeReadOnly"));
            }

            // Drives without any flag are labelled local; otherwise flags are joined in a fixed
            // order.
            return badges.Count == 0 ? T("DriveDiag.BadgeLocal") : string.Join(" | ", badges);
        }
    }

    public string DeviceImagePath
    {
        get
        {
            // The first match in the order NVMe, SSD, HDD/Hard picks the image. NVMe is tested
            // before SSD so that NVMe SSDs get the NVMe image.
            var combined = $"{DriveTypeText} {InterfaceText} {Model}";
            if (combined.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
            {
                return "/Assets/lw2.png";
            }

            if (combined.Contains("SSD", StringComparison.OrdinalIgnoreCase))
            {
                return "/Assets/lw3.png";
            }

            if (combined.Contains("HDD", StringComparison.OrdinalIgnoreCase) || combined.Contains("Hard", StringComparison.OrdinalIgnoreCase))
            {
                return "/Assets/lw4.png";
            }

            return "/Assets/lw5.png";
        }
    }

    /// <summary>
    /// Negative free space counts as zero, and the result is clamped to 0..100. For example, 500 GB
    /// capacity with 125 GB free gives 75.
    /// </summary>
    public double UsagePercent => CapacityBytes <= 0
        ? 0
        : Math.Clamp((CapacityBytes - Math.Max(0, FreeBytes)) / (double)CapacityBytes * 100d, 0, 100);
    public string UsagePercentText => $"{UsagePercent:0}%";
    /// <summary>
    /// Measured figures come first: RemainingLifePercent, then the inverse of PercentageUsed (for
    /// example 7 used gives 93). Only when neither exists is a fixed value per state used.
    /// Unavailable gives 0, which HealthPercentText shows as not available.
    /// </summary>
    public double HealthPercent
    {
        get
        {
            if (RemainingLifePercent.HasValue)
            {
                return Math.Clamp(RemainingLifePercent.Value, 0, 100);
            }

            if (PercentageUsed.HasValue)
            {
                return Math.Clamp(100d - PercentageUsed.Value, 0, 100);
            }

            // The fixed values stand in for a percentage when the drive reports none. They are not
            // measured.
            return _healthState switch
            {
                DriveHealthState.Healthy => 100,
                DriveHealthState.Warning => 78,
                DriveHealthState.Critical => 12,
                _ => 0
            };
        }
    }
    public string HealthPercentText => HealthPercent > 0 ? $"{HealthPercent:0}%" : T("Common.NotAvailableShort");
    public string ActivityText { get => _activityText; set => SetProperty(ref _activityText, value); }
    public string TemperatureText { get => _temperatureText; set => SetProperty(ref _temperatureText, value); }
    public string HealthStatusText { get => _healthStatusText; set => SetProperty(ref _healthStatusText, value); }
    public string HealthBrush { get => _healthBrush; set => SetProperty(ref _healthBrush, value); }

    private enum DriveHealthState
    {
        Unavailable,
        Healthy,
        Warning,
        Critical
    }

    /// <summary>
    /// Unavailable is the starting state, so the first diagnostic result can apply before any SMART
    /// assessment.
    /// </summary>
    private DriveHealthState _healthState = DriveHealthState.Unavailable;
    private bool _healthComesFromDiagnostic;
    private string _activityText = T("Common.Ready");
    private string _temperatureText = T("Common.NotAvailableShort");
    private string _healthStatusText = T("DriveDiag.HealthUnavailable");
    private string _healthBrush = "#A8B9D8";

    /// <summary>
    /// Judges the drive from its health figures into one of four states, checked from worst to
    /// best. The first matching tier wins, so critical conditions must be tested before warning
    /// ones. Calling this clears the diagnostic flag, so a later ApplyDiagnosticAssessment may
    /// again override only if the result here is Unavailable.
    /// </summary>
    public void ApplyAssessment()
    {
        _healthComesFromDiagnostic = false;
        TemperatureText = TemperatureCelsius.HasValue ? $"{TemperatureCelsius.Value:0.#} °C" : T("Common.NotAvailableShort");

        // Lifted operators on nullable values yield false when the value is null, so missing
        // figures never trigger a tier. A missing AvailableSpare counts as 100 and so never trips
        // the spare checks.
        if (SmartFailurePredicted == true
            || CriticalWarning > 0
            || AvailableSpare.GetValueOrDefault(100) <= 5
            || RemainingLifePercent.HasValue && RemainingLifePercent.Value <= 5
            || PercentageUsed >= 100
            || TemperatureCelsius.HasValue && TemperatureCelsius.Value >= 80
            || MediaErrors >= 100
            || UncorrectableErrors >= 100
            || PendingSectors >= 500
            || ReallocatedSectors >= 1000)
        {
            _healthState = DriveHealthState.Critical;
            HealthStatusText = T("DriveDiag.HealthCritical");
            HealthBrush = "#FF4D78";
            // HealthPercent depends on the private _healthState, so its change must be raised by
            // hand after each state change; otherwise bindings keep the old percentage.
            OnPropertyChanged(nameof(HealthPercent));
            OnPropertyChanged(nameof(HealthPercentText));
            return;
        }

        // Any nonzero error counter already gives a warning. Read and write error totals need at
        // least 1000 before they count.
        if (RemainingLifePercent.HasValue && RemainingLifePercent.Value < 20
            || PercentageUsed.HasValue && PercentageUsed.Value >= 80
            || TemperatureCelsius.HasValue && TemperatureCelsius.Value >= 60
            || AvailableSpare.GetValueOrDefault(100) <= 10
            || MediaErrors > 0
            || UncorrectableErrors > 0
            || PendingSectors > 0
            || ReallocatedSectors > 0
            || CrcErrors > 0
            || ReadErrorsTotal >= 1000
            || WriteErrorsTotal >= 1000)
        {
            _healthState = DriveHealthState.Warning;
            HealthStatusText = T("DriveDiag.HealthWarning");
            HealthBrush = "#FFBD45";
            OnPropertyChanged(nameof(HealthPercent));
            OnPropertyChanged(nameof(HealthPercentText));
            return;
        }

        // At least one of these figures must be present to call the drive healthy; with none of
        // them the state stays Unavailable rather than Healthy.
        if (RemainingLifePercent.HasValue || PercentageUsed.HasValue || TemperatureCelsius.HasValue || PowerOnHours.HasValue)
        {
            _healthState = DriveHealthState.Healthy;
            HealthStatusText = T("DriveDiag.HealthHealthy");
            HealthBrush = "#25E0A5";
            OnPropertyChanged(nameof(HealthPercent));
            OnPropertyChanged(nameof(HealthPercentText));
            return;
        }

        _healthState = DriveHealthState.Unavailable;
        HealthStatusText = T("DriveDiag.HealthUnavailable");
        HealthBrush = "#A8B9D8";
        OnPropertyChanged(nameof(HealthPercent));
        OnPropertyChanged(nameof(HealthPercentText));
    }

    public void ApplyDiagnosticAssessment(DriveDiagnosticStatus status)
    {
        // Diagnostic results only take over when no SMART-based state was set, or when the current
        // state itself came from an earlier diagnostic. A SMART assessment always outranks a test
        // result. Statuses other than passed, warning and critical leave the state untouched.
        if (_healthState != DriveHealthState.Unavailable && !_healthComesFromDiagnostic
            || status is not (DriveDiagnosticStatus.Bestanden or DriveDiagnosticStatus.Warnung or DriveDiagnosticStatus.Kritisch))
        {
            return;
        }

        // Marks the state as test-derived, so later diagnostic results may replace it and
        // RefreshLocalizedTexts keeps the test labels.
        _healthComesFromDiagnostic = true;
        _healthState = status switch
        {
            DriveDiagnosticStatus.Bestanden => DriveHealthState.Healthy,
            DriveDiagnosticStatus.Warnung => DriveHealthState.Warning,
            DriveDiagnosticStatus.Kritisch => DriveHealthState.Critical,
            _ => DriveHealthState.Unavailable
        };
        HealthStatusText = status switch
        {
            DriveDiagnosticStatus.Bestanden => "Test: OK",
            DriveDiagnosticStatus.Warnung => "Test: Warnung",
            DriveDiagnosticStatus.Kritisch => "Test: Kritisch",
            _ => T("DriveDiag.HealthUnavailable")
        };
        HealthBrush = status switch
        {
            DriveDiagnosticStatus.Bestanden => "#25E0A5",
            DriveDiagnosticStatus.Warnung => "#FFBD45",
            DriveDiagnosticStatus.Kritisch => "#FF4D78",
            _ => "#A8B9D8"
        };
        OnPropertyChanged(nameof(HealthPercent));
        OnPropertyChanged(nameof(HealthPercentText));
    }
    /// <summary>
    /// Re-evaluates the texts in the current language without changing the health state.
    /// Diagnostic-derived labels are fixed strings and are not localized.
    /// </summary>
    public void RefreshLocalizedTexts()
    {
        TemperatureText = TemperatureCelsius.HasValue ? $"{TemperatureCelsius.Value:0.#} °C" : T("Common.NotAvailableShort");
        HealthStatusText = _healthComesFromDiagnostic
            ? _healthState switch
            {
                DriveHealthState.Healthy => "Test: OK",
                DriveHealthState.Warning => "Test: Warnung",
                DriveHealthState.Critical => "Test: Kritisch",
                _ => T("DriveDiag.HealthUnavailable")
            }
            : _healthState switch
            {
                DriveHealthState.Healthy => T("DriveDiag.HealthHealthy"),
                DriveHealthState.Warning => T("DriveDiag.HealthWarning"),
                DriveHealthState.Critical => T("DriveDiag.HealthCritical"),
                _ => T("DriveDiag.HealthUnavailable")
            };
        // Only the idle text is replaced. It is matched in both languages so that a ready text
        // from the previous language is swapped, while a running activity message is left alone.
        if (ActivityText is "Bereit" or "Ready")
        {
            ActivityText = T("Common.Ready");
        }

        // These getters call the localizer each time, so raising change notifications is enough to
        // make them re-read in the new language.
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(FreeSpaceText));
        OnPropertyChanged(nameof(HealthPercentText));
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or PB is reached; for example 1536 gives "1.5
    /// KB". Zero or negative sizes show as not available.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return T("Common.NotAvailableShort");
        }

        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var unitIndex = 0;

        // The index bound keeps very large values in PB instead of running past the unit array.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.#} {units[unitIndex]}";
    }

    private static string T(string key) => LocalizationManager.Text(key);
}

/// <summary>
/// Immutable log line of a drive test. Its status picks both the label and the accent colour.
/// </summary>
public sealed class DriveDiagnosticLogEntry
{
    public DriveDiagnosticLogEntry(DateTime timestamp, string type, string message, DriveDiagnosticStatus status)
    {
        Timestamp = timestamp;
        Type = type;
        Message = message;
        Status = status;
    }

    public DateTime Timestamp { get; }
    public string Type { get; }
    public string Message { get; }
    public DriveDiagnosticStatus Status { get; }
    public string TimeText => Timestamp.ToString("HH:mm:ss");
    public string StatusText => Status switch
    {
        DriveDiagnosticStatus.Bestanden => "OK",
        DriveDiagnosticStatus.Warnung => LocalizationManager.Text("DriveDiag.StatusWarning"),
        DriveDiagnosticStatus.Kritisch => LocalizationManager.Text("DriveDiag.StatusCritical"),
        DriveDiagnosticStatus.NichtBewertbar => LocalizationManager.Text("Common.NotAvailableShort"),
        DriveDiagnosticStatus.Abgebrochen => LocalizationManager.Text("DriveDiag.StatusCancelled"),
        _ => LocalizationManager.Text("Common.Info")
    };
    /// <summary>
    /// Cancelled shares the warning colour. Unknown statuses fall back to the info colour.
    /// </summary>
    public string AccentBrush => Status switch
    {
        DriveDiagnosticStatus.Bestanden => "#25E0A5",
        DriveDiagnosticStatus.Warnung => "#FFBD45",
        DriveDiagnosticStatus.Kritisch => "#FF4D78",
        DriveDiagnosticStatus.NichtBewertbar => "#A8B9D8",
        DriveDiagnosticStatus.Abgebrochen => "#FFBD45",
        _ => "#17D8FF"
    };
}

/// <summary>
/// Complete outcome of one drive test with speeds, error counts and copied drive identity. Unset
/// text fields default to "n. v." and lists default to empty, never null.
/// </summary>
public sealed class DriveDiagnosticResult
{
    public string StatusText => Status switch
    {
        DriveDiagnosticStatus.Bestanden => LocalizationManager.Text("DriveDiag.StatusPassed"),
        DriveDiagnosticStatus.Warnung => LocalizationManager.Text("DriveDiag.StatusWarning"),
        DriveDiagnosticStatus.Kritisch => LocalizationManager.Text("DriveDiag.StatusCritical"),
        DriveDiagnosticStatus.Abgebrochen => LocalizationManager.Text("DriveDiag.StatusCancelled"),
        DriveDiagnosticStatus.NichtBewertbar => LocalizationManager.Text("DriveDiag.StatusIncomplete"),
        _ => LocalizationManager.Text("Common.Info")
    };

    public string StatusBrush => Status switch
    {
        DriveDiagnosticStatus.Bestanden => "#25E0A5",
        DriveDiagnosticStatus.Warnung => "#FFBD45",
        DriveDiagnosticStatus.Kritisch => "#FF4D78",
        DriveDiagnosticStatus.Abgebrochen => "#FFBD45",
        DriveDiagnosticStatus.NichtBewertbar => "#A8B9D8",
        _ => "#17D8FF"
    };

    /// <summary>
    /// Defaults to not assessable, so a result built without a status never shows as passed.
    /// </summary>
    public DriveDiagnosticStatus Status { get; init; } = DriveDiagnosticStatus.NichtBewertbar;
    public DriveTestMode Mode { get; init; }
    public string DriveName { get; init; } = "n. v.";
    public string DriveType { get; init; } = "n. v.";
    public string InterfaceText { get; init; } = "n. v.";
    public string FileSystemText { get; init; } = "n. v.";
    public string CapacityText { get; init; } = "n. v.";
    public string FreeSpaceText { get; init; } = "n. v.";
    public string SmartStatusText { get; init; } = "n. v.";
    public DriveDiagnosticStatus SurfaceStatus { get; init; } = DriveDiagnosticStatus.NichtBewertbar;
    public string SurfaceStatusMessage { get; init; } = "n. v.";
    public DriveDiagnosticStatus SmartEvaluationStatus { get; init; } = DriveDiagnosticStatus.NichtBewertbar;
    public string SmartEvaluationMessage { get; init; } = "n. v.";
    public string SurfaceStatusText => ToStatusText(SurfaceStatus);
    public string SurfaceStatusBrush => ToStatusBrush(SurfaceStatus);
    public string SmartEvaluationStatusText => ToStatusText(SmartEvaluationStatus);
    public string SmartEvaluationStatusBrush => ToStatusBrush(SmartEvaluationStatus);
    public double AverageReadMbPerSecond { get; init; }
    public double AverageWriteMbPerSecond { get; init; }
    public double MinimumSpeedMbPerSecond { get; init; }
    public double MaximumSpeedMbPerSecond { get; init; }
    public double AverageAccessTimeMs { get; init; }
    public double RandomReadIops { get; init; }
    public double RandomWriteIops { get; init; }
    public int SurfaceErrors { get; init; }
    public int SlowBlocks { get; init; }
    public int RegenerationAttempts { get; init; }
    public int RegeneratedBlocks { get; init; }
    public int RegenerationFailures { get; init; }
    public long TestedBytes { get; init; }
    public TimeSpan Duration { get; init; }
    public string DriveId { get; init; } = string.Empty;
    public int DiskNumber { get; init; } = -1;
    public string SerialNumber { get; init; } = "n. v.";
    public string FirmwareVersion { get; init; } = "n. v.";
    public string DriveLettersText { get; init; } = "n. v.";
    public string Manufacturer { get; init; } = "n. v.";
    public string UsbVersionText { get; init; } = "n. v.";
    public string BitLockerText { get; init; } = "n. v.";
    public double? MinimumTemperatureCelsius { get; init; }
    public double? MaximumTemperatureCelsius { get; init; }
    public IReadOnlyList<DriveSmartValue> SmartValues { get; init; } = Array.Empty<DriveSmartValue>();
    public string Summary { get; init; } = "Noch kein Ergebnis.";
    public IReadOnlyList<string> WarningReasons { get; init; } = Array.Empty<string>();
    public bool FullSurfaceScanRequested { get; init; }
    public bool FullSurfaceScanUsed { get; init; }
    public string SurfaceScanText { get; init; } = "n. v.";
    public IReadOnlyList<DriveDiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<DriveDiagnosticLogEntry>();

    /// <summary>
    /// Shared mapping for the surface and SMART sub-statuses. Unlike StatusText, the not-assessable
    /// status maps to an unavailable label instead of an incomplete one.
    /// </summary>
    private static string ToStatusText(DriveDiagnosticStatus status) => status switch
    {
        DriveDiagnosticStatus.Bestanden => "OK",
        DriveDiagnosticStatus.Warnung => LocalizationManager.Text("DriveDiag.StatusWarning"),
        DriveDiagnosticStatus.Kritisch => LocalizationManager.Text("DriveDiag.StatusCritical"),
        DriveDiagnosticStatus.Abgebrochen => LocalizationManager.Text("DriveDiag.StatusCancelled"),
        DriveDiagnosticStatus.NichtBewertbar => LocalizationManager.Text("DriveDiag.StatusUnavailable"),
        _ => LocalizationManager.Text("Common.Info")
    };

    private static string ToStatusBrush(DriveDiagnosticStatus status) => status switch
    {
        DriveDiagnosticStatus.Bestanden => "#25E0A5",
        DriveDiagnosticStatus.Warnung => "#FFBD45",
        DriveDiagnosticStatus.Kritisch => "#FF4D78",
        DriveDiagnosticStatus.Abgebrochen => "#FFBD45",
        DriveDiagnosticStatus.NichtBewertbar => "#A8B9D8",
        _ => "#17D8FF"
    };
}
