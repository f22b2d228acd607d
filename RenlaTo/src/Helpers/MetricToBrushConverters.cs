/*
 * Two binding converters turn a metric id into its visual accent. One builds a frozen solid brush
 * from a per-id color, with the opacity picked by the converter parameter. The other returns a
 * shared vector icon from a static table. Both fall back to a default for null, non-string or
 * unknown ids, and neither converts back.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenlaTo.Helpers;

/// <summary>
/// Liefert ein eingefärbtes Resource-Brush basierend auf der Metric-Id.
/// </summary>
public sealed class MetricAccentBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string or unmatched value yields the default color from GetColor; Color is a
        // struct, so setting A below changes only this local copy.
        var baseColor = GetColor(value as string);
        // Transparenz je nach gewählter Variante: voll (Icon), weich (Hintergrund), Rand
        if (parameter is string s)
        {
            // Parameter names match case-insensitively, so "soft" works too; any other string, or
            // no parameter, keeps the full alpha of 255 that Color.FromRgb sets.
            if (string.Equals(s, "Soft", StringComparison.OrdinalIgnoreCase))
                baseColor.A = 38; // ~15 %
            else if (string.Equals(s, "Border", StringComparison.OrdinalIgnoreCase))
                baseColor.A = 155; // ~60 %
            else if (string.Equals(s, "Fill", StringComparison.OrdinalIgnoreCase))
                baseColor.A = 24; // ~9 %
        }
        var brush = new SolidColorBrush(baseColor);
        // Freezing makes the brush read-only, so WPF can share it without change tracking and use
        // it across threads.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static Color GetColor(string? id) => id switch
    {
        "cpu-load" => Color.FromRgb(45, 129, 255),
        "ram-usage" => Color.FromRgb(147, 77, 255),
        "gpu-load" => Color.FromRgb(22, 218, 213),
        "drive-usage" => Color.FromRgb(77, 229, 77),
        "network-throughput" => Color.FromRgb(246, 188, 53),
        "active-alerts" => Color.FromRgb(255, 77, 112),
        _ => Color.FromRgb(23, 216, 255)
    };
}

/// <summary>
/// Wandelt einen Metric-Id-String in ein StreamGeometry um (24×24-Ansicht).
/// </summary>
public sealed class MetricIconGeometryConverter : IValueConverter
{
    /// <summary>
    /// One table is shared by all converter instances; keys ignore case, and every binding with the
    /// same id receives the same Geometry object.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Icons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cpu-load"] = Geometry.Parse("M9,9 L23,9 L23,23 L9,23 Z M12,12 L20,12 L20,20 L12,20 Z M4,11 L8,11 M4,16 L8,16 M4,21 L8,21 M24,11 L28,11 M24,16 L28,16 M24,21 L28,21 M11,4 L11,8 M16,4 L16,8 M21,4 L21,8 M11,24 L11,28 M16,24 L16,28 M21,24 L21,28"),
        ["ram-usage"] = Geometry.Parse("M6,10 L26,10 L26,22 L6,22 Z M9,13 L12,13 L12,19 L9,19 Z M15,13 L18,13 L18,19 L15,19 Z M21,13 L24,13 L24,19 L21,19 Z M8,25 L24,25"),
        ["gpu-load"] = Geometry.Parse("M5,11 L27,11 L27,21 L5,21 Z M9,15 L14,15 L14,18 L9,18 Z M18,15 A3,3 0 1 0 18,18 A3,3 0 1 0 18,15 M23,15 A3,3 0 1 0 23,18 A3,3 0 1 0 23,15 M10,25 L22,25"),
        ["drive-usage"] = Geometry.Parse("M8,10 L24,10 L27,18 L24,24 L8,24 L5,18 Z M9,18 L23,18 M20,14 L23,14"),
        ["network-throughput"] = Geometry.Parse("M16,7 L16,14 M8,23 L24,23 M8,23 L8,18 L24,18 L24,23 M16,14 L8,18 M16,14 L24,18 M13,7 L19,7 L19,13 L13,13 Z"),
        ["active-alerts"] = Geometry.Parse("M16,6 C20,6 22,9 22,13 L22,18 L25,22 L7,22 L10,18 L10,13 C10,9 12,6 16,6 M14,25 L18,25")
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string id && Icons.TryGetValue(id, out var geometry))
            return geometry;
        // Null, non-string or unknown ids fall back to the cpu-load icon instead of returning
        // null.
        return Icons["cpu-load"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
