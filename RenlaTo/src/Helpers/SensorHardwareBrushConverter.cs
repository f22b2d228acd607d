/*
 * Colours a sensor by case-insensitive substring tests on the ToString text of its hardware value.
 * Gpu gives teal, Storage or Disk gives amber, and Mainboard, Motherboard or SuperIO gives red.
 * Everything else, including null, gives blue.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenlaTo.Helpers;

/// <summary>Returns a frozen brush in the colour of the hardware the sensor belongs to, found by its name.</summary>
public sealed class SensorHardwareBrushConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        var hardware = (value?.ToString() ?? string.Empty);
        // The tests run in order, so a name containing both Gpu and Disk is teal, and a name such
        // as Cpu matches nothing and takes the blue default.
        var color = hardware.Contains("Gpu", StringComparison.OrdinalIgnoreCase)
            ? Color.FromRgb(22, 218, 213)
            : hardware.Contains("Storage", StringComparison.OrdinalIgnoreCase)
                || hardware.Contains("Disk", StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(246, 188, 53)
                : hardware.Contains("Mainboard", StringComparison.OrdinalIgnoreCase)
                    || hardware.Contains("Motherboard", StringComparison.OrdinalIgnoreCase)
                    || hardware.Contains("SuperIO", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromRgb(255, 77, 112)
                    : Color.FromRgb(45, 129, 255);

        // A fresh frozen brush is created on each call.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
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
