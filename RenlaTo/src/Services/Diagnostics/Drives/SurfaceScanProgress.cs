/*
 * Immutable record describing the live state of a read-only, non-destructive surface scan at a
 * single moment. Because its properties are init-only, an update means building a new instance,
 * for example with a with expression. Record value equality lets two states be compared field by
 * field.
 */
using System;

namespace RenlaTo.Services.Diagnostics.Drives;

/// <summary>
/// Aktueller Live-Zustand eines Oberflächentests.
///
/// Wichtig: Der Oberflächentest im Laufwerks- und Datenträger-Center ist lesend.
/// Er schreibt keine Testdaten.
/// </summary>
public sealed record SurfaceScanProgress
{
    public int BlockCount { get; init; }

    /// <summary>
    /// The default of -1 lies outside every valid block index and marks the state before any block
    /// has been reported.
    /// </summary>
    public int BlockIndex { get; init; } = -1;

    public SurfaceScanBlockStatus BlockStatus { get; init; }

    public long TotalBytes { get; init; }

    public long ScannedBytes { get; init; }

    public long CurrentPositionBytes { get; init; }

    public double ProgressPercent { get; init; }

    public double CurrentSpeedMbPerSecond { get; init; }

    public int CheckedBlocks { get; init; }

    public int SlowBlocks { get; init; }

    public int ReadErrors { get; init; }

    public int SkippedBlocks { get; init; }

    public bool RegenerationActive { get; init; }

    public int RegenerationAttempts { get; init; }

    public int RegeneratedBlocks { get; init; }

    public int RegenerationFailures { get; init; }

    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Null when no estimate of the remaining time is available.
    /// </summary>
    public TimeSpan? EstimatedRemaining { get; init; }

    public bool IsInitialized { get; init; }

    public bool IsCompleted { get; init; }

    public bool IsCancelled { get; init; }

    /// <summary>
    /// The default wording describes the read-only mode.
    /// </summary>
    public string ModeText { get; init; } = "Lesender Scan, nicht destruktiv";

    public string RawTargetPath { get; init; } = string.Empty;

    public string RawTargetKind { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
