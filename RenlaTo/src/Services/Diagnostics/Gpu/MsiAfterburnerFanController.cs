/*
 * Drives the GPU fan through a separately running Afterburner process. It first writes that
 * process's shared-memory control block and, if that fails, temporarily rewrites a profile file
 * and launches the executable to apply it. The shared-memory path opens the named mapping and
 * finds a fan-capable GPU entry from the header. Under a named global mutex it writes the target
 * values and a command word, notifies the process with a registered window message, and polls
 * until the command word returns to zero. Every path confirms success by reading the fan values
 * back, and failures are reported only through the shared static _lastError.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RenlaTo.Services.Diagnostics.Gpu;

internal static class MsiAfterburnerFanController
{
    /// <summary>
    /// Names of the kernel objects shared with the external process: the memory mapping, the global
    /// mutex that guards it, and the registered window message that signals a pending command.
    /// </summary>
    private const string MappingName = "MACMSharedMemory";
    private const string AccessMutexName = "Global\\Access_MACMSharedMemory";
    private const string CommandNotificationName = "MACMCmdNotification";
    /// <summary>
    /// FindWindow matches this title exactly, trailing space included.
    /// </summary>
    private const string AfterburnerWindowTitle = "MSI Afterburner ";
    private const string AfterburnerProcessName = "MSIAfterburner";
    /// <summary>
    /// The profile slot that TryApplyFanProfile overwrites temporarily; it sets both the INI
    /// section name and the -profile launch argument.
    /// </summary>
    private const int ZalberioProfileSlot = 5;
    /// <summary>
    /// TryReadHeader and PollCommand accept either value as a valid header signature.
    /// </summary>
    private const uint MacmSignature = 0x4D41434D;
    private const uint MacmSignatureBytes = 0x4D43414D;
    /// <summary>
    /// FanSpeedFlag in an entry's flags marks a GPU whose fan speed can be written; FanAutoFlag in
    /// the fan flags means automatic control.
    /// </summary>
    private const uint FanSpeedFlag = 8;
    private const uint FanAutoFlag = 1;
    /// <summary>
    /// Written to the header command field to request that the written values be applied;
    /// WaitForCommandCompletion waits for the process to clear the field to zero.
    /// </summary>
    private const uint FlushCommand = 11206657;
    /// <summary>
    /// Byte offsets of 32-bit fields, in the header and relative to each GPU entry's start.
    /// EntryFanFlagsDefOffset is the last entry field read, so its end bounds every entry check.
    /// </summary>
    private const long HeaderSignatureOffset = 0x00;
    private const long HeaderSizeOffset = 0x08;
    private const long HeaderGpuCountOffset = 0x0C;
    private const long HeaderGpuEntrySizeOffset = 0x10;
    private const long HeaderMasterGpuOffset = 0x14;
    private const long HeaderCommandOffset = 0x20;
    private const long EntryFlagsOffset = 0x00;
    private const long EntryFanSpeedCurOffset = 0x34;
    private const long EntryFanFlagsCurOffset = 0x38;
    private const long EntryFanSpeedMinOffset = 0x3C;
    private const long EntryFanSpeedMaxOffset = 0x40;
    private const long EntryFanSpeedDefOffset = 0x44;
    private const long EntryFanFlagsDefOffset = 0x48;

    /// <summary>
    /// The Win32 broadcast handle; PostMessage to it reaches every top-level window.
    /// </summary>
    private static readonly nint HwndBroadcast = new(0xffff);
    /// <summary>
    /// Registered once, when the type is first used; RegisterWindowMessage returns 0 on failure,
    /// which turns SendCommandNotification into a no-op.
    /// </summary>
    private static readonly uint CommandNotificationMessage = RegisterWindowMessage(CommandNotificationName);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint window, uint message, nuint wParam, nint lParam);

    /// <summary>
    /// Shared by all callers and set by whichever step failed last, so after a fallback chain it
    /// describes the final failure.
    /// </summary>
    private static string _lastError = string.Empty;

    public static string BackendName => "MSI Afterburner Bridge";

    /// <summary>
    /// Falls back to a generic verification message when no step recorded a reason.
    /// </summary>
    public static string GetLastError()
    {
        return string.IsNullOrWhiteSpace(_lastError)
            ? "MSI Afterburner Bridge konnte den Lüfterwert nicht verifizieren."
            : _lastError;
    }

    /// <summary>
    /// Reports availability without launching anything: either the mapping already exists or an
    /// installed executable can be found.
    /// </summary>
    public static bool IsAvailable()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Only the probe result matters, so the opened mapping is released at once.
        if (TryOpenControlMemory(startIfMissing: false, out var memory))
        {
            memory?.Dispose();
            return true;
        }

        return GetAfterburnerExecutablePath() is not null;
    }

    /// <summary>
    /// Tries shared memory first and uses the profile fallback only if that fails; each path
    /// returns true only after a matching readback.
    /// </summary>
    public static bool TrySetFanPercent(int percent)
    {
        if (!OperatingSystem.IsWindows())
        {
            _lastError = "MSI Afterburner Bridge ist nur unter Windows verfügbar.";
            return false;
        }

        // Out-of-range requests are clamped first, e.g. 140 becomes 100 and -5 becomes 0; the
        // entry's own min and max are applied later.
        var clampedPercent = Math.Clamp(percent, 0, 100);
        // Cleared so a stale message from an earlier call is not reported for this one.
        _lastError = string.Empty;

        if (TrySetFanPercentThroughSharedMemory(clampedPercent) ||
            TrySetFanPercentThroughProfile(clampedPercent))
        {
            return true;
        }

        // Keeps the most specific reason a failing step set; the generic text is used only when
        // none was set.
        if (string.IsNullOrWhiteSpace(_lastError))
        {
            _lastError = "MSI Afterburner Bridge hat den Lüfterwert nicht übernommen.";
        }

        return false;
    }

    /// <summary>
    /// Uses the same two-stage order as TrySetFanPercent, but the shared-memory restore does not
    /// start the process when the mapping is missing.
    /// </summary>
    public static bool TryRestoreAutomatic()
    {
        if (!OperatingSystem.IsWindows())
        {
            _lastError = "MSI Afterburner Bridge ist nur unter Windows verfügbar.";
            return false;
        }

        _lastError = string.Empty;

        if (TryRestoreAutomaticThroughSharedMemory() ||
            TryRestoreAutomaticThroughProfile())
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_lastError))
        {
            _lastError = "MSI Afterburner Bridge konnte die automatische Lüftersteuerung nicht wiederherstellen.";
        }

        return false;
    }

    /// <summary>
    /// Fails with 0 and automatic when the mapping or a fan entry is missing. Otherwise raw speeds
    /// above 100 are clamped, so a raw 130 reports 100.
    /// </summary>
    public static bool TryReadFanState(out int percent, out bool isAutomatic)
    {
        percent = 0;
        isAutomatic = true;

        if (!TryReadRawFanState(out var rawSpeed, out var rawFlags))
        {
            return false;
        }

        percent = (int)Math.Clamp(rawSpeed, 0u, 100u);
        isAutomatic = (rawFlags & FanAutoFlag) == FanAutoFlag;
        return true;
    }

    /// <summary>
    /// Passes startIfMissing, so a stopped process is launched and the mapping is waited for.
    /// </summary>
    private static bool TrySetFanPercentThroughSharedMemory(int percent)
    {
        if (!TryOpenControlMemory(startIfMissing: true, out var memory))
        {
            _lastError = "MSI Afterburner Control Shared Memory ist nicht verfügbar.";
            return false;
        }

        if (memory is null)
        {
            _lastError = "MSI Afterburner Control Shared Memory konnte nicht geöffnet werden.";
            return false;
        }

        // The view and mapping are closed before WaitForCommandCompletion runs, because each poll
        // opens the mapping anew.
        using (memory)
        using (var accessor = memory.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite))
        {
            // False here means the mutex was not obtained, the header or entry was unusable, or
            // the write threw.
            var wrote = WithAfterburnerMutex(() => TryWriteManualFanPercent(accessor, percent), false);
            if (!wrote)
            {
                _lastError = "MSI Afterburner Shared-Memory-Schreibzugriff wurde blockiert.";
                return false;
            }
        }

        // Success needs both the command to be consumed and the readback to show manual mode at
        // the requested speed.
        return WaitForCommandCompletion() && IsManualFanPercentActive(percent);
    }

    private static bool TryRestoreAutomaticThroughSharedMemory()
    {
        if (!TryOpenControlMemory(startIfMissing: false, out var memory))
        {
            _lastError = "MSI Afterburner Control Shared Memory ist nicht verfügbar.";
            return false;
        }

        if (memory is null)
        {
            _lastError = "MSI Afterburner Control Shared Memory konnte nicht geöffnet werden.";
            return false;
        }

        using (memory)
        using (var accessor = memory.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite))
        {
            var wrote = WithAfterburnerMutex(() => TryWriteAutomaticFanControl(accessor), false);
            if (!wrote)
            {
                _lastError = "MSI Afterburner Shared-Memory-Restore wurde blockiert.";
                return false;
            }
        }

        // Only command completion is checked on this path; automatic mode is not read back here,
        // unlike the profile path.
        return WaitForCommandCompletion();
    }

    private static bool TrySetFanPercentThroughProfile(int percent)
    {
        return TryApplyFanProfile(manual: true, percent);
    }

    private static bool TryRestoreAutomaticThroughProfile()
    {
        return TryApplyFanProfile(manual: false, 0);
    }

    /// <summary>
    /// Writes to the entry chosen by TryGetFanEntryOffset and runs inside WithAfterburnerMutex.
    /// </summary>
    private static bool TryWriteManualFanPercent(MemoryMappedViewAccessor accessor, int percent)
    {
        if (!TryGetFanEntryOffset(accessor, out var entryOffset))
        {
            _lastError = "MSI Afterburner meldet keinen schreibbaren GPU-Lüftereintrag.";
            return false;
        }

        var minimum = SafeReadUInt32(accessor, entryOffset + EntryFanSpeedMinOffset);
        var maximum = SafeReadUInt32(accessor, entryOffset + EntryFanSpeedMaxOffset);
        // A maximum of 0 or above 100 is replaced by 100.
        if (maximum is 0 or > 100)
        {
            maximum = 100;
        }

        // An inconsistent minimum falls back to 0; e.g. min 30 with max 20 gives a range of 0..20.
        if (minimum > maximum || minimum > 100)
        {
            minimum = 0;
        }

        // Example: min 30, max 100 and a request of 20 writes 30.
        var value = (uint)Math.Clamp(percent, (int)minimum, (int)maximum);
        accessor.Write(entryOffset + EntryFanSpeedCurOffset, value);
        // Fan flags of 0 clear the automatic bit, which selects manual control.
        accessor.Write(entryOffset + EntryFanFlagsCurOffset, 0u);
        // The command word is written last, after the values it asks the process to apply.
        accessor.Write(HeaderCommandOffset, FlushCommand);
        return true;
    }

    /// <summary>
    /// Runs inside WithAfterburnerMutex, like the manual write.
    /// </summary>
    private static bool TryWriteAutomaticFanControl(MemoryMappedViewAccessor accessor)
    {
        if (!TryGetFanEntryOffset(accessor, out var entryOffset))
        {
            _lastError = "MSI Afterburner meldet keinen schreibbaren GPU-Lüftereintrag.";
            return false;
        }

        // Restores the entry's stored default speed and forces the automatic bit on, even if the
        // default flags lack it.
        var defaultSpeed = SafeReadUInt32(accessor, entryOffset + EntryFanSpeedDefOffset);
        var defaultFlags = SafeReadUInt32(accessor, entryOffset + EntryFanFlagsDefOffset);
        accessor.Write(entryOffset + EntryFanSpeedCurOffset, defaultSpeed);
        accessor.Write(entryOffset + EntryFanFlagsCurOffset, defaultFlags | FanAutoFlag);
        accessor.Write(HeaderCommandOffset, FlushCommand);
        return true;
    }

    /// <summary>
    /// Accepts a readback within 3 of the target: for 50, a readback of 47 to 53 passes and 54
    /// fails.
    /// </summary>
    private static bool IsManualFanPercentActive(int percent)
    {
        if (!TryReadRawFanState(out var rawSpeed, out var rawFlags))
        {
            _lastError = "MSI Afterburner liefert keinen verifizierbaren Lüfter-Readback.";
            return false;
        }

        if ((rawFlags & FanAutoFlag) != 0)
        {
            _lastError = "MSI Afterburner hat den Lüftermodus nicht auf manuell umgeschaltet.";
            return false;
        }

        if (Math.Abs((int)rawSpeed - percent) > 3)
        {
            _lastError = $"MSI Afterburner Readback passt nicht zum Sollwert. Soll {percent} %, Ist {rawSpeed} %.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Used as the restore predicate on the profile path; only the automatic bit is checked, not
    /// the speed.
    /// </summary>
    private static bool IsAutomaticFanControlActive()
    {
        return TryReadRawFanState(out _, out var rawFlags) && (rawFlags & FanAutoFlag) == FanAutoFlag;
    }

    /// <summary>
    /// Opens the mapping read-only without starting the process. The lambda fills locals because C#
    /// lambdas cannot capture out parameters; the locals are copied out after the mutex call.
    /// </summary>
    private static bool TryReadRawFanState(out uint speed, out uint flags)
    {
        var readSpeed = 0u;
        var readFlags = 0u;

        if (!TryOpenControlMemory(startIfMissing: false, out var memory) || memory is null)
        {
            speed = 0;
            flags = 0;
            _lastError = "MSI Afterburner Control Shared Memory ist nicht verfügbar.";
            return false;
        }

        using (memory)
        using (var accessor = memory.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
        {
            var readSucceeded = WithAfterburnerMutex(() =>
            {
                if (!TryGetFanEntryOffset(accessor, out var entryOffset))
                {
                    return false;
                }

                readSpeed = SafeReadUInt32(accessor, entryOffset + EntryFanSpeedCurOffset);
                readFlags = SafeReadUInt32(accessor, entryOffset + EntryFanFlagsCurOffset);
                return true;
            }, false);

            speed = readSpeed;
            flags = readFlags;
            return readSucceeded;
        }
    }

    /// <summary>
    /// Prefers the header's master GPU index, then scans the other indices in order and returns the
    /// first entry whose flags carry FanSpeedFlag. Example: with count 3 and master 1, it checks 1,
    /// then 0, then 2.
    /// </summary>
    private static bool TryGetFanEntryOffset(MemoryMappedViewAccessor accessor, out long entryOffset)
    {
        entryOffset = 0;
        if (!TryReadHeader(accessor, out var headerSize, out var gpuCount, out var gpuEntrySize, out var masterGpu))
        {
            return false;
        }

        if (TryGetEntryOffset(accessor, headerSize, gpuEntrySize, gpuCount, masterGpu, out entryOffset))
        {
            return true;
        }

        for (uint gpuIndex = 0; gpuIndex < gpuCount; gpuIndex++)
        {
            if (gpuIndex == masterGpu)
            {
                continue;
            }

            if (TryGetEntryOffset(accessor, headerSize, gpuEntrySize, gpuCount, gpuIndex, out entryOffset))
            {
                return true;
            }
        }

        entryOffset = 0;
        return false;
    }

    /// <summary>
    /// The offset is headerSize + index * entrySize, computed in long. Example: header 32, entry
    /// size 256 and index 2 give 544, which is accepted only if 544 + 0x48 + 4 fits in the view. An
    /// index at or above the count is rejected, which also drops an out-of-range master index.
    /// </summary>
    private static bool TryGetEntryOffset(
        MemoryMappedViewAccessor accessor,
        uint headerSize,
        uint gpuEntrySize,
        uint gpuCount,
        uint gpuIndex,
        out long entryOffset)
    {
        entryOffset = headerSize + (long)gpuIndex * gpuEntrySize;
        if (gpuIndex >= gpuCount ||
            entryOffset < 0 ||
            entryOffset + EntryFanFlagsDefOffset + sizeof(uint) > accessor.Capacity)
        {
            entryOffset = 0;
            return false;
        }

        var flags = SafeReadUInt32(accessor, entryOffset + EntryFlagsOffset);
        return (flags & FanSpeedFlag) == FanSpeedFlag;
    }

    /// <summary>
    /// The view must hold the header through the command field (0x20 + 4 = 36 bytes) and the
    /// signature must match. The header size and GPU count must be nonzero, each entry must be
    /// larger than the last field read, and the whole GPU table must fit.
    /// </summary>
    private static bool TryReadHeader(
        MemoryMappedViewAccessor accessor,
        out uint headerSize,
        out uint gpuCount,
        out uint gpuEntrySize,
        out uint masterGpu)
    {
        headerSize = 0;
        gpuCount = 0;
        gpuEntrySize = 0;
        masterGpu = 0;

        if (accessor.Capacity < 36)
        {
            return false;
        }

        var signature = SafeReadUInt32(accessor, HeaderSignatureOffset);
        if (signature is not (MacmSignature or MacmSignatureBytes))
        {
            return false;
        }

        headerSize = SafeReadUInt32(accessor, HeaderSizeOffset);
        gpuCount = SafeReadUInt32(accessor, HeaderGpuCountOffset);
        gpuEntrySize = SafeReadUInt32(accessor, HeaderGpuEntrySizeOffset);
        masterGpu = SafeReadUInt32(accessor, HeaderMasterGpuOffset);

        if (headerSize == 0 || gpuCount == 0 || gpuEntrySize <= EntryFanFlagsDefOffset)
        {
            return false;
        }

        // Computed in ulong so a large count times entry size cannot wrap. Example: header 32 with
        // 2 entries of 256 needs a capacity of at least 544.
        return headerSize + ((ulong)gpuCount * gpuEntrySize) <= (ulong)accessor.Capacity;
    }

    /// <summary>
    /// Returns the current command word. It returns uint.MaxValue when the mapping cannot be
    /// opened, the signature does not match, or the mutex is not obtained.
    /// </summary>
    private static uint PollCommand()
    {
        if (!TryOpenControlMemory(startIfMissing: false, out var memory))
        {
            _lastError = "MSI Afterburner Control Shared Memory ist nicht verfügbar.";
            return uint.MaxValue;
        }

        if (memory is null)
        {
            _lastError = "MSI Afterburner Control Shared Memory konnte nicht geöffnet werden.";
            return uint.MaxValue;
        }

        using (memory)
        using (var accessor = memory.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
        {
            return WithAfterburnerMutex(() =>
            {
                var signature = SafeReadUInt32(accessor, HeaderSignatureOffset);
                if (signature is not (MacmSignature or MacmSignatureBytes))
                {
                    return uint.MaxValue;
                }

                return SafeReadUInt32(accessor, HeaderCommandOffset);
            }, uint.MaxValue);
        }
    }

    /// <summary>
    /// Posts the notification, then polls about every 100 ms for up to 5 seconds, roughly 50 polls.
    /// A value of 0 means applied, uint.MaxValue aborts at once, and any other value keeps waiting.
    /// </summary>
    private static bool WaitForCommandCompletion()
    {
        SendCommandNotification();
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(5))
        {
            var command = PollCommand();
            if (command == 0)
            {
                return true;
            }

            if (command == uint.MaxValue)
            {
                _lastError = "MSI Afterburner hat den Apply-Befehl nicht angenommen.";
                return false;
            }

            Thread.Sleep(100);
        }

        _lastError = "MSI Afterburner Apply-Befehl hat das Zeitlimit überschritten.";
        return false;
    }

    /// <summary>
    /// With startIfMissing it makes up to 25 attempts 100 ms apart and launches the process after
    /// the first failure, waiting about 2.5 seconds for the mapping. Without it there is one
    /// attempt and no sleep. Any open error counts as missing, and true always comes with a mapping
    /// the caller must dispose.
    /// </summary>
    private static bool TryOpenControlMemory(bool startIfMissing, out MemoryMappedFile? memory)
    {
        memory = null;
        for (var attempt = 0; attempt < (startIfMissing ? 25 : 1); attempt++)
        {
            try
            {
                memory = MemoryMappedFile.OpenExisting(MappingName, MemoryMappedFileRights.ReadWrite);
                return true;
            }
            catch
            {
                memory = null;
            }

            if (attempt == 0 && startIfMissing)
            {
                StartAfterburnerIfInstalled();
            }

            if (startIfMissing)
            {
                Thread.Sleep(100);
            }
        }

        return false;
    }

    /// <summary>
    /// Runs action while holding the named global mutex, waiting up to 2 seconds. A timeout, an
    /// abandoned mutex, or any exception, including one thrown by action, yields failureValue. The
    /// finally releases ownership before the outer catch runs.
    /// </summary>
    private static T WithAfterburnerMutex<T>(Func<T> action, T failureValue)
    {
        try
        {
            using var mutex = new Mutex(false, AccessMutexName);
            bool owns;
            try
            {
                owns = mutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // The throwing wait still grants ownership, so it is released before failing.
                mutex.ReleaseMutex();
                return failureValue;
            }

            if (!owns)
            {
                return failureValue;
            }

            try
            {
                return action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        catch
        {
            return failureValue;
        }
    }

    /// <summary>
    /// Returns true without launching when a process with that name is already running; a missing
    /// install or a failed start only sets _lastError.
    /// </summary>
    private static bool StartAfterburnerIfInstalled()
    {
        try
        {
            if (Process.GetProcessesByName(AfterburnerProcessName).Any())
            {
                return true;
            }

            var executablePath = GetAfterburnerExecutablePath();
            if (executablePath is null)
            {
                _lastError = "MSI Afterburner ist nicht installiert oder nicht auffindbar.";
                return false;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = "-m",
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            _lastError = "MSI Afterburner konnte nicht gestartet werden.";
            return false;
        }
    }

    /// <summary>
    /// Captures the profile file, writes a temporary slot, launches the executable to load that
    /// slot, and polls the shared-memory readback for up to 5 seconds. The finally writes the
    /// captured lines back whether or not the apply succeeded.
    /// </summary>
    private static bool TryApplyFanProfile(bool manual, int percent)
    {
        try
        {
            var executablePath = GetAfterburnerExecutablePath();
            var profilePath = GetAfterburnerGpuProfilePath(executablePath);
            if (executablePath is null || profilePath is null)
            {
                _lastError = "MSI Afterburner Profilpfad ist nicht verfügbar.";
                return false;
            }

            // A missing file is treated as empty, so the temporary profile then holds only the
            // written section.
            var originalLines = File.Exists(profilePath) ? File.ReadAllLines(profilePath) : [];

            try
            {
                WriteTemporaryFanProfile(profilePath, originalLines, manual, percent);
                if (!StartAfterburnerProfile(executablePath))
                {
                    _lastError = "MSI Afterburner Profil konnte nicht angewendet werden.";
                    return false;
                }

                // Verification reads through the shared-memory mapping, so this path also needs
                // the mapping to exist.
                return manual
                    ? WaitForFanState(() => IsManualFanPercentActive(percent))
                    : WaitForFanState(IsAutomaticFanControlActive);
            }
            finally
            {
                TryRestoreProfileFile(profilePath, originalLines);
            }
        }
        catch
        {
            // Keeps a reason that an earlier step set before the exception.
            if (string.IsNullOrWhiteSpace(_lastError))
            {
                _lastError = "MSI Afterburner Profil-Fallback ist fehlgeschlagen.";
            }
            return false;
        }
    }

    /// <summary>
    /// Chooses among VEN_*.cfg files in the Profiles folder beside the executable. Names containing
    /// VEN_1002 sort first, then the most recently written. Returns null when there is no
    /// executable, folder or matching file.
    /// </summary>
    private static string? GetAfterburnerGpuProfilePath(string? executablePath)
    {
        if (executablePath is null)
        {
            return null;
        }

        var profilesPath = Path.Combine(Path.GetDirectoryName(executablePath) ?? string.Empty, "Profiles");
        if (!Directory.Exists(profilesPath))
        {
            return null;
        }

        return Directory.EnumerateFiles(profilesPath, "VEN_*.cfg")
            .OrderByDescending(path => Path.GetFileName(path).Contains("VEN_1002", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Edits a copy of the captured lines in memory and writes the whole file once.
    /// </summary>
    private static void WriteTemporaryFanProfile(
        string profilePath,
        string[] originalLines,
        bool manual,
        int percent)
    {
        var lines = originalLines.ToList();
        var profileSection = $"Profile{ZalberioProfileSlot}";
        EnsureSection(lines, profileSection);

        // Clock, power and curve keys are written empty and only the fan keys carry values;
        // FanSpeed is left empty in automatic mode.
        SetIniValue(lines, profileSection, "Format", "2");
        SetIniValue(lines, profileSection, "PowerLimit", string.Empty);
        SetIniValue(lines, profileSection, "CoreClk", string.Empty);
        SetIniValue(lines, profileSection, "VFCurve", string.Empty);
        SetIniValue(lines, profileSection, "MemClk", string.Empty);
        SetIniValue(lines, profileSection, "FanMode", manual ? "1" : "0");
        SetIniValue(
            lines,
            profileSection,
            "FanSpeed",
            manual ? Math.Clamp(percent, 0, 100).ToString(CultureInfo.InvariantCulture) : string.Empty);

        File.WriteAllLines(profilePath, lines);
    }

    /// <summary>
    /// Reports only whether the launch threw; whether the slot was applied is checked afterwards by
    /// readback.
    /// </summary>
    private static bool StartAfterburnerProfile(string executablePath)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = $"-profile{ZalberioProfileSlot}",
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls the predicate every 200 ms for up to 5 seconds, about 25 checks; the predicate may set
    /// _lastError on each miss.
    /// </summary>
    private static bool WaitForFanState(Func<bool> predicate)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(5))
        {
            if (predicate())
            {
                return true;
            }

            Thread.Sleep(200);
        }

        return false;
    }

    /// <summary>
    /// Write errors are swallowed so they cannot replace the apply result or the reason already
    /// recorded.
    /// </summary>
    private static void TryRestoreProfileFile(string profilePath, string[] originalLines)
    {
        try
        {
            File.WriteAllLines(profilePath, originalLines);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends the header at the end, preceded by a blank line unless the list is empty.
    /// </summary>
    private static void EnsureSection(ICollection<string> lines, string sectionName)
    {
        if (FindSectionStart(lines, sectionName) >= 0)
        {
            return;
        }

        if (lines.Count > 0)
        {
            lines.Add(string.Empty);
        }

        lines.Add($"[{sectionName}]");
    }

    /// <summary>
    /// Replaces the first key=value line in the section, matching the trimmed text before the first
    /// '=' case-insensitively. If none matches, it inserts a new line just before the next section
    /// header or at the end. Example: for [Profile5], FanMode=0, [Profile6], setting FanSpeed
    /// inserts at index 2. Lines with no '=' or starting with '=' are skipped.
    /// </summary>
    private static void SetIniValue(IList<string> lines, string sectionName, string key, string value)
    {
        var sectionStart = FindSectionStart(lines, sectionName);
        if (sectionStart < 0)
        {
            // Adds a bare header with no blank line; WriteTemporaryFanProfile calls EnsureSection
            // first, so its calls find the section.
            lines.Add($"[{sectionName}]");
            sectionStart = lines.Count - 1;
        }

        var sectionEnd = lines.Count;
        for (var index = sectionStart + 1; index < lines.Count; index++)
        {
            if (lines[index].TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                sectionEnd = index;
                break;
            }

            var separator = lines[index].IndexOf('=');
            if (separator <= 0 || !lines[index][..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            lines[index] = $"{key}={value}";
            return;
        }

        lines.Insert(sectionEnd, $"{key}={value}");
    }

    /// <summary>
    /// Returns the index of the first line whose trimmed text equals [name], compared
    /// case-insensitively, or -1.
    /// </summary>
    private static int FindSectionStart(IEnumerable<string> lines, string sectionName)
    {
        var needle = $"[{sectionName}]";
        var index = 0;
        foreach (var line in lines)
        {
            if (line.Trim().Equals(needle, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }

            index++;
        }

        return -1;
    }

    /// <summary>
    /// Reads the InstallPath value under HKLM in the 32-bit view, then the 64-bit view, ignoring
    /// registry errors. It then falls back to the install folder under the x86 Program Files
    /// directory.
    /// </summary>
    private static string? GetAfterburnerExecutablePath()
    {
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            try
            {
                using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = localMachine.OpenSubKey(@"Software\MSI\Afterburner");
                var path = BuildExecutablePath(key?.GetValue("InstallPath") as string);
                if (path is not null)
                {
                    return path;
                }
            }
            catch
            {
            }
        }

        return BuildExecutablePath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "MSI Afterburner"));
    }

    /// <summary>
    /// Accepts either a folder, to which the executable name is appended, or a full .exe path;
    /// returns a path only if that file exists.
    /// </summary>
    private static string? BuildExecutablePath(string? installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            return null;
        }

        var executablePath = installPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? installPath
            : Path.Combine(installPath, "MSIAfterburner.exe");

        return File.Exists(executablePath) ? executablePath : null;
    }

    /// <summary>
    /// Out-of-range reads return 0 instead of throwing, so a truncated view shows up as zero
    /// fields.
    /// </summary>
    private static uint SafeReadUInt32(MemoryMappedViewAccessor accessor, long offset)
    {
        if (offset < 0 || offset + sizeof(uint) > accessor.Capacity)
        {
            return 0;
        }

        return accessor.ReadUInt32(offset);
    }

    /// <summary>
    /// Posts the message, without waiting, to every top-level window, then to the window with the
    /// exact title, then to each matching process's main window, so a process may receive it more
    /// than once. Per-process errors, such as a process that has exited, are skipped.
    /// </summary>
    private static void SendCommandNotification()
    {
        if (CommandNotificationMessage == 0)
        {
            return;
        }

        PostMessage(HwndBroadcast, CommandNotificationMessage, nuint.Zero, IntPtr.Zero);

        var afterburnerWindow = FindWindow(null, AfterburnerWindowTitle);
        if (afterburnerWindow != IntPtr.Zero)
        {
            PostMessage(afterburnerWindow, CommandNotificationMessage, nuint.Zero, IntPtr.Zero);
        }

        foreach (var process in Process.GetProcessesByName(AfterburnerProcessName))
        {
            try
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    PostMessage(process.MainWindowHandle, CommandNotificationMessage, nuint.Zero, IntPtr.Zero);
                }
            }
            catch
            {
            }
        }
    }
}
