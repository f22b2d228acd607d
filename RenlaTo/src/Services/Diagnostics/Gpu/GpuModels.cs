/*
 * Holds the data models for GPU diagnostics and a static fan safety policy. The telemetry snapshot
 * keeps nullable sensor readings and turns them into German display text, showing "n. v." when a
 * value is missing. The test settings take their maximum duration and the list of active module
 * names from the chosen mode and the per-module flags. The policy takes the highest usable of the
 * GPU, hotspot and VRAM temperatures. From it the policy picks a minimum fan percentage and
 * decides whether a test must stop at once, with overloads that accept either a snapshot or a fan
 * control info object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenlaTo.Services.Diagnostics.Gpu;

public sealed class GpuTelemetrySnapshot
{
    /// <summary>
    /// One shared instance. Its Timestamp is set once, when the type is first used, so it does not
    /// reflect the time a caller reads it.
    /// </summary>
    public static GpuTelemetrySnapshot Empty { get; } = new();

    public string GpuName { get; init; } = "Grafikkarte wird erkannt";
    public string DriverVersion { get; init; } = "n. v.";
    public string PcieMode { get; init; } = "n. v.";

    public double? GpuLoadPercent { get; init; }
    public double? GpuTemperatureCelsius { get; init; }
    public double? GpuHotspotCelsius { get; init; }
    public double? VramTemperatureCelsius { get; init; }

    public double? VramUsedMb { get; init; }
    public double? VramTotalMb { get; init; }

    public double? FanRpm { get; init; }
    public double? FanPercent { get; init; }

    /// <summary>
    /// Defaults to the local time at construction unless an initializer sets it.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    public string GpuLoadText => FormatPercent(GpuLoadPercent);
    public string GpuTemperatureText => FormatTemperature(GpuTemperatureCelsius);
    public string GpuHotspotText => FormatTemperature(GpuHotspotCelsius);
    public string VramTemperatureText => FormatTemperature(VramTemperatureCelsius);
    public string VramText
    {
        get
        {
            // Has three outcomes. If both values are missing, it shows "n. v.". If both are
            // present and the total is positive, it shows used, total and percent, e.g. 3000 of
            // 8192 gives 36.6, shown as "37 %" by N0. Otherwise only one value is shown.
            if (VramUsedMb is null && VramTotalMb is null)
            {
                return "n. v.";
            }

            if (VramUsedMb is not null && VramTotalMb is not null && VramTotalMb.Value > 0)
            {
                var percent = VramUsedMb.Value / VramTotalMb.Value * 100.0;
                return $"{VramUsedMb.Value:N0} MB / {VramTotalMb.Value:N0} MB ({percent:N0} %)";
            }

            // Also reached when both are present but the total is zero or negative, so no percent
            // is computed from a zero divisor. Only the used MB is shown then.
            return VramUsedMb is null
                ? $"{VramTotalMb!.Value:N0} MB gesamt"
                : $"{VramUsedMb.Value:N0} MB";
        }
    }

    public string FanText
    {
        get
        {
            // Works like VramText: both missing gives "n. v.", both present gives "RPM / %", and
            // otherwise the single available value is shown.
            if (FanRpm is null && FanPercent is null)
            {
                return "n. v.";
            }

            if (FanRpm is not null && FanPercent is not null)
            {
                return $"{FanRpm.Value:N0} RPM / {FanPercent.Value:N0} %";
            }

            return FanRpm is null
                ? $"{FanPercent!.Value:N0} %"
                : $"{FanRpm.Value:N0} RPM";
        }
    }

    /// <summary>
    /// "0.#" keeps at most one decimal place and uses the current culture's decimal separator, e.g.
    /// 72.46 becomes "72.5" or "72,5".
    /// </summary>
    private static string FormatPercent(double? value)
    {
        return value is null
            ? "n. v."
            : value.Value.ToString("0.#", CultureInfo.CurrentCulture) + " %";
    }

    private static string FormatTemperature(double? value)
    {
        return value is null
            ? "n. v."
            : value.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C";
    }
}

public sealed class GpuTestSettings
{
    public int Width { get; init; }
    public int Height { get; init; }
    public bool IsFullscreen { get; init; }
    public GpuTestMode Mode { get; init; }

    public bool RenderingTestEnabled { get; init; }
    public bool FractalTestEnabled { get; init; }
    public bool VramTestEnabled { get; init; }
    public bool ComputeTestEnabled { get; init; }
    public bool CoolingTestEnabled { get; init; }
    public bool PcieTestEnabled { get; init; }

    /// <summary>
    /// Both safety switches default to on, so a caller must set them to false explicitly to turn
    /// them off.
    /// </summary>
    public bool AutoAbortOnCriticalTemperature { get; init; } = true;
    public bool AdaptiveSafetyControlEnabled { get; init; } = true;

    /// <summary>
    /// An unlisted mode falls back to five minutes, so this switch never yields null even though
    /// the type allows it.
    /// </summary>
    public TimeSpan? MaximumDuration => Mode switch
    {
        GpuTestMode.Schnelltest => TimeSpan.FromMinutes(1),
        GpuTestMode.Standardtest => TimeSpan.FromMinutes(5),
        GpuTestMode.Intensivtest => TimeSpan.FromMinutes(10),
        GpuTestMode.Extremtest => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromMinutes(5)
    };

    public string ResolutionText => IsFullscreen
        ? $"Randloses Vollbild ({Width} x {Height})"
        : $"{Width} x {Height}";

    /// <summary>
    /// Builds a new list on each read, in a fixed module order. It is empty when no module flag is
    /// set.
    /// </summary>
    public IReadOnlyList<string> EnabledModuleNames
    {
        get
        {
            var names = new List<string>();

            if (RenderingTestEnabled)
                names.Add("Rendering-Test");
            if (FractalTestEnabled)
                names.Add("Fraktal-Test");
            if (VramTestEnabled)
                names.Add("VRAM-Speichertest");
            if (ComputeTestEnabled)
                names.Add("Compute-Test");
            if (CoolingTestEnabled)
                names.Add("Kühlungs- und Lüftertest");
            if (PcieTestEnabled)
                names.Add("PCIe-Kommunikationstest");

            return names;
        }
    }
}

public sealed class GpuResolutionOption
{
    /// <summary>
    /// Width and height are stored as given, without any range check.
    /// </summary>
    public GpuResolutionOption(
        string displayName,
        int width,
        int height,
        bool isFullscreen = false,
        bool isCustom = false)
    {
        DisplayName = displayName;
        Width = width;
        Height = height;
        IsFullscreen = isFullscreen;
        IsCustom = isCustom;
    }

    public string DisplayName { get; }
    public int Width { get; }
    public int Height { get; }
    public bool IsFullscreen { get; }
    public bool IsCustom { get; }

    public override string ToString() => DisplayName;
}

public sealed class GpuFanBackendStatus
{
    public bool IsSupported { get; init; }
    public bool IsManual { get; init; }
    public int? Percent { get; init; }
    public double? Rpm { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string LastError { get; init; } = string.Empty;

    public string ModeText => IsManual ? "Manuell" : "Automatisch";
}

public sealed class GpuFanSensorInfo
{
    public GpuFanSensorInfo(
        string name,
        double? rpm,
        double? percent)
    {
        // A null, empty or whitespace-only name is replaced with the default label.
        Name = string.IsNullOrWhiteSpace(name)
            ? "GPU-Lüfter"
            : name;

        Rpm = rpm;
        Percent = percent;
    }

    public string Name { get; }
    public double? Rpm { get; }
    public double? Percent { get; }
}

public static class GpuFanSafetyPolicy
{
    /// <summary>
    /// Compared with &gt;=, so a reading of exactly 95 °C already counts as critical.
    /// </summary>
    public const int CriticalStopTemperatureCelsius = 95;

    public static int GetMinimumFanPercent(
        double? gpuTemperatureCelsius,
        double? hotspotCelsius,
        double? vramTemperatureCelsius)
    {
        var highestTemperature = GetEffectiveTemperature(
            gpuTemperatureCelsius,
            hotspotCelsius,
            vramTemperatureCelsius);

        if (highestTemperature is null)
        {
            return 0;
        }

        // The first matching band wins. For example, a highest reading of 87 gives 85 %, 90 or
        // more gives 100 %, and anything below 60 (or no reading at all) gives 0, meaning no
        // minimum.
        return highestTemperature.Value switch
        {
            >= 90 => 100,
            >= 85 => 85,
            >= 75 => 70,
            >= 60 => 50,
            _ => 0
        };
    }

    public static int GetMinimumFanPercent(
        GpuTelemetrySnapshot telemetry)
    {
        // These overloads only pick out the three temperatures, so both input types follow the
        // same thresholds.
        return GetMinimumFanPercent(
            telemetry.GpuTemperatureCelsius,
            telemetry.GpuHotspotCelsius,
            telemetry.VramTemperatureCelsius);
    }

    public static int GetMinimumFanPercent(
        GpuFanControlInfo info)
    {
        return GetMinimumFanPercent(
            info.GpuTemperatureCelsius,
            info.GpuHotspotCelsius,
            info.VramTemperatureCelsius);
    }

    public static bool RequiresImmediateStop(
        GpuTelemetrySnapshot telemetry)
    {
        var highestTemperature = GetEffectiveTemperature(
            telemetry.GpuTemperatureCelsius,
            telemetry.GpuHotspotCelsius,
            telemetry.VramTemperatureCelsius);

        // When no usable reading exists, no stop is required.
        return highestTemperature is not null
               && highestTemperature.Value >= CriticalStopTemperatureCelsius;
    }

    public static double? GetEffectiveTemperature(
        double? gpuTemperatureCelsius,
        double? hotspotCelsius,
        double? vramTemperatureCelsius)
    {
        // NaN and infinite readings are dropped before Max, so one faulty sensor cannot distort
        // the result. For example, (70, NaN, 82) yields 82, and three missing or invalid values
        // yield null.
        var values = new[]
        {
            gpuTemperatureCelsius,
            hotspotCelsius,
            vramTemperatureCelsius
        }
        .Where(value => value is not null
                        && !double.IsNaN(value.Value)
                        && !double.IsInfinity(value.Value))
        .Select(value => value!.Value)
        .ToArray();

        return values.Length == 0
            ? null
            : values.Max();
    }
}
