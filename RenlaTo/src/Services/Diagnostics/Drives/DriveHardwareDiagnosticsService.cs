/*
 * Gathers identity, volume and health figures for each physical disk on Windows and turns them
 * into bindable view models that carry a health rating. ScanDrives runs each WMI query once. It
 * then walks the Win32_DiskDrive rows and joins the storage, reliability, failure-prediction and
 * BitLocker rows to each disk by index or PNP device ID. HealthFigures merges the NVMe log, ATA
 * SMART and reliability figures, and the result becomes a DriveDeviceInfo. Each drive then gets
 * its SmartValues and calls ApplyAssessment, which rates it with the same thresholds
 * BuildSmartValues uses. ApplyDiagnosticAssessment may set the rating from a test result only
 * while no measured figure has rated the drive.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using RenlaTo.Helpers;
using RenlaTo.Services.Benchmark;
using RenlaTo.Services.Localization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RenlaTo.Services.Diagnostics.Drives;

/// <summary>
/// Holds one physical disk's identity, volume and health figures. ScanDrives sets them once through
/// init properties. Four change-notifying display properties (activity, temperature, health text
/// and brush) are rewritten by ApplyAssessment, ApplyDiagnosticAssessment and
/// RefreshLocalizedTexts.
/// </summary>
public sealed class DriveDeviceInfo : ObservableObject
{
    /// <summary>
    /// The default is a random GUID in "N" format (32 hex digits, no hyphens); ScanDrives replaces
    /// it with the PNP device ID or "Disk n".
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// -1 marks a drive without a disk number; ReadTemperatureCelsius returns null for any negative
    /// number.
    /// </summary>
    public int DiskNumber { get; init; } = -1;

    /// <summary>
    /// "n. v." is the fixed placeholder this file uses for any identity or volume text that no
    /// source reported.
    /// </summary>
    public string Model { get; init; } = "Datenträger";
    public string Manufacturer { get; init; } = "n. v.";
    public string SerialNumber { get; init; } = "n. v.";
    public string FirmwareVersion { get; init; } = "n. v.";
    public string InterfaceText { get; init; } = "n. v.";
    public string DriveTypeText { get; init; } = "n. v.";
    public string DriveLettersText { get; init; } = "n. v.";
    /// <summary>
    /// Empty when the disk has no ready lettered volume, which makes CanRunFileTests false.
    /// </summary>
    public string PrimaryRootPath { get; init; } = string.Empty;
    public string FileSystemText { get; init; } = "n. v.";
    public string VolumeLabelText { get; init; } = "n. v.";
    /// <summary>
    /// Comes from MSFT_Disk, else from Win32_DiskDrive, and is 0 when neither reports a size.
    /// </summary>
    public long CapacityBytes { get; init; }
    /// <summary>
    /// The sum of the free space on every ready lettered volume of the disk, so space in unlettered
    /// partitions is not included.
    /// </summary>
    public long FreeBytes { get; init; }
    public bool IsSystemDrive { get; init; }
    public bool IsUsb { get; init; }
    public bool IsVirtual { get; init; }
    public bool IsNetwork { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsOffline { get; init; }
    public bool CanRunFileTests => !IsNetwork && !IsOffline && !string.IsNullOrWhiteSpace(PrimaryRootPath);
    public string UsbVersionText { get; init; } = "n. v.";
    public string BitLockerText { get; init; } = "n. v.";
    /// <summary>
    /// Each nullable figure stays null when no source reported it, and every threshold check treats
    /// null as "not triggered".
    /// </summary>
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
    /// <summary>
    /// Has no setter and is filled after construction, once the drive object already holds its
    /// merged figures.
    /// </summary>
    public ObservableCollection<DriveSmartValue> SmartValues { get; } = [];

    /// <summary>
    /// FormatBytes already returns the not-available text for 0, so a disk with unknown size shows
    /// that text rather than "0 B".
    /// </summary>
    public string CapacityText => FormatBytes(CapacityBytes);
    public string FreeSpaceText => FreeBytes > 0 ? FormatBytes(FreeBytes) : T("Common.NotAvailableShort");
    /// <summary>
    /// Joins the badges in a fixed order with " | ". For example, a system disk on USB gives the
    /// system text, then " | USB". A disk with none of the four flags gets the local badge. The
    /// network and offline flags never add a badge.
    /// </summary>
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

            return badges.Count == 0 ? T("DriveDiag.BadgeLocal") : string.Join(" | ", badges);
        }
    }

    /// <summary>
    /// Checks the type, interface and model text in order: NVMe, then SSD, then HDD or "Hard". A
    /// DriveTypeText of "NVMe SSD" therefore takes the first image, and a model containing "Hard"
    /// still matches the third.
    /// </summary>
    public string DeviceImagePath
    {
        get
        {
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
    /// Used space is capacity minus free space, with negative free space counted as 0. For example,
    /// capacity 1000 GB with 250 GB free gives 75. Free space above capacity clamps to 0, and an
    /// unknown capacity gives 0 instead of dividing by zero.
    /// </summary>
    public double UsagePercent => CapacityBytes <= 0
        ? 0
        : Math.Clamp((CapacityBytes - Math.Max(0, FreeBytes)) / (double)CapacityBytes * 100d, 0, 100);
    /// <summary>
    /// The "0" format rounds, so 74.6 shows as "75%".
    /// </summary>
    public string UsagePercentText => $"{UsagePercent:0}%";
    /// <summary>
    /// Measured figures come first: RemainingLifePercent, then the inverse of PercentageUsed (for
    /// example 7 used gives 93). Only when neither exists is a fixed value per state used.
    /// Unavailable gives 0, which HealthPercentText shows as not available; a measured 0 shows as
    /// 0%.
    /// </summary>
    public double HealthPercent
    {
        get
        {
            // The clamps matter for both sources: PercentageUsed comes from a single log byte and
            // can reach 255, and 100 - 255 clamps to 0.
            if (RemainingLifePercent.HasValue)
            {
                return Math.Clamp(RemainingLifePercent.Value, 0, 100);
            }

            if (PercentageUsed.HasValue)
            {
                return Math.Clamp(100d - PercentageUsed.Value, 0, 100);
            }

            return _healthState switch
            {
                DriveHealthState.Healthy => 100,
                DriveHealthState.Warning => 78,
                DriveHealthState.Critical => 12,
                _ => 0
            };
        }
    }
    /// <summary>
    /// A percentage appears when a measured figure exists or when the fixed per-state value is
    /// above 0. A Warning state with no measured figure therefore shows "78%".
    /// </summary>
    public string HealthPercentText => HealthPercent > 0 || RemainingLifePercent.HasValue || PercentageUsed.HasValue ? $"{HealthPercent:0}%" : T("Common.NotAvailableShort");
    /// <summary>
    /// These four properties are the only ones that can change after construction, so they notify
    /// through SetProperty; the computed texts are re-raised by name instead.
    /// </summary>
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
    /// _healthState feeds HealthPercent and the status text. _healthComesFromDiagnostic records
    /// that the last rating came from a test result, which lets ApplyDiagnosticAssessment replace
    /// it and lets RefreshLocalizedTexts rebuild the "Test:" texts.
    /// </summary>
    private DriveHealthState _healthState = DriveHealthState.Unavailable;
    private bool _healthComesFromDiagnostic;
    /// <summary>
    /// These initial texts are resolved through localization when the object is constructed, and
    /// RefreshLocalizedTexts resolves them again later.
    /// </summary>
    private string _activityText = T("Common.Ready");
    private string _temperatureText = T("Common.NotAvailableShort");
    private string _healthStatusText = T("DriveDiag.HealthUnavailable");
    /// <summary>
    /// Same brush as the Unavailable branch of ApplyAssessment, so a drive that was never assessed
    /// looks unrated.
    /// </summary>
    private string _healthBrush = "#A8B9D8";

    /// <summary>
    /// Checks Critical, then Warning, then Healthy, and the first matching group wins. It clears
    /// the diagnostic flag, so a drive rated from measured figures afterwards refuses test results,
    /// while a drive left Unavailable still accepts them.
    /// </summary>
    public void ApplyAssessment()
    {
        _healthComesFromDiagnostic = false;
        TemperatureText = TemperatureCelsius.HasValue ? $"{TemperatureCelsius.Value:0.#} °C" : T("Common.NotAvailableShort");

        // Lifted comparisons on null figures are false, and a missing AvailableSpare counts as
        // 100, so an unreported figure never makes a drive critical. For example, a temperature of
        // 82 °C is critical here, while 65 °C falls through to the Warning check.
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
            OnPropertyChanged(nameof(HealthPercent));
            OnPropertyChanged(nameof(HealthPercentText));
            return;
        }

        // && binds tighter than ||, so each HasValue check guards only its own comparison. Any
        // single reported error or sector count above 0 is enough for Warning.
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

        // Healthy needs at least one of these four figures. A drive that reports only error
        // counters, for example Reallocated = 0, stays Unavailable.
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

    /// <summary>
    /// Sets the rating from a test status when no measured figure has rated the drive, or when the
    /// previous rating also came from a test.
    /// </summary>
    public void ApplyDiagnosticAssessment(DriveDiagnosticStatus status)
    {
        // Only the three rating statuses apply, so a cancelled, unrated or info result leaves the
        // state as it is. For example, a drive rated Healthy from its temperature ignores a
        // Kritisch test result.
        if (_healthState != DriveHealthState.Unavailable && !_healthComesFromDiagnostic
            || status is not (DriveDiagnosticStatus.Bestanden or DriveDiagnosticStatus.Warnung or DriveDiagnosticStatus.Kritisch))
        {
            return;
        }

        _healthComesFromDiagnostic = true;
        _healthState = status switch
        {
            DriveDiagnosticStatus.Bestanden => DriveHealthState.Healthy,
            DriveDiagnosticStatus.Warnung => DriveHealthState.Warning,
            DriveDiagnosticStatus.Kritisch => DriveHealthState.Critical,
            _ => DriveHealthState.Unavailable
        };
        // These texts are fixed literals rather than localization keys, and RefreshLocalizedTexts
        // rebuilds them from the same literals.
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
        // HealthPercent falls back to the fixed value of the new state only when no measured wear
        // figure exists, so its bindings are refreshed here.
        OnPropertyChanged(nameof(HealthPercent));
        OnPropertyChanged(nameof(HealthPercentText));
    }
    /// <summary>
    /// Resolves the state-dependent texts again in the current language, using the stored state and
    /// source instead of re-running the thresholds.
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
        // Replaces ActivityText only while it still holds the ready text in either language, so
        // any other activity message survives the switch.
        if (ActivityText is "Bereit" or "Ready")
        {
            ActivityText = T("Common.Ready");
        }

        // These getters call the localizer on every read, so raising their change notification is
        // enough to make bindings fetch the new language.
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(FreeSpaceText));
        OnPropertyChanged(nameof(HealthPercentText));
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is PB. For example,
    /// 1,500,000,000,000 bytes becomes about 1.364 after four divisions and prints as "1.4 TB" with
    /// the current culture's decimal separator. Zero or negative values give the not-available
    /// text.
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
/// One line of a diagnostic log; its status alone decides the label and the accent brush.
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
    /// <summary>
    /// The 24-hour time of day only; the date is not shown.
    /// </summary>
    public string TimeText => Timestamp.ToString("HH:mm:ss");
    /// <summary>
    /// Bestanden gives the literal "OK" and the other known statuses give localized labels; any
    /// other value, such as Info, gets the info label.
    /// </summary>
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
    /// A cancelled entry uses the same brush as a warning; Info and any other unlisted status get
    /// the default brush.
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
/// Result of one drive test, filled once through init properties. Its status texts and brushes are
/// computed from the three status fields each time they are read.
/// </summary>
public sealed class DriveDiagnosticResult
{
    /// <summary>
    /// NichtBewertbar reads as "incomplete" for the overall status, while ToStatusText below maps
    /// the same status to the unavailable label for the sub-results.
    /// </summary>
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
    /// Defaults to NichtBewertbar, so a result that was never filled shows as unrated rather than
    /// passed.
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
    /// <summary>
    /// The surface scan and the SMART evaluation each carry their own status and message, and both
    /// are rendered through ToStatusText and ToStatusBrush.
    /// </summary>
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
    /// <summary>
    /// The collections default to empty arrays, so consumers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<DriveSmartValue> SmartValues { get; init; } = Array.Empty<DriveSmartValue>();
    public string Summary { get; init; } = "Noch kein Ergebnis.";
    public IReadOnlyList<string> WarningReasons { get; init; } = Array.Empty<string>();
    public bool FullSurfaceScanRequested { get; init; }
    public bool FullSurfaceScanUsed { get; init; }
    public string SurfaceScanText { get; init; } = "n. v.";
    public IReadOnlyList<DriveDiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<DriveDiagnosticLogEntry>();

    /// <summary>
    /// Shared by the surface and SMART sub-results; Bestanden is the literal "OK", as in the log
    /// entry.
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

/// <summary>
/// Lists the physical drives: identity from WMI (Win32_DiskDrive, MSFT_PhysicalDisk, MSFT_Disk),
/// volumes from the partition letters and DriveInfo, BitLocker from Win32_EncryptableVolume, and
/// the health figures from the NVMe health log, the ATA SMART attributes and the storage
/// reliability counters. A source that is missing or refused (most need administrator rights)
/// leaves its figures unknown.
/// </summary>
public sealed class DriveHardwareDiagnosticsService
{
    /// <summary>
    /// The four WMI namespaces queried. Query turns a failure in one namespace into an empty list,
    /// so the others still contribute.
    /// </summary>
    private const string CimScope = @"root\CIMV2";
    private const string StorageScope = @"root\Microsoft\Windows\Storage";
    private const string WmiScope = @"root\WMI";
    private const string BitLockerScope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    /// <summary>
    /// Control codes passed to DeviceIoControl: the first carries the NVMe log request in
    /// ReadNvmeHealthLog, the second the length query in ReadDeviceLength.
    /// </summary>
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const uint IoctlDiskGetLengthInfo = 0x7405C;

    /// <summary>
    /// Runs the synchronous scan on the thread pool. The token only cancels a task that has not
    /// started, because ScanDrives never checks it.
    /// </summary>
    public Task<IReadOnlyList<DriveDeviceInfo>> ScanDrivesAsync(CancellationToken cancellationToken = default) =>
        Task.Run(ScanDrives, cancellationToken);

    /// <summary>
    /// Current temperature of a physical disk from the NVMe health log or the reliability counter;
    /// null when neither answers.
    /// </summary>
    public double? ReadTemperatureCelsius(int diskNumber)
    {
        // Also covers the -1 default, so a drive without a disk number never touches the device.
        if (!OperatingSystem.IsWindows() || diskNumber < 0)
        {
            return null;
        }

        // Uses the scan's precedence (NVMe log first, reliability counter as fallback) but skips
        // the ATA data. It queries every reliability counter on each call and matches DeviceId as
        // a string against the disk number.
        var figures = new HealthFigures();
        figures.AddNvme(ReadNvmeHealthLog(diskNumber));
        figures.AddReliability(Query(StorageScope, "SELECT * FROM MSFT_StorageReliabilityCounter")
            .FirstOrDefault(counter => Text(counter, "DeviceId") == diskNumber.ToString()));
        return figures.Temperature;
    }

    /// <summary>
    /// Exact length of a raw disk or volume handle (IOCTL_DISK_GET_LENGTH_INFO); null for files or
    /// when the device refuses.
    /// </summary>
    internal static long? ReadDeviceLength(SafeFileHandle device)
    {
        // The call must succeed and return exactly 8 bytes; a shorter answer yields null instead
        // of a partly filled length.
        var buffer = new byte[8];
        return OperatingSystem.IsWindows() && DeviceIoControl(device, IoctlDiskGetLengthInfo, null, 0, buffer, buffer.Length, out var returned, IntPtr.Zero) && returned == 8
            ? BitConverter.ToInt64(buffer)
            : null;
    }

    /// <summary>
    /// Builds every drive in one pass and never throws for a missing source; off Windows it returns
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<DriveDeviceInfo> ScanDrives()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        // Every query runs once before the loop, and the per-disk rows are matched in memory. A
        // refused namespace yields an empty list, so the matching figures stay unknown.
        var physicalDisks = Query(StorageScope, "SELECT DeviceId, Manufacturer, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk");
        var disks = Query(StorageScope, "SELECT Number, Size, IsReadOnly, IsOffline FROM MSFT_Disk");
        var reliability = Query(StorageScope, "SELECT * FROM MSFT_StorageReliabilityCounter");
        var predictStatus = Query(WmiScope, "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
        var predictData = Query(WmiScope, "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData");
        var bitLocker = Query(BitLockerScope, "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume");
        var letters = ReadDriveLetters();
        // The root of the system directory, for example "C:\" from "C:\Windows\system32", used to
        // spot the system volume.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty;
        var drives = new List<DriveDeviceInfo>();

        // Sorting by Index makes the list follow disk numbers. A row without an Index sorts first
        // and gets -1, which then matches no storage or letter rows.
        foreach (var disk in Query(CimScope, "SELECT Index, Model, Manufacturer, SerialNumber, FirmwareRevision, InterfaceType, PNPDeviceID, MediaType, Size FROM Win32_DiskDrive")
                     .OrderBy(disk => Number(disk, "Index")))
        {
            var index = (int)(Number(disk, "Index") ?? -1);
            var key = index.ToString();
            // MSFT_PhysicalDisk.DeviceId is matched as text against the Win32 index, while
            // MSFT_Disk is matched by its numeric Number.
            var physical = physicalDisks.FirstOrDefault(item => Text(item, "DeviceId") == key);
            var diskInfo = disks.FirstOrDefault(item => Number(item, "Number") == index);
            var pnp = Text(disk, "PNPDeviceID") ?? string.Empty;
            // -1 when no storage row matched; BusTypeText returns null for it, so the interface
            // falls back to the Win32 InterfaceType.
            var busType = physical is null ? -1 : Number(physical, "BusType") ?? -1;
            // Any one of three signs counts: bus type 7 (USB in BusTypeText), a PNP ID starting
            // with "USB" such as "USBSTOR\…", or the Win32 interface "USB".
            var isUsb = busType == 7 || pnp.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || Text(disk, "InterfaceType") == "USB";
            var model = Text(disk, "Model") ?? "Datenträger";

            // The Add calls run in precedence order, since each figure keeps its first reported
            // value. The ATA and failure-prediction rows match by InstanceName prefix, and an
            // empty PNP ID is excluded because StartsWith("") would match every row.
            var figures = new HealthFigures();
            figures.AddNvme(ReadNvmeHealthLog(index));
            figures.AddAta(predictData.FirstOrDefault(item => pnp.Length > 0 && Text(item, "InstanceName")?.StartsWith(pnp, StringComparison.OrdinalIgnoreCase) == true)?["VendorSpecific"] as byte[]);
            figures.AddReliability(reliability.FirstOrDefault(item => Text(item, "DeviceId") == key));
            // A WMI prediction row outranks the storage HealthStatus. Any HealthStatus other than
            // 2 gives false, and with neither source the value stays null, so no
            // failure-prediction value is listed.
            var predicted = predictStatus.FirstOrDefault(item => pnp.Length > 0 && Text(item, "InstanceName")?.StartsWith(pnp, StringComparison.OrdinalIgnoreCase) == true);
            // MSFT_PhysicalDisk.HealthStatus 2 (Unhealthy) is the storage stack's own failure verdict.
            var failurePredicted = predicted is not null
                ? predicted["PredictFailure"] as bool?
                : physical is not null && Number(physical, "HealthStatus") is { } health ? health == 2 : null;

            // Distinct drops duplicate links to the same letter, and Order sorts the result, so a
            // disk with D: and C: lists "C:, D:".
            var diskLetters = letters.Where(item => item.Disk == index).Select(item => item.Letter).Distinct().Order().ToList();
            // One DriveInfo per letter; volumes that fail IsReady drop out, and with them their
            // free space and file system.
            var volumes = diskLetters.Select(letter => new DriveInfo(letter)).Where(IsReady).ToList();
            // Prefers the system volume; otherwise takes the first ready letter in alphabetical
            // order.
            var primary = volumes.FirstOrDefault(volume => string.Equals(volume.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase)) ?? volumes.FirstOrDefault();
            // A BitLocker row matches when its DriveLetter plus a backslash equals the primary
            // volume's name, for example "C:" + "\" against "C:\". Only the primary volume's
            // protection is read, and no match leaves null, which shows as "n. v.".
            var protection = bitLocker.Where(item => primary is not null && string.Equals(Text(item, "DriveLetter") + "\\", primary.Name, StringComparison.OrdinalIgnoreCase))
                .Select(item => Number(item, "ProtectionStatus")).FirstOrDefault();

            // The manufacturer comes from MSFT_PhysicalDisk first; the Win32 value is used only
            // when it is non-empty and does not start with "(". Capacity prefers MSFT_Disk.
            // IsVirtual covers bus types 14 to 16, which BusTypeText names as virtual, file-backed
            // and storage-spaces disks.
            var drive = new DriveDeviceInfo
            {
                Id = pnp.Length > 0 ? pnp : $"Disk {index}",
                DiskNumber = index,
                Model = model,
                Manufacturer = NotEmpty(physical is null ? null : Text(physical, "Manufacturer")) ?? (Text(disk, "Manufacturer") is { Length: > 0 } maker && !maker.StartsWith('(') ? maker : "n. v."),
                SerialNumber = NotEmpty(Text(disk, "SerialNumber")) ?? "n. v.",
                FirmwareVersion = NotEmpty(Text(disk, "FirmwareRevision")) ?? "n. v.",
                InterfaceText = BusTypeText(busType) ?? NotEmpty(Text(disk, "InterfaceType")) ?? "n. v.",
                DriveTypeText = MediaTypeText(physical is null ? null : Number(physical, "MediaType"), busType) ?? NotEmpty(Text(disk, "MediaType")) ?? "n. v.",
                DriveLettersText = diskLetters.Count == 0 ? "n. v." : string.Join(", ", diskLetters),
                PrimaryRootPath = primary?.RootDirectory.FullName ?? string.Empty,
                FileSystemText = volumes.Count == 0 ? "n. v." : string.Join(", ", volumes.Select(volume => volume.DriveFormat).Distinct()),
                VolumeLabelText = NotEmpty(string.Join(", ", volumes.Select(volume => volume.VolumeLabel).Where(label => !string.IsNullOrWhiteSpace(label)))) ?? "n. v.",
                CapacityBytes = (diskInfo is null ? null : Number(diskInfo, "Size")) ?? Number(disk, "Size") ?? 0,
                FreeBytes = volumes.Sum(volume => volume.AvailableFreeSpace),
                IsSystemDrive = primary is not null && string.Equals(primary.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase),
                IsUsb = isUsb,
                IsVirtual = busType is 14 or 15 or 16,
                IsReadOnly = diskInfo?["IsReadOnly"] as bool? == true,
                IsOffline = diskInfo?["IsOffline"] as bool? == true,
                // USBSTOR is the bulk-only mass storage driver; a USB drive under SCSI\ runs on UASP.
                UsbVersionText = !isUsb ? "n. v." : pnp.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase) ? "USB-Massenspeicher (BOT)" : "USB Attached SCSI (UASP)",
                BitLockerText = protection switch { 1 => "Aktiv", 0 => "Aus", 2 => "Unbekannt", _ => "n. v." },
                TemperatureCelsius = figures.Temperature,
                TemperatureSensor1Celsius = figures.Sensor1,
                TemperatureSensor2Celsius = figures.Sensor2,
                MaximumTemperatureCelsius = figures.MaximumTemperature,
                RemainingLifePercent = figures.RemainingLife,
                WearLevelPercent = figures.Wear,
                PowerOnHours = figures.PowerOnHours,
                PowerOnCount = figures.PowerOnCount,
                ReallocatedSectors = figures.Reallocated,
                PendingSectors = figures.Pending,
                UncorrectableErrors = figures.Uncorrectable,
                CrcErrors = figures.Crc,
                ReadErrorsTotal = figures.ReadErrors,
                WriteErrorsTotal = figures.WriteErrors,
                PercentageUsed = figures.PercentageUsed,
                DataUnitsRead = figures.DataUnitsRead,
                DataUnitsWritten = figures.DataUnitsWritten,
                CriticalWarning = figures.CriticalWarning,
                MediaErrors = figures.MediaErrors,
                UnsafeShutdowns = figures.UnsafeShutdowns,
                AvailableSpare = figures.AvailableSpare,
                SmartFailurePredicted = failurePredicted
            };

            // Built from the finished drive object, so the listed values read the merged figures
            // exactly as ApplyAssessment sees them.
            foreach (var value in BuildSmartValues(drive))
            {
                drive.SmartValues.Add(value);
            }

            // Sets the health state, text and brush before the drive is returned; without this
            // call every drive would stay at its unrated defaults.
            drive.ApplyAssessment();
            drives.Add(drive);
        }

        return drives;
    }

    /// <summary>
    /// One value per reported figure; the rated ones use the thresholds of ApplyAssessment.
    /// </summary>
    private static IEnumerable<DriveSmartValue> BuildSmartValues(DriveDeviceInfo d)
    {
        // Short names for the four statuses used below; Info marks figures that have no threshold.
        const DriveDiagnosticStatus ok = DriveDiagnosticStatus.Bestanden, warn = DriveDiagnosticStatus.Warnung, crit = DriveDiagnosticStatus.Kritisch, info = DriveDiagnosticStatus.Info;
        // Each line yields a value only when its figure was reported, so the list length varies
        // per drive while the order stays fixed.
        if (d.SmartFailurePredicted is { } predicted) yield return new("Ausfallvorhersage", predicted ? "Ausfall vorhergesagt" : "Kein Ausfall vorhergesagt", predicted ? crit : ok);
        // X2 prints the flag byte in hex, for example 5 as "0x05"; any bit set counts as critical.
        if (d.CriticalWarning is { } critical) yield return new("Kritische Warnung", $"0x{critical:X2}", critical > 0 ? crit : ok);
        // For example, 62.5 °C shows as "62.5 °C" with a warning status, and 80 °C or more is
        // critical.
        if (d.TemperatureCelsius is { } temperature) yield return new("Temperatur", $"{temperature:0.#} °C", temperature >= 80 ? crit : temperature >= 60 ? warn : ok);
        if (d.MaximumTemperatureCelsius is { } maximum) yield return new("Höchsttemperatur", $"{maximum:0.#} °C", info);
        if (d.RemainingLifePercent is { } life) yield return new("Restlebensdauer", $"{life:0} %", life <= 5 ? crit : life < 20 ? warn : ok);
        if (d.PercentageUsed is { } used) yield return new("Abnutzung (Percentage Used)", $"{used} %", used >= 100 ? crit : used >= 80 ? warn : ok);
        if (d.WearLevelPercent is { } wear) yield return new("Verschleiß", $"{wear:0} %", info);
        if (d.AvailableSpare is { } spare) yield return new("Verfügbare Reserve", $"{spare} %", spare <= 5 ? crit : spare <= 10 ? warn : ok);
        if (d.MediaErrors is { } media) yield return new("Medien- und Datenintegritätsfehler", $"{media:N0}", media >= 100 ? crit : media > 0 ? warn : ok);
        if (d.UncorrectableErrors is { } uncorrectable) yield return new("Nicht korrigierbare Fehler", $"{uncorrectable:N0}", uncorrectable >= 100 ? crit : uncorrectable > 0 ? warn : ok);
        if (d.PendingSectors is { } pending) yield return new("Schwebende Sektoren", $"{pending:N0}", pending >= 500 ? crit : pending > 0 ? warn : ok);
        if (d.ReallocatedSectors is { } reallocated) yield return new("Reallokierte Sektoren", $"{reallocated:N0}", reallocated >= 1000 ? crit : reallocated > 0 ? warn : ok);
        // CRC errors reach Warning only and never Critical; the read and write totals only warn
        // from 1000 upward.
        if (d.CrcErrors is { } crc) yield return new("CRC-Fehler", $"{crc:N0}", crc > 0 ? warn : ok);
        if (d.ReadErrorsTotal is { } readErrors) yield return new("Lesefehler gesamt", $"{readErrors:N0}", readErrors >= 1000 ? warn : ok);
        if (d.WriteErrorsTotal is { } writeErrors) yield return new("Schreibfehler gesamt", $"{writeErrors:N0}", writeErrors >= 1000 ? warn : ok);
        if (d.PowerOnHours is { } hours) yield return new("Betriebsstunden", $"{hours:N0} h", info);
        if (d.PowerOnCount is { } cycles) yield return new("Einschaltvorgänge", $"{cycles:N0}", info);
        if (d.UnsafeShutdowns is { } unsafeShutdowns) yield return new("Unsichere Abschaltungen", $"{unsafeShutdowns:N0}", info);
        // NVMe data units are thousands of 512-byte blocks.
        if (d.DataUnitsRead is { } unitsRead) yield return new("Gelesene Daten", $"{unitsRead * 512_000d / 1e12:N1} TB", info);
        // For example, 2,000,000 units × 512,000 bytes = 1.024e12 bytes, shown as "1.0 TB"
        // (decimal terabytes).
        if (d.DataUnitsWritten is { } unitsWritten) yield return new("Geschriebene Daten", $"{unitsWritten * 512_000d / 1e12:N1} TB", info);
    }

    /// <summary>
    /// Reads the NVMe SMART/health log page (02h) through IOCTL_STORAGE_QUERY_PROPERTY
    /// (StorageDeviceProtocolSpecificProperty); null for non-NVMe drives or without access.
    /// </summary>
    private static byte[]? ReadNvmeHealthLog(int diskNumber)
    {
        // Any exception, including a failure to open the device, yields null, so non-NVMe disks
        // and missing rights simply leave the NVMe figures unknown.
        try
        {
            using var device = NativeStorageBenchmark.Open($@"\\.\PhysicalDrive{diskNumber}", NativeStorageBenchmark.GenericRead | NativeStorageBenchmark.GenericWrite, 3, NativeStorageBenchmark.OpenExisting, 0);
            // STORAGE_PROPERTY_QUERY (8 bytes) + STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes) + 512-byte log.
            var buffer = new byte[8 + 40 + 512];
            BitConverter.TryWriteBytes(buffer.AsSpan(0), 50);   // StorageDeviceProtocolSpecificProperty
            BitConverter.TryWriteBytes(buffer.AsSpan(8), 3);    // ProtocolTypeNvme
            BitConverter.TryWriteBytes(buffer.AsSpan(12), 2);   // NVMeDataTypeLogPage
            BitConverter.TryWriteBytes(buffer.AsSpan(16), 2);   // NVME_LOG_PAGE_HEALTH_INFO
            BitConverter.TryWriteBytes(buffer.AsSpan(24), 40);  // ProtocolDataOffset
            BitConverter.TryWriteBytes(buffer.AsSpan(28), 512); // ProtocolDataLength
            // The same buffer serves as input and output. The answer must fill all 560 bytes, and
            // the log is copied from offset 48, just after the 8-byte query and the 40-byte
            // protocol header.
            return DeviceIoControl(device, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out var returned, IntPtr.Zero) && returned >= buffer.Length
                ? buffer.AsSpan(48, 512).ToArray()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Disk number and letter of every volume from Win32_LogicalDiskToPartition, whose references
    /// read Win32_DiskPartition.DeviceID="Disk #0, Partition #1" and Win32_LogicalDisk.DeviceID="C:".
    /// </summary>
    private static List<(int Disk, string Letter)> ReadDriveLetters()
    {
        // One pair per WMI link; a volume linked through several partitions can appear more than
        // once, which ScanDrives removes with Distinct.
        var letters = new List<(int, string)>();
        foreach (var link in Query(CimScope, "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
        {
            // Takes the disk number from the partition reference, for example 0 from "Disk #0,
            // Partition #1".
            var disk = Regex.Match(Text(link, "Antecedent") ?? string.Empty, @"Disk #(\d+)");
            // Takes the letter with its colon, for example "C:" from DeviceID="C:".
            var letter = Regex.Match(Text(link, "Dependent") ?? string.Empty, @"DeviceID=""([A-Za-z]:)""");
            if (disk.Success && letter.Success)
            {
                // Upper-casing keeps letters consistent for Distinct, sorting and the BitLocker
                // match.
                letters.Add((int.Parse(disk.Groups[1].Value), letter.Groups[1].Value.ToUpperInvariant()));
            }
        }

        return letters;
    }

    /// <summary>
    /// A volume counts when its file system, label and free space can be read.
    /// </summary>
    private static bool IsReady(DriveInfo volume)
    {
        // Reading these properties touches the volume. IO and access errors exclude it, while any
        // other exception propagates to the caller.
        try
        {
            return volume.IsReady && volume.DriveType != DriveType.Network && volume.DriveFormat is not null && volume.VolumeLabel is not null && volume.AvailableFreeSpace >= 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Names the storage bus types; values not listed (including 5 and the -1 "no row" marker) give
    /// null so the caller falls back to the Win32 text.
    /// </summary>
    private static string? BusTypeText(long busType) => busType switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 6 => "Fibre Channel", 7 => "USB", 8 => "RAID",
        9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC", 14 => "Virtuell", 15 => "Virtuell (Datei)",
        16 => "Speicherplätze", 17 => "NVMe", 18 => "SCM", 19 => "UFS", _ => null
    };

    /// <summary>
    /// MediaType 3, 4 and 5 name the medium. An unspecified medium on the NVMe bus (17) still reads
    /// "NVMe SSD", and anything else gives null so the Win32 MediaType text is used.
    /// </summary>
    private static string? MediaTypeText(long? mediaType, long busType) => mediaType switch
    {
        3 => "HDD",
        4 => busType == 17 ? "NVMe SSD" : "SSD",
        5 => "SCM",
        _ => busType == 17 ? "NVMe SSD" : null
    };

    /// <summary>
    /// A namespace or class that is missing, or refused without administrator rights, yields no
    /// objects, so its figures stay unknown.
    /// </summary>
    private static List<ManagementBaseObject> Query(string scope, string query)
    {
        // Any exception gives an empty list. ToList reads all results before the searcher is
        // disposed.
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Reading a property the queried class does not have throws ManagementException, which becomes
    /// null; values are converted with ToString and trimmed.
    /// </summary>
    private static string? Text(ManagementBaseObject item, string property)
    {
        try
        {
            return item[property]?.ToString()?.Trim();
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the trimmed text, so a numeric property such as "512110190592" gives a long, while
    /// missing, boolean or non-numeric values give null.
    /// </summary>
    private static long? Number(ManagementBaseObject item, string property) =>
        long.TryParse(Text(item, property), out var value) ? value : null;

    /// <summary>
    /// Turns empty or whitespace-only text into null so ?? chains can fall through to the next
    /// source.
    /// </summary>
    private static string? NotEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Failure is read from the false return value; the out count reports how many bytes the driver
    /// wrote.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Health figures gathered from up to three sources; the first source that reports a figure
    /// keeps it, so the NVMe log outranks the ATA attributes, which outrank the reliability counter.
    /// </summary>
    private sealed class HealthFigures
    {
        /// <summary>
        /// Every field starts null and takes the first value any Add call reports.
        /// </summary>
        public double? Temperature, Sensor1, Sensor2, MaximumTemperature, RemainingLife, Wear;
        public long? PowerOnHours, PowerOnCount, Reallocated, Pending, Uncorrectable, Crc, ReadErrors, WriteErrors,
            PercentageUsed, DataUnitsRead, DataUnitsWritten, CriticalWarning, MediaErrors, UnsafeShutdowns, AvailableSpare;

        /// <summary>
        /// NVMe health log: temperatures in Kelvin (0 = not reported), 128-bit counters of which
        /// the low 64 bits are read.
        /// </summary>
        public void AddNvme(byte[]? log)
        {
            if (log is null)
            {
                return;
            }

            // Byte offsets follow the NVMe health log layout. The composite temperature spans
            // bytes 1 and 2; for example, a value of 318 Kelvin becomes 45 °C.
            CriticalWarning ??= log[0];
            Temperature ??= Kelvin(BitConverter.ToUInt16(log, 1));
            AvailableSpare ??= log[3];
            PercentageUsed ??= log[5];
            DataUnitsRead ??= (long)BitConverter.ToUInt64(log, 32);
            DataUnitsWritten ??= (long)BitConverter.ToUInt64(log, 48);
            PowerOnCount ??= (long)BitConverter.ToUInt64(log, 112);
            PowerOnHours ??= (long)BitConverter.ToUInt64(log, 128);
            UnsafeShutdowns ??= (long)BitConverter.ToUInt64(log, 144);
            MediaErrors ??= (long)BitConverter.ToUInt64(log, 160);
            Sensor1 ??= Kelvin(BitConverter.ToUInt16(log, 200));
            Sensor2 ??= Kelvin(BitConverter.ToUInt16(log, 202));
        }

        /// <summary>
        /// ATA SMART data (MSStorageDriver_FailurePredictData.VendorSpecific): after a 2-byte
        /// revision, 30 entries of 12 bytes: id, 2 flag bytes, normalized value, worst, 6-byte raw.
        /// </summary>
        public void AddAta(byte[]? data)
        {
            if (data is null)
            {
                return;
            }

            // Skips the 2-byte revision and stops at the end of the data or after 30 entries,
            // whichever comes first, so a short buffer is never read past its end.
            for (var offset = 2; offset + 12 <= data.Length && offset < 2 + 30 * 12; offset += 12)
            {
                long raw = 0;
                // Builds the 6-byte raw value little-endian from bytes offset+5 to offset+10. For
                // example, 0x10 then 0x27 followed by zeros gives 0x2710 = 10000.
                for (var i = 5; i >= 0; i--)
                {
                    raw = raw << 8 | data[offset + 5 + i];
                }

                // The normalized value sits at offset+3, after the id and the two flag bytes.
                byte normalized = data[offset + 3];
                switch (data[offset])
                {
                    case 5: Reallocated ??= raw; break;
                    // Only the low four bytes count as hours; for example, raw 0x010000000064
                    // gives 100.
                    case 9: PowerOnHours ??= raw & 0xFFFFFFFF; break;
                    case 12: PowerOnCount ??= raw; break;
                    // Attributes 187 and 198 both feed one figure and the larger raw value wins,
                    // so 187 = 3 and 198 = 7 give 7.
                    case 187 or 198: Uncorrectable = Math.Max(Uncorrectable ?? 0, raw); break;
                    // Only the low byte counts as degrees, for example 42 from raw 0x…2A;
                    // whichever of 190 and 194 comes first in the table is kept.
                    case 190 or 194: Temperature ??= raw & 0xFF; break;
                    case 197: Pending ??= raw; break;
                    case 199: Crc ??= raw; break;
                    // Vendor life attributes (SSD Life Left, Media Wearout, Wear Leveling Count,
                    // Percent Lifetime Remaining) carry the remaining life as normalized value.
                    case 169 or 177 or 202 or 231 or 233: RemainingLife ??= Math.Min(normalized, (byte)100); break;
                }
            }
        }

        /// <summary>
        /// MSFT_StorageReliabilityCounter; a temperature of 0 means not reported.
        /// </summary>
        public void AddReliability(ManagementBaseObject? counter)
        {
            // Runs last, so it only fills figures that neither the NVMe log nor the ATA data
            // reported.
            if (counter is null)
            {
                return;
            }

            // Zero, negative or unparsable temperatures become null, so an unreported 0 never
            // reads as 0 °C.
            Temperature ??= Number(counter, "Temperature") is > 0 and var temperature ? temperature : null;
            MaximumTemperature ??= Number(counter, "TemperatureMax") is > 0 and var maximum ? maximum : null;
            Wear ??= Number(counter, "Wear");
            PowerOnHours ??= Number(counter, "PowerOnHours");
            PowerOnCount ??= Number(counter, "StartStopCycleCount");
            ReadErrors ??= Number(counter, "ReadErrorsTotal");
            WriteErrors ??= Number(counter, "WriteErrorsTotal");
            // The uncorrected read errors fill the uncorrectable count only when the ATA
            // attributes gave none.
            Uncorrectable ??= Number(counter, "ReadErrorsUncorrected");
        }

        /// <summary>
        /// 0 means not reported; otherwise a whole-degree shift, for example 300 Kelvin gives 27
        /// °C.
        /// </summary>
        private static double? Kelvin(ushort value) => value == 0 ? null : value - 273;
    }
}
