/*
 * Formats the headline value of a HardwareDevice from its first Load, MemoryUsage, StorageUsage or
 * Throughput sensor. Unlike the progress converter, it also accepts Throughput. Without such a
 * sensor it shows the sensor count, and a value that is not a device shows "0%". Readings use at
 * most one decimal in the current culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using RenlaTo.Models;

namespace RenlaTo.Helpers;

/// <summary>Returns the main value of a hardware card; the live reading when a current sensor exists.</summary>
public sealed class HardwareLiveValueConverter : IValueConverter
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
            return "0%";
        }

        var live = device.Sensors.FirstOrDefault(static item =>
            item.Kind is SensorKind.Load or SensorKind.MemoryUsage
                or SensorKind.StorageUsage or SensorKind.Throughput);
        if (live is null)
        {
            return device.Sensors.Count.ToString(CultureInfo.CurrentCulture);
        }

        // MB/s gets a space before it, so 12.5 becomes "12.5 MB/s"; other units are appended
        // directly, so 42.36 with "%" becomes "42.4%".
        return live.Unit == "MB/s"
            ? live.CurrentValue.ToString("0.#", CultureInfo.CurrentCulture) + " MB/s"
            : $"{live.CurrentValue.ToString("0.#", CultureInfo.CurrentCulture)}{live.Unit}";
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
