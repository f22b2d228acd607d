/*
 * Observable record of one sensor, linked to its device through DeviceId, with its kind, unit,
 * current value and warning and critical limits. Every setter only forwards to SetProperty, and
 * nothing is clamped or derived. Both thresholds start at 0, not at NaN as in SensorReading.
 */
using RenlaTo.Helpers;

namespace RenlaTo.Models;

/// <summary>
/// Sensor oder Kennzahl eines Hardware-Geräts.
/// </summary>
public sealed class HardwareSensor : ObservableObject
{
    private string _id = string.Empty;
    private string _deviceId = string.Empty;
    private string _name = string.Empty;
    private SensorKind _kind;
    private string _unit = string.Empty;
    private double _currentValue;
    private double _warningThreshold;
    private double _criticalThreshold;
    private bool _isLowerValueWorse;

    public string Id { get => _id; set => SetProperty(ref _id, value); }

    public string DeviceId { get => _deviceId; set => SetProperty(ref _deviceId, value); }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public SensorKind Kind { get => _kind; set => SetProperty(ref _kind, value); }

    public string Unit { get => _unit; set => SetProperty(ref _unit, value); }

    public double CurrentValue { get => _currentValue; set => SetProperty(ref _currentValue, value); }

    public double WarningThreshold { get => _warningThreshold; set => SetProperty(ref _warningThreshold, value); }

    public double CriticalThreshold { get => _criticalThreshold; set => SetProperty(ref _criticalThreshold, value); }

    /// <summary>
    /// Only stored; unlike SensorReading, this type evaluates neither this flag nor the thresholds.
    /// </summary>
    public bool IsLowerValueWorse { get => _isLowerValueWorse; set => SetProperty(ref _isLowerValueWorse, value); }
}
