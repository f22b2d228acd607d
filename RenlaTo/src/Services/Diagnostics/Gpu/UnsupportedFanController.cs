/*
 * Null-object fan controller that reports no support and a fixed reason, fails every write and
 * verification, and treats restoring automatic control as already done.
 */
namespace RenlaTo.Services.Diagnostics.Gpu;

internal sealed class UnsupportedFanController : IGpuFanController
{
    private readonly string _reason;

    public UnsupportedFanController(string reason)
    {
        // A null or blank reason is replaced by a generic message.
        _reason = string.IsNullOrWhiteSpace(reason)
            ? "Direkte Lüftersteuerung wird von dieser Grafikkarte, diesem Treiber oder den aktuellen Berechtigungen nicht unterstützt."
            : reason;
    }

    public string BackendName => "Unsupported";

    public bool Detect()
    {
        return false;
    }

    public bool IsSupported()
    {
        return false;
    }

    public GpuFanBackendStatus GetFanStatus()
    {
        return new GpuFanBackendStatus
        {
            IsSupported = false,
            LastError = _reason
        };
    }

    public bool SetManualFanPercent(int percent)
    {
        return false;
    }

    /// <summary>
    /// Returns true because this controller never changes fan state.
    /// </summary>
    public bool RestoreAutomaticFanControl()
    {
        return true;
    }

    public bool VerifyWrite(int expectedPercent)
    {
        return false;
    }

    public string GetLastError()
    {
        return _reason;
    }

    public void Dispose()
    {
    }
}
