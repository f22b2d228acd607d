/*
 * Holds init-only models for a RAM test: a final result with pass, cancel and low-memory flags
 * plus recorded errors, and a progress snapshot with byte counts, a pass counter and phase text.
 */
namespace RenlaTo.Services.Diagnostics.Memory;

public sealed class RamTestResult
{
    public bool Passed { get; init; }
    public bool Cancelled { get; init; }

    public long TestedBytes { get; init; }
    public long TotalWorkBytes { get; init; }

    public TimeSpan Duration { get; init; }
    public string Summary { get; init; } = string.Empty;

    public long ErrorCount { get; init; }
    /// <summary>
    /// ErrorCount and Errors are set independently of each other; the list starts empty rather than
    /// null.
    /// </summary>
    public List<RamTestError> Errors { get; init; } = [];

    public bool InsufficientMemory { get; init; }
}

public sealed class RamTestProgress
{
    public double ProgressPercent { get; init; }

    public long TestedBytes { get; init; }
    public long TotalBytes { get; init; }

    public string CurrentPhase { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;

    public int Pass { get; init; }
    public int TotalPasses { get; init; }

    public long ErrorCount { get; init; }
}
