/*
 * Records one mismatched byte from a RAM test pattern, with hex and time texts for display.
 */
namespace RenlaTo.Services.Diagnostics.Memory;

public sealed class RamTestError
{
    public long Offset { get; init; }
    public byte Expected { get; init; }
    public byte Actual { get; init; }
    public string PatternName { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>
    /// The offset is not padded, so 4096 shows as "0x1000", while X2 pads each byte to two digits,
    /// so 5 shows as "0x05".
    /// </summary>
    public string OffsetText => $"0x{Offset:X}";
    public string ExpectedText => $"0x{Expected:X2}";
    public string ActualText => $"0x{Actual:X2}";
    public string TimestampText => Timestamp.ToString("HH:mm:ss");
}
