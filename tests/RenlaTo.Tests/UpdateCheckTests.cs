/*
 * Checks UpdateCheckService.CheckForUpdatesAsync against a local VendorServerHost that serves the
 * release list found in the file named by VENDORSERVER_RELEASES. CheckAgainstAsync serializes
 * anonymous release objects to a temporary file, starts the host on a free port, and points
 * RENLATO_UPDATE_SERVER at it. RunningVersion is the version expected back as CurrentVersion. The
 * tests show that only newer releases are offered, and that skipping a mandatory release makes the
 * offer mandatory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RenlaTo.Services;
using VendorServer;

namespace RenlaTo.Tests;

public class UpdateCheckTests
{
    private const string RunningVersion = "2026 Build 1.1.58_2109";

    private static async Task<UpdateCheckResult?> CheckAgainstAsync(params object[] releases)
    {
        var releasesFile = Path.GetTempFileName();
        File.WriteAllText(releasesFile, JsonSerializer.Serialize(releases));
        Environment.SetEnvironmentVariable("VENDORSERVER_RELEASES", releasesFile);
        // The host is disposed only when this method returns, which is after the awaited check has
        // finished.
        using var server = new VendorServerHost($"http://127.0.0.1:{FreePort()}/");
        // Host and port without a scheme: the app takes it as http://.
        Environment.SetEnvironmentVariable("RENLATO_UPDATE_SERVER", new Uri(server.BaseUrl).Authority);
        return await UpdateCheckService.CheckForUpdatesAsync();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task NewerReleaseIsOffered()
    {
        var result = await CheckAgainstAsync(
            new { version = RunningVersion, downloadUrl = "http://127.0.0.1/old.exe" },
            new { version = "2026 Build 1.1.100_0001", downloadUrl = "http://127.0.0.1/new.exe", notes = "Neue Sensoren" });

        // The newest release supplies LatestVersion and DownloadUrl, and its notes become Message.
        Assert.True(result is { WasSuccessful: true, IsUpdateAvailable: true, IsMandatory: false, LatestVersion: "2026 Build 1.1.100_0001", DownloadUrl: "http://127.0.0.1/new.exe", Message: "Neue Sensoren", CurrentVersion: RunningVersion });
    }

    [Fact]
    public async Task SameVersionIsNoUpdate()
    {
        // Build 1.1.9 must rank older than 1.1.58 because 9 < 58. A plain text comparison would
        // rank it newer, since '9' sorts after '5'. Its mandatory flag therefore has no effect.
        var result = await CheckAgainstAsync(new { version = RunningVersion }, new { version = "2026 Build 1.1.9_9999", mandatory = true });

        Assert.True(result is { WasSuccessful: true, IsUpdateAvailable: false, IsMandatory: false });
    }

    [Fact]
    public async Task SkippedMandatoryReleaseMakesTheUpdateMandatory()
    {
        var result = await CheckAgainstAsync(
            new { version = "2026 Build 1.1.59_1008", mandatory = true },
            new { version = "2026 Build 1.1.60_0100", mandatory = false });

        // Both releases are newer, so LatestVersion is the newest one. Skipping over the mandatory
        // 1.1.59 makes the whole update mandatory.
        Assert.True(result is { IsUpdateAvailable: true, IsMandatory: true, LatestVersion: "2026 Build 1.1.60_0100" });
    }

    [Fact]
    public async Task ServerDownGivesNoResult()
    {
        // Nothing listens on the freed port, so the check must give null rather than throw.
        Environment.SetEnvironmentVariable("RENLATO_UPDATE_SERVER", $"http://127.0.0.1:{FreePort()}");

        Assert.Null(await UpdateCheckService.CheckForUpdatesAsync());
    }
}
