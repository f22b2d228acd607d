// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), which NuGet does not
// serve here: the members RenlaTo.SensorHelper and RenlaTo call. The hardware
// tree comes from what this OS exposes (SystemTree.cs).
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage }

public enum SensorType { Voltage, Current, Clock, Temperature, Load, Fan, Control, Level, Power, Data }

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
    // Batteries, fan controllers, network adapters, power monitors and PSUs: nothing the stand-in
    // reads describes them, so these flags add no hardware.
    public bool IsBatteryEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsPowerMonitorEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware { get; private set; } = [];

    public void Open() =>
        Hardware = [.. HardwareMonitor.SystemTree.Read(IsCpuEnabled, IsMemoryEnabled, IsGpuEnabled, IsStorageEnabled, IsMotherboardEnabled)];

    public void Close() => Hardware = [];
}
