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
    public string AccentBrush => Status switch
    {
        NetworkDiagnosticStatus.Bestanden => "#25E0A5",
        NetworkDiagnosticStatus.Warnung => "#FFBD45",
        NetworkDiagnosticStatus.Kritisch => "#FF4D78",
        NetworkDiagnosticStatus.Abgebrochen => "#FFBD45",
        NetworkDiagnosticStatus.NichtBewertbar => "#A8B9D8",
        _ => "#17D8FF"
    };
}
