/*
 * Tests AdditionalDiagnosticService against two fakes. FakeHardware either returns one CPU device
 * or throws. FakeSensors builds each batch of readings from a function of the call number and
 * counts the calls. The export and report tests first add their own areas to the static
 * DiagnosticReportHub, so their output also holds whatever else the hub has collected. The cooling
 * tests call RunAsync with chosen readings and check the status, errors, warnings and metrics that
 * come back.
 */
using System.Text.Json;
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Additional;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Tests;

// The report hub is static and saves to <test output>\Data; these tests use fixed titles of their
// own, so repeated runs replace their entries instead of piling up.
public class AdditionalDiagnosticTests
{
    /// <summary>
    /// A Progress with no handler attached, so every report the service makes goes nowhere; it is
    /// here only to fill the parameter.
    /// </summary>
    private static readonly IProgress<AdditionalDiagnosticProgress> Progress = new Progress<AdditionalDiagnosticProgress>();

    [Fact]
    public async Task Export_writes_hub_results_with_comment_as_txt_json_and_html()
    {
        // The area goes into the hub before the export, because the export writes the hub's
        // results. Other entries may be present too, which is why the JSON check picks this result
        // out by its title.
        DiagnosticReportHub.Add(new DiagnosticAreaResult
        {
            Title = "Testbereich Export",
            Status = DiagnosticResultStatus.Warnung,
            Summary = "Lüfter auffällig.",
            Metrics = [new DiagnosticMetric { Name = "Lüfterdrehzahl", Value = "0 RPM", Status = DiagnosticResultStatus.Warnung, StatusText = "Warnung" }],
            Warnings = ["Lüfter steht."]
        });
        var service = new AdditionalDiagnosticService(new FakeHardware(), new FakeSensors(_ => []));
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The comment holds <, > and &. The TXT and JSON checks expect it unchanged, while the
        // HTML check expects it escaped as entities.
        const string comment = "Kunde <Meier> & Co";

        // Each export's returned path is read back, not the path passed in, so the test also
        // accepts a service that chooses its own file name.
        var txt = await service.ExportReportAsync(Path.Combine(folder, "r.txt"), "TXT", comment, CancellationToken.None);
        var json = await service.ExportReportAsync(Path.Combine(folder, "r.json"), "JSON", comment, CancellationToken.None);
        var html = await service.ExportReportAsync(Path.Combine(folder, "r.html"), "HTML", comment, CancellationToken.None);

        var text = File.ReadAllText(txt);
        Assert.Contains("Kommentar: " + comment, text);
        Assert.Contains("== Testbereich Export ==", text);
        Assert.Contains("Lüfterdrehzahl: 0 RPM (Warnung)", text);
        using var document = JsonDocument.Parse(File.ReadAllText(json));
        Assert.Equal(comment, document.RootElement.GetProperty("Comment").GetString());
        var result = document.RootElement.GetProperty("Results").EnumerateArray().Single(item => item.GetProperty("Title").GetString() == "Testbereich Export");
        Assert.Equal("Warnung", result.GetProperty("Status").GetString());
        Assert.Equal("Lüfter steht.", result.GetProperty("Warnings")[0].GetString());
        var page = File.ReadAllText(html);
        Assert.Contains("Kunde &lt;Meier&gt; &amp; Co", page);
        Assert.Contains("Testbereich Export", page);
    }

    [Fact]
    public async Task Report_run_takes_the_worst_area_status_and_lists_its_errors()
    {
        // Only this area is Kritisch, so the report's status should be Kritisch whatever else the
        // hub holds. Its error is expected back prefixed with the area title, as "Testbereich
        // Kritisch: Bluescreen.".
        DiagnosticReportHub.Add(new DiagnosticAreaResult { Title = "Testbereich Kritisch", Status = DiagnosticResultStatus.Kritisch, Errors = ["Bluescreen."] });
        var service = new AdditionalDiagnosticService(new FakeHardware(), new FakeSensors(_ => []));

        var report = await service.RunAsync(AdditionalDiagnosticArea.Report, AdditionalTestMode.Standardtest, null, Progress, CancellationToken.None);

        Assert.Equal(DiagnosticResultStatus.Kritisch, report.Status);
        Assert.Contains("Testbereich Kritisch: Bluescreen.", report.Errors);
    }

    [Fact]
    public async Task Cooling_rates_hot_cpu_critical_and_a_stopped_fan_while_hot()
    {
        // The same four readings are returned on every call. Only one error is expected, naming
        // CPU Package: the 120 °C dashboard alias must not add a second one. The fan at 0 RPM
        // while the CPU is at 97 °C must give a warning saying it stands still.
        var sensors = new FakeSensors(_ =>
        [
            Reading("CPU Package", SensorKind.Temperature, 97, "Cpu"),
            Reading("GPU Core", SensorKind.Temperature, 60, "GpuNvidia"),
            Reading("CPU Fan", SensorKind.FanSpeed, 0, "SuperIO", "RPM"),
            new SensorReading { SensorName = "sensor-cpu-temp", DeviceName = "CPU", Kind = SensorKind.Temperature, Value = 120, Unit = "°C", IsDashboardAlias = true }
        ]);
        var service = new AdditionalDiagnosticService(new FakeHardware(), sensors);

        var result = await service.RunAsync(AdditionalDiagnosticArea.Cooling, AdditionalTestMode.Schnelltest, null, Progress, CancellationToken.None);

        Assert.Equal(DiagnosticResultStatus.Kritisch, result.Status);
        Assert.Contains("CPU Package", Assert.Single(result.Errors));
        Assert.Contains(result.Warnings, warning => warning.Contains("CPU Fan") && warning.Contains("steht"));
        // A Schnelltest is expected to read the sensors exactly four times; a change to the
        // sampling count breaks this test.
        Assert.Equal(4, sensors.Calls);
    }

    [Fact]
    public async Task Cooling_uses_the_readings_own_threshold_and_flags_falling_clock_as_throttling()
    {
        // Calls 0 and 1 report 4000 MHz and every later call reports 2000 MHz. That halving of the
        // clock is expected to show up as a throttling suspicion. The 60 °C core is above its own
        // threshold of 55, so the test expects a warning rather than a critical result.
        var sensors = new FakeSensors(call =>
        [
            new SensorReading { DeviceName = "CPU", SensorName = "Core", HardwareCategory = "Cpu", Kind = SensorKind.Temperature, Value = 60, Unit = "°C", WarningThreshold = 55 },
            Reading("Core Clock", SensorKind.Clock, call < 2 ? 4000 : 2000, "Cpu", "MHz")
        ]);
        var service = new AdditionalDiagnosticService(new FakeHardware(), sensors);

        var result = await service.RunAsync(AdditionalDiagnosticArea.Cooling, AdditionalTestMode.Schnelltest, null, Progress, CancellationToken.None);

        Assert.Equal(DiagnosticResultStatus.Warnung, result.Status);
        Assert.Contains(result.Warnings, warning => warning.Contains("Warnung ab 55"));
        Assert.Equal("Verdacht", result.Metrics.Single(metric => metric.Name == "Thermal Throttling").Value);
    }

    [Fact]
    public async Task Cooling_without_temperature_sensors_is_not_assessable()
    {
        // A fan reading alone gives no temperature, so cooling cannot be rated.
        var service = new AdditionalDiagnosticService(new FakeHardware(), new FakeSensors(_ => [Reading("CPU Fan", SensorKind.FanSpeed, 900, "SuperIO", "RPM")]));

        var result = await service.RunAsync(AdditionalDiagnosticArea.Cooling, AdditionalTestMode.Schnelltest, null, Progress, CancellationToken.None);

        Assert.Equal(DiagnosticResultStatus.NichtVollstaendigBewertbar, result.Status);
    }

    [Fact]
    public async Task Run_returns_cancelled_and_error_results_instead_of_throwing()
    {
        // The token is cancelled before the run starts. RunAsync is expected to return an
        // Abgebrochen result instead of throwing.
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        var service = new AdditionalDiagnosticService(new FakeHardware(), new FakeSensors(_ => []));
        var failing = new AdditionalDiagnosticService(new FakeHardware(fail: true), new FakeSensors(_ => []));

        var cancelled = await service.RunAsync(AdditionalDiagnosticArea.Cooling, AdditionalTestMode.Standardtest, null, Progress, cancellation.Token);
        var failed = await failing.RunAsync(AdditionalDiagnosticArea.Cooling, AdditionalTestMode.Standardtest, null, Progress, CancellationToken.None);

        Assert.Equal(DiagnosticResultStatus.Abgebrochen, cancelled.Status);
        Assert.Equal(DiagnosticResultStatus.Warnung, failed.Status);
        Assert.Contains("Hardwareerkennung fehlgeschlagen", failed.TechnicalDetails);
    }

    /// <summary>
    /// Sets DeviceName to the category as well, and the unit defaults to °C for temperature
    /// readings.
    /// </summary>
    private static SensorReading Reading(string name, SensorKind kind, double value, string category, string unit = "°C") =>
        new() { DeviceName = category, SensorName = name, HardwareCategory = category, Kind = kind, Value = value, Unit = unit };

    private sealed class FakeHardware(bool fail = false) : IHardwareDetectionService
    {
        /// <summary>
        /// The exception is thrown by the call itself, not stored in a returned task. The test
        /// still expects a Warnung result that carries the message in its technical details.
        /// </summary>
        public Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken = default) =>
            fail ? throw new InvalidOperationException("Hardwareerkennung fehlgeschlagen") : Task.FromResult<IReadOnlyList<HardwareDevice>>([new HardwareDevice { Name = "CPU" }]);
    }

    private sealed class FakeSensors(Func<int, IReadOnlyList<SensorReading>> readings) : ISensorMonitoringService
    {
        public int Calls { get; private set; }

        /// <summary>
        /// The post-increment hands the factory 0 on the first call, 1 on the second and so on.
        /// </summary>
        public Task<IReadOnlyList<SensorReading>> GetLatestReadingsAsync(IReadOnlyCollection<HardwareDevice> devices, CancellationToken cancellationToken = default) =>
            Task.FromResult(readings(Calls++));
    }
}
