/*
 * Immutable data types describe one additional diagnostic area and what its scan returns. The
 * `For` method maps an area to its German display texts and feature flags. A scan result bundles a
 * summary, devices, metrics and log entries. Each device can carry badges, and all properties are
 * init-only with non-null defaults, so display code can read them without null checks.
 */
using RenlaTo.Services.Diagnostics.Common;

namespace RenlaTo.Services.Diagnostics.Additional
{
    /// <summary>
    /// Holds the fixed page texts and capability flags for one area. Instances are filled only by
    /// object initializers and cannot change after construction.
    /// </summary>
    public sealed class AdditionalDiagnosticDescriptor
    {
        public AdditionalDiagnosticArea Area { get; init; }
        public string Title { get; init; } = string.Empty;
        public string Breadcrumb { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        /// <summary>
        /// These two button defaults apply wherever a case in `For` leaves them unset. For example,
        /// Audio keeps "Test starten" as its start text, while Cooling and the fallback Report case
        /// override it.
        /// </summary>
        public string RefreshButtonText { get; init; } = "Neu einlesen";
        public string StartButtonText { get; init; } = "Test starten";
        /// <summary>
        /// The four `Supports` flags default to false, and each case in `For` sets at most one of
        /// them: test tone for Audio, pixel test for Display, repair checks for WindowsIntegrity
        /// and export for the fallback case.
        /// </summary>
        public bool SupportsTestTone { get; init; }
        public bool SupportsPixelTest { get; init; }
        public bool SupportsSystemRepairChecks { get; init; }
        public bool SupportsExport { get; init; }

        /// <summary>
        /// Builds a new descriptor on every call instead of caching one, so callers never share an
        /// instance.
        /// </summary>
        public static AdditionalDiagnosticDescriptor For(AdditionalDiagnosticArea area)
        {
            // The discard arm handles Report and every other value, including an undefined cast
            // such as `(AdditionalDiagnosticArea)99`. That arm always sets `Area` to Report, not
            // to the argument, so the returned `Area` can differ from the value passed in.
            return area switch
            {
                AdditionalDiagnosticArea.Audio => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "Audio-Diagnose",
                    Breadcrumb = "Diagnose / Audio",
                    Description = "Prüft Wiedergabe, Aufnahmegeräte, Mikrofon, Kanäle, Pegel und Audiotreiber.",
                    RefreshButtonText = "Audiogeräte neu einlesen",
                    SupportsTestTone = true
                },
                AdditionalDiagnosticArea.Display => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "Anzeige- / Monitor-Diagnose",
                    Breadcrumb = "Diagnose / Anzeige",
                    Description = "Prüft Monitore, Auflösung, Bildwiederholrate, Farben, Pixelfehler und HDR-Unterstützung.",
                    RefreshButtonText = "Monitore neu einlesen",
                    SupportsPixelTest = true
                },
                AdditionalDiagnosticArea.Usb => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "USB & Peripherie",
                    Breadcrumb = "Diagnose / USB & Peripherie",
                    Description = "Prüft USB-Geräte, Eingabegeräte, Controller, Bluetooth und mögliche Gerätefehler.",
                    RefreshButtonText = "Geräte neu einlesen"
                },
                AdditionalDiagnosticArea.Cooling => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "Kühlung & Temperaturen",
                    Breadcrumb = "Diagnose / Kühlung",
                    Description = "Analysiert Temperaturverhalten, Lüfter, Hotspots, Thermal Throttling und Kühlsystem.",
                    RefreshButtonText = "Sensoren neu einlesen",
                    StartButtonText = "Kühlungsanalyse starten"
                },
                AdditionalDiagnosticArea.Energy => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "Energie & Stabilität",
                    Breadcrumb = "Diagnose / Energie",
                    Description = "Prüft Energiezustand, Akkudaten, Energieplan und kritische Stabilitätsereignisse.",
                    RefreshButtonText = "Energiedaten neu einlesen"
                },
                AdditionalDiagnosticArea.WindowsIntegrity => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "Windows-Systemintegrität",
                    Breadcrumb = "Diagnose / Windows-Systemintegrität",
                    Description = "Prüft Systeminformationen, DirectX, .NET, Runtimes und optionale Integritätsprüfungen.",
                    RefreshButtonText = "Systemdaten neu einlesen",
                    SupportsSystemRepairChecks = true
                },
                AdditionalDiagnosticArea.ErrorCenter => new AdditionalDiagnosticDescriptor
                {
                    Area = area,
                    Title = "Fehlercenter",
                    Breadcrumb = "Diagnose / Fehlercenter",
                    Description = "Analysiert Ereignisprotokolle, Bluescreens, WHEA-Fehler, Treiberabstürze und Hardwarewarnungen.",
                    RefreshButtonText = "Ereignisse neu einlesen"
                },
                _ => new AdditionalDiagnosticDescriptor
                {
                    Area = AdditionalDiagnosticArea.Report,
                    Title = "Bericht erstellen",
                    Breadcrumb = "Diagnose / Bericht",
                    Description = "Erstellt einen vollständigen Diagnosebericht mit allen verfügbaren Ergebnissen.",
                    RefreshButtonText = "Bericht aktualisieren",
                    StartButtonText = "Bericht erstellen",
                    SupportsExport = true
                }
            };
        }
    }

    /// <summary>
    /// Describes one detected device or entry in a scan's device list. It holds display texts, an
    /// identifier, status and health texts, a colour, icon geometry and optional badges.
    /// </summary>
    public sealed class AdditionalDiagnosticDevice
    {
        public string Name { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        public string DetailText { get; init; } = string.Empty;
        public string TechnicalId { get; init; } = string.Empty;
        /// <summary>
        /// These fallbacks are shown whenever a scan does not set a status or a health rating for
        /// the device.
        /// </summary>
        public string StatusText { get; init; } = "n. v.";
        public string HealthText { get; init; } = "Nicht bewertbar";
        /// <summary>
        /// The accent is kept as a hex colour string rather than a brush object, so the value can
        /// be built and carried outside the UI layer.
        /// </summary>
        public string AccentBrush { get; init; } = "#A8B9D8";
        public string IconPathData { get; init; } = "M7,9 L25,9 L25,23 L7,23 Z M10,19 L13,19 M16,19 L19,19 M22,19 L23,19";
        /// <summary>
        /// Defaults to a shared empty array, so `Count` works and `HasBadges` is false until a scan
        /// supplies badges.
        /// </summary>
        public IReadOnlyList<AdditionalDiagnosticBadge> Badges { get; init; } = Array.Empty<AdditionalDiagnosticBadge>();

        /// <summary>
        /// Computed on each read from the current `Badges` list, so it never drifts from the list
        /// it describes.
        /// </summary>
        public bool HasBadges => Badges.Count > 0;

        public override string ToString()
        {
            // If `Name` is null, empty or whitespace such as `"  "`, this falls back to the
            // object's default text, which is its type name. The `??` guarantees a non-null string
            // even in that case.
            return string.IsNullOrWhiteSpace(Name) ? base.ToString() ?? string.Empty : Name;
        }
    }

    public sealed class AdditionalDiagnosticBadge
    {
        public string Title { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        /// <summary>
        /// A badge's default accent is a different hex colour from the device's default accent.
        /// </summary>
        public string AccentBrush { get; init; } = "#38E89E";
    }

    public sealed class AdditionalDiagnosticProgress
    {
        /// <summary>
        /// No range is enforced here, so whoever creates the object must keep `Percent` within the
        /// scale its display expects.
        /// </summary>
        public double Percent { get; init; }
        public string Phase { get; init; } = "Bereit";
        public string Detail { get; init; } = string.Empty;
    }

    /// <summary>
    /// Aggregates one scan's output. Every list defaults to an empty array, so an unfilled result
    /// still enumerates cleanly and shows "n. v." as its summary.
    /// </summary>
    public sealed class AdditionalDiagnosticScanResult
    {
        public string Summary { get; init; } = "n. v.";
        public string Notice { get; init; } = string.Empty;
        public IReadOnlyList<AdditionalDiagnosticDevice> Devices { get; init; } = Array.Empty<AdditionalDiagnosticDevice>();
        public IReadOnlyList<DiagnosticMetric> Metrics { get; init; } = Array.Empty<DiagnosticMetric>();
        public IReadOnlyList<DiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<DiagnosticLogEntry>();
    }
}
