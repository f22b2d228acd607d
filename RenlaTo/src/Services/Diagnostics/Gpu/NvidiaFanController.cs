/*
 * Loads the NVAPI library to detect a driver but never reports support or writes a fan speed.
 * Status and set calls fail with an explanatory message, and restoring automatic control succeeds
 * trivially.
 */
using System.Runtime.InteropServices;

namespace RenlaTo.Services.Diagnostics.Gpu;

internal sealed class NvidiaFanController : IGpuFanController
{
    /// <summary>
    /// Cached so Detect loads the library at most once per instance; Dispose frees it.
    /// </summary>
    private IntPtr _libraryHandle;
    private string _lastError = string.Empty;

    public string BackendName => "NVIDIA NVAPI";

    public bool Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            _lastError = "NVAPI ist nur unter Windows verfügbar.";
            return false;
        }

        if (_libraryHandle != IntPtr.Zero)
        {
            return true;
        }

        // Tries the 64-bit library name first, then the 32-bit one.
        if (NativeLibrary.TryLoad("nvapi64.dll", out _libraryHandle) ||
            NativeLibrary.TryLoad("nvapi.dll", out _libraryHandle))
        {
            // Even a successful load leaves a message explaining why fan control stays
            // unavailable.
            _lastError = "NVAPI wurde gefunden, aber der sichere Fan-Control-Schreibpfad ist noch nicht verfügbar.";
            return true;
        }

        _lastError = "NVAPI nicht verfügbar oder von diesem Treiber nicht unterstützt.";
        return false;
    }

    public bool IsSupported()
    {
        // Called only for its effect on _lastError.
        Detect();
        return false;
    }

    public GpuFanBackendStatus GetFanStatus()
    {
        return new GpuFanBackendStatus
        {
            IsSupported = false,
            LastError = GetLastError()
        };
    }

    public bool SetManualFanPercent(int percent)
    {
        _lastError = "NVAPI-Fan-Control ist nicht verifiziert verfügbar.";
        return false;
    }

    /// <summary>
    /// Reports success because this class never changes fan state.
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
        // Supplies a default message when Detect has not run yet.
        if (string.IsNullOrWhiteSpace(_lastError))
        {
            _lastError = "NVAPI nicht verfügbar oder von diesem Treiber nicht unterstützt.";
        }

        return _lastError;
    }

    public void Dispose()
    {
        if (_libraryHandle == IntPtr.Zero)
        {
            return;
        }

        NativeLibrary.Free(_libraryHandle);
        // Zeroing the handle makes a repeated Dispose a no-op.
        _libraryHandle = IntPtr.Zero;
    }
}
