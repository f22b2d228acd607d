/*
 * Holds one named SMART or NVMe reading with its verdict and maps the verdict to a label and a hex
 * colour for display.
 */
using RenlaTo.Services.Localization;

namespace RenlaTo.Services.Diagnostics.Drives;

/// <summary>
/// Immutable SMART/NVMe health value of a drive. Its status picks both the label and the accent colour.
/// </summary>
public sealed class DriveSmartValue
{
    public DriveSmartValue(string name, string value, DriveDiagnosticStatus status)
    {
        Name = name;
        Value = value;
        Status = status;
    }

    public string Name { get; }
    public string Value { get; }
    public DriveDiagnosticStatus Status { get; }
    /// <summary>
    /// Only the passed state uses a fixed "OK"; the other listed states fetch localized texts on
    /// every read, and any further status falls back to the info text.
    /// </summary>
    public string StatusText => Status switch
    {
        DriveDiagnosticStatus.Bestanden => "OK",
        DriveDiagnosticStatus.Warnung => LocalizationManager.Text("DriveDiag.StatusWarning"),
        DriveDiagnosticStatus.Kritisch => LocalizationManager.Text("DriveDiag.StatusCritical"),
        DriveDiagnosticStatus.NichtBewertbar => LocalizationManager.Text("Common.NotAvailableShort"),
        _ => LocalizationManager.Text("Common.Info")
    };
    /// <summary>
    /// Any status not listed falls back to the last colour.
    /// </summary>
    public string AccentBrush => Status switch
    {
        DriveDiagnosticStatus.Bestanden => "#25E0A5",
        DriveDiagnosticStatus.Warnung => "#FFBD45",
        DriveDiagnosticStatus.Kritisch => "#FF4D78",
        DriveDiagnosticStatus.NichtBewertbar => "#A8B9D8",
        _ => "#17D8FF"
    };
}
