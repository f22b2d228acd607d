/*
 * Produces 48 doubles that wobble around a base level by cycling a fixed 18-step offset pattern.
 * The curve is deterministic and changes only with the device type and the reading.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using RenlaTo.Models;

namespace RenlaTo.Helpers;

/// <summary>Builds a smooth live curve whose samples are set by the current reading.</summary>
public sealed class HardwareSparklineValuesConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        // The enum's integer value shifts where the pattern starts, so different device types show
        // differently shaped curves.
        var seed = value is HardwareDevice device ? (int)device.Type : 0;
        // Uses the first sensor whatever its kind, or four per detail entry when there are no
        // sensors, clamped to 6–78; a value that is not a device uses 20.
        var current = value is HardwareDevice liveDevice
            ? Math.Clamp(
                liveDevice.Sensors.FirstOrDefault()?.CurrentValue
                    ?? liveDevice.Details.Count * 4d,
                6,
                78
            )
            : 20d;
        // For example, a seed of 2 and a base of 50 give 54 for sample 0, since pattern[2] is 4.
        double[] pattern = [-5, 2, 4, -3, 1, 0, 5, -2, 3, -1, 2, 6, -4, -2, 1, 0, 4, -1];
        return Enumerable.Range(0, 48)
            .Select(index => Math.Clamp(
                current + pattern[(index + seed) % pattern.Length],
                0,
                100
            ))
            .ToArray();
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
