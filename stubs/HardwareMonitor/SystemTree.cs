// Stand-in for the hardware access of LibreHardwareMonitorLib and the OpenHardwareMonitor library: the
// tree both namespaces hand out, read from /proc (CPU load and clocks, memory) and /sys (hwmon chips,
// thermal zones) under the folder HARDWAREMONITOR_ROOT names (default "/").
using System.Globalization;
using System.Text.RegularExpressions;
using L = LibreHardwareMonitor.Hardware;
using O = OpenHardwareMonitor.Hardware;

namespace HardwareMonitor;

/// <summary>One reading; <see cref="Update"/> reads it again.</summary>
internal sealed class Sensor(string name, int index, string type, Func<float?> read) : L.ISensor, O.ISensor
{
    public string Name => name;
    public int Index => index;
    public float? Value { get; private set; }
    L.SensorType L.ISensor.SensorType => Enum.Parse<L.SensorType>(type);
    O.SensorType O.ISensor.SensorType => Enum.Parse<O.SensorType>(type);

    public void Update() => Value = read();
}

internal sealed class Node(string name, string identifier, string type, Sensor[] sensors, Node[] subHardware) : L.IHardware, O.IHardware
{
    public string Name => name;
    L.Identifier L.IHardware.Identifier => new(identifier);
    O.Identifier O.IHardware.Identifier => new(identifier);
    L.HardwareType L.IHardware.HardwareType => Enum.Parse<L.HardwareType>(type);
    O.HardwareType O.IHardware.HardwareType => Enum.Parse<O.HardwareType>(type);
    L.ISensor[] L.IHardware.Sensors => sensors;
    O.ISensor[] O.IHardware.Sensors => sensors;
    L.IHardware[] L.IHardware.SubHardware => subHardware;
    O.IHardware[] O.IHardware.SubHardware => subHardware;

    /// <summary>Reads this node's sensors; sub-hardware is updated on its own, as in the libraries.</summary>
    public void Update()
    {
        foreach (var sensor in sensors)
        {
            sensor.Update();
        }
    }
}

internal static class SystemTree
{
    private static readonly string Root = Environment.GetEnvironmentVariable("HARDWAREMONITOR_ROOT") is { Length: > 0 } root ? root : "/";

    // hwmon sysfs files: tempN_input (m°C), fanN_input (RPM), inN_input (mV), currN_input (mA),
    // powerN_input (µW), pwmN (0-255 duty cycle).
    private static readonly Regex ChipFile = new(@"^(?:(?<kind>temp|fan|in|curr|power)(?<n>\d+)_input|(?<kind>pwm)(?<n>\d+))$");

    public static List<Node> Read(bool cpu, bool memory, bool gpu, bool storage, bool motherboard)
    {
        var result = new List<Node>();
        if (cpu && ReadCpu() is { } cpuNode)
        {
            result.Add(cpuNode);
        }

        if (memory && ReadText(At("proc/meminfo")) is not null)
        {
            result.Add(ReadMemory());
        }

        var superIo = new List<Node>();
        var chipNames = new HashSet<string>();
        foreach (var dir in Folders(At("sys/class/hwmon")))
        {
            var name = ReadText(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
            chipNames.Add(name);
            var type = ChipType(name);
            if (type switch { "Cpu" => cpu, "Storage" => storage, "SuperIO" => motherboard, _ => gpu })
            {
                var node = new Node(ReadText(Path.Combine(dir, "device", "model")) ?? name, $"/hwmon/{Path.GetFileName(dir)}", type, ReadChip(dir), []);
                (type == "SuperIO" ? superIo : result).Add(node);
            }
        }

        if (motherboard)
        {
            // A zone that also registered a hwmon chip (named after the zone type) is read there already.
            var zones = Folders(At("sys/class/thermal"), "thermal_zone*")
                .Select(dir => (dir, type: ReadText(Path.Combine(dir, "type")) ?? Path.GetFileName(dir)))
                .Where(zone => !chipNames.Contains(zone.type.Replace('-', '_')))
                .Select(zone => new Sensor(zone.type, int.Parse(Path.GetFileName(zone.dir)["thermal_zone".Length..]), "Temperature",
                    () => ReadNumber(Path.Combine(zone.dir, "temp"), 0.001)))
                .ToArray();
            if (zones.Length + superIo.Count > 0)
            {
                // The thermal zones become sensors of the Motherboard node itself here; in both
                // libraries the motherboard lists no sensors of its own and only holds its SuperIO
                // chips as sub-hardware.
                result.Add(new Node(ReadText(At("sys/class/dmi/id/board_name")) ?? "Motherboard", "/motherboard", "Motherboard", zones, [.. superIo]));
            }
        }

        return result;
    }

    private static Node? ReadCpu()
    {
        var blocks = CpuInfoBlocks();
        var stat = ReadText(At("proc/stat"));
        if (blocks.Length == 0 && stat is null)
        {
            return null;
        }

        var sensors = new List<Sensor> { new("CPU Total", 0, "Load", LoadReader("cpu")) };
        foreach (var line in (stat ?? string.Empty).Split('\n'))
        {
            var field = line.Split(' ', 2)[0];
            if (field.StartsWith("cpu", StringComparison.Ordinal) && int.TryParse(field[3..], out var cpuIndex))
            {
                sensors.Add(new($"CPU Core #{cpuIndex + 1}", cpuIndex + 1, "Load", LoadReader(field)));
            }
        }

        for (var i = 0; i < blocks.Length; i++)
        {
            var block = i;
            sensors.Add(new($"CPU Core #{block + 1}", block + 1, "Clock",
                () => CpuInfoBlocks() is { } now && block < now.Length ? Parse(Field(now[block], "cpu MHz")) : null));
        }

        var model = blocks.Length > 0 ? Field(blocks[0], "model name") : null;
        // The CPU gets the identifier /cpu/0 here, while LibreHardwareMonitorLib names it after
        // the vendor, such as /intelcpu/0 or /amdcpu/0.
        return new Node(model ?? "CPU", "/cpu/0", "Cpu", [.. sensors], []);
    }

    /// <summary>
    /// Load of one /proc/stat line in percent, over the time between the previous sample (the first
    /// one is taken here) and this one. While no tick has passed, the last load stays.
    /// </summary>
    private static Func<float?> LoadReader(string line)
    {
        var last = CpuTimes(line);
        float? load = null;
        return () =>
        {
            var now = CpuTimes(line);
            if (now is { } current && last is { } previous && current.Total > previous.Total)
            {
                var total = current.Total - previous.Total;
                load = (float)(100.0 * (total - (current.Idle - previous.Idle)) / total);
                last = now;
            }

            last ??= now;
            return now is null ? null : load;
        };
    }

    /// <summary>user, nice, system, idle, iowait, irq, softirq, steal (guest time is inside user).</summary>
    private static (long Total, long Idle)? CpuTimes(string line)
    {
        var fields = ReadText(At("proc/stat"))?.Split('\n')
            .Select(text => text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(parts => parts.Length > 5 && parts[0] == line);
        if (fields is null)
        {
            return null;
        }

        var ticks = fields.Skip(1).Take(8).Select(long.Parse).ToArray();
        return (ticks.Sum(), ticks[3] + ticks[4]);
    }

    private static Node ReadMemory()
    {
        float? MemInfo(string key) => Parse(Field(ReadText(At("proc/meminfo")), key)?.Split(' ')[0]);
        float? Used() => MemInfo("MemTotal") - MemInfo("MemAvailable");
        const float KiloBytesPerGigaByte = 1024 * 1024;
        return new Node("Generic Memory", "/ram", "Memory",
        [
            new("Memory", 0, "Load", () => Used() * 100 / MemInfo("MemTotal")),
            new("Memory Used", 0, "Data", () => Used() / KiloBytesPerGigaByte),
            new("Memory Available", 1, "Data", () => MemInfo("MemAvailable") / KiloBytesPerGigaByte)
        ], []);
    }

    private static string ChipType(string name) => name switch
    {
        "coretemp" or "k10temp" or "k8temp" or "zenpower" or "cpu_thermal" => "Cpu",
        "amdgpu" or "radeon" => "GpuAmd",
        "nouveau" => "GpuNvidia",
        "i915" or "xe" => "GpuIntel",
        "nvme" or "drivetemp" => "Storage",
        _ => "SuperIO"
    };

    /// <summary>
    /// The chip's readings in file order, indexed per sensor type. A temperature's tempN_max and
    /// tempN_crit limits (an NVMe drive's warning and critical temperature) are sensors of their own,
    /// as the libraries list them.
    /// </summary>
    private static Sensor[] ReadChip(string dir)
    {
        var sensors = new List<Sensor>();
        var perType = new Dictionary<string, int>();
        void Add(string name, string type, string file, double scale)
        {
            perType[type] = perType.GetValueOrDefault(type) + 1;
            sensors.Add(new(name, perType[type] - 1, type, () => ReadNumber(Path.Combine(dir, file), scale)));
        }

        foreach (var file in Directory.GetFiles(dir).Select(Path.GetFileName).Order())
        {
            var match = ChipFile.Match(file!);
            if (!match.Success)
            {
                continue;
            }

            var (kind, n) = (match.Groups["kind"].Value, match.Groups["n"].Value);
            var (type, scale, label) = kind switch
            {
                "temp" => ("Temperature", 0.001, "Temperature"),
                "fan" => ("Fan", 1.0, "Fan"),
                "in" => ("Voltage", 0.001, "Voltage"),
                "curr" => ("Current", 0.001, "Current"),
                "power" => ("Power", 0.000001, "Power"),
                _ => ("Control", 100 / 255.0, "Fan Control")
            };
            var name = ReadText(Path.Combine(dir, $"{kind}{n}_label")) ?? $"{label} #{n}";
            Add(name, type, file!, scale);
            if (kind == "temp")
            {
                foreach (var (limit, suffix) in new[] { ("max", "Warning"), ("crit", "Critical") })
                {
                    if (File.Exists(Path.Combine(dir, $"temp{n}_{limit}")))
                    {
                        Add($"{name} {suffix}", type, $"temp{n}_{limit}", scale);
                    }
                }
            }
        }

        return [.. sensors];
    }

    private static string[] CpuInfoBlocks() =>
        ReadText(At("proc/cpuinfo"))?.Split("\n\n", StringSplitOptions.RemoveEmptyEntries) ?? [];

    /// <summary>The value of a "key : value" line (/proc/cpuinfo, /proc/meminfo).</summary>
    private static string? Field(string? text, string key) =>
        text?.Split('\n').Select(line => line.Split(':', 2)).FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim() == key)?[1].Trim();

    private static float? Parse(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (float)value : null;

    private static float? ReadNumber(string path, double scale) => Parse(ReadText(path)) * (float)scale;

    private static string At(string relative) => Path.Combine(Root, relative);

    private static string[] Folders(string path, string pattern = "*") =>
        Directory.Exists(path) ? [.. Directory.GetDirectories(path, pattern).Order()] : [];

    private static string? ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
