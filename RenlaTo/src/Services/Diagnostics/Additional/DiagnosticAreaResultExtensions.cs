/*
 * Provides a copy helper that returns a diagnostic area result whose technical details are swapped
 * for new text.
 */
using RenlaTo.Services.Diagnostics.Common;

namespace RenlaTo.Services.Diagnostics.Additional;

internal static class DiagnosticAreaResultExtensions
{
    /// <summary>
    /// The input result is left unchanged; any DiagnosticAreaResult property not listed in this
    /// initializer gets its default value in the copy.
    /// </summary>
    public static DiagnosticAreaResult WithTechnicalDetails(this DiagnosticAreaResult result, string details) => new()
    {
        Title = result.Title,
        StartTime = result.StartTime,
        EndTime = result.EndTime,
        Status = result.Status,
        Summary = result.Summary,
        TechnicalDetails = details,
        Metrics = result.Metrics,
        Warnings = result.Warnings,
        Errors = result.Errors,
        Recommendations = result.Recommendations,
        LogEntries = result.LogEntries
    };
}
