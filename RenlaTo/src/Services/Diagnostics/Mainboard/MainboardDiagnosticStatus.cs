/*
 * Result states that a mainboard diagnostic check can report.
 */
namespace RenlaTo.Services.Diagnostics.Mainboard;

public enum MainboardDiagnosticStatus
{
    Ok,
    Notice,
    Warning,
    Critical,
    Unavailable,
    ReadIssue
}
