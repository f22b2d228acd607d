/*
 * Holds the outcome of one network diagnostic run as an object that is fixed after construction.
 * Init-only properties carry adapter details, latency, loss, throughput, summary and log entries.
 * Two computed properties map Status to a display label and a hex color string. Unset text fields
 * fall back to "n. v." and lists to empty arrays, so bound views need no null checks.
 */
using System;
using System.Collections.Generic;

namespace RenlaTo.Services.Diagnostics.Network;

    public sealed class NetworkDiagnosticResult
    {
        /// <summary>
        /// Status values without a named case, such as Mode-independent info results, show "Info".
        /// </summary>
        public string StatusText => Status switch
        {
            NetworkDiagnosticStatus.Bestanden => "Bestanden",
            NetworkDiagnosticStatus.Warnung => "Warnung",
            NetworkDiagnosticStatus.Kritisch => "Kritisch",
            NetworkDiagnosticStatus.Abgebrochen => "Abgebrochen",
            NetworkDiagnosticStatus.NichtBewertbar => "Nicht vollständig bewertbar",
            _ => "Info"
        };

        /// <summary>
        /// Abgebrochen reuses the Warnung color, so only StatusText tells these two states apart.
        /// </summary>
        public string StatusBrush => Status switch
        {
            NetworkDiagnosticStatus.Bestanden => "#25E0A5",
            NetworkDiagnosticStatus.Warnung => "#FFBD45",
            NetworkDiagnosticStatus.Kritisch => "#FF4D78",
            NetworkDiagnosticStatus.Abgebrochen => "#FFBD45",
            NetworkDiagnosticStatus.NichtBewertbar => "#A8B9D8",
            _ => "#17D8FF"
        };

        public NetworkTestMode Mode { get; init; }
        /// <summary>
        /// A result built without an explicit Status reads "Nicht vollständig bewertbar" rather
        /// than looking like a pass.
        /// </summary>
        public NetworkDiagnosticStatus Status { get; init; } = NetworkDiagnosticStatus.NichtBewertbar;
        public string AdapterName { get; init; } = "n. v.";
        public string AdapterType { get; init; } = "n. v.";
        public string LinkSpeedText { get; init; } = "n. v.";
        public string Ipv4Text { get; init; } = "n. v.";
        public string Ipv6Text { get; init; } = "n. v.";
        public string GatewayText { get; init; } = "n. v.";
        public string DnsServersText { get; init; } = "n. v.";
        public string WifiSignalText { get; init; } = "n. v.";
        /// <summary>
        /// The nullable averages let null mean "not measured", which stays distinct from a real 0
        /// ms.
        /// </summary>
        public double? GatewayAverageMs { get; init; }
        public double? InternetAverageMs { get; init; }
        /// <summary>
        /// These non-nullable values default to 0, so an unmeasured loss or jitter cannot be told
        /// apart from a perfect one.
        /// </summary>
        public double PacketLossPercent { get; init; }
        public double JitterMs { get; init; }
        public double? DnsAverageMs { get; init; }
        public double DownloadMbPerSecond { get; init; }
        public double UploadMbPerSecond { get; init; }
        public string UploadStatusText { get; init; } = "Upload-Test nicht konfiguriert";
        public string BufferbloatText { get; init; } = "n. v.";
        public string RoutingText { get; init; } = "n. v.";
        public TimeSpan Duration { get; init; }
        public string Summary { get; init; } = "Noch kein Ergebnis.";
        public IReadOnlyList<string> WarningReasons { get; init; } = Array.Empty<string>();
        public IReadOnlyList<NetworkMetricValue> Metrics { get; init; } = Array.Empty<NetworkMetricValue>();
        public IReadOnlyList<NetworkDiagnosticLogEntry> LogEntries { get; init; } = Array.Empty<NetworkDiagnosticLogEntry>();
    }
