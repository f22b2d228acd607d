namespace RenlaTo.Models;

/// <summary>
/// Rechnername und lesbarer Betriebssystemname zu einem Zeitpunkt.
/// </summary>
public sealed class SystemStatusSnapshot
{
    public string MachineName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
}
