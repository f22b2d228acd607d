/*
 * Runs the RenlaTo.SensorHelper assembly as a child process and parses the JSON array it prints
 * into Reading records. One test reads this machine's real sensors. The others write the Tree file
 * map to a temporary folder, point HARDWAREMONITOR_ROOT at it, and inspect which readings the
 * helper keeps and which thresholds it attaches. TreeReadings runs the helper on that tree only
 * once and shares the result between tests.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SensorHelper.Tests;

public sealed class SensorHelperTests
{
    private sealed record Reading(string SensorId, string SensorName, string DeviceId, string Source, int Kind, string Unit,
        double Value, double WarningThreshold, double CriticalThreshold);

    // A made-up machine: an idle second core (0.5 MHz), an NVMe drive with warning/critical limits and an
    // unread (0 °C) second temperature, a board chip with a fan, an unpowered and a powered rail, one thermal zone.
    private static readonly Dictionary<string, string> Tree = new()
    {
        ["proc/cpuinfo"] = "processor\t: 0\nmodel name\t: Test CPU\ncpu MHz\t\t: 3400.000\n\nprocessor\t: 1\nmodel name\t: Test CPU\ncpu MHz\t\t: 0.500\n",
        ["proc/stat"] = "cpu  100 0 100 800 0 0 0 0 0 0\ncpu0 50 0 50 400 0 0 0 0 0 0\ncpu1 50 0 50 400 0 0 0 0 0 0\n",
        ["proc/meminfo"] = "MemTotal:        8000000 kB\nMemAvailable:    2000000 kB\n",
        ["sys/class/hwmon/hwmon0/name"] = "nvme",
        ["sys/class/hwmon/hwmon0/device/model"] = "Test SSD",
        ["sys/class/hwmon/hwmon0/temp1_label"] = "Composite",
        ["sys/class/hwmon/hwmon0/temp1_input"] = "41850",
        ["sys/class/hwmon/hwmon0/temp1_max"] = "84850",
        ["sys/class/hwmon/hwmon0/temp1_crit"] = "89850",
        ["sys/class/hwmon/hwmon0/temp2_input"] = "0",
        ["sys/class/hwmon/hwmon1/name"] = "nct6798",
        ["sys/class/hwmon/hwmon1/fan1_input"] = "900",
        ["sys/class/hwmon/hwmon1/power1_input"] = "0",
        ["sys/class/hwmon/hwmon1/power2_input"] = "12500000",
        ["sys/class/thermal/thermal_zone0/type"] = "acpitz",
        ["sys/class/thermal/thermal_zone0/temp"] = "47000",
    };

    /// <summary>
    /// Lazy builds the tree and runs the helper only on first use. The finally block deletes the
    /// temporary tree even if the helper fails or exits non-zero.
    /// </summary>
    private static readonly Lazy<List<Reading>> TreeReadings = new(() =>
    {
        var root = Directory.CreateTempSubdirectory("sensor-tree").FullName;
        foreach (var (path, text) in Tree)
        {
            // Creates the parent folders of nested paths such as the hwmon device subfolder before
            // the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), text);
        }

        try
        {
            return Run(root);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    });

    private static List<Reading> Run(string? root)
    {
        // DOTNET_HOST_PATH is used when set; otherwise "dotnet" is looked up on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            Path.Combine(AppContext.BaseDirectory, "RenlaTo.SensorHelper.dll")) { RedirectStandardOutput = true };
        // Removes any inherited HARDWAREMONITOR_ROOT, so that Run(null) always reads the real
        // machine.
        start.Environment.Remove("HARDWAREMONITOR_ROOT");
        if (root is not null)
        {
            start.Environment["HARDWAREMONITOR_ROOT"] = root;
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        // Standard output is read to the end before waiting, so a full pipe buffer cannot block
        // the child process.
        process.WaitForExit();
        // Any non-zero exit code fails the test before the output is parsed.
        Assert.Equal(0, process.ExitCode);
        return JsonSerializer.Deserialize<List<Reading>>(output)!;
    }

    [Fact]
    public void PrintsThisMachinesReadingsLibreFirstWithMappedKindsUnitsAndIds()
    {
        var readings = Run(null);
        // Maps the sensor-type segment of a sensor id to its expected numeric Kind and unit.
        var kindAndUnit = new Dictionary<string, (int, string)>
        {
            ["Load"] = (0, "%"), ["Temperature"] = (1, "°C"), ["Voltage"] = (6, "V"), ["Fan"] = (7, "RPM"), ["Clock"] = (8, "MHz"),
            ["Power"] = (9, "W"), ["Data"] = (10, "GB"), ["Current"] = (12, "A"), ["Control"] = (13, "%"),
        };

        // RAM load must be present and lie above 0 and at most 100.
        Assert.Contains(readings, r => r.SensorId == "lhm-isolated:/ram/Load/0" && r.Value is > 0 and <= 100);
        Assert.Contains(readings, r => r.DeviceId == "ohm-isolated:/cpu/0");
        // OrderBy is stable and puts false first. The ordered list can equal the original only if
        // every Libre reading already comes before every OpenHardwareMonitor reading.
        Assert.Equal(readings.OrderBy(r => r.Source == "OpenHardwareMonitor"), readings);
        Assert.All(readings, r =>
        {
            Assert.StartsWith(r.Source == "LibreHardwareMonitor" ? "lhm-isolated:/" : "ohm-isolated:/", r.DeviceId);
            Assert.StartsWith(r.DeviceId + "/", r.SensorId);
            // The second-to-last id segment names the sensor type. For example,
            // "lhm-isolated:/ram/Load/0" gives "Load", which must map to (0, "%").
            Assert.Equal(kindAndUnit[r.SensorId.Split('/')[^2]], (r.Kind, r.Unit));
        });
    }

    [Fact]
    public void LeavesOutPlaceholderTemperaturesThresholdSensorsIdleClocksAndZeroPower()
    {
        var libre = TreeReadings.Value.Where(r => r.Source == "LibreHardwareMonitor").ToList();

        // Only processor 0 at 3400 MHz appears, as "CPU Core #1". The idle second core at 0.5 MHz
        // is left out.
        Assert.Equal(["CPU Core #1"], libre.Where(r => r.Unit == "MHz").Select(r => r.SensorName));
        // Only the labelled NVMe temperature and the thermal zone remain. The unread temp2 and the
        // max and crit files give no readings of their own.
        Assert.Equal(["Composite", "acpitz"], libre.Where(r => r.Unit == "°C").Select(r => r.SensorName).Order(StringComparer.Ordinal));
        // power1 at zero is dropped. power2 is in microwatts, as hwmon defines it, so it becomes
        // 12.5 W. Rounding to three places absorbs floating-point error.
        Assert.Equal([12.5], libre.Where(r => r.Unit == "W").Select(r => Math.Round(r.Value, 3)));
        Assert.Contains(libre, r => r.Unit == "RPM" && r.Value == 900);
    }

    [Fact]
    public void OpenHardwareMonitorTemperaturesCarryWarningAndCriticalThresholds()
    {
        var open = TreeReadings.Value.Where(r => r.Source == "OpenHardwareMonitor").ToList();

        Assert.Contains(open, r => r.Unit == "°C");
        Assert.Contains(open, r => r.Unit != "°C");
        // Every OpenHardwareMonitor temperature must carry the 82 and 94 thresholds, and every
        // other reading 0 and 0.
        Assert.All(open, r => Assert.Equal(r.Unit == "°C" ? (82.0, 94.0) : (0.0, 0.0), (r.WarningThreshold, r.CriticalThreshold)));
    }
}
