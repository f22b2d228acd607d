/*
 * Tests core services: SQLite settings and alert storage, the alert service, sensor status
 * thresholds, dashboard metric change events, the diagnostic report hub and hardware name
 * normalization. Storage and alert tests use SqliteStorageService with its default database, so
 * they check data written by one instance and read back by the same or a new one, and they filter
 * results by id because other tests share that store. DiagnosticReportHub is static shared state;
 * tests use Guid-based titles, and the CPU tests reset the shared "CPU Tests" entry before and
 * after. One test flips the hub's private _isLoaded field by reflection so the next call reloads
 * from a locked file.
 */
using System.Reflection;
using System.Text.Json;
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Notifications;
using RenlaTo.Services.Storage;

public class StorageTests
{
    [Fact]
    public async Task SettingsAndAlertsAreReadBack()
    {
        var storage = new SqliteStorageService();
        var settings = await storage.LoadSettingsAsync();
        settings.MonitoringIntervalSeconds = 7;
        settings.EnableAlerts = false;
        await storage.SaveSettingsAsync(settings);

        var alert = new SystemAlert { Title = "T", Message = "M", Source = "CPU", Severity = AlertSeverity.Critical, CreatedAt = DateTime.Now };
        await storage.SaveAlertAsync(alert);

        // A second, fresh instance reads the values, so the assertions prove they were persisted
        // rather than held in memory.
        var reloaded = await new SqliteStorageService().LoadSettingsAsync();
        Assert.Equal(7, reloaded.MonitoringIntervalSeconds);
        Assert.False(reloaded.EnableAlerts);
        // The history is shared with other runs, so the alert is picked out by its id rather than
        // expecting a single entry overall.
        var stored = Assert.Single(await storage.LoadAlertHistoryAsync(), item => item.Id == alert.Id);
        Assert.Equal(AlertSeverity.Critical, stored.Severity);
        Assert.False(stored.IsAcknowledged);
    }

    [Fact]
    public async Task InstallerLanguageIsAppliedOnceThenTheSavedChoiceWins()
    {
        var installInfo = Path.Combine(AppContext.BaseDirectory, "install-info.json");
        // An install-info.json in the application base directory with language "en" is expected to
        // show up as "English" when settings are loaded.
        File.WriteAllText(installInfo, JsonSerializer.Serialize(new { language = "en", installed_at = Guid.NewGuid().ToString() }));
        try
        {
            var storage = new SqliteStorageService();
            var settings = await storage.LoadSettingsAsync();
            Assert.Equal("English", settings.Language);

            settings.Language = "Deutsch";
            await storage.SaveSettingsAsync(settings);
            // The installer file is still present here, so getting "Deutsch" back shows that the
            // saved choice overrides it.
            Assert.Equal("Deutsch", (await storage.LoadSettingsAsync()).Language);
        }
        finally
        {
            // Deleting in finally keeps the installer file from affecting other tests even when an
            // assertion fails.
            File.Delete(installInfo);
        }
    }
}

public class AlertServiceTests
{
    [Fact]
    public async Task ReadingsWithinThresholdsRaiseNothing()
    {
        var service = new AlertService(new SqliteStorageService());
        // The CPU value of 50 is below its warning of 80, the fan's 900 is above its warning of
        // 500 where lower is worse, and the clock reading has no thresholds, so none should raise
        // an alert.
        var readings = new[]
        {
            new SensorReading { SensorName = "CPU", Value = 50, WarningThreshold = 80, CriticalThreshold = 95 },
            new SensorReading { SensorName = "Fan", Value = 900, WarningThreshold = 500, CriticalThreshold = 300, IsLowerValueWorse = true },
            new SensorReading { SensorName = "Clock", Value = 4000 }
        };

        await service.EvaluateReadingsAsync(readings, new AppSettings());

        Assert.Empty(service.ActiveAlerts);
    }

    [Fact]
    public async Task AcknowledgedAlertsLeaveTheActiveListAndAreCleared()
    {
        var storage = new SqliteStorageService();
        // Clearing leftovers first means the alert saved next is the one InitializeAsync is
        // expected to pick up as active.
        await storage.ClearAcknowledgedActiveAlertsAsync();
        var alert = new SystemAlert { Title = "Ack", Source = "GPU", CreatedAt = DateTime.Now };
        await storage.SaveAlertAsync(alert);
        var service = new AlertService(storage);
        await service.InitializeAsync();
        var active = Assert.Single(service.ActiveAlerts, item => item.Id == alert.Id);

        // Acknowledging moves the alert out of the active list, but it stays in the history.
        service.Acknowledge(active);
        Assert.DoesNotContain(active, service.ActiveAlerts);
        Assert.Contains(active, service.AlertHistory);

        // After ClearAcknowledged returns, the alert is expected to be gone from both the
        // in-memory history and storage.
        service.ClearAcknowledged();
        Assert.DoesNotContain(active, service.AlertHistory);
        Assert.DoesNotContain(await storage.LoadAlertHistoryAsync(), item => item.Id == alert.Id);
    }
}

public class SensorReadingTests
{
    /// <summary>
    /// The cases show both thresholds are inclusive: 80 already counts as Warning and 95 as
    /// Critical, and with lower values worse 500 is Warning and 300 is Critical.
    /// </summary>
    [Theory]
    [InlineData(79, false, "Normal")]
    [InlineData(80, false, "Warning")]
    [InlineData(95, false, "Critical")]
    [InlineData(500, true, "Warning")]
    [InlineData(300, true, "Critical")]
    public void StatusFollowsThresholdsAndDirection(double value, bool lowerIsWorse, string expected)
    {
        var reading = lowerIsWorse
            ? new SensorReading { Value = value, WarningThreshold = 500, CriticalThreshold = 300, IsLowerValueWorse = true }
            : new SensorReading { Value = value, WarningThreshold = 80, CriticalThreshold = 95 };

        Assert.Equal(expected, reading.Status.ToString());
    }

    [Fact]
    public void NoThresholdMeansNormal()
    {
        // A warning threshold of 0 disables the check, so even 1e9 stays Normal.
        Assert.Equal(MetricStatus.Normal, new SensorReading { Value = 1e9, WarningThreshold = 0 }.Status);
    }
}

public class DashboardMetricTests
{
    [Fact]
    public void TextValueRaisesTheUnitItHidesOrShows()
    {
        var metric = new DashboardMetric { Unit = "%", IsAvailable = true };
        var raised = new List<string?>();
        metric.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Setting the text "Aus" on a metric with unit "%" empties DisplayUnit and must raise a
        // change event for DisplayUnit, not just for TextValue.
        metric.TextValue = "Aus";

        Assert.Equal(string.Empty, metric.DisplayUnit);
        Assert.Contains(nameof(DashboardMetric.DisplayUnit), raised);
    }
}

public class DiagnosticReportHubTests
{
    [Fact]
    public void KeepsOneResultPerTitleAndSavesIt()
    {
        var title = "Test " + Guid.NewGuid();
        DiagnosticReportHub.Add(new DiagnosticAreaResult { Title = title, Summary = "first", Status = DiagnosticResultStatus.Warnung });
        // The same title in upper case replaces the earlier entry, because titles are compared
        // ignoring case and the newer result is kept.
        DiagnosticReportHub.Add(new DiagnosticAreaResult { Title = title.ToUpperInvariant(), Summary = "second", Status = DiagnosticResultStatus.Warnung });

        var snapshot = DiagnosticReportHub.CreateSnapshot();
        var kept = Assert.Single(snapshot.Results, result => string.Equals(result.Title, title, StringComparison.OrdinalIgnoreCase));
        Assert.Equal("second", kept.Summary);

        // StoragePath names the JSON file the hub writes, and its Results array must already
        // contain the newer summary.
        using var saved = JsonDocument.Parse(File.ReadAllText(snapshot.StoragePath));
        Assert.Contains(saved.RootElement.GetProperty("Results").EnumerateArray(), result => result.GetProperty("Summary").GetString() == "second");
    }

    [Fact]
    public void MergesCpuSubtestsUntilAllSixPassed()
    {
        string[] names = ["Floating Point", "Integer", "Matrix", "Memory Cache", "Mandelbrot", "Mixed"];
        DiagnosticAreaResult merged = new();
        foreach (var name in names)
        {
            // Each subtest is sent as a metric named "Test" with the subtest name in Value, while
            // the merged result lists metrics named after the subtests.
            merged = DiagnosticReportHub.Add(new DiagnosticAreaResult
            {
                Title = "CPU Tests",
                Status = DiagnosticResultStatus.Bestanden,
                Metrics = [new DiagnosticMetric { Name = "Test", Value = name, Status = DiagnosticResultStatus.Bestanden }]
            });
            // Until the sixth subtest arrives, the merged status must not be Bestanden even though
            // every part passed.
            if (name != names[^1])
                Assert.NotEqual(DiagnosticResultStatus.Bestanden, merged.Status);
        }

        Assert.Equal(DiagnosticResultStatus.Bestanden, merged.Status);
        Assert.All(names, name => Assert.Contains(merged.Metrics, metric => metric.Name == name));

        // A later critical Matrix run turns the whole merged result Kritisch after all six had
        // passed.
        merged = DiagnosticReportHub.Add(new DiagnosticAreaResult
        {
            Title = "CPU Tests",
            Status = DiagnosticResultStatus.Kritisch,
            Metrics = [new DiagnosticMetric { Name = "Test", Value = "Matrix", Status = DiagnosticResultStatus.Kritisch }]
        });
        Assert.Equal(DiagnosticResultStatus.Kritisch, merged.Status);
    }

    [Fact]
    public void AllSixCpuSubtestsWithOneWarningGiveWarning()
    {
        // Adding a CPU entry without metrics resets the merge state, and doing so before and after
        // keeps this test's subtests from mixing with other tests.
        ResetCpuEntry();
        DiagnosticAreaResult merged = new();
        // Five passes and one Matrix warning must merge to Warnung, which is worse than a pass but
        // below critical.
        foreach (var name in new[] { "Floating Point", "Integer", "Matrix", "Memory Cache", "Mandelbrot", "Mixed" })
            merged = AddCpuSubtest(name, name == "Matrix" ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden);
        ResetCpuEntry();

        Assert.Equal(DiagnosticResultStatus.Warnung, merged.Status);
    }

    [Fact]
    public void AnUnknownCpuSubtestFillsNoGap()
    {
        ResetCpuEntry();
        DiagnosticAreaResult merged = new();
        // "Prime" replaces "Mixed"; an unknown name does not count toward the six, so a warning
        // naming "Mixed" is expected.
        foreach (var name in new[] { "Floating Point", "Integer", "Matrix", "Memory Cache", "Mandelbrot", "Prime" })
            merged = AddCpuSubtest(name, DiagnosticResultStatus.Bestanden);
        ResetCpuEntry();

        Assert.NotEqual(DiagnosticResultStatus.Bestanden, merged.Status);
        Assert.Contains(merged.Warnings, warning => warning.Contains("Mixed"));
    }

    [Fact]
    public void ALockedReportFileIsNotOverwritten()
    {
        var title = "Test " + Guid.NewGuid();
        DiagnosticReportHub.Add(new DiagnosticAreaResult { Title = title, Status = DiagnosticResultStatus.Warnung });
        var path = DiagnosticReportHub.CreateSnapshot().StoragePath;
        // Setting _isLoaded to false makes the hub treat its data as not loaded, so the next Add
        // has to read the file again.
        typeof(DiagnosticReportHub).GetField("_isLoaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

        // FileShare.None keeps any other opener out of the file while the Add runs.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            DiagnosticReportHub.Add(new DiagnosticAreaResult { Title = "Test " + Guid.NewGuid(), Status = DiagnosticResultStatus.Warnung });

        // Once the lock is released, the earlier title must still be listed, so an unreadable file
        // must not be replaced with a state that lacks it.
        Assert.Contains(DiagnosticReportHub.CreateSnapshot().Results, result => result.Title == title);
    }

    private static void ResetCpuEntry() =>
        DiagnosticReportHub.Add(new DiagnosticAreaResult { Title = "CPU Tests", Status = DiagnosticResultStatus.Warnung });

    /// <summary>
    /// The entry's own status is NichtVollstaendigBewertbar while the metric carries the real
    /// result, so any Bestanden or Warnung outcome must come from the metrics.
    /// </summary>
    private static DiagnosticAreaResult AddCpuSubtest(string name, DiagnosticResultStatus status) => DiagnosticReportHub.Add(new DiagnosticAreaResult
    {
        Title = "CPU Tests",
        Status = DiagnosticResultStatus.NichtVollstaendigBewertbar,
        Metrics = [new DiagnosticMetric { Name = "Test", Value = name, Status = status }]
    });
}

public class HardwareIdentityNormalizerTests
{
    /// <summary>
    /// Long legal company names are shortened to their brand form, and repeated or surrounding
    /// whitespace is collapsed and trimmed.
    /// </summary>
    [Theory]
    [InlineData("ASUSTeK COMPUTER INC.", "ASUS")]
    [InlineData("Micro-Star International Co., Ltd.", "MSI")]
    [InlineData("  Some   Vendor ", "Some Vendor")]
    public void NormalizesManufacturers(string reported, string expected) =>
        Assert.Equal(expected, HardwareIdentityNormalizer.NormalizeManufacturer(reported));

    /// <summary>
    /// The board name already begins with the short vendor form, so the vendor is not added a
    /// second time.
    /// </summary>
    [Fact]
    public void MainboardNameDropsTheRepeatedVendor() =>
        Assert.Equal("ASUS PRIME B550-PLUS", HardwareIdentityNormalizer.NormalizeMainboardName("ASUSTeK COMPUTER INC.", "ASUS PRIME B550-PLUS"));

    /// <summary>
    /// A known part-number prefix decides the RAM brand even over "Unknown" or an empty field, and
    /// when the prefix is unknown, as with "XYZ", the reported manufacturer is kept.
    /// </summary>
    [Theory]
    [InlineData("Unknown", "F4-3200C16-8GVKB", "G.Skill")]
    [InlineData("", "CTCED416G", "TEAMGROUP")]
    [InlineData("", "CT16G4DFRA32A", "Crucial")]
    [InlineData("Samsung", "XYZ", "Samsung")]
    public void RamBrandComesFromThePartNumberFirst(string manufacturer, string partNumber, string expected) =>
        Assert.Equal(expected, HardwareIdentityNormalizer.ResolveRamManufacturer(manufacturer, partNumber));

    /// <summary>
    /// The "WDC_" prefix is replaced by the full vendor name followed by a space.
    /// </summary>
    [Fact]
    public void StorageNamesExpandTheWdcPrefix() =>
        Assert.Equal("Western Digital WD10EZEX", HardwareIdentityNormalizer.NormalizeStorageName("WDC_WD10EZEX"));
}
