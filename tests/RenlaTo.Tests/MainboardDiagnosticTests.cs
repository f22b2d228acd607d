/*
 * Tests how MainboardDiagnosticService judges the board's voltage rails and how its live run
 * reports progress until cancelled. Fakes provide no detected devices and three fixed voltage
 * readings from a "SuperIO" category. InlineProgress invokes its callback synchronously, so
 * cancelling inside the second report stops the run before any third report.
 */
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Mainboard;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

public class MainboardDiagnosticTests
{
    [Fact]
    public async Task RailsAreJudgedByAtxToleranceAndTheLiveRunPollsUntilCancelled()
    {
        // With ±5 %, 11.2 V is below the 11.4 V minimum for +12V and gives Warning, 5.05 V is
        // inside 4.75 to 5.25 V and is Ok, and 0.8 V on +3.3V is expected as ReadIssue rather than
        // a warning.
        var service = new MainboardDiagnosticService(new NoDevices(), new BoardSensors(
            Voltage("+12V", 11.2),
            Voltage("+5V", 5.05),
            Voltage("+3.3V", 0.8)));

        var snapshot = await service.LoadInitialAsync(CancellationToken.None);

        Assert.Equal(
            [MainboardDiagnosticStatus.Warning, MainboardDiagnosticStatus.Ok, MainboardDiagnosticStatus.ReadIssue],
            snapshot.VoltageItems.Select(item => item.Status));
        // The rail warning carries over to the "Spannungsprüfung" step status.
        Assert.Equal(MainboardDiagnosticStatus.Warning, snapshot.DiagnosticSteps.Single(step => step.Name == "Spannungsprüfung").Status);
        // No WMI here: identity is reported as not readable instead of failing.
        Assert.Equal("Über Windows nicht auslesbar", snapshot.InformationItems.Single(item => item.Name == "Board-Hersteller").Value);

        // The session is reset before the live run, so its log starts over after the initial load.
        service.ResetSession();
        var reports = new List<MainboardDiagnosticSnapshot>();
        using var cancellation = new CancellationTokenSource();
        var run = service.RunAsync(cancellation.Token, new InlineProgress(report =>
        {
            reports.Add(report);
            if (reports.Count == 2) cancellation.Cancel();
        }));

        // Cancellation surfaces as an OperationCanceledException or a type derived from it, which
        // ThrowsAnyAsync accepts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(2, reports.Count);
        Assert.Equal("Live-Diagnose aktiv", reports[1].StatusText);
        // The lasting rail deviation is logged once, not on every poll.
        Assert.Single(reports[1].LogEntries, entry => entry.Type == "Spannung");
    }

    private static SensorReading Voltage(string name, double value) =>
        new() { SensorId = name, SensorName = name, HardwareCategory = "SuperIO", Kind = SensorKind.Voltage, Value = value, Unit = "V" };

    private sealed class NoDevices : IHardwareDetectionService
    {
        public Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<HardwareDevice>>([]);
    }

    private sealed class BoardSensors(params SensorReading[] readings) : ISensorMonitoringService
    {
        public Task<IReadOnlyList<SensorReading>> GetLatestReadingsAsync(IReadOnlyCollection<HardwareDevice> devices, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<SensorReading>>(readings);
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this forwards each report on the calling thread, so the count and
    /// the cancel happen in order with the run.
    /// </summary>
    private sealed class InlineProgress(Action<MainboardDiagnosticSnapshot> report) : IProgress<MainboardDiagnosticSnapshot>
    {
        public void Report(MainboardDiagnosticSnapshot value) => report(value);
    }
}
