/*
 * GPU diagnostic status, fan-control state and test-mode enumerations, plus a disposable
 * fan-control backend contract. The backend detects itself and reports support, reads fan status,
 * sets a manual percentage and verifies it, restores automatic control, and returns its last
 * error.
 */
namespace RenlaTo.Services.Diagnostics.Gpu;

public enum GpuDiagnosticStatus
{
    Info,
    Ok,
    Warning,
    Critical,
    Aborted
}

public enum GpuFanControlState
{
    Checking,
    Supported,
    Unsupported,
    Error,
    DriverBlocked
}

public enum GpuTestMode
{
    Schnelltest,
    Standardtest,
    Intensivtest,
    Extremtest
}

public interface IGpuFanController : IDisposable
{
    string BackendName { get; }
    bool Detect();
    bool IsSupported();
    GpuFanBackendStatus GetFanStatus();
    bool SetManualFanPercent(int percent);
    bool RestoreAutomaticFanControl();
    bool VerifyWrite(int expectedPercent);
    string GetLastError();
}
