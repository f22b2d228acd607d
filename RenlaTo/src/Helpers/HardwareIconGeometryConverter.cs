/*
 * Returns a Geometry for a HardwareDeviceType binding. Six types map to path geometries that are
 * parsed once into a static dictionary and shared by every binding. Any other value, such as null
 * or a type without an entry like Unknown, gets a fallback path. Conversion back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using RenlaTo.Models;

namespace RenlaTo.Helpers;

/// <summary>Maps the six hardware types to the minimal 32 px geometry icons of the dark dashboard.</summary>
public sealed class HardwareIconGeometryConverter : IValueConverter
{
    /// <summary>
    /// Parsed when the type initialises, so a malformed path string fails there, surfacing as a
    /// TypeInitializationException on first use, and each call returns the same Geometry objects.
    /// </summary>
    private static readonly Dictionary<HardwareDeviceType, Geometry> Icons = new()
    {
        [HardwareDeviceType.Cpu] = Geometry.Parse(
            "M9,9 L23,9 L23,23 L9,23 Z M12,12 L20,12 L20,20 L12,20 Z M4,11 L8,11 M4,16 L8,16 M4,21 L8,21 M24,11 L28,11 M24,16 L28,16 M24,21 L28,21 M11,4 L11,8 M16,4 L16,8 M21,4 L21,8 M11,24 L11,28 M16,24 L16,28 M21,24 L21,28"
        ),
        [HardwareDeviceType.Mainboard] = Geometry.Parse(
            "M7,7 L25,7 L25,25 L7,25 Z M11,11 L18,11 L18,18 L11,18 Z M20,10 L23,10 M20,14 L23,14 M20,18 L23,18 M10,22 L15,22 M18,22 L22,22"
        ),
        [HardwareDeviceType.Memory] = Geometry.Parse(
            "M6,11 L26,11 L26,21 L6,21 Z M9,21 L9,24 M13,21 L13,24 M17,21 L17,24 M21,21 L21,24 M10,15 L12,15 M15,15 L17,15 M20,15 L22,15"
        ),
        [HardwareDeviceType.Gpu] = Geometry.Parse(
            "M5,10 L23,10 L23,22 L5,22 Z M23,13 L28,13 L28,19 L23,19 M9,14 L15,14 M9,18 L19,18 M25,15 L28,15 M25,17 L28,17"
        ),
        [HardwareDeviceType.Storage] = Geometry.Parse(
            "M7,9 L25,9 Q27,9 27,12 L27,22 Q27,25 25,25 L7,25 Q5,25 5,22 L5,12 Q5,9 7,9 Z M9,21 L12,21 M15,21 L18,21 M22,21 L24,21"
        ),
        [HardwareDeviceType.Network] = Geometry.Parse(
            "M16,7 L16,14 M8,25 L13,19 M24,25 L19,19 M13,19 L19,19 M13,14 L19,14 M16,14 L13,19 M16,14 L19,19 M14,5 L18,5 L18,9 L14,9 Z M6,23 L10,23 L10,27 L6,27 Z M22,23 L26,23 L26,27 L22,27 Z"
        )
    };

    public object Convert(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        // Both the type check and the lookup must succeed; otherwise the fallback path is parsed
        // anew on each call rather than cached.
        return value is HardwareDeviceType type && Icons.TryGetValue(type, out var icon)
            ? icon
            : Geometry.Parse("M7,7 L25,7 L25,25 L7,25 Z M11,11 L21,11 L21,21 L11,21 Z");
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object parameter,
        CultureInfo culture
    )
    {
        // Conversion is display-only, so bindings using this converter must be one-way.
        throw new NotSupportedException();
    }
}
