/*
 * Immutable, init-only status record for the GPU's fans: how many there are, whether they can be
 * controlled, the requested, actual and applied speeds, and related temperatures. The string
 * defaults supply placeholder texts until real values are set.
 */
namespace RenlaTo.Services.Diagnostics.Gpu;

public sealed class GpuFanControlInfo
{
    public int FanCount { get; init; }

    /// <summary>
    /// Derived, not stored, so a count of zero or less means no fans.
    /// </summary>
    public bool HasFans => FanCount > 0;

    public bool CanControlFans { get; init; }

    public GpuFanControlState ControlState { get; init; }

    public string GpuName { get; init; } = "Grafikkarte nicht erkannt";

    public string VendorName { get; init; } = "Unbekannt";

    public string BackendName { get; init; } = "Unsupported";

    public string ControlStateText { get; init; } = "Lüftersteuerung wird geprüft ...";

    public string StatusText { get; init; } = "Lüfterstatus wird gelesen.";

    public int? UserRequestedPercent { get; init; }

    public int? ActualPercent { get; init; }

    public int? LastAppliedPercent { get; init; }

    public bool ProbeWriteSucceeded { get; init; }

    public bool SafetyOverrideActive { get; init; }

    public double? GpuTemperatureCelsius { get; init; }

    public double? GpuHotspotCelsius { get; init; }

    public double? VramTemperatureCelsius { get; init; }

    public string LastApiError { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<GpuFanSensorInfo> Fans { get; init; } = Array.Empty<GpuFanSensorInfo>();
}
