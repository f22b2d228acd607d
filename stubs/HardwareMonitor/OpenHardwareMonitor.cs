// Stand-in for the OpenHardwareMonitor library (namespace OpenHardwareMonitor.Hardware), which NuGet
// does not serve here: the members RenlaTo.SensorHelper calls. Same tree as the
// LibreHardwareMonitor stand-in (SystemTree.cs).
namespace OpenHardwareMonitor.Hardware;

// Memory and drives are not enabled through this library, so their types are not listed.
public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Voltage, Current, Clock, Temperature, Load, Fan, Control, Power }

public sealed class Identifier(string path)
{
    public override string ToString() => path;
}

public interface ISensor
{
    string Name { get; }
    int Index { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    Identifier Identifier { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    // Fan controllers have nothing the stand-in reads; the files it reads need no ring-0 driver.
    public bool IsControllerEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsRing0Enabled { get; set; }

    public IHardware[] Hardware { get; private set; } = [];

    /// <summary>Builds the hardware tree; with <paramref name="readNow"/> each top-level hardware is read once right away.</summary>
    public void Open(bool readNow)
    {
        Hardware = [.. HardwareMonitor.SystemTree.Read(IsCpuEnabled, false, IsGpuEnabled, false, IsMotherboardEnabled)];
        if (readNow)
        {
            foreach (var hardware in Hardware)
            {
                hardware.Update();
            }
        }
    }

    public void Close() => Hardware = [];
}
