/*
 * Drives an AMD graphics card's fan speed through the native ADL library, which it reaches through
 * up to six driver interfaces of different ages. TryCreate builds an instance, and Initialize
 * opens an ADL2 context and a legacy ADL session. It then records, as flags, which fan interfaces
 * work for the first adapter index that has any; when none does, it falls back to index 0 with
 * every interface whose exports exist. SetFanPercent writes through the first recorded interface
 * that succeeds, and TryGetFanPercent reads in its own order. RestoreAutomatic and Dispose undo
 * every recorded interface. A per-name export cache and the Overdrive8 fan snapshots are static,
 * each guarded by its own lock, and so are shared by all instances in the process.
 */
using System.Runtime.InteropServices;

namespace RenlaTo.Services.Diagnostics.Gpu;

/// <summary>
/// Optional AMD ADL fan controller.
/// By default it restores automatic fan control on dispose, so the app does not leave the card in an artificial profile.
/// </summary>
internal sealed class AmdAdlFanController : IDisposable
{
    /// <summary>
    /// Reports a single fan for the whole card. It is 1 whenever an adapter was recorded and 0
    /// otherwise; per-fan counts are never queried.
    /// </summary>
    public int FanCount => _adapters.Count > 0 ? 1 : 0;

    /// <summary>
    /// Every native result is compared against this value, and any other return code counts as
    /// failure.
    /// </summary>
    private const int AdlOk = 0;
    /// <summary>
    /// The legacy Overdrive5 calls address thermal controller 0 only.
    /// </summary>
    private const int ThermalControllerIndex = 0;
    /// <summary>
    /// Written into the Overdrive5 speed struct on both reads and writes, so the driver works in
    /// percent rather than RPM.
    /// </summary>
    private const int FanSpeedTypePercent = 1;
    /// <summary>
    /// Marks an Overdrive5 write as a user-set speed.
    /// </summary>
    private const int UserDefinedSpeedFlag = 1;
    /// <summary>
    /// Caps the adapter count reported by ADL, and is also the count of indices probed blindly when
    /// no count is available.
    /// </summary>
    private const int MaxAdapterProbeCount = 16;

    /// <summary>
    /// Values written into AdlOdnFanControl.Mode. Readers treat the manual value as the only mode
    /// in which a speed of 0 is a real reading.
    /// </summary>
    private const int OdnControlTypeAuto = 2;
    private const int OdnControlTypeManual = 3;
    private const int OdnFanSpeedTypePercent = 1;

    /// <summary>
    /// Selects percent units in the Overdrive6 speed struct used by both the ADL2 and legacy
    /// setters.
    /// </summary>
    private const int Od6FanSpeedTypePercent = 1;
    private const int Od6FanSpeedPercentWrite = 2;

    /// <summary>
    /// The adapter index used when no probed adapter passes a capability check.
    /// </summary>
    private const int FallbackAdapterIndex = 0;
    /// <summary>
    /// Length of every Overdrive8 settings array. It must match the ByValArray SizeConst below, and
    /// every feature id must be below it.
    /// </summary>
    private const int Od8Count = 77;
    /// <summary>
    /// Overdrive8 feature ids. Each one is used directly as an index into the init, current and set
    /// arrays.
    /// </summary>
    private const int Od8FanMinSpeed = 10;
    private const int Od8FanZeroRpmControl = 15;
    private const int Od8FanCurveTemperature1 = 19;
    private const int Od8FanCurveSpeed1 = 20;
    private const int Od8FanCurveTemperature2 = 21;
    private const int Od8FanCurveSpeed2 = 22;
    private const int Od8FanCurveTemperature3 = 23;
    private const int Od8FanCurveSpeed3 = 24;
    private const int Od8FanCurveTemperature4 = 25;
    private const int Od8FanCurveSpeed4 = 26;
    private const int Od8FanCurveTemperature5 = 27;
    private const int Od8FanCurveSpeed5 = 28;

    /// <summary>
    /// Signature of the allocator ADL calls for its own buffers; it uses the same Cdecl convention
    /// as the imports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr AdlMemoryAllocCallback(int size);

    /// <summary>
    /// Overdrive5 fan range block. Size must be set to the marshalled size before the call, and the
    /// sequential field order must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AdlFanSpeedInfo
    {
        public int Size;
        public int Flags;
        public int MinPercent;
        public int MaxPercent;
        public int MinRpm;
        public int MaxRpm;
    }

    /// <summary>
    /// Overdrive5 speed block for both reads and writes. SpeedType chooses the unit the driver uses
    /// for FanSpeed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AdlFanSpeedValue
    {
        public int Size;
        public int SpeedType;
        public int FanSpeed;
        public int Flags;
    }

    /// <summary>
    /// Overdrive6 thermal controller capabilities. Only Capabilities bit 0x02 and FanMaxPercent are
    /// inspected by the support checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd6ThermalControllerCaps
    {
        public int Capabilities;
        public int FanMinPercent;
        public int FanMaxPercent;
        public int FanMinRpm;
        public int FanMaxRpm;
        public int ExtValue;
        public int ExtMask;
    }

    /// <summary>
    /// Overdrive6 speed request. Unlike the Overdrive5 struct it carries no size field, and its Ext
    /// fields are left at zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd6FanSpeedValue
    {
        public int SpeedType;
        public int FanSpeed;
        public int ExtValue;
        public int ExtMask;
    }

    /// <summary>
    /// One layout serves both the CustomFan and the OverdriveN calls, so the manual and automatic
    /// helpers work for either.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOdnFanControl
    {
        public int Mode;
        public int FanControlMode;
        public int CurrentFanSpeedMode;
        public int CurrentFanSpeed;
        public int TargetFanSpeed;
        public int TargetTemperature;
        public int MinPerformanceClock;
        public int MinFanLimit;
    }

    /// <summary>
    /// Per-feature ranges from the driver. The settings array is marshalled inline with exactly
    /// Od8Count entries, so it must be allocated through CreateOd8InitSetting.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd8InitSetting
    {
        public int Count;
        public int Overdrive8Capabilities;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Od8Count)]
        public AdlOd8SingleInitSetting[] Settings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd8SingleInitSetting
    {
        public int FeatureId;
        public int MinValue;
        public int MaxValue;
        public int DefaultValue;
    }

    /// <summary>
    /// One int per Overdrive8 feature id, indexed by the id constants above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd8CurrentSetting
    {
        public int Count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Od8Count)]
        public int[] Settings;
    }

    /// <summary>
    /// Write request for Overdrive8. Each entry either asks to apply Value, asks for a reset, or,
    /// when left zeroed, leaves that feature alone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd8SetSetting
    {
        public int Count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Od8Count)]
        public AdlOd8SingleSetSetting[] Settings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOd8SingleSetSetting
    {
        public int Value;
        public int Requested;
        public int Reset;
    }

    /// <summary>
    /// Pairs an adapter index with the set of fan interfaces found usable for it.
    /// </summary>
    private readonly record struct AdlFanAdapter(int AdapterIndex, FanControlPath Paths);

    /// <summary>
    /// Bits follow the newest-first order in which TrySetFanPercent and TryRestoreAutomatic walk
    /// them.
    /// </summary>
    [Flags]
    private enum FanControlPath
    {
        None = 0,
        Adl2Overdrive8 = 1 << 0,
        Adl2CustomFan = 1 << 1,
        Adl2OverdriveN = 1 << 2,
        Adl2Overdrive6 = 1 << 3,
        LegacyOverdrive6 = 1 << 4,
        LegacyOverdrive5 = 1 << 5
    }

    /// <summary>
    /// A static field keeps the delegate reachable for as long as the type lives; a delegate built
    /// inline per call could be collected while native code still holds its pointer.
    /// </summary>
    private static readonly AdlMemoryAllocCallback MemoryAllocCallback = Marshal.AllocHGlobal;
    /// <summary>
    /// Serialises both the lookups in and the writes to the export cache below.
    /// </summary>
    private static readonly object ExportSyncRoot = new();
    /// <summary>
    /// Export name to found or not found, compared ordinally. Names come from nameof on the
    /// imports, so they match the EntryPoint strings.
    /// </summary>
    private static readonly Dictionary<string, bool> ExportAvailability = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards OriginalOd8FanSettings, because several controller instances may write or restore at
    /// the same time.
    /// </summary>
    private static readonly object Od8StateSyncRoot = new();
    /// <summary>
    /// Adapter index to a copy of the full current Overdrive8 array, taken just before this process
    /// first changes that adapter's curve.
    /// </summary>
    private static readonly Dictionary<int, int[]> OriginalOd8FanSettings = [];
    /// <summary>
    /// Parallel to Od8FanSpeedIds: position i pairs the temperature of curve point i with its
    /// speed.
    /// </summary>
    private static readonly int[] Od8FanTemperatureIds =
    [
        Od8FanCurveTemperature1,
        Od8FanCurveTemperature2,
        Od8FanCurveTemperature3,
        Od8FanCurveTemperature4,
        Od8FanCurveTemperature5
    ];
    private static readonly int[] Od8FanSpeedIds =
    [
        Od8FanCurveSpeed1,
        Od8FanCurveSpeed2,
        Od8FanCurveSpeed3,
        Od8FanCurveSpeed4,
        Od8FanCurveSpeed5
    ];
    /// <summary>
    /// Used for any curve point whose current temperature is not positive, before clamping to the
    /// card's range.
    /// </summary>
    private static readonly int[] DefaultFanCurveTemperatures = [30, 45, 60, 75, 90];

    /// <summary>
    /// Holds at most one entry after Initialize, and it is empty only on the failure path.
    /// </summary>
    private readonly List<AdlFanAdapter> _adapters = [];
    /// <summary>
    /// Read only by Dispose. RestoreAutomatic can still be called explicitly when this is false.
    /// </summary>
    private readonly bool _restoreOnDispose;

    /// <summary>
    /// Handle returned by ADL2_Main_Control_Create and passed to every ADL2 call; it is IntPtr.Zero
    /// whenever no ADL2 context is open.
    /// </summary>
    private IntPtr _adl2Context;
    /// <summary>
    /// Gates all ADL2 probes and fallback paths, and tells Dispose whether to destroy the context.
    /// </summary>
    private bool _adl2Initialized;
    /// <summary>
    /// Tells Dispose whether ADL_Main_Control_Destroy must be called.
    /// </summary>
    private bool _legacyInitialized;
    private bool _disposed;

    /// <summary>
    /// These imports bind on first call. A missing export surfaces as an exception at the call,
    /// which is why calls are preceded by HasAdlExport or wrapped in try/catch.
    /// </summary>
    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Main_Control_Create", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Main_Control_Create(AdlMemoryAllocCallback callback, int enumConnectedAdapters, out IntPtr context);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Main_Control_Destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Main_Control_Destroy(IntPtr context);

    /// <summary>
    /// The legacy API keeps process-wide state and takes no context, so its calls carry only the
    /// adapter index.
    /// </summary>
    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Main_Control_Create", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Main_Control_Create(AdlMemoryAllocCallback callback, int enumConnectedAdapters);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Main_Control_Destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Main_Control_Destroy();

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Adapter_NumberOfAdapters_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Adapter_NumberOfAdapters_Get(IntPtr context, out int numberOfAdapters);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Adapter_NumberOfAdapters_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Adapter_NumberOfAdapters_Get(out int numberOfAdapters);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Overdrive8_Init_Setting_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Overdrive8_Init_Setting_Get(IntPtr context, int adapterIndex, ref AdlOd8InitSetting initSetting);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Overdrive8_Current_Setting_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Overdrive8_Current_Setting_Get(IntPtr context, int adapterIndex, ref AdlOd8CurrentSetting currentSetting);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Overdrive8_Setting_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Overdrive8_Setting_Set(IntPtr context, int adapterIndex, ref AdlOd8SetSetting setSetting, ref AdlOd8CurrentSetting currentSetting);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_CustomFan_Caps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_CustomFan_Caps(IntPtr context, int adapterIndex, out int supported);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_CustomFan_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_CustomFan_Get(IntPtr context, int adapterIndex, ref AdlOdnFanControl fanControl);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_CustomFan_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_CustomFan_Set(IntPtr context, int adapterIndex, ref AdlOdnFanControl fanControl);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_OverdriveN_FanControl_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_OverdriveN_FanControl_Get(IntPtr context, int adapterIndex, ref AdlOdnFanControl fanControl);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_OverdriveN_FanControl_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_OverdriveN_FanControl_Set(IntPtr context, int adapterIndex, ref AdlOdnFanControl fanControl);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Overdrive6_ThermalController_Caps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Overdrive6_ThermalController_Caps(IntPtr context, int adapterIndex, ref AdlOd6ThermalControllerCaps caps);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Overdrive6_FanSpeed_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Overdrive6_FanSpeed_Set(IntPtr context, int adapterIndex, ref AdlOd6FanSpeedValue fanSpeedValue);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Overdrive6_FanSpeed_Reset", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Overdrive6_FanSpeed_Reset(IntPtr context, int adapterIndex);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive6_ThermalController_Caps", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive6_ThermalController_Caps(int adapterIndex, ref AdlOd6ThermalControllerCaps caps);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive6_FanSpeed_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive6_FanSpeed_Set(int adapterIndex, ref AdlOd6FanSpeedValue fanSpeedValue);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive6_FanSpeed_Reset", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive6_FanSpeed_Reset(int adapterIndex);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive5_FanSpeedInfo_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive5_FanSpeedInfo_Get(int adapterIndex, int thermalControllerIndex, ref AdlFanSpeedInfo fanSpeedInfo);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive5_FanSpeed_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive5_FanSpeed_Set(int adapterIndex, int thermalControllerIndex, ref AdlFanSpeedValue fanSpeedValue);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive5_FanSpeed_Get", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive5_FanSpeed_Get(int adapterIndex, int thermalControllerIndex, ref AdlFanSpeedValue fanSpeedValue);

    [DllImport("atiadlxx.dll", EntryPoint = "ADL_Overdrive5_FanSpeedToDefault_Set", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL_Overdrive5_FanSpeedToDefault_Set(int adapterIndex, int thermalControllerIndex);

    /// <summary>
    /// Only records the dispose policy. All native work happens in Initialize, so that TryCreate
    /// can catch its failures.
    /// </summary>
    private AmdAdlFanController(bool restoreOnDispose)
    {
        _restoreOnDispose = restoreOnDispose;
    }

    /// <summary>
    /// Returns null instead of throwing when the library, ADL or any fan path is missing.
    /// </summary>
    public static AmdAdlFanController? TryCreate(bool restoreOnDispose = true)
    {
        // Ordinary cases such as a missing driver make Initialize return false; the catch covers
        // exceptions from native binding. Both end in null.
        try
        {
            AmdAdlFanController controller = new(restoreOnDispose);
            return controller.Initialize() ? controller : null;
        }
        catch
        {
            return null;
        }
    }

    public bool SetFanPercent(int percent)
    {
        // After Dispose, or with no adapter, every public call is a no-op returning false.
        if (_disposed || _adapters.Count == 0)
            return false;

        // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
        int clampedPercent = Math.Clamp(percent, 0, 100);
        // Combined with a non-short-circuit |=, so every adapter gets the write even after an
        // earlier one succeeded.
        bool changed = false;

        foreach (AdlFanAdapter adapter in _adapters)
            changed |= TrySetFanPercent(adapter, clampedPercent);

        // True when at least one adapter accepted the speed.
        return changed;
    }

    public bool TryGetFanPercent(out int percent)
    {
        // A false result therefore always leaves percent at 0.
        percent = 0;
        if (_disposed || _adapters.Count == 0)
            return false;

        foreach (AdlFanAdapter adapter in _adapters)
        {
            // Each per-adapter reader resets percent to 0 first, so a failed adapter never leaks a
            // partial value into the next attempt.
            if (TryGetFanPercent(adapter, out percent))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns nothing. Each restore swallows its own failure, and with no adapters the loop simply
    /// does nothing.
    /// </summary>
    public void RestoreAutomatic()
    {
        if (_disposed)
            return;

        foreach (AdlFanAdapter adapter in _adapters)
            TryRestoreAutomatic(adapter);
    }

    public void Dispose()
    {
        // A second Dispose does nothing, which also covers Initialize having already disposed on
        // failure.
        if (_disposed)
            return;

        // Restore runs before the ADL contexts are destroyed, because it needs them.
        if (_restoreOnDispose)
            RestoreAutomatic();

        // The context check guards against destroying a null handle if the flag and the field ever
        // disagree.
        if (_adl2Initialized && _adl2Context != IntPtr.Zero)
        {
            try
            {
                _ = ADL2_Main_Control_Destroy(_adl2Context);
            }
            catch
            {
                // Closing the driver must not block the application.
            }
        }

        if (_legacyInitialized)
        {
            try
            {
                _ = ADL_Main_Control_Destroy();
            }
            catch
            {
                // Legacy ADL may not have been initialised by the host application.
            }
        }

        // Clearing the handle and both flags, then setting _disposed, turns every later public
        // call into the early-exit path.
        _adl2Context = IntPtr.Zero;
        _adl2Initialized = false;
        _legacyInitialized = false;
        _disposed = true;
    }

    /// <summary>
    /// Returns false without touching ADL when not on Windows or when atiadlxx.dll cannot be
    /// loaded.
    /// </summary>
    private bool Initialize()
    {
        if (!OperatingSystem.IsWindows() || !HasAdlLibrary())
            return false;

        // The two APIs are opened independently, and either one alone is enough to continue. The
        // ADL2 probes and the ADL2 fallback paths additionally require _adl2Initialized.
        _adl2Initialized = TryInitializeAdl2();
        _legacyInitialized = TryInitializeLegacyAdl();

        if (!_adl2Initialized && !_legacyInitialized)
            return false;

        // The count is a bound on indices to try, not a list of valid ones; ProbeAdapter tolerates
        // indices the driver rejects.
        int adapterCount = GetAdapterCount();
        // Probing stops at the first adapter with any fan path, so at most one adapter is ever
        // controlled; FanCount relies on this.
        for (int adapterIndex = 0; adapterIndex < adapterCount; adapterIndex++)
        {
            // Collects every usable path for this index rather than the first one, so later writes
            // can fall through to older interfaces.
            FanControlPath paths = ProbeAdapter(adapterIndex);
            if (paths == FanControlPath.None)
                continue;

            _adapters.Add(new AdlFanAdapter(adapterIndex, paths));
            break;
        }

        // When no adapter passes the capability probes, adapter index 0 is used with every path
        // whose exports exist, without asking the card.
        if (_adapters.Count == 0)
        {
            // Unlike probing, this makes no call against the card, so a recorded path may still
            // fail at write time.
            FanControlPath paths = GetFallbackFanControlPaths();
            if (paths != FanControlPath.None)
                _adapters.Add(new AdlFanAdapter(FallbackAdapterIndex, paths));
        }

        if (_adapters.Count == 0)
        {
            // Dispose tears down whatever ADL contexts were created; with no adapters the restore
            // step has nothing to do.
            Dispose();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the context straight into the field through the out parameter; the catch clears it so
    /// Dispose never sees a stale handle.
    /// </summary>
    private bool TryInitializeAdl2()
    {
        if (!HasAdlExport(nameof(ADL2_Main_Control_Create)))
            return false;

        try
        {
            // 1 is passed as the connected-adapters argument. Success needs both an OK result and
            // a non-null context.
            return ADL2_Main_Control_Create(MemoryAllocCallback, 1, out _adl2Context) == AdlOk &&
                _adl2Context != IntPtr.Zero;
        }
        catch
        {
            _adl2Context = IntPtr.Zero;
            return false;
        }
    }

    /// <summary>
    /// Static because legacy ADL holds no per-instance handle; only the result is stored, in
    /// _legacyInitialized.
    /// </summary>
    private static bool TryInitializeLegacyAdl()
    {
        if (!HasAdlExport(nameof(ADL_Main_Control_Create)))
            return false;

        try
        {
            return ADL_Main_Control_Create(MemoryAllocCallback, 1) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private int GetAdapterCount()
    {
        try
        {
            // An ADL2 count is preferred, then legacy; both are capped at 16. When neither yields
            // a positive count, 16 indices are probed blindly.
            if (_adl2Initialized &&
                HasAdlExport(nameof(ADL2_Adapter_NumberOfAdapters_Get)) &&
                ADL2_Adapter_NumberOfAdapters_Get(_adl2Context, out int adl2Count) == AdlOk &&
                adl2Count > 0)
                return Math.Min(adl2Count, MaxAdapterProbeCount);
        }
        catch
        {
            // Legacy ADL is tried next.
        }

        try
        {
            if (_legacyInitialized &&
                HasAdlExport(nameof(ADL_Adapter_NumberOfAdapters_Get)) &&
                ADL_Adapter_NumberOfAdapters_Get(out int legacyCount) == AdlOk &&
                legacyCount > 0)
            {
                return Math.Min(legacyCount, MaxAdapterProbeCount);
            }
        }
        catch
        {
            // Falls back to probing adapter indices.
        }

        // Reached when both counts fail, throw or report zero or less. Probing then covers indices
        // 0 to 15.
        return MaxAdapterProbeCount;
    }

    /// <summary>
    /// Every check runs regardless of earlier results. Each check catches its own native
    /// exceptions, so a throwing interface only clears its own bit.
    /// </summary>
    private FanControlPath ProbeAdapter(int adapterIndex)
    {
        FanControlPath paths = FanControlPath.None;

        if (SupportsAdl2Overdrive8(adapterIndex))
            paths |= FanControlPath.Adl2Overdrive8;

        if (SupportsAdl2CustomFan(adapterIndex))
            paths |= FanControlPath.Adl2CustomFan;

        if (SupportsAdl2OverdriveN(adapterIndex))
            paths |= FanControlPath.Adl2OverdriveN;

        if (SupportsAdl2Overdrive6(adapterIndex))
            paths |= FanControlPath.Adl2Overdrive6;

        if (SupportsLegacyOverdrive6(adapterIndex))
            paths |= FanControlPath.LegacyOverdrive6;

        if (SupportsLegacyOverdrive5(adapterIndex))
            paths |= FanControlPath.LegacyOverdrive5;

        return paths;
    }

    /// <summary>
    /// Checks export names only. Overdrive8 here needs the Current_Setting_Get and Setting_Set
    /// exports but not Init_Setting_Get, and ADL2 Overdrive6 needs only its setter.
    /// </summary>
    private FanControlPath GetFallbackFanControlPaths()
    {
        FanControlPath paths = FanControlPath.None;

        if (_adl2Initialized)
        {
            if (HasAdlExport(nameof(ADL2_Overdrive8_Current_Setting_Get)) &&
                HasAdlExport(nameof(ADL2_Overdrive8_Setting_Set)))
            {
                paths |= FanControlPath.Adl2Overdrive8;
            }

            if (HasAdlExport(nameof(ADL2_CustomFan_Get)) &&
                HasAdlExport(nameof(ADL2_CustomFan_Set)))
            {
                paths |= FanControlPath.Adl2CustomFan;
            }

            if (HasAdlExport(nameof(ADL2_OverdriveN_FanControl_Get)) &&
                HasAdlExport(nameof(ADL2_OverdriveN_FanControl_Set)))
            {
                paths |= FanControlPath.Adl2OverdriveN;
            }

            if (HasAdlExport(nameof(ADL2_Overdrive6_FanSpeed_Set)))
                paths |= FanControlPath.Adl2Overdrive6;
        }

        if (_legacyInitialized)
        {
            if (HasAdlExport(nameof(ADL_Overdrive6_FanSpeed_Set)))
                paths |= FanControlPath.LegacyOverdrive6;

            if (HasAdlExport(nameof(ADL_Overdrive5_FanSpeed_Set)))
                paths |= FanControlPath.LegacyOverdrive5;
        }

        return paths;
    }

    private bool TrySetFanPercent(AdlFanAdapter adapter, int percent)
    {
        // Paths are tried newest first and the first success ends the attempt, so only one
        // interface writes the speed per call.
        if (adapter.Paths.HasFlag(FanControlPath.Adl2Overdrive8) &&
            TrySetAdl2Overdrive8(adapter.AdapterIndex, percent))
        {
            return true;
        }

        if (adapter.Paths.HasFlag(FanControlPath.Adl2CustomFan) &&
            TrySetAdl2CustomFan(adapter.AdapterIndex, percent))
        {
            return true;
        }

        if (adapter.Paths.HasFlag(FanControlPath.Adl2OverdriveN) &&
            TrySetAdl2OverdriveN(adapter.AdapterIndex, percent))
        {
            return true;
        }

        if (adapter.Paths.HasFlag(FanControlPath.Adl2Overdrive6) &&
            TrySetAdl2Overdrive6(adapter.AdapterIndex, percent))
        {
            return true;
        }

        if (adapter.Paths.HasFlag(FanControlPath.LegacyOverdrive6) &&
            TrySetLegacyOverdrive6(adapter.AdapterIndex, percent))
        {
            return true;
        }

        // Reaching here means every earlier path was absent or failed; the result depends only on
        // the oldest path.
        return adapter.Paths.HasFlag(FanControlPath.LegacyOverdrive5) &&
            TrySetLegacyOverdrive5(adapter.AdapterIndex, percent);
    }

    private bool TryGetFanPercent(AdlFanAdapter adapter, out int percent)
    {
        percent = 0;

        // Read order differs from the set order: the custom fan and OverdriveN reports are read
        // before the averaged OD8 curve, and Overdrive6 has no reader.
        if (adapter.Paths.HasFlag(FanControlPath.Adl2CustomFan) &&
            TryGetAdl2CustomFanPercent(adapter.AdapterIndex, out percent))
        {
            return true;
        }

        if (adapter.Paths.HasFlag(FanControlPath.Adl2OverdriveN) &&
            TryGetAdl2OverdriveNPercent(adapter.AdapterIndex, out percent))
        {
            return true;
        }

        if (adapter.Paths.HasFlag(FanControlPath.Adl2Overdrive8) &&
            TryGetAdl2Overdrive8Percent(adapter.AdapterIndex, out percent))
        {
            return true;
        }

        return adapter.Paths.HasFlag(FanControlPath.LegacyOverdrive5) &&
            TryGetLegacyOverdrive5Percent(adapter.AdapterIndex, out percent);
    }

    /// <summary>
    /// Restore runs every available path, not just the one that last succeeded, since which path
    /// wrote the speed is not tracked.
    /// </summary>
    private void TryRestoreAutomatic(AdlFanAdapter adapter)
    {
        // Restore results are ignored; one failing interface does not stop the others from being
        // reset.
        if (adapter.Paths.HasFlag(FanControlPath.Adl2Overdrive8))
            TryRestoreAdl2Overdrive8(adapter.AdapterIndex);

        if (adapter.Paths.HasFlag(FanControlPath.Adl2CustomFan))
            TryRestoreAdl2CustomFan(adapter.AdapterIndex);

        if (adapter.Paths.HasFlag(FanControlPath.Adl2OverdriveN))
            TryRestoreAdl2OverdriveN(adapter.AdapterIndex);

        if (adapter.Paths.HasFlag(FanControlPath.Adl2Overdrive6))
            TryRestoreAdl2Overdrive6(adapter.AdapterIndex);

        if (adapter.Paths.HasFlag(FanControlPath.LegacyOverdrive6))
            TryRestoreLegacyOverdrive6(adapter.AdapterIndex);

        if (adapter.Paths.HasFlag(FanControlPath.LegacyOverdrive5))
            TryRestoreLegacyOverdrive5(adapter.AdapterIndex);
    }

    /// <summary>
    /// Reads the current curve and reports the average of its speed points, since Overdrive8
    /// exposes no single fan speed.
    /// </summary>
    private bool TryGetAdl2Overdrive8Percent(int adapterIndex, out int percent)
    {
        percent = 0;

        try
        {
            AdlOd8CurrentSetting current = CreateOd8CurrentSetting();
            if (ADL2_Overdrive8_Current_Setting_Get(_adl2Context, adapterIndex, ref current) != AdlOk)
                return false;

            // Only speed points in 0 to 100 are averaged. Example: points 40, 40, 60, 60, 60 give
            // 52.
            int[] fanSpeeds = Od8FanSpeedIds
                .Select(id => GetOd8CurrentValue(current, id))
                .Where(value => value is >= 0 and <= 100)
                .ToArray();

            if (fanSpeeds.Length == 0)
                return false;

            // Math.Round uses round-half-to-even by default, so an average of 50.5 gives 50 and
            // 51.5 gives 52.
            percent = (int)Math.Round(fanSpeeds.Average());
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool TryGetAdl2CustomFanPercent(int adapterIndex, out int percent)
    {
        percent = 0;

        try
        {
            // The struct is zeroed before the call, so fields the driver does not fill read as 0.
            AdlOdnFanControl control = new();
            if (ADL2_CustomFan_Get(_adl2Context, adapterIndex, ref control) != AdlOk)
                return false;

            // Target speed is preferred; the current speed is used only when no target is set. A
            // reading of 0 is accepted only in manual mode, so auto mode reporting 0 counts as
            // unknown.
            percent = Math.Clamp(control.TargetFanSpeed > 0 ? control.TargetFanSpeed : control.CurrentFanSpeed, 0, 100);
            return percent > 0 || control.Mode == OdnControlTypeManual;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same target-then-current choice and the same manual-mode rule for 0 as the custom
    /// fan reader.
    /// </summary>
    private bool TryGetAdl2OverdriveNPercent(int adapterIndex, out int percent)
    {
        percent = 0;

        try
        {
            AdlOdnFanControl control = new();
            if (ADL2_OverdriveN_FanControl_Get(_adl2Context, adapterIndex, ref control) != AdlOk)
                return false;

            percent = Math.Clamp(control.TargetFanSpeed > 0 ? control.TargetFanSpeed : control.CurrentFanSpeed, 0, 100);
            return percent > 0 || control.Mode == OdnControlTypeManual;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the export itself, because this path may have been recorded without ever calling the
    /// getter.
    /// </summary>
    private static bool TryGetLegacyOverdrive5Percent(int adapterIndex, out int percent)
    {
        percent = 0;
        if (!HasAdlExport(nameof(ADL_Overdrive5_FanSpeed_Get)))
            return false;

        try
        {
            // SpeedType must be filled in on input so the driver reports percent rather than RPM.
            AdlFanSpeedValue value = new()
            {
                Size = Marshal.SizeOf<AdlFanSpeedValue>(),
                SpeedType = FanSpeedTypePercent
            };

            if (ADL_Overdrive5_FanSpeed_Get(adapterIndex, ThermalControllerIndex, ref value) != AdlOk)
                return false;

            // Unlike the ODN readers, a 0 here is accepted as a valid reading in any mode.
            percent = Math.Clamp(value.FanSpeed, 0, 100);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requires all three Overdrive8 exports, then successful init and current reads, and finally
    /// at least one fan-related feature.
    /// </summary>
    private bool SupportsAdl2Overdrive8(int adapterIndex)
    {
        if (!_adl2Initialized ||
            !HasAdlExport(nameof(ADL2_Overdrive8_Init_Setting_Get)) ||
            !HasAdlExport(nameof(ADL2_Overdrive8_Current_Setting_Get)) ||
            !HasAdlExport(nameof(ADL2_Overdrive8_Setting_Set)))
        {
            return false;
        }

        try
        {
            AdlOd8InitSetting init = CreateOd8InitSetting();
            AdlOd8CurrentSetting current = CreateOd8CurrentSetting();
            return ADL2_Overdrive8_Init_Setting_Get(_adl2Context, adapterIndex, ref init) == AdlOk &&
                ADL2_Overdrive8_Current_Setting_Get(_adl2Context, adapterIndex, ref current) == AdlOk &&
                HasAnyOd8FanSetting(init, current);
        }
        catch
        {
            return false;
        }
    }

    private bool SupportsAdl2CustomFan(int adapterIndex)
    {
        if (!_adl2Initialized ||
            !HasAdlExport(nameof(ADL2_CustomFan_Caps)) ||
            !HasAdlExport(nameof(ADL2_CustomFan_Get)) ||
            !HasAdlExport(nameof(ADL2_CustomFan_Set)))
        {
            return false;
        }

        try
        {
            // A failing Caps call does not rule the path out; only a successful call reporting
            // zero does, after which a Get must succeed.
            if (ADL2_CustomFan_Caps(_adl2Context, adapterIndex, out int supported) == AdlOk &&
                supported == 0)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        try
        {
            AdlOdnFanControl control = new();
            // A successful read is taken as proof that the interface answers for this adapter
            // index.
            return ADL2_CustomFan_Get(_adl2Context, adapterIndex, ref control) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// There is no caps export for this interface, so a successful read is the whole support test.
    /// </summary>
    private bool SupportsAdl2OverdriveN(int adapterIndex)
    {
        if (!_adl2Initialized ||
            !HasAdlExport(nameof(ADL2_OverdriveN_FanControl_Get)) ||
            !HasAdlExport(nameof(ADL2_OverdriveN_FanControl_Set)))
        {
            return false;
        }

        try
        {
            AdlOdnFanControl control = new();
            return ADL2_OverdriveN_FanControl_Get(_adl2Context, adapterIndex, ref control) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool SupportsAdl2Overdrive6(int adapterIndex)
    {
        if (!_adl2Initialized ||
            !HasAdlExport(nameof(ADL2_Overdrive6_ThermalController_Caps)) ||
            !HasAdlExport(nameof(ADL2_Overdrive6_FanSpeed_Set)))
        {
            return false;
        }

        try
        {
            AdlOd6ThermalControllerCaps caps = new();
            // The path counts when capability bit 0x02 is set or a positive maximum fan percent is
            // reported.
            return ADL2_Overdrive6_ThermalController_Caps(_adl2Context, adapterIndex, ref caps) == AdlOk &&
                ((caps.Capabilities & 0x02) == 0x02 || caps.FanMaxPercent > 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same capability rule as the ADL2 variant, but it takes no context and does not check
    /// _legacyInitialized.
    /// </summary>
    private static bool SupportsLegacyOverdrive6(int adapterIndex)
    {
        if (!HasAdlExport(nameof(ADL_Overdrive6_ThermalController_Caps)) ||
            !HasAdlExport(nameof(ADL_Overdrive6_FanSpeed_Set)))
        {
            return false;
        }

        try
        {
            AdlOd6ThermalControllerCaps caps = new();
            return ADL_Overdrive6_ThermalController_Caps(adapterIndex, ref caps) == AdlOk &&
                ((caps.Capabilities & 0x02) == 0x02 || caps.FanMaxPercent > 0);
        }
        catch
        {
            return false;
        }
    }

    private static bool SupportsLegacyOverdrive5(int adapterIndex)
    {
        if (!HasAdlExport(nameof(ADL_Overdrive5_FanSpeedInfo_Get)) ||
            !HasAdlExport(nameof(ADL_Overdrive5_FanSpeed_Set)))
        {
            return false;
        }

        try
        {
            AdlFanSpeedInfo info = new()
            {
                Size = Marshal.SizeOf<AdlFanSpeedInfo>()
            };

            // A positive maximum not below the minimum is required; an all-zero info block is
            // treated as unsupported.
            return ADL_Overdrive5_FanSpeedInfo_Get(adapterIndex, ThermalControllerIndex, ref info) == AdlOk &&
                info.MaxPercent > 0 &&
                info.MaxPercent >= info.MinPercent;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Programs a flat Overdrive8 curve at the requested speed, then confirms by reading it back.
    /// </summary>
    private bool TrySetAdl2Overdrive8(int adapterIndex, int percent)
    {
        try
        {
            // Ranges and current values are read fresh on every call rather than cached, so
            // clamping follows the driver's state at write time.
            AdlOd8InitSetting init = CreateOd8InitSetting();
            AdlOd8CurrentSetting current = CreateOd8CurrentSetting();

            if (ADL2_Overdrive8_Init_Setting_Get(_adl2Context, adapterIndex, ref init) != AdlOk ||
                ADL2_Overdrive8_Current_Setting_Get(_adl2Context, adapterIndex, ref current) != AdlOk ||
                !HasAnyOd8FanSetting(init, current))
            {
                return false;
            }

            // The snapshot is taken before the first write and only once per adapter, so later
            // calls never overwrite the true original with an already modified curve.
            StoreOriginalOd8FanSettings(adapterIndex, current);

            // Applies the same 0 to 100 clamp inside this method as the public caller does.
            int requestedPercent = Math.Clamp(percent, 0, 100);
            AdlOd8SetSetting set = CreateOd8SetSetting();
            // Zero-RPM control is switched off so the fan cannot stop below the requested speed;
            // every curve point is then set to the same percent to hold a flat speed.
            SetOd8RequestedValue(ref set, Od8FanZeroRpmControl, 0);
            // The minimum-speed floor follows the request, clamped to the card's own range for
            // that feature.
            SetOd8RequestedValue(ref set, Od8FanMinSpeed, ClampOd8Setting(init, Od8FanMinSpeed, requestedPercent));

            // Temperatures must rise strictly along the curve. Existing values are kept where
            // positive, otherwise 30, 45, 60, 75, 90 are used, each clamped to the card's range.
            int[] curveTemperatures = BuildOd8FanCurveTemperatures(init, current);
            for (int i = 0; i < Od8FanTemperatureIds.Length; i++)
            {
                SetOd8RequestedValue(ref set, Od8FanTemperatureIds[i], curveTemperatures[i]);
                SetOd8RequestedValue(ref set, Od8FanSpeedIds[i], ClampOd8Setting(init, Od8FanSpeedIds[i], requestedPercent));
            }

            // Receives the driver's view of the settings after the write; it is used only as a
            // fallback for verification.
            AdlOd8CurrentSetting afterSet = CreateOd8CurrentSetting();
            if (ADL2_Overdrive8_Setting_Set(_adl2Context, adapterIndex, ref set, ref afterSet) != AdlOk)
                return false;

            AdlOd8CurrentSetting verify = CreateOd8CurrentSetting();
            // If the fresh read fails, the state returned by the Set call is checked instead, so a
            // failed read alone does not turn a successful write into a failure.
            if (ADL2_Overdrive8_Current_Setting_Get(_adl2Context, adapterIndex, ref verify) != AdlOk)
                verify = afterSet;

            // Success is judged by read-back, not by the Set result: at least one curve point must
            // land within 3 points of the request. For a request of 50, a readback of 47 to 53 on
            // any speed point counts; values clamped by the card's range may fail this check.
            return Od8FanSpeedIds.Any(id => Math.Abs(GetOd8CurrentValue(verify, id) - requestedPercent) <= 3);
        }
        catch
        {
            return false;
        }
    }

    private bool TrySetAdl2CustomFan(int adapterIndex, int percent)
    {
        try
        {
            AdlOdnFanControl control = new();
            // The Get result is ignored on purpose: on failure the zeroed struct is still filled
            // with manual values and sent, and the Set result alone decides success.
            _ = ADL2_CustomFan_Get(_adl2Context, adapterIndex, ref control);

            // Overwrites the mode and speed fields while keeping whatever else the Get returned,
            // such as the target temperature.
            SetManualFanControl(ref control, percent);
            return ADL2_CustomFan_Set(_adl2Context, adapterIndex, ref control) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool TrySetAdl2OverdriveN(int adapterIndex, int percent)
    {
        try
        {
            AdlOdnFanControl control = new();
            // As with the custom fan path, the Get result is ignored and only the Set result
            // decides success.
            _ = ADL2_OverdriveN_FanControl_Get(_adl2Context, adapterIndex, ref control);

            SetManualFanControl(ref control, percent);
            return ADL2_OverdriveN_FanControl_Set(_adl2Context, adapterIndex, ref control) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool TrySetAdl2Overdrive6(int adapterIndex, int percent)
    {
        try
        {
            // The percent is sent as received, with no size field and zero Ext fields; it is
            // already within 0 to 100 from SetFanPercent.
            AdlOd6FanSpeedValue value = new()
            {
                SpeedType = Od6FanSpeedTypePercent,
                FanSpeed = percent
            };

            return ADL2_Overdrive6_FanSpeed_Set(_adl2Context, adapterIndex, ref value) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySetLegacyOverdrive6(int adapterIndex, int percent)
    {
        try
        {
            // Same request as the ADL2 Overdrive6 setter, sent through the legacy context-free
            // entry point.
            AdlOd6FanSpeedValue value = new()
            {
                SpeedType = Od6FanSpeedTypePercent,
                FanSpeed = percent
            };

            return ADL_Overdrive6_FanSpeed_Set(adapterIndex, ref value) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySetLegacyOverdrive5(int adapterIndex, int percent)
    {
        try
        {
            // Size must match the marshalled struct, and the user-defined flag accompanies the
            // percent value.
            AdlFanSpeedValue value = new()
            {
                Size = Marshal.SizeOf<AdlFanSpeedValue>(),
                SpeedType = FanSpeedTypePercent,
                FanSpeed = percent,
                Flags = UserDefinedSpeedFlag
            };

            return ADL_Overdrive5_FanSpeed_Set(adapterIndex, ThermalControllerIndex, ref value) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool TryRestoreAdl2Overdrive8(int adapterIndex)
    {
        try
        {
            // Only the twelve fan ids are filled in below; every other feature keeps a zeroed
            // entry and is left untouched.
            AdlOd8SetSetting set = CreateOd8SetSetting();
            int[]? originalSettings;
            lock (Od8StateSyncRoot)
                OriginalOd8FanSettings.TryGetValue(adapterIndex, out originalSettings);

            // With a snapshot the exact original values are written back; without one, each fan
            // setting is asked to reset to the driver default.
            if (originalSettings != null)
            {
                // Fan ids are all below 29, and the snapshot was copied from a 77-entry current
                // array, so each index is in range.
                foreach (int id in GetOd8FanSettingIds())
                    SetOd8RequestedValue(ref set, id, originalSettings[id]);
            }
            else
            {
                foreach (int id in GetOd8FanSettingIds())
                    SetOd8ResetValue(ref set, id);
            }

            // The post-write state is discarded; success rests on the Set result alone, with no
            // read-back as in the setter.
            AdlOd8CurrentSetting current = CreateOd8CurrentSetting();
            return ADL2_Overdrive8_Setting_Set(_adl2Context, adapterIndex, ref set, ref current) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool TryRestoreAdl2CustomFan(int adapterIndex)
    {
        try
        {
            AdlOdnFanControl control = new();
            _ = ADL2_CustomFan_Get(_adl2Context, adapterIndex, ref control);
            // Like the setter, this keeps the fields the Get returned, even when the Get failed
            // and left them at zero.
            SetAutomaticFanControl(ref control);

            return ADL2_CustomFan_Set(_adl2Context, adapterIndex, ref control) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool TryRestoreAdl2OverdriveN(int adapterIndex)
    {
        try
        {
            AdlOdnFanControl control = new();
            // Mirrors the custom fan restore, using the OverdriveN entry points.
            _ = ADL2_OverdriveN_FanControl_Get(_adl2Context, adapterIndex, ref control);
            SetAutomaticFanControl(ref control);

            return ADL2_OverdriveN_FanControl_Set(_adl2Context, adapterIndex, ref control) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private bool TryRestoreAdl2Overdrive6(int adapterIndex)
    {
        // Probing never checked the reset export, so it is checked here; a missing export means
        // nothing is restored on this path.
        if (!HasAdlExport(nameof(ADL2_Overdrive6_FanSpeed_Reset)))
            return false;

        try
        {
            return ADL2_Overdrive6_FanSpeed_Reset(_adl2Context, adapterIndex) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryRestoreLegacyOverdrive6(int adapterIndex)
    {
        // Same export guard as the ADL2 reset, using the legacy entry point.
        if (!HasAdlExport(nameof(ADL_Overdrive6_FanSpeed_Reset)))
            return false;

        try
        {
            return ADL_Overdrive6_FanSpeed_Reset(adapterIndex) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryRestoreLegacyOverdrive5(int adapterIndex)
    {
        // Overdrive5 returns to its default through a dedicated call rather than a speed value.
        if (!HasAdlExport(nameof(ADL_Overdrive5_FanSpeedToDefault_Set)))
            return false;

        try
        {
            return ADL_Overdrive5_FanSpeedToDefault_Set(adapterIndex, ThermalControllerIndex) == AdlOk;
        }
        catch
        {
            return false;
        }
    }

    private static void SetManualFanControl(ref AdlOdnFanControl control, int percent)
    {
        // Both mode fields are set to manual, and the percent goes into both the current and
        // target fields, so readers that prefer the target see it.
        control.Mode = OdnControlTypeManual;
        control.FanControlMode = OdnControlTypeManual;
        control.CurrentFanSpeedMode = OdnFanSpeedTypePercent;
        control.CurrentFanSpeed = percent;
        control.TargetFanSpeed = percent;
    }

    private static void SetAutomaticFanControl(ref AdlOdnFanControl control)
    {
        control.Mode = OdnControlTypeAuto;
        // FanControlMode stays at the manual value even here; only Mode switches to automatic,
        // with zero speeds.
        control.FanControlMode = OdnControlTypeManual;
        control.CurrentFanSpeedMode = OdnFanSpeedTypePercent;
        control.CurrentFanSpeed = 0;
        control.TargetFanSpeed = 0;
    }

    private static bool HasAnyOd8FanSetting(AdlOd8InitSetting init, AdlOd8CurrentSetting current)
    {
        // True if any of the twelve fan ids has a positive current value, a non-empty range, or a
        // non-zero feature id in the init data.
        return GetOd8FanSettingIds()
            .Any(id => IsValidOd8SettingId(id) &&
                (GetOd8CurrentValue(current, id) > 0 ||
                GetOd8InitValue(init, id).MaxValue > GetOd8InitValue(init, id).MinValue ||
                GetOd8InitValue(init, id).FeatureId != 0));
    }

    private static AdlOd8InitSetting CreateOd8InitSetting()
    {
        // The array length must equal Od8Count to match the inline marshalling size; Count tells
        // the driver how many entries follow.
        return new AdlOd8InitSetting
        {
            Count = Od8Count,
            Settings = new AdlOd8SingleInitSetting[Od8Count]
        };
    }

    private static AdlOd8CurrentSetting CreateOd8CurrentSetting()
    {
        // Same sizing rule as the init block, holding one int per feature.
        return new AdlOd8CurrentSetting
        {
            Count = Od8Count,
            Settings = new int[Od8Count]
        };
    }

    private static AdlOd8SetSetting CreateOd8SetSetting()
    {
        // Every slot gets an explicit zeroed entry, so settings not touched below are neither
        // requested nor reset.
        return new AdlOd8SetSetting
        {
            Count = Od8Count,
            Settings = Enumerable.Range(0, Od8Count).Select(_ => new AdlOd8SingleSetSetting()).ToArray()
        };
    }

    private static void StoreOriginalOd8FanSettings(int adapterIndex, AdlOd8CurrentSetting current)
    {
        // Takes the same lock as the restore lookup, so a snapshot is never read half-stored.
        lock (Od8StateSyncRoot)
        {
            // First writer wins; the dictionary is static, so the snapshot is shared by every
            // controller instance in the process and is never removed.
            if (!OriginalOd8FanSettings.ContainsKey(adapterIndex))
                OriginalOd8FanSettings[adapterIndex] = [.. current.Settings];
        }
    }

    /// <summary>
    /// Builds one temperature per curve point, clamped per id. For example, if every point allows
    /// at most 70 and current values are all 0, the defaults 30, 45, 60, 75, 90 become 30, 45, 60,
    /// 70, 70.
    /// </summary>
    private static int[] BuildOd8FanCurveTemperatures(AdlOd8InitSetting init, AdlOd8CurrentSetting current)
    {
        int[] curveTemperatures = new int[Od8FanTemperatureIds.Length];

        for (int i = 0; i < Od8FanTemperatureIds.Length; i++)
        {
            int id = Od8FanTemperatureIds[i];
            int currentValue = GetOd8CurrentValue(current, id);
            int defaultValue = DefaultFanCurveTemperatures[i];

            curveTemperatures[i] = currentValue > 0 ? currentValue : defaultValue;
            curveTemperatures[i] = ClampOd8Setting(init, id, curveTemperatures[i]);

            // A point not above its predecessor is pushed to predecessor + 1 and clamped again.
            // Example: current 40, 40, 60, 75, 90 becomes 40, 41, 60, 75, 90. If the card's
            // maximum is hit, the clamp can still leave equal points.
            if (i > 0 && curveTemperatures[i] <= curveTemperatures[i - 1])
                curveTemperatures[i] = ClampOd8Setting(init, id, curveTemperatures[i - 1] + 1);
        }

        return curveTemperatures;
    }

    /// <summary>
    /// Ids outside 0 to 76 are dropped silently rather than throwing, so bad constants cannot
    /// corrupt the request.
    /// </summary>
    private static void SetOd8RequestedValue(ref AdlOd8SetSetting set, int id, int value)
    {
        if (!IsValidOd8SettingId(id))
            return;

        // Requested set to 1 tells the driver to apply Value; Reset stays 0.
        set.Settings[id] = new AdlOd8SingleSetSetting
        {
            Value = value,
            Requested = 1,
            Reset = 0
        };
    }

    /// <summary>
    /// Marks a feature to return to its driver default; Value is ignored.
    /// </summary>
    private static void SetOd8ResetValue(ref AdlOd8SetSetting set, int id)
    {
        if (!IsValidOd8SettingId(id))
            return;

        // Requested stays 0 so that the reset, not a zero value, is what the driver applies.
        set.Settings[id] = new AdlOd8SingleSetSetting
        {
            Value = 0,
            Requested = 0,
            Reset = 1
        };
    }

    /// <summary>
    /// Yields twelve ids in a fixed order: minimum speed, zero-RPM control, five temperatures, then
    /// five speeds. Snapshot restore, reset restore and the support check all use this set.
    /// </summary>
    private static IEnumerable<int> GetOd8FanSettingIds()
    {
        yield return Od8FanMinSpeed;
        yield return Od8FanZeroRpmControl;

        foreach (int id in Od8FanTemperatureIds)
            yield return id;

        foreach (int id in Od8FanSpeedIds)
            yield return id;
    }

    private static int GetOd8CurrentValue(AdlOd8CurrentSetting current, int id)
    {
        // Out-of-range ids and short arrays read as 0, which the callers treat as "no value".
        if (!IsValidOd8SettingId(id) || current.Settings.Length <= id)
            return 0;

        return current.Settings[id];
    }

    /// <summary>
    /// Invalid ids and short arrays give an all-zero entry, whose empty range makes ClampOd8Setting
    /// fall back to 0 to 100.
    /// </summary>
    private static AdlOd8SingleInitSetting GetOd8InitValue(AdlOd8InitSetting init, int id)
    {
        if (!IsValidOd8SettingId(id) || init.Settings.Length <= id)
            return default;

        return init.Settings[id];
    }

    private static int ClampOd8Setting(AdlOd8InitSetting init, int id, int value)
    {
        AdlOd8SingleInitSetting setting = GetOd8InitValue(init, id);
        // An empty or degenerate range (for example an all-default entry when the init data lacks
        // this id) falls back to 0 to 100 instead of collapsing every value to the minimum.
        if (setting.MaxValue <= setting.MinValue)
            return Math.Clamp(value, 0, 100);

        // With a card range of 20 to 100, a request of 10 becomes 20 and a request of 50 stays 50.
        return Math.Clamp(value, setting.MinValue, setting.MaxValue);
    }

    private static bool IsValidOd8SettingId(int id)
    {
        // Accepts 0 to 76, the positions in an Od8Count-length array.
        return id is >= 0 and < Od8Count;
    }

    /// <summary>
    /// Export lookups are cached per name for the process, including misses, so the library is
    /// loaded and freed at most once per export name.
    /// </summary>
    private static bool HasAdlExport(string exportName)
    {
        // The whole lookup runs under the lock, so two threads asking for the same name trigger
        // only one load.
        lock (ExportSyncRoot)
        {
            if (ExportAvailability.TryGetValue(exportName, out bool available))
                return available;

            bool found = false;
            // The library handle is opened just for this lookup; the imports bind through their
            // own loading.
            if (NativeLibrary.TryLoad("atiadlxx.dll", out IntPtr handle))
            {
                try
                {
                    found = NativeLibrary.TryGetExport(handle, exportName, out _);
                }
                finally
                {
                    NativeLibrary.Free(handle);
                }
            }

            // Misses are cached as well, so a driver installed while the process runs is not
            // noticed for names already looked up.
            ExportAvailability[exportName] = found;
            return found;
        }
    }

    /// <summary>
    /// Loads and immediately frees the library as a presence test. This result is not cached,
    /// unlike export lookups.
    /// </summary>
    private static bool HasAdlLibrary()
    {
        try
        {
            if (!NativeLibrary.TryLoad("atiadlxx.dll", out IntPtr handle))
                return false;

            NativeLibrary.Free(handle);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
