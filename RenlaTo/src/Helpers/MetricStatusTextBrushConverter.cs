/*
 * Chooses a status text brush for a DashboardMetric by running checks in a fixed order, so earlier
 * rules win. The active-alerts metric with a value of zero or less is green whatever its status.
 * After that, Critical is red and Warning is amber. Everything else defers to
 * MetricAccentBrushConverter, passing the metric's Id as the value.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using RenlaTo.Models;

namespace RenlaTo.Helpers;

/// <summary>The status text colour follows the metric's status; a value that is not a metric keeps the cyan accent.</summary>
public sealed class MetricStatusTextBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DashboardMetric metric)
        {
            return FrozenBrush(Color.FromRgb(23, 216, 255));
        }

        if (metric.Id == "active-alerts" && metric.Value <= 0)
        {
            return FrozenBrush(Color.FromRgb(77, 229, 77));
        }

        if (metric.Status == MetricStatus.Critical)
        {
            return FrozenBrush(Color.FromRgb(255, 77, 112));
        }

        if (metric.Status == MetricStatus.Warning)
        {
            return FrozenBrush(Color.FromRgb(246, 188, 53));
        }

        // A new converter is created on each call, and it receives the Id string rather than the
        // metric.
        return new MetricAccentBrushConverter().Convert(metric.Id, targetType, parameter, culture);
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
