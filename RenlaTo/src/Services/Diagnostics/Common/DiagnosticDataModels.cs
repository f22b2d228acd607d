/*
 * Immutable, init-only models that carry diagnostic output to the display: metrics and log entries
 * roll up into a per-area result, and a report snapshot groups several area results with the
 * machine name and a storage path. Each type turns its DiagnosticResultStatus into label text and
 * a hex color string through its own switch. Cancelled results share the warning color, and every
 * other status falls through to the neutral fallback. The two factory methods on
 * DiagnosticAreaResult stamp EndTime at the moment they are called.
 */
using System;
using System.Collections.Generic;

namespace RenlaTo.Services.Diagnostics.Common;

public sealed class DiagnosticMetric
{
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Placeholder text that is shown when no value is assigned.
    /// </summary>
    public string Value { get; init; } = "n. v.";

    public DiagnosticResultStatus Status { get; init; }

    /// <summary>
    /// This is stored on its own and not computed from Status, so the label and the accent color
    /// can disagree unless the caller keeps them in step.
    /// </summary>
    public string StatusText { get; init; } = "Info";

    public string AccentBrush => Status switch
    {
        DiagnosticResultStatus.Bestanden => "#38E89E",
        DiagnosticResultStatus.Warnung => "#FFBD45",
        DiagnosticResultStatus.Kritisch => "#FF4D78",
        DiagnosticResultStatus.Abgebrochen => "#FFBD45",
        _ => "#A8B9D8"
    };
}

public sealed class DiagnosticLogEntry
{
    /// <summary>
    /// This defaults to the local time when the object is built, not when the entry reaches a log.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    public string Category { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public DiagnosticResultStatus Status { get; init; }

    /// <summary>
    /// Uses a 24-hour clock with no date, so entries from different days cannot be told apart by
    /// this text.
    /// </summary>
    public string TimeText => Timestamp.ToString("HH:mm:ss");

    public string StatusText => Status switch
    {
        DiagnosticResultStatus.Bestanden => "OK",
        DiagnosticResultStatus.Warnung => "Warnung",
        DiagnosticResultStatus.Kritisch => "Kritisch",
        DiagnosticResultStatus.Abgebrochen => "Abgebrochen",
        _ => "Info"
    };

    public string AccentBrush => Status switch
    {
        DiagnosticResultStatus.Bestanden => "#38E89E",
        DiagnosticResultStatus.Warnung => "#FFBD45",
        DiagnosticResultStatus.Kritisch => "#FF4D78",
        DiagnosticResultStatus.Abgebrochen => "#FFBD45",
        _ => "#A8B9D8"
    };
}

public sealed class DiagnosticAreaResult
{
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// StartTime and EndTime each default to their own DateTime.Now call, so an unset pair gives a
    /// duration close to zero.
    /// </summary>
    public DateTime StartTime { get; init; } = DateTime.Now;

    public DateTime EndTime { get; init; } = DateTime.Now;

    /// <summary>
    /// Defaults to the not-assessable state, so a result whose status is never set falls into the
    /// fallback text and color below.
    /// </summary>
    public DiagnosticResultStatus Status { get; init; } = DiagnosticResultStatus.NichtVollstaendigBewertbar;

    public string Summary { get; init; } = string.Empty;

    public string TechnicalDetails { get; init; } = string.Empty;

    public IReadOnlyList<DiagnosticMetric> Metrics { get; init; } = Array.Empty<DiagnosticMetric>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Recommendations { get; init; } = Array.Empty<string>();

    public IReadOnlyList<DiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<DiagnosticLogEntry>();

    /// <summary>
    /// A negative span is clamped to zero. For example, an EndTime at 10:00 with a StartTime at
    /// 10:05 gives 00:00:00 instead of a negative duration.
    /// </summary>
    public TimeSpan Duration => EndTime >= StartTime ? EndTime - StartTime : TimeSpan.Zero;

    /// <summary>
    /// The hours count whole days in: 25 hours shows as 25:00:00.
    /// </summary>
    public string DurationText => $"{(int)Duration.TotalHours:00}:{Duration:mm\\:ss}";

    public string StatusText => Status switch
    {
        DiagnosticResultStatus.Bestanden => "Bestanden",
        DiagnosticResultStatus.Warnung => "Warnung",
        DiagnosticResultStatus.Kritisch => "Kritisch",
        DiagnosticResultStatus.Abgebrochen => "Abgebrochen",
        _ => "Nicht vollständig bewertbar"
    };

    public string StatusBrush => Status switch
    {
        DiagnosticResultStatus.Bestanden => "#38E89E",
        DiagnosticResultStatus.Warnung => "#FFBD45",
        DiagnosticResultStatus.Kritisch => "#FF4D78",
        DiagnosticResultStatus.Abgebrochen => "#FFBD45",
        _ => "#A8B9D8"
    };

    /// <summary>
    /// Reports a failure as Warnung, not Kritisch. The summary and error texts are fixed, the full
    /// exception text goes into TechnicalDetails, and only the exception message goes into the
    /// single log entry. Metrics and Warnings stay empty.
    /// </summary>
    public static DiagnosticAreaResult FromException(string title, DateTime startTime, Exception exception)
    {
        return new DiagnosticAreaResult
        {
            Title = title,
            StartTime = startTime,
            EndTime = DateTime.Now,
            Status = DiagnosticResultStatus.Warnung,
            Summary = "Die Diagnose wurde kontrolliert beendet, weil ein Fehler beim Lesen der Systemdaten aufgetreten ist.",
            Errors = new[] { "Fehler beim Lesen der Systemdaten." },
            TechnicalDetails = exception.ToString(),
            Recommendations = new[] { "Prüfung mit Administratorrechten erneut starten, falls geschützte Systemdaten benötigt werden." },
            LogEntries = new[]
            {
                new DiagnosticLogEntry
                {
                    // This entry gets its own construction-time timestamp.
                    Category = "Fehler",
                    Message = exception.Message,
                    Status = DiagnosticResultStatus.Warnung
                }
            }
        };
    }

    /// <summary>
    /// EndTime is taken from the clock here, so call this only after the area's work is done. The
    /// lists are stored as given, and a null argument replaces the empty default with null.
    /// TechnicalDetails stays empty.
    /// </summary>
    public static DiagnosticAreaResult CreateSimple(
        string title,
        DateTime startTime,
        DiagnosticResultStatus status,
        string summary,
        IReadOnlyList<DiagnosticMetric> metrics,
        IReadOnlyList<string> warnings,
        IReadOnlyList<string> errors,
        IReadOnlyList<string> recommendations,
        IReadOnlyList<DiagnosticLogEntry> logEntries)
    {
        return new DiagnosticAreaResult
        {
            Title = title,
            StartTime = startTime,
            EndTime = DateTime.Now,
            Status = status,
            Summary = summary,
            Metrics = metrics,
            Warnings = warnings,
            Errors = errors,
            Recommendations = recommendations,
            LogEntries = logEntries
        };
    }
}

public sealed class DiagnosticReportSnapshot
{
    public DateTime CreatedAt { get; init; } = DateTime.Now;

    /// <summary>
    /// Captured when the snapshot is created.
    /// </summary>
    public string MachineName { get; init; } = Environment.MachineName;

    public string StoragePath { get; init; } = string.Empty;

    public IReadOnlyList<DiagnosticAreaResult> Results { get; init; } = Array.Empty<DiagnosticAreaResult>();
}
