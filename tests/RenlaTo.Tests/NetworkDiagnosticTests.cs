using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RenlaTo.Services.Diagnostics.Network;
using VendorServer;

namespace RenlaTo.Tests;

/// <summary>
/// Runs against the vendor-server stand-in on this machine: RENLATO_NETWORK_TEST_SERVER points at
/// http://localhost:PORT, so ping, DNS ("localhost") and HTTP all stay on 127.0.0.1.
/// </summary>
public sealed class NetworkDiagnosticTests
{
    private static readonly NetworkAdapterInfo LocalAdapter = new()
    {
        Id = "lo-test",
        Name = "Testadapter",
        Kind = NetworkAdapterKind.Lan,
        IsUp = true,
        PrimaryGateway = "127.0.0.1",
        HealthStatusText = "OK"
    };

    [Fact]
    public async Task ScanAdaptersAsync_lists_this_machines_interfaces_without_loopback()
    {
        IReadOnlyList<NetworkAdapterInfo> adapters = await new NetworkDiagnosticService().ScanAdaptersAsync();

        NetworkInterface[] expected = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)).ToArray();
        Assert.Equal(expected.Select(nic => nic.Id), adapters.Select(adapter => adapter.Id));
        Assert.Equal(expected.Select(nic => nic.OperationalStatus == OperationalStatus.Up), adapters.Select(adapter => adapter.IsUp));
        Assert.True(adapters.Count(adapter => adapter.IsPrimary) <= 1);
        Assert.All(adapters.Where(adapter => adapter.IsPrimary), adapter => Assert.NotNull(adapter.PrimaryGateway));
    }

    [Fact]
    public async Task Quick_test_against_the_stand_in_measures_latency_dns_download_and_upload()
    {
        using var server = StartServer();
        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(LocalAdapter, NetworkTestMode.Schnelltest, new Progress<NetworkTestProgress>(), CancellationToken.None);

        Assert.True(result.Status == NetworkDiagnosticStatus.Bestanden, string.Join(" ", result.WarningReasons));
        Assert.NotNull(result.GatewayAverageMs);
        Assert.NotNull(result.InternetAverageMs);
        Assert.NotNull(result.DnsAverageMs);
        Assert.True(result.DownloadMbPerSecond > 0);
        Assert.True(result.UploadMbPerSecond > 0);
        Assert.Equal(0, result.PacketLossPercent);
        Assert.StartsWith("Ziel nach 1 Hop", result.RoutingText);
        Assert.Contains(result.Metrics, metric => metric is { Name: "Geprüfte Adapter", Value: "1 / 1" });
    }

    [Fact]
    public async Task Unreachable_test_server_gives_a_warning_instead_of_throwing()
    {
        using var server = StartServer();
        Environment.SetEnvironmentVariable("RENLATO_NETWORK_TEST_SERVER", $"http://localhost:{FreePort()}");

        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(LocalAdapter, NetworkTestMode.Schnelltest, new Progress<NetworkTestProgress>(), CancellationToken.None);

        Assert.Equal(NetworkDiagnosticStatus.Warnung, result.Status);
        Assert.Equal(0, result.DownloadMbPerSecond);
        Assert.Equal(0, result.UploadMbPerSecond);
        Assert.StartsWith("Upload-Test fehlgeschlagen", result.UploadStatusText);
        Assert.Contains(result.WarningReasons, reason => reason.StartsWith("Download-Test fehlgeschlagen"));
    }

    [Fact]
    public async Task Cancelled_test_returns_Abgebrochen()
    {
        using var server = StartServer();
        using CancellationTokenSource cancellation = new(TimeSpan.FromMilliseconds(600));

        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(LocalAdapter, NetworkTestMode.Intensivtest, new Progress<NetworkTestProgress>(), cancellation.Token);

        Assert.Equal(NetworkDiagnosticStatus.Abgebrochen, result.Status);
        Assert.Equal("Abgebrochen", result.StatusText);
        Assert.Equal(0, result.DownloadMbPerSecond);
    }

    [Theory]
    [InlineData(NetworkInterfaceType.Wireless80211, "Intel(R) Wi-Fi 6 AX201", NetworkAdapterKind.Wlan)]
    [InlineData(NetworkInterfaceType.Ethernet, "Bluetooth Device (Personal Area Network)", NetworkAdapterKind.Bluetooth)]
    [InlineData(NetworkInterfaceType.Ethernet, "Realtek USB GbE Family Controller", NetworkAdapterKind.UsbLan)]
    [InlineData(NetworkInterfaceType.Ethernet, "TAP-Windows Adapter V9", NetworkAdapterKind.Vpn)]
    [InlineData(NetworkInterfaceType.Ppp, "WAN Miniport (IKEv2)", NetworkAdapterKind.Vpn)]
    [InlineData(NetworkInterfaceType.Ethernet, "Hyper-V Virtual Ethernet Adapter", NetworkAdapterKind.Virtuell)]
    [InlineData(NetworkInterfaceType.GigabitEthernet, "Intel(R) Ethernet Connection I219-V", NetworkAdapterKind.Lan)]
    [InlineData(NetworkInterfaceType.Unknown, "Unbekanntes Gerät", NetworkAdapterKind.Unbekannt)]
    public void ClassifyAdapter_sorts_by_type_and_description(NetworkInterfaceType type, string description, NetworkAdapterKind expected)
    {
        Assert.Equal(expected, NetworkDiagnosticService.ClassifyAdapter(type, "Adapter", description));
    }

    [Theory]
    [InlineData(false, "192.168.1.20", true, "Getrennt")]
    [InlineData(true, "fe80::1", true, "Keine IP-Adresse")]
    [InlineData(true, "169.254.10.2,fe80::1", true, "Nur APIPA-Adresse (kein DHCP)")]
    [InlineData(true, "192.168.1.20", false, "Kein Gateway")]
    [InlineData(true, "2001:db8::5", true, "OK")]
    public void DetermineHealthStatus_needs_link_usable_address_and_gateway(bool isUp, string addresses, bool hasGateway, string expected)
    {
        IPAddress[] parsed = addresses.Split(',').Select(IPAddress.Parse).ToArray();
        Assert.Equal(expected, NetworkDiagnosticService.DetermineHealthStatus(isUp, parsed, hasGateway));
    }

    private static VendorServerHost StartServer()
    {
        VendorServerHost host = new($"http://localhost:{FreePort()}/");
        Environment.SetEnvironmentVariable("RENLATO_NETWORK_TEST_SERVER", host.BaseUrl);
        return host;
    }

    private static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
