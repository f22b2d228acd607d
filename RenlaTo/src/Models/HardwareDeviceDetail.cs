namespace RenlaTo.Models;

/// <summary>
/// Ein benanntes Detail eines Hardware-Geräts, z. B. "Kerne" = "8".
/// </summary>
public sealed class HardwareDeviceDetail
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
