/*
 * Tests the drive diagnostic service and its report store inside a temporary folder that each test
 * instance creates and Dispose deletes recursively. The cases cover the quick file test, a test
 * folder that cannot be created, a full surface scan of an 8 MiB file given as the raw target, a
 * raw target that cannot be opened, and saving and reloading reports per drive. Collect<T> appends
 * each report synchronously, unlike Progress<T>, which posts callbacks to a captured
 * synchronization context or the thread pool, so the list is complete as soon as the run returns.
 */
using RenlaTo.Services.Diagnostics.Drives;

namespace RenlaTo.Tests;

public sealed class DriveDiagnosticTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("renlato-drive-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task QuickTestWritesReadsAndChecksATestFileInTheFolder()
    {
        var result = await new DriveDiagnosticService().RunDiagnosticAsync(_folder, null, DriveTestMode.Schnelltest, false, false, null, null, CancellationToken.None);

        Assert.Equal(DriveDiagnosticStatus.Bestanden, result.Status);
        Assert.True(result.AverageWriteMbPerSecond > 0 && result.AverageReadMbPerSecond > 0 && result.RandomReadIops > 0 && result.RandomWriteIops > 0);
        // 512L << 20 is 512 MiB, the least amount of data the quick test is expected to move.
        Assert.True(result.TestedBytes >= 512L << 20);
        // An empty folder afterwards shows the test file and its folder were removed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_folder));
    }

    [Fact]
    public async Task AFolderThatCannotBeMadeLeavesTheFileTestNotAssessable()
    {
        // A file where the test folder belongs makes Directory.CreateDirectory fail.
        await File.WriteAllTextAsync(Path.Combine(_folder, "RenlaToDriveTest"), "");

        var result = await new DriveDiagnosticService().RunDiagnosticAsync(_folder, null, DriveTestMode.Schnelltest, false, false, null, null, CancellationToken.None);

        Assert.Equal(DriveDiagnosticStatus.NichtBewertbar, result.Status);
        Assert.Contains(result.WarningReasons, reason => reason.Contains("Testordner"));
    }

    [Fact]
    public async Task SurfaceScanReadsEveryBlockOfTheRawTarget()
    {
        var device = Path.Combine(_folder, "device.img");
        // 8 << 20 bytes is 8 MiB of zeros, which the scan splits into 8 blocks, so each block is 1
        // MiB.
        await File.WriteAllBytesAsync(device, new byte[8 << 20]);
        var reports = new List<SurfaceScanProgress>();

        var result = await new DriveDiagnosticService().RunDiagnosticAsync(null, device, DriveTestMode.Standardtest, true, false, null, new Collect<SurfaceScanProgress>(reports), CancellationToken.None);

        // The first report only initializes the scan: it gives the block count and size, and
        // BlockIndex -1 marks that no block has been read yet.
        Assert.True(reports[0] is { IsInitialized: true, BlockCount: 8, TotalBytes: 8 << 20, BlockIndex: -1 });
        // Each of blocks 0 through 7 must be reported Good, once and in order.
        Assert.Equal(Enumerable.Range(0, 8), reports.Where(report => report.BlockStatus == SurfaceScanBlockStatus.Good && report.BlockIndex >= 0).Select(report => report.BlockIndex));
        Assert.True(reports[^1] is { IsCompleted: true, CheckedBlocks: 8, ReadErrors: 0, ProgressPercent: 100 });
        Assert.True(result is { Status: DriveDiagnosticStatus.Bestanden, FullSurfaceScanUsed: true, SurfaceStatus: DriveDiagnosticStatus.Bestanden, TestedBytes: 8 << 20 });
    }

    [Fact]
    public async Task RefusedRawAccessIsReportedAndNotReplacedByAFileScan()
    {
        var reports = new List<SurfaceScanProgress>();

        // A raw target path that does not exist must produce no progress reports and must not fall
        // back to a file scan, leaving the surface status NichtBewertbar.
        var result = await new DriveDiagnosticService().RunDiagnosticAsync(null, Path.Combine(_folder, "missing.img"), DriveTestMode.Standardtest, true, false, null, new Collect<SurfaceScanProgress>(reports), CancellationToken.None);

        Assert.Empty(reports);
        Assert.True(result is { Status: DriveDiagnosticStatus.NichtBewertbar, FullSurfaceScanRequested: true, FullSurfaceScanUsed: false, SurfaceStatus: DriveDiagnosticStatus.NichtBewertbar });
        Assert.Contains(result.WarningReasons, reason => reason.Contains("kein Dateiscan"));
    }

    [Fact]
    public async Task SavedReportsOfADriveLoadNewestFirstWithoutCancelledRuns()
    {
        var store = new DriveDiagnosticSnapshotService(Path.Combine(_folder, "reports.json"));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // An already cancelled token yields a result with status Abgebrochen instead of an
        // exception.
        var cancelledRun = await new DriveDiagnosticService().RunDiagnosticAsync(_folder, null, DriveTestMode.Schnelltest, false, false, null, null, cancelled.Token);

        Assert.Equal(DriveDiagnosticStatus.Abgebrochen, cancelledRun.Status);
        Assert.True(await store.SaveAsync(Report("SN1", "Disk A", DriveDiagnosticStatus.Bestanden, "first")));
        Assert.True(await store.SaveAsync(Report("SN2", "Disk A", DriveDiagnosticStatus.Bestanden, "other drive")));
        // SaveAsync returns false for a cancelled run and stores nothing.
        Assert.False(await store.SaveAsync(Report("SN1", "Disk A", DriveDiagnosticStatus.Abgebrochen, "cancelled")));
        Assert.True(await store.SaveAsync(Report("SN1", "Disk A", DriveDiagnosticStatus.Kritisch, "second")));

        // Reports are filtered by serial and model, so the SN2 report is left out, and the newest
        // one comes first.
        var loaded = await store.LoadReportsAsync("SN1", "Disk A");

        Assert.Equal(["second", "first"], loaded.Select(report => report.Result.Summary));
        // The mode, SMART values and log entries of the newest report must survive the round trip
        // through the JSON file.
        Assert.Equal(DriveTestMode.Intensivtest, loaded[0].Result.Mode);
        Assert.Equal("Temperatur", loaded[0].Result.SmartValues.Single().Name);
        Assert.Equal(DriveDiagnosticStatus.Warnung, loaded[0].Result.LogEntries.Single().Status);
    }

    private static DriveDiagnosticResult Report(string serial, string model, DriveDiagnosticStatus status, string summary) => new()
    {
        SerialNumber = serial,
        DriveName = model,
        Status = status,
        Summary = summary,
        Mode = DriveTestMode.Intensivtest,
        SmartValues = [new DriveSmartValue("Temperatur", "41 °C", DriveDiagnosticStatus.Bestanden)],
        LogEntries = [new DriveDiagnosticLogEntry(DateTime.Now, "Oberfläche", "langsam", DriveDiagnosticStatus.Warnung)]
    };

    private sealed class Collect<T>(List<T> items) : IProgress<T>
    {
        public void Report(T value) => items.Add(value);
    }
}
