namespace RenlaTo.Models;

/// <summary>
/// Ergebnis einer Support-Diagnose mit Text und Dateipfad.
/// </summary>
public sealed class SupportDiagnosticReport
{
    /// <summary>
    /// All members are required, so a report cannot be created without text, path and time.
    /// </summary>
    public required string ReportText { get; init; }
    public required string FilePath { get; init; }
    public required DateTime GeneratedAt { get; init; }
}
