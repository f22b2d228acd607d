/*
 * Immutable data types for a GPU test run. GpuDiagnosticResult gathers the measured figures and
 * verdicts of one run, and GpuDiagnosticLogEntry holds one timestamped event with display texts
 * and a colour derived from its status. Both are fixed after construction through init-only or
 * get-only properties.
 */
using System;
using System.Collections.Generic;

namespace RenlaTo.Services.Diagnostics.Gpu;

public sealed class GpuDiagnosticResult
{
    public GpuDiagnosticStatus Status { get; init; }
    /// <summary>
    /// The text defaults describe the state before any test has run, so a freshly created result
    /// can be displayed as is.
    /// </summary>
    public string StatusText { get; init; } = "Noch kein Test";
    public string Summary { get; init; } = "Starte einen GPU-Test, um eine Ergebnisübersicht zu erzeugen.";
    public double AverageFps { get; init; }
    public double MinimumFps { get; init; }
    public double MaximumFps { get; init; }
    public double AverageFrameTimeMs { get; init; }
    public double MaximumFrameTimeMs { get; init; }
    /// <summary>
    /// The nullable temperatures and VRAM usage stay null when no reading was taken, which keeps
    /// "not measured" apart from a value of zero.
    /// </summary>
    public double? MaximumGpuTemperature { get; init; }
    public double? MaximumHotspotTemperature { get; init; }
    public double? MaximumVramTemperature { get; init; }
    public double? MaximumVramUsageMb { get; init; }
    public long VramErrors { get; init; }
    public long ComputeErrors { get; init; }
    public double UploadBandwidthMbPerSecond { get; init; }
    public double DownloadBandwidthMbPerSecond { get; init; }
    public bool ThermalThrottlingDetected { get; init; }
    public int WatchdogInterventions { get; init; }
    public int FanSafetyOverrides { get; init; }
    public int DeviceLostEvents { get; init; }
    public bool TdrDetected { get; init; }
    public int SafetyShutdowns { get; init; }
    public bool GpuLoadThrottlingWasActive { get; init; }
    /// <summary>
    /// Defaults to true, so a result reports the system as responsive unless a run sets it to
    /// false.
    /// </summary>
    public bool SystemRemainedResponsive { get; init; } = true;
    public string FanBehavior { get; init; } = "Nicht bewertbar";
    public TimeSpan Duration { get; init; }
    public string GpuName { get; init; } = "n. v.";
    public string DriverVersion { get; init; } = "n. v.";
    public string ResolutionText { get; init; } = "n. v.";
    public string ModeText { get; init; } = "n. v.";
    public string AbortReason { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<GpuDiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<GpuDiagnosticLogEntry>();
}

public sealed class GpuDiagnosticLogEntry
{
    public GpuDiagnosticLogEntry(DateTime timestamp, string type, string message, GpuDiagnosticStatus status)
    {
        Timestamp = timestamp;
        Type = type;
        Message = message;
        Status = status;
    }

    public DateTime Timestamp { get; }
    public string Type { get; }
    public string Message { get; }
    public GpuDiagnosticStatus Status { get; }
    /// <summary>
    /// Uses a 24-hour clock with seconds and no date, for example 14:05:09.
    /// </summary>
    public string TimeText => Timestamp.ToString("HH:mm:ss");

    /// <summary>
    /// Any status not listed here, including values outside the named members, shows as "Info".
    /// </summary>
    public string StatusText => Status switch
    {
        GpuDiagnosticStatus.Ok => "OK",
        GpuDiagnosticStatus.Warning => "Warnung",
        GpuDiagnosticStatus.Critical => "Kritisch",
        GpuDiagnosticStatus.Aborted => "Abgebrochen",
        _ => "Info"
    };

    /// <summary>
    /// Returns a hex colour string in #RRGGBB form. Warning and Aborted share one colour, and every
    /// unlisted status gets the same colour as Info.
    /// </summary>
    public string AccentBrush => Status switch
    {
        GpuDiagnosticStatus.Ok => "#25E0A5",
        GpuDiagnosticStatus.Warning => "#FFBD45",
        GpuDiagnosticStatus.Critical => "#FF4D78",
        GpuDiagnosticStatus.Aborted => "#FFBD45",
        _ => "#17D8FF"
    };
}
