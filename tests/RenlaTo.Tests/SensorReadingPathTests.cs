/*
 * Checks the path sensor readings take from the RenlaTo.SensorHelper process through
 * WindowsSensorMonitoringService and into HardwareDeviceCardViewModel. The provider snapshot is
 * compared field by field with what the helper prints when it is run directly. A folder without
 * the helper must give no readings, and GetLatestReadingsAsync must add the Windows dashboard
 * keys. The last test builds devices by hand to show that applied readings update only sensors
 * whose ids match.
 */
using System.Diagnostics;
using System.Text.Json;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;
using RenlaTo.ViewModels;

namespace RenlaTo.Tests;

public class SensorReadingPathTests
{
    [Fact]
    public void ProviderSnapshotCarriesTheHelpersReadings()
    {
        // The helper the build puts next to the app, run by hand for the reference output. Loads
        // measured over too short a time are left out by the helper, so only readings present in
        // both runs are compared.
        using var helper = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "RenlaTo.SensorHelper.dll") }, RedirectStandardOutput = true })!;
        // Each printed item is keyed by SensorId, and its ten compared fields are joined with '|'
        // in a fixed order, so a single string comparison covers them all. The helper prints Kind
        // as a number, which is why the snapshot side casts Kind to int.
        var printed = JsonDocument.Parse(helper.StandardOutput.ReadToEnd()).RootElement.EnumerateArray()
            .ToDictionary(item => item.GetProperty("SensorId").GetString()!, item => string.Join("|",
                new[] { "SensorName", "DeviceId", "DeviceName", "Source", "HardwareCategory", "Kind", "Unit", "WarningThreshold", "CriticalThreshold", "IsLowerValueWorse" }.Select(name => item.GetProperty(name).ToString())));

        // Only sensors present in both outputs are kept, and NotEmpty below makes sure that
        // overlap is not empty.
        var snapshot = WindowsSensorMonitoringService.ReadHardwareProviderSnapshot().Where(reading => printed.ContainsKey(reading.SensorId)).ToList();

        Assert.NotEmpty(snapshot);
        Assert.All(snapshot, reading => Assert.Equal(printed[reading.SensorId],
            $"{reading.SensorName}|{reading.DeviceId}|{reading.DeviceName}|{reading.Source}|{reading.HardwareCategory}|{(int)reading.Kind}|{reading.Unit}|{reading.WarningThreshold}|{reading.CriticalThreshold}|{reading.IsLowerValueWorse}"));
        // Both providers must contribute readings. Distinct followed by Order gives the sorted
        // list of source names.
        Assert.Equal(["LibreHardwareMonitor", "OpenHardwareMonitor"], snapshot.Select(reading => reading.Source).Distinct().Order());
    }

    [Fact]
    public void ProviderSnapshotIsEmptyWithoutTheHelper()
    {
        // A newly created temporary folder holds no helper assembly, so reading the snapshot from
        // it must give an empty list rather than throw.
        var emptyFolder = Directory.CreateTempSubdirectory().FullName;

        Assert.Empty(WindowsSensorMonitoringService.ReadHardwareProviderSnapshot(emptyFolder));
    }

    [Fact]
    public async Task DetectionWithoutWmiGivesAnEmptyList()
    {
        // Device detection must give an empty list in this test environment rather than throw.
        Assert.Empty(await new WindowsHardwareDetectionService().DetectDevicesAsync());
    }

    [Fact]
    public async Task LatestReadingsAddTheWindowsDashboardKeys()
    {
        // Even with an empty device list, the result must contain provider readings plus the
        // Windows dashboard aliases.
        var readings = await new WindowsSensorMonitoringService().GetLatestReadingsAsync([]);

        Assert.Contains(readings, reading => reading.Source == "LibreHardwareMonitor");
        var drive = Assert.Single(readings, reading => reading.SensorId == "sensor-drive-usage");
        // The drive alias must be a Windows-sourced storage percentage greater than 0 and at most
        // 100.
        Assert.True(drive is { Source: "Windows", IsDashboardAlias: true, Kind: SensorKind.StorageUsage, Unit: "%" } && drive.Value is > 0 and <= 100);
        Assert.Equal("MB/s", Assert.Single(readings, reading => reading.SensorId == "sensor-network-throughput").Unit);
    }

    [Fact]
    public void AppliedReadingsSetSensorValuesAndOnlineState()
    {
        var cpu = new HardwareDevice { Id = "cpu-0", Name = "Testprozessor", Type = HardwareDeviceType.Cpu, IsOnline = false };
        // The CPU sensor's id matches the id of the reading below, but the adapter's sensor id
        // matches no reading.
        cpu.Sensors.Add(WindowsSensorMonitoringService.CreateSensor("sensor-cpu-load", cpu.Id));
        var adapter = new HardwareDevice { Id = "net-3", Name = "Testadapter", Type = HardwareDeviceType.Network };
        adapter.Sensors.Add(WindowsSensorMonitoringService.CreateSensor("sensor-net-3-throughput", adapter.Id));
        var seenAt = new DateTime(2026, 5, 1, 12, 0, 0);
        // The only reading belongs to cpu-0. The adapter is applied the same array, gets nothing,
        // and keeps IsOnline false.
        SensorReading[] readings = [new() { SensorId = "sensor-cpu-load", DeviceId = "cpu-0", Kind = SensorKind.Load, Unit = "%", Value = 95, Timestamp = seenAt }];

        new HardwareDeviceCardViewModel(cpu).ApplyReadings(readings);
        new HardwareDeviceCardViewModel(adapter).ApplyReadings(readings);

        Assert.Equal(95, cpu.Sensors[0].CurrentValue);
        // A 95 % load must reach the warning threshold that CreateSensor assigned to the CPU load
        // sensor.
        Assert.True(cpu.Sensors[0].CurrentValue >= cpu.Sensors[0].WarningThreshold);
        Assert.True(cpu.IsOnline);
        // LastSeen must come from the reading's Timestamp, not from the current clock.
        Assert.Equal(seenAt, cpu.LastSeen);
        Assert.False(adapter.IsOnline);
    }
}
