/*
 * Selectable RAM test intensities and the data patterns a RAM test can write.
 */
namespace RenlaTo.Services.Diagnostics.Memory;

public enum RamTestMode
{
    Quick,
    Standard,
    Intensive,
    Extreme
}

public enum RamTestPattern
{
    Fixed,
    Address,
    AddressInverted,
    WalkingBits,
    Random,
    RandomInverted,
    MovingInversions
}
