/*
 * Tests the GPU fan safety policy and how GpuDiagnosticService builds a telemetry snapshot. The
 * policy tests map temperatures to a minimum fan percentage and check when a run must stop at
 * once. The telemetry tests feed a fake detected GPU and fake sensor readings, both returned as
 * fixed lists, then check which sensors and device details end up in each field.
 */
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Gpu;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Tests;

public class GpuDiagnosticTests
{
    /// <summary>
    /// The minimum fan percentage steps with temperature: 0 below 60 °C, then 50 at 60, 70 at 75,
    /// 85 at 85 and 100 at 90.
    /// </summary>
    [Theory]
    [InlineData(59.9, 0)]
    [InlineData(60, 50)]
    [InlineData(75, 70)]
    [InlineData(85, 85)]
    [InlineData(90, 100)]
    public void SafetyPolicy_MinimumFanPercent_FollowsThresholds(double temperature, int expected)
    {
        Assert.Equal(expected, GpuFanSafetyPolicy.GetMinimumFanPercent(40, temperature, null));
    }

    [Fact]
    public void SafetyPolicy_UsesHottestValidSensor_AndStopsFrom95()
    {
        // Null, NaN and infinity are not valid temperatures, so with no valid sensor the minimum
        // is 0.
        Assert.Equal(0, GpuFanSafetyPolicy.GetMinimumFanPercent(null, double.NaN, double.PositiveInfinity));
        // The hottest valid sensor decides: 87 falls between 85 and 90, giving 85.
        Assert.Equal(85, GpuFanSafetyPolicy.GetMinimumFanPercent(double.NaN, 50, 87));

        // A VRAM temperature of 95 is enough to stop even when the core reading is NaN, while 94.9
        // and an empty snapshot are not.
        Assert.True(GpuFanSafetyPolicy.RequiresImmediateStop(new GpuTelemetrySnapshot { GpuTemperatureCelsius = double.NaN, VramTemperatureCelsius = 95 }));
        Assert.False(GpuFanSafetyPolicy.RequiresImmediateStop(new GpuTelemetrySnapshot { GpuTemperatureCelsius = 94.9 }));
        Assert.False(GpuFanSafetyPolicy.RequiresImmediateStop(GpuTelemetrySnapshot.Empty));
    }

    [Fact]
    public async Task Telemetry_SelectsGpuSensorsFromReadings()
    {
        var gpu = Gpu("NVIDIA GeForce RTX 4070", ("Treiber", "560.94"), ("PNP-ID", @"PCI\VEN_10DE&DEV_2786"), ("VRAM", "8.192 MB"));
        const string card = "NVIDIA GeForce RTX 4070";
        // The readings are out of order and include near matches: the core load of 97 must win
        // over the memory controller's 40, and the three temperatures must be told apart by their
        // names.
        var service = Service(gpu,
            Reading(card, "GPU Memory Controller", SensorKind.Load, 40),
            Reading(card, "GPU Core", SensorKind.Load, 97),
            Reading(card, "GPU Memory Junction", SensorKind.Temperature, 84),
            Reading(card, "GPU Hot Spot", SensorKind.Temperature, 78),
            Reading(card, "GPU Core", SensorKind.Temperature, 65),
            Reading(card, "GPU Memory Used", SensorKind.SmallData, 3.5, "GB"),
            Reading(card, "GPU Memory Total", SensorKind.SmallData, 12, "GB"),
            Reading(card, "GPU Fan 2", SensorKind.FanSpeed, 0),
            Reading(card, "GPU Fan 1", SensorKind.FanSpeed, 1500),
            Reading(card, "GPU Fan", SensorKind.Control, 55));

        var telemetry = await service.ReadTelemetryAsync();

        Assert.Equal(card, telemetry.GpuName);
        Assert.Equal("560.94", telemetry.DriverVersion);
        Assert.Equal("PCIe", telemetry.PcieMode);
        Assert.Equal(97, telemetry.GpuLoadPercent);
        Assert.Equal(65, telemetry.GpuTemperatureCelsius);
        Assert.Equal(78, telemetry.GpuHotspotCelsius);
        Assert.Equal(84, telemetry.VramTemperatureCelsius);
        // The GB values are converted with 1024: 3.5 GB becomes 3584 MB and 12 GB becomes 12288
        // MB, so the sensor total wins over the VRAM detail.
        Assert.Equal(3584, telemetry.VramUsedMb);
        Assert.Equal(12288, telemetry.VramTotalMb);
        // The fan at 0 rpm is passed over for the one at 1500, and the Control reading of 55
        // supplies the fan percentage.
        Assert.Equal(1500, telemetry.FanRpm);
        Assert.Equal(55, telemetry.FanPercent);
    }

    [Fact]
    public async Task Telemetry_IgnoresOtherDevices_AndFallsBackToDeviceDetails()
    {
        // A blank GPU name and readings that belong to other device names leave only the device
        // details to use, and "7,5 GB" with a decimal comma is read as 7.5 × 1024 = 7680 MB.
        var service = Service(Gpu(" ", ("VRAM", "7,5 GB")),
            Reading("AMD Ryzen 7 7700X", "Core (Tctl/Tdie)", SensorKind.Temperature, 99),
            Reading("Radeon RX 7800 XT", "GPU Memory Used", SensorKind.Data, 0, "GB"));

        var telemetry = await service.ReadTelemetryAsync();

        Assert.Equal("Grafikkarte nicht erkannt", telemetry.GpuName);
        Assert.Equal(7680, telemetry.VramTotalMb);
        Assert.Null(telemetry.VramUsedMb);
        Assert.Null(telemetry.GpuTemperatureCelsius);
        Assert.Equal("n. v.", telemetry.PcieMode);
    }

    private static HardwareDevice Gpu(string name, params (string Name, string Value)[] details)
    {
        var device = new HardwareDevice { Name = name, Type = HardwareDeviceType.Gpu };
        foreach (var (detailName, value) in details)
            device.Details.Add(new HardwareDeviceDetail { Name = detailName, Value = value });
        return device;
    }

    /// <summary>
    /// SensorId joins device and sensor name with a slash, which keeps IDs distinct when two
    /// devices share a sensor name.
    /// </summary>
    private static SensorReading Reading(string device, string name, SensorKind kind, double value, string unit = "") =>
        new() { DeviceName = device, SensorName = name, Kind = kind, Value = value, Unit = unit, SensorId = $"{device}/{name}" };

    private static GpuDiagnosticService Service(HardwareDevice gpu, params SensorReading[] readings) =>
        new(new FakeDetection([gpu]), new FakeSensors(readings));

    private sealed class FakeDetection(IReadOnlyList<HardwareDevice> devices) : IHardwareDetectionService
    {
        public Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(devices);
    }

    private sealed class FakeSensors(IReadOnlyList<SensorReading> readings) : ISensorMonitoringService
    {
        public Task<IReadOnlyList<SensorReading>> GetLatestReadingsAsync(IReadOnlyCollection<HardwareDevice> devices, CancellationToken cancellationToken = default) =>
            Task.FromResult(readings);
    }
}
