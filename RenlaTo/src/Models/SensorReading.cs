/*
 * Immutable snapshot of one sensor measurement whose display text and status are computed on each
 * read. Thresholds default to NaN. DetermineStatus compares Value with whichever thresholds
 * IsValidThreshold accepts, in the direction IsLowerValueWorse selects. The text properties format
 * numbers with the current culture.
 */
using RenlaTo.Services.Localization;

namespace RenlaTo.Models;

/// <summary>
/// Einmalige Messung eines einzelnen Hardware-Sensors.
/// </summary>
public sealed class SensorReading
{
    public string SensorId { get; init; } = string.Empty;
    public string SensorName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public bool IsDashboardAlias { get; init; }
    public string HardwareCategory { get; init; } = string.Empty;
    public SensorKind Kind { get; init; }
    public double Value { get; init; }
    public string Unit { get; init; } = string.Empty;
    /// <summary>
    /// NaN marks no threshold; IsValidThreshold also rejects infinities, zero and negatives, so a
    /// limit of 0 counts as absent.
    /// </summary>
    public double WarningThreshold { get; init; } = double.NaN;
    public double CriticalThreshold { get; init; } = double.NaN;
    public bool IsLowerValueWorse { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.Now;

    public bool HasWarningThreshold => IsValidThreshold(WarningThreshold);
    public bool HasCriticalThreshold => IsValidThreshold(CriticalThreshold);
    public bool HasThresholds => HasWarningThreshold || HasCriticalThreshold;

    /// <summary>
    /// Branches run in order: NaN shows N/V, the unit Status prints a whole number, no unit prints
    /// up to one decimal, and anything else prints value and unit, e.g. 71.46 with W gives 71.5 W.
    /// </summary>
    public string DisplayValue => double.IsNaN(Value)
        ? "N/V"
        : Unit == "Status" ? Value.ToString("0")
        : string.IsNullOrWhiteSpace(Unit) ? Value.ToString("0.#")
        : $"{Value:0.#} {Unit}";
    public string WarningThresholdText => HasWarningThreshold ? FormatThreshold(WarningThreshold) : "-";
    public string CriticalThresholdText => HasCriticalThreshold ? FormatThreshold(CriticalThreshold) : "-";
    public MetricStatus Status => DetermineStatus();
    /// <summary>
    /// Maps each kind to a localized label. Some kinds share a key, such as Data and SmallData or
    /// Health and Status, and any kind not listed shows its enum name.
    /// </summary>
    public string KindDisplayName => Kind switch
    {
        SensorKind.Load => LocalizationManager.Text("Sensor.KindLoad"),
        SensorKind.Temperature => LocalizationManager.Text("Sensor.KindTemperature"),
        SensorKind.MemoryUsage => LocalizationManager.Text("Sensor.KindMemory"),
        SensorKind.StorageUsage => LocalizationManager.Text("Sensor.KindDrive"),
        SensorKind.Health => LocalizationManager.Text("Common.Status"),
        SensorKind.Throughput => LocalizationManager.Text("Sensor.KindThroughput"),
        SensorKind.Voltage => LocalizationManager.Text("Sensor.KindVoltage"),
        SensorKind.FanSpeed => LocalizationManager.Text("Sensor.CategoryFan"),
        SensorKind.Clock => LocalizationManager.Text("Sensor.KindClock"),
        SensorKind.Power => LocalizationManager.Text("Sensor.KindPower"),
        SensorKind.Data => LocalizationManager.Text("Sensor.KindData"),
        SensorKind.SmallData => LocalizationManager.Text("Sensor.KindData"),
        SensorKind.Current => LocalizationManager.Text("Sensor.KindCurrent"),
        SensorKind.Control => LocalizationManager.Text("Sensor.KindControl"),
        SensorKind.Level => LocalizationManager.Text("Sensor.CategoryLevel"),
        SensorKind.Factor => LocalizationManager.Text("Sensor.KindFactor"),
        SensorKind.Energy => LocalizationManager.Text("Nav.Energy"),
        SensorKind.Flow => LocalizationManager.Text("Sensor.KindFlow"),
        SensorKind.Time => LocalizationManager.Text("Common.Time"),
        SensorKind.Noise => LocalizationManager.Text("Sensor.CategoryNoise"),
        SensorKind.Status => LocalizationManager.Text("Common.Status"),
        _ => Kind.ToString()
    };

    private static bool IsValidThreshold(double threshold) =>
        !double.IsNaN(threshold) && !double.IsInfinity(threshold) && threshold > 0;

    private string FormatThreshold(double threshold) =>
        string.IsNullOrWhiteSpace(Unit)
            ? threshold.ToString("0.#")
            : $"{threshold:0.#} {Unit}";

    /// <summary>
    /// Critical is tested before Warning, so a value past both limits reports Critical. With
    /// warning 80 and critical 92, 85 gives Warning and 95 gives Critical. With IsLowerValueWorse,
    /// warning 20 and critical 10, 15 gives Warning and 8 gives Critical.
    /// </summary>
    private MetricStatus DetermineStatus()
    {
        // Without any valid threshold the status is Normal, whatever Value holds.
        if (!HasThresholds)
            return MetricStatus.Normal;

        // A NaN Value fails every comparison here and below, so it ends as Normal.
        if (IsLowerValueWorse)
        {
            if (HasCriticalThreshold && Value <= CriticalThreshold)
                return MetricStatus.Critical;

            if (HasWarningThreshold && Value <= WarningThreshold)
                return MetricStatus.Warning;

            return MetricStatus.Normal;
        }

        // Comparisons are inclusive: a value of exactly 92 against a critical limit of 92 is
        // already Critical.
        if (HasCriticalThreshold && Value >= CriticalThreshold)
            return MetricStatus.Critical;

        return HasWarningThreshold && Value >= WarningThreshold
            ? MetricStatus.Warning
            : MetricStatus.Normal;
    }
}
