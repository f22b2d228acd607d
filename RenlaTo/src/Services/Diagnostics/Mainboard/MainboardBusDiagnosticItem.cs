/*
 * Holds display rows for mainboard diagnostics: a bus entry and a log entry, both filled once
 * through init setters. Each maps its MainboardDiagnosticStatus to a German label and a hex color
 * string through switch expressions that run on every read, so a new Status value is all it takes
 * to change both.
 */
namespace RenlaTo.Services.Diagnostics.Mainboard;

public sealed class MainboardBusDiagnosticItem
{
    public string Name { get; init; } = string.Empty;

    public string DeviceCountText { get; init; } = "0 Geräte";

    public MainboardDiagnosticStatus Status { get; init; }
        = MainboardDiagnosticStatus.Unavailable;

    public int ErrorCount { get; init; }
    /// <summary>
    /// Formats with the current culture's group separator, so 12345 reads "12.345" under a German
    /// culture and "12,345" under an English one.
    /// </summary>
    public string ErrorCountText => ErrorCount.ToString("N0");

    public string LastResponseText { get; init; } = "-";

    public string Details { get; init; } = string.Empty;

    /// <summary>
    /// ReadIssue shares the Notice label and differs only by color; enum values not listed fall
    /// back to "Unbekannt".
    /// </summary>
    public string StatusText => Status switch
    {
        MainboardDiagnosticStatus.Ok => "Erreichbar",
        MainboardDiagnosticStatus.Notice => "Hinweis",
        MainboardDiagnosticStatus.Warning => "Warnung",
        MainboardDiagnosticStatus.Critical => "Fehler",
        MainboardDiagnosticStatus.Unavailable => "Nicht vorhanden",
        MainboardDiagnosticStatus.ReadIssue => "Hinweis",
        _ => "Unbekannt"
    };

    public string StatusBrush => Status switch
    {
        MainboardDiagnosticStatus.Ok => "#25E0A5",
        MainboardDiagnosticStatus.Notice => "#A8B9D8",
        MainboardDiagnosticStatus.Warning => "#FFBD45",
        MainboardDiagnosticStatus.Critical => "#FF4D78",
        MainboardDiagnosticStatus.Unavailable => "#7F93B6",
        MainboardDiagnosticStatus.ReadIssue => "#17D8FF",
        _ => "#A8B9D8"
    };
}

public sealed class MainboardDiagnosticLogEntry
{
    /// <summary>
    /// Defaults to the local clock at the moment the object is created, not when it is shown.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    public string Type { get; init; } = "Info";

    public MainboardDiagnosticStatus Status { get; init; }

    public string Message { get; init; } = string.Empty;

    public string TimeText => Timestamp.ToString("HH:mm:ss");

    /// <summary>
    /// Same mapping as the bus item, except that Ok reads "OK" instead of "Erreichbar"; the color
    /// table below matches the bus item's entry for entry.
    /// </summary>
    public string StatusText => Status switch
    {
        MainboardDiagnosticStatus.Ok => "OK",
        MainboardDiagnosticStatus.Notice => "Hinweis",
        MainboardDiagnosticStatus.Warning => "Warnung",
        MainboardDiagnosticStatus.Critical => "Fehler",
        MainboardDiagnosticStatus.Unavailable => "Nicht vorhanden",
        MainboardDiagnosticStatus.ReadIssue => "Hinweis",
        _ => "Unbekannt"
    };

    public string StatusBrush => Status switch
    {
        MainboardDiagnosticStatus.Ok => "#25E0A5",
        MainboardDiagnosticStatus.Notice => "#A8B9D8",
        MainboardDiagnosticStatus.Warning => "#FFBD45",
        MainboardDiagnosticStatus.Critical => "#FF4D78",
        MainboardDiagnosticStatus.Unavailable => "#7F93B6",
        MainboardDiagnosticStatus.ReadIssue => "#17D8FF",
        _ => "#A8B9D8"
    };
}
