/*
 * Maps a HardwareDeviceType to a fixed colour and returns a new frozen SolidColorBrush. Any other
 * value, including null, falls back to the cyan of the Unknown branch. The string parameter
 * changes only the alpha and is compared case-insensitively.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using RenlaTo.Models;

namespace RenlaTo.Helpers;

/// <summary>Returns a frozen brush per hardware type; the parameter Soft gives the low-opacity background colour.</summary>
public sealed class HardwareAccentBrushConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        var type = value is HardwareDeviceType hardware
            ? hardware
            : HardwareDeviceType.Unknown;
        // Mainboard and Gpu share the same teal value, so their accents look the same here.
        var color = type switch
        {
            HardwareDeviceType.Cpu => Color.FromRgb(45, 129, 255),
            HardwareDeviceType.Mainboard => Color.FromRgb(22, 218, 213),
            HardwareDeviceType.Memory => Color.FromRgb(147, 77, 255),
            HardwareDeviceType.Gpu => Color.FromRgb(22, 218, 213),
            HardwareDeviceType.Storage => Color.FromRgb(77, 229, 77),
            HardwareDeviceType.Network => Color.FromRgb(246, 188, 53),
            _ => Color.FromRgb(23, 216, 255)
        };

        // Color is a struct, so setting A changes only this local copy. Soft gives alpha 34,
        // Border gives 155, and any other or missing parameter keeps the opaque 255 from FromRgb.
        var mode = parameter as string;
        if (string.Equals(mode, "Soft", StringComparison.OrdinalIgnoreCase))
        {
            color.A = 34;
        }
        else if (string.Equals(mode, "Border", StringComparison.OrdinalIgnoreCase))
        {
            color.A = 155;
        }

        return FrozenBrush(color);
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

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
