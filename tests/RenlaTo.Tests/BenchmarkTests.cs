/*
 * Tests the PC benchmark service's ranking upload against a real HTTP ranking server that each
 * test instance starts on a local port. The constructor starts that server and points the process
 * at it through the RENLATO_RANKING_SERVER environment variable, and Dispose clears the variable
 * before stopping the server. Tests first seed the ranking by posting directly to the server's
 * submit endpoint as a different installation, then call the service and check ranks, name
 * ownership and refusals. A hardware inventory that returns an empty device list and counts how
 * often it is asked lets the benchmark's inventory check be observed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using RenlaTo.Models;
using RenlaTo.Services.Benchmark;
using RenlaTo.Services.Hardware;
using VendorServer;

public sealed class BenchmarkTests : IDisposable
{
    private readonly VendorServerHost _server;
    /// <summary>
    /// Field initializers run before the constructor body, so this service exists before the
    /// ranking server address is placed in the environment.
    /// </summary>
    private readonly PcBenchmarkService _service = new(new CountingInventory());

    public BenchmarkTests()
    {
        // Binding to port 0 makes the operating system pick a free port, which is read and then
        // released so the server can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new VendorServerHost($"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("RENLATO_RANKING_SERVER", _server.BaseUrl);
    }

    public void Dispose()
    {
        // The variable is process-wide, so it is cleared before the server goes away on the next
        // line.
        Environment.SetEnvironmentVariable("RENLATO_RANKING_SERVER", null);
        _server.Dispose();
    }

    [Fact]
    public async Task UploadGetsIdRankAndUrlAndTheMachinesNameIsFoundAgain()
    {
        // The seeded score of 5000 beats this upload's 2000, which is what puts this machine at
        // rank 2 in the returned URL.
        await SubmitFromOtherMachineAsync("Schneller Rechner", 5000);

        var upload = await _service.UploadAsync(Result(2000), "Mein Testrechner", CancellationToken.None);

        Assert.NotEmpty(upload.BenchmarkId);
        Assert.StartsWith(_server.BaseUrl + "/zalberio-ranking/", upload.RankingUrl);
        Assert.EndsWith("rank=2", upload.RankingUrl);
        Assert.Equal("Mein Testrechner", await _service.GetExistingPublicNameAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ANameUsedByAnotherMachineIsTakenAndRefusedOnUpload()
    {
        await SubmitFromOtherMachineAsync("Fremder Rechner", 3000);

        // The leading space and lower case mean the check must trim and ignore case to match
        // "Fremder Rechner", which another installation already holds.
        var check = await _service.CheckPublicNameAsync(" fremder rechner", CancellationToken.None);
        Assert.False(check.Available);
        Assert.False(check.OwnedByThisInstallation);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.UploadAsync(Result(2000), "Fremder Rechner", CancellationToken.None));
        Assert.Contains("anderen Gerät", refused.Message);
    }

    [Fact]
    public async Task AnIncompleteInventoryIsDetectedThreeTimesAndNeverBenchmarked()
    {
        var inventory = new CountingInventory();
        // With an inventory that reports no devices, the run is expected to throw only after
        // asking the inventory exactly three times.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new PcBenchmarkService(inventory).RunAsync(new Progress<BenchmarkProgress>(), CancellationToken.None));
        Assert.Equal(3, inventory.Calls);
    }

    /// <summary>
    /// Every score field gets the same value except the 1000 in the seventh position, which matches
    /// the thermal score used when seeding.
    /// </summary>
    private static BenchmarkResult Result(int score) =>
        new(score, score, score, score, score, score, 1000, score, "Test-CPU", "Test-GPU", "Custom PC", "Custom PC", "desktop",
            "Test-Board", "Test-RAM", "Test-SSD", 16384, new Dictionary<string, object>());

    // A second installation submits straight to the server, as another machine's app would.
    private async Task SubmitFromOtherMachineAsync(string publicName, int score)
    {
        using var client = new HttpClient();
        // The installation id "other-machine" differs from this service's own installation, so the
        // server records the name as belonging to another device.
        using var response = await client.PostAsJsonAsync(_server.BaseUrl + "/api/zalberio/submit.php", new
        {
            category = "pc",
            installation_id = "other-machine",
            public_name = publicName,
            is_complete = true,
            scores = new { cpu = score, gpu = score, ram = score, storage = score, mainboard = score, battery = 0, stability = score, thermal = 1000 }
        });
        // A failed seed fails the test here instead of surfacing later as a wrong rank or a free
        // name.
        response.EnsureSuccessStatusCode();
    }

    private sealed class CountingInventory : IHardwareDetectionService
    {
        public int Calls;

        public Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult<IReadOnlyList<HardwareDevice>>([]);
        }
    }
}
