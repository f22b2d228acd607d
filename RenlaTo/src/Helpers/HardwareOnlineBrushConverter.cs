/*
 * Returns a new frozen brush: green-teal when the value is a boxed bool true, and red for false,
 * null or anything else. Only the parameter Soft, matched case-insensitively, lowers alpha to 28;
 * other parameters keep the brush opaque.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenlaTo.Helpers;

/// <summary>Picks the online/offline badge colour, teal or red.</summary>
public sealed class HardwareOnlineBrushConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        // The pattern `is true` matches only a boxed bool, so a string "True" still yields red.
        var color = value is true
            ? Color.FromRgb(0, 224, 151)
            : Color.FromRgb(255, 93, 111);

        var mode = parameter as string;
        if (string.Equals(mode, "Soft", StringComparison.OrdinalIgnoreCase))
        {
            color.A = 28;
        }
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
