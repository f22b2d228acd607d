/*
 * Immutable data holders that carry one mainboard diagnostic result to the presentation layer. A
 * snapshot object bundles header texts, error counters and read-only lists of per-item records.
 * Every property is init-only, so each update needs a new snapshot rather than an edit in place.
 * Each item class maps its MainboardDiagnosticStatus to a German label and hex color strings
 * through its own switch expressions, evaluated on every read. A change to that mapping therefore
 * has to be repeated in every class.
 */
namespace RenlaTo.Services.Diagnostics.Mainboard;

/// <summary>
/// The defaults let a bare new instance describe an undetected board in a ready state with no
/// diagnosis run. Every list starts as an empty array, so consumers can enumerate it without null
/// checks.
/// </summary>
public sealed class MainboardDiagnosticSnapshot
{
    public string HeaderTitle { get; init; } = "Mainboard nicht erkannt";

    public string HeaderSubtitle { get; init; } = "BIOS Version: Nicht vorhanden";

    public string Manufacturer { get; init; } = "Nicht vorhanden";

    public string Model { get; init; } = "Nicht vorhanden";

    public string BiosVersion { get; init; } = "Nicht vorhanden";

    public string BiosDate { get; init; } = "Nicht vorhanden";

    public string StatusText { get; init; } = "Bereit";

    public string PollingLatencyText { get; init; } = "-";

    public string CurrentActivity { get; init; } = "Bereit";

    public string CurrentActivityDetail { get; init; } = "Noch keine Live-Diagnose gestartet.";

    /// <summary>
    /// Both counters start at zero when not set by the initializer.
    /// </summary>
    public int CommunicationErrorCount { get; init; }

    public int TimeoutCount { get; init; }

    public IReadOnlyList<MainboardInfoItem> InformationItems { get; init; } = Array.Empty<MainboardInfoItem>();

    public IReadOnlyList<MainboardSensorDiagnosticItem> SensorItems { get; init; } = Array.Empty<MainboardSensorDiagnosticItem>();

    public IReadOnlyList<MainboardSensorDiagnosticItem> AllSensorItems { get; init; } = Array.Empty<MainboardSensorDiagnosticItem>();

    public IReadOnlyList<MainboardVoltageDiagnosticItem> VoltageItems { get; init; } = Array.Empty<MainboardVoltageDiagnosticItem>();

    public IReadOnlyList<MainboardBusDiagnosticItem> BusItems { get; init; } = Array.Empty<MainboardBusDiagnosticItem>();

    public IReadOnlyList<MainboardInfoItem> FirmwareItems { get; init; } = Array.Empty<MainboardInfoItem>();

    public IReadOnlyList<MainboardDiagnosticStepItem> DiagnosticSteps { get; init; } = Array.Empty<MainboardDiagnosticStepItem>();

    public IReadOnlyList<MainboardDiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<MainboardDiagnosticLogEntry>();
}

/// <summary>
/// Status is not initialized, so an item built without it gets the enum's zero member, unlike
/// sensor and voltage items, which default to Unavailable.
/// </summary>
public sealed class MainboardDiagnosticStepItem
{
    public string Name { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;

    public MainboardDiagnosticStatus Status { get; init; }

    /// <summary>
    /// ReadIssue shares the label "Hinweis" with Notice, so only StatusBrush tells them apart.
    /// Critical reads "Fehler" here and in sensor items, but "Kritisch" in info and voltage items.
    /// </summary>
    public string StatusText =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "OK",
            MainboardDiagnosticStatus.Notice => "Hinweis",
            MainboardDiagnosticStatus.Warning => "Warnung",
            MainboardDiagnosticStatus.Critical => "Fehler",
            MainboardDiagnosticStatus.Unavailable => "Nicht vorhanden",
            MainboardDiagnosticStatus.ReadIssue => "Hinweis",
            _ => "Unbekannt"
        };

    /// <summary>
    /// Any status not listed falls back to the same color as Notice.
    /// </summary>
    public string StatusBrush =>
        Status switch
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

public sealed class MainboardInfoItem
{
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Value defaults to the "not present" text, while Name defaults to empty, so an item created
    /// with only a Name still shows a readable value.
    /// </summary>
    public string Value { get; init; } = "Nicht vorhanden";

    public MainboardDiagnosticStatus Status { get; init; }

    public string StatusText =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "OK",
            MainboardDiagnosticStatus.Notice => "Hinweis",
            MainboardDiagnosticStatus.Warning => "Warnung",
            MainboardDiagnosticStatus.Critical => "Kritisch",
            MainboardDiagnosticStatus.Unavailable => "Nicht vorhanden",
            MainboardDiagnosticStatus.ReadIssue => "Hinweis",
            _ => "Unbekannt"
        };

    public string StatusBrush =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "#25E0A5",
            MainboardDiagnosticStatus.Notice => "#A8B9D8",
            MainboardDiagnosticStatus.Warning => "#FFBD45",
            MainboardDiagnosticStatus.Critical => "#FF4D78",
            MainboardDiagnosticStatus.Unavailable => "#7F93B6",
            MainboardDiagnosticStatus.ReadIssue => "#17D8FF",
            _ => "#A8B9D8"
        };

    /// <summary>
    /// Notice and Unavailable share one border color, so in the border alone the two states look
    /// the same. Only StatusBrush and StatusText separate them.
    /// </summary>
    public string BorderBrush =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "#1D6D5F",
            MainboardDiagnosticStatus.Notice => "#263D5D",
            MainboardDiagnosticStatus.Warning => "#8A6725",
            MainboardDiagnosticStatus.Critical => "#8A2942",
            MainboardDiagnosticStatus.Unavailable => "#263D5D",
            MainboardDiagnosticStatus.ReadIssue => "#2A557A",
            _ => "#263D5D"
        };
}

public sealed class MainboardSensorDiagnosticItem
{
    public string Name { get; init; } = string.Empty;

    public string ValueText { get; init; } = "Nicht vorhanden";

    public string Source { get; init; } = string.Empty;

    public string ResponseTimeText { get; init; } = "-";

    /// <summary>
    /// Defaulting to Unavailable keeps a sensor that was never read consistent with the default
    /// ValueText "Nicht vorhanden".
    /// </summary>
    public MainboardDiagnosticStatus Status { get; init; } = MainboardDiagnosticStatus.Unavailable;

    public string StatusText =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "OK",
            MainboardDiagnosticStatus.Notice => "Hinweis",
            MainboardDiagnosticStatus.Warning => "Warnung",
            MainboardDiagnosticStatus.Critical => "Fehler",
            MainboardDiagnosticStatus.Unavailable => "Nicht vorhanden",
            MainboardDiagnosticStatus.ReadIssue => "Hinweis",
            _ => "Unbekannt"
        };

    public string StatusBrush =>
        Status switch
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

public sealed class MainboardVoltageDiagnosticItem
{
    public string Name { get; init; } = string.Empty;

    public string ValueText { get; init; } = "Nicht vorhanden";

    /// <summary>
    /// Nothing here clamps Percent to any range, and it is zero when not set. Any bounds have to
    /// come from the code that fills it.
    /// </summary>
    public double Percent { get; init; }

    /// <summary>
    /// The default range text pairs with the Unavailable default status, so an unset voltage item
    /// reads as a missing sensor.
    /// </summary>
    public string RangeText { get; init; } = "Sensor nicht vorhanden";

    public MainboardDiagnosticStatus Status { get; init; } = MainboardDiagnosticStatus.Unavailable;

    public string StatusText =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "OK",
            MainboardDiagnosticStatus.Notice => "Hinweis",
            MainboardDiagnosticStatus.Warning => "Warnung",
            MainboardDiagnosticStatus.Critical => "Kritisch",
            MainboardDiagnosticStatus.Unavailable => "Nicht vorhanden",
            MainboardDiagnosticStatus.ReadIssue => "Hinweis",
            _ => "Unbekannt"
        };

    /// <summary>
    /// This is the only mapping that gives Unavailable "#334866" instead of "#7F93B6". Its fallback
    /// for unlisted statuses is the ReadIssue color rather than the Notice color used by the other
    /// classes.
    /// </summary>
    public string AccentBrush =>
        Status switch
        {
            MainboardDiagnosticStatus.Ok => "#25E0A5",
            MainboardDiagnosticStatus.Notice => "#A8B9D8",
            MainboardDiagnosticStatus.Warning => "#FFBD45",
            MainboardDiagnosticStatus.Critical => "#FF4D78",
            MainboardDiagnosticStatus.Unavailable => "#334866",
            MainboardDiagnosticStatus.ReadIssue => "#17D8FF",
            _ => "#17D8FF"
        };
}
