/*
 * Observable, named monitoring profile with a polling interval, an active flag, and warning and
 * critical limits for CPU and temperature. A new instance is an active profile named Standard at 3
 * seconds, with limits of 80/92 and 80/90. Every setter stores its input unchanged.
 */
using RenlaTo.Helpers;

namespace RenlaTo.Models;

/// <summary>
/// Benutzerdefiniertes Monitoring-Profil.
/// </summary>
public sealed class MonitoringProfile : ObservableObject
{
    private string _name = "Standard";
    private int _intervalSeconds = 3;
    private bool _isActive = true;
    private double _cpuWarningThreshold = 80;
    private double _cpuCriticalThreshold = 92;
    private double _temperatureWarningThreshold = 80;
    private double _temperatureCriticalThreshold = 90;

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>
    /// Unlike AppSettings.MonitoringIntervalSeconds, no 1–60 clamp is applied here.
    /// </summary>
    public int IntervalSeconds { get => _intervalSeconds; set => SetProperty(ref _intervalSeconds, value); }

    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    public double CpuWarningThreshold { get => _cpuWarningThreshold; set => SetProperty(ref _cpuWarningThreshold, value); }

    public double CpuCriticalThreshold { get => _cpuCriticalThreshold; set => SetProperty(ref _cpuCriticalThreshold, value); }

    public double TemperatureWarningThreshold { get => _temperatureWarningThreshold; set => SetProperty(ref _temperatureWarningThreshold, value); }

    public double TemperatureCriticalThreshold { get => _temperatureCriticalThreshold; set => SetProperty(ref _temperatureCriticalThreshold, value); }
}
