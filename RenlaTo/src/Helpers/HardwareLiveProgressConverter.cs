/*
 * Gives a 0–100 fill value for a HardwareDevice from its first Load, MemoryUsage or StorageUsage
 * sensor in list order, clamped. Without such a sensor it uses eight per detail entry, kept within
 * 8–100, so 5 details give 40 and none gives 8. A value that is not a device gives 0.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using RenlaTo.Models;

namespace RenlaTo.Helpers;

/// <summary>Maps load or memory usage to the fill fraction of the hardware-coloured capsule.</summary>
public sealed class HardwareLiveProgressConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        if (value is not HardwareDevice device)
        {
            // Returned as a boxed double, like the other branches.
            return 0d;
        }

        var live = device.Sensors.FirstOrDefault(static item =>
            item.Kind is SensorKind.Load or SensorKind.MemoryUsage
                or SensorKind.StorageUsage);
        if (live is null)
        {
            return Math.Clamp(device.Details.Count * 8d, 8, 100);
        }

        return Math.Clamp(live.CurrentValue, 0, 100);
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        throw new NotSupportedException();
    }
}
