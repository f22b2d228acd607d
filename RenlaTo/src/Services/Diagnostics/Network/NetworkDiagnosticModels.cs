using RenlaTo.Helpers;

namespace RenlaTo.Services.Diagnostics.Network;

/// <summary>
/// One named figure of a network test; Status is the German verdict word, AccentBrush a hex colour.
/// </summary>
public sealed record NetworkMetricValue(string Name, string Value, string Status, string AccentBrush);

/// <summary>
/// Immutable log line of a network test. Its status picks the accent colour.
/// </summary>
public sealed class NetworkDiagnosticLogEntry
{
    public NetworkDiagnosticLogEntry(DateTime timestamp, string type, string message, NetworkDiagnosticStatus status)
    {
        Timestamp = timestamp;
        Type = type;
        Message = message;
        Status = status;
    }

    public DateTime Timestamp { get; }
    public string Type { get; }
    public string Message { get; }
    public NetworkDiagnosticStatus Status { get; }
    public string TimeText => Timestamp.ToString("HH:mm:ss");
    public string AccentBrush => new NetworkDiagnosticResult { Status = Status }.StatusBrush;
}

/// <summary>
/// One network adapter as the scan found it. Everything but the activity text is fixed at scan time.
/// </summary>
public sealed class NetworkAdapterInfo : ObservableObject
{
    private string _activityText = "Nicht getestet";

    /// <summary>Equals NetworkInterface.Id, so the live monitor can find the interface again.</summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = "Netzwerkadapter";
    public string Description { get; init; } = "n. v.";
    public NetworkAdapterKind Kind { get; init; }
    public bool IsUp { get; init; }
    /// <summary>The adapter that carries the IPv4 default route.</summary>
    public bool IsPrimary { get; internal set; }
    public string LinkSpeedText { get; init; } = "n. v.";
    public string Ipv4Text { get; init; } = "n. v.";
    public string Ipv6Text { get; init; } = "n. v.";
    public string GatewayText { get; init; } = "n. v.";
    public string DnsServersText { get; init; } = "n. v.";
    public string MacAddressText { get; init; } = "n. v.";
    /// <summary>IPv4 literal of the default gateway, or null when the adapter has none.</summary>
    public string? PrimaryGateway { get; init; }
    /// <summary>"OK" for a healthy adapter, otherwise the reason in a few words.</summary>
    public string HealthStatusText { get; init; } = "n. v.";

    public string KindText => Kind switch
    {
        NetworkAdapterKind.Lan => "LAN",
        NetworkAdapterKind.Wlan => "WLAN",
        NetworkAdapterKind.UsbLan => "USB-LAN",
        NetworkAdapterKind.Vpn => "VPN",
        NetworkAdapterKind.Virtuell => "Virtuell",
        NetworkAdapterKind.Bluetooth => "Bluetooth",
        _ => "Unbekannt"
    };

    public bool IsWireless => Kind == NetworkAdapterKind.Wlan;
    public bool IsVpn => Kind == NetworkAdapterKind.Vpn;
    public bool IsVirtual => Kind == NetworkAdapterKind.Virtuell;

    /// <summary>"Läuft" while a test runs on this adapter, afterwards the result's status text.</summary>
    public string ActivityText
    {
        get => _activityText;
        set => SetProperty(ref _activityText, value);
    }

    public IEnumerable<NetworkMetricValue> Details =>
    [
        new("Typ", KindText, "Info", "#17D8FF"),
        new("Status", IsUp ? "Verbunden" : "Getrennt", IsUp ? "Bestanden" : "Warnung", IsUp ? "#25E0A5" : "#FFBD45"),
        new("Zustand", HealthStatusText, HealthStatusText == "OK" ? "Bestanden" : "Warnung", HealthStatusText == "OK" ? "#25E0A5" : "#FFBD45"),
        new("Standardroute", IsPrimary ? "Ja" : "Nein", "Info", "#17D8FF"),
        new("Linkgeschwindigkeit", LinkSpeedText, "Info", "#17D8FF"),
        new("IPv4", Ipv4Text, "Info", "#17D8FF"),
        new("IPv6", Ipv6Text, "Info", "#17D8FF"),
        new("Gateway", GatewayText, "Info", "#17D8FF"),
        new("DNS-Server", DnsServersText, "Info", "#17D8FF"),
        new("MAC-Adresse", MacAddressText, "Info", "#17D8FF"),
        new("Beschreibung", Description, "Info", "#17D8FF")
    ];
}

/// <summary>
/// Live state of a running network test. Speeds are MB/s and 0 in phases that move no data.
/// </summary>
public sealed class NetworkTestProgress
{
    public string Phase { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    /// <summary>0 to 100.</summary>
    public double ProgressPercent { get; init; }
    public double? CurrentLatencyMs { get; init; }
    public double PacketLossPercent { get; init; }
    public double JitterMs { get; init; }
    public double DownloadMbPerSecond { get; init; }
    public double UploadMbPerSecond { get; init; }
    public double? DnsTimeMs { get; init; }
    public TimeSpan Elapsed { get; init; }
}
