/*
 * Runs NetworkDiagnosticService against a local VendorServerHost whose address reaches the service
 * through the RENLATO_NETWORK_TEST_SERVER environment variable. Each diagnostic test calls
 * StartServer, which binds the host to a free loopback port and writes that variable before
 * RunDiagnosticAsync is called. Adapter scanning is compared directly with what NetworkInterface
 * reports for this machine. The static ClassifyAdapter and DetermineHealthStatus helpers are
 * checked as input/expected tables. Because every test rewrites the same process-wide variable,
 * these tests depend on the assembly-wide setting that turns off parallel test runs.
 */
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
    /// <summary>
    /// Marked as primary with a loopback gateway, so gateway, internet and DNS checks all stay on
    /// 127.0.0.1. Adapter_off_the_primary_route_gets_no_internet_figures shows that an adapter
    /// lacking IsPrimary gets no internet figures, so this flag is what enables them here.
    /// </summary>
    private static readonly NetworkAdapterInfo LocalAdapter = new()
    {
        Id = "lo-test",
        Name = "Testadapter",
        Kind = NetworkAdapterKind.Lan,
        IsUp = true,
        IsPrimary = true,
        PrimaryGateway = "127.0.0.1",
        HealthStatusText = "OK"
    };

    [Fact]
    public async Task ScanAdaptersAsync_lists_this_machines_interfaces_without_loopback()
    {
        // Scans the real interfaces of the machine running the tests, so the expected values are
        // read live rather than fixed.
        IReadOnlyList<NetworkAdapterInfo> adapters = await new NetworkDiagnosticService().ScanAdaptersAsync();

        // Loopback and tunnel interfaces are dropped from the expected list. The Id and IsUp
        // sequences must then match element by element, so the service has to keep the order that
        // GetAllNetworkInterfaces returns.
        NetworkInterface[] expected = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)).ToArray();
        Assert.Equal(expected.Select(nic => nic.Id), adapters.Select(adapter => adapter.Id));
        Assert.Equal(expected.Select(nic => nic.OperationalStatus == OperationalStatus.Up), adapters.Select(adapter => adapter.IsUp));
        // At most one adapter may be primary, and a primary adapter must always carry a gateway
        // address.
        Assert.True(adapters.Count(adapter => adapter.IsPrimary) <= 1);
        Assert.All(adapters.Where(adapter => adapter.IsPrimary), adapter => Assert.NotNull(adapter.PrimaryGateway));
    }

    [Fact]
    public async Task Quick_test_against_the_stand_in_measures_latency_dns_download_and_upload()
    {
        using var server = StartServer();
        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(LocalAdapter, NetworkTestMode.Schnelltest, new Progress<NetworkTestProgress>(), CancellationToken.None);

        // The joined WarningReasons become the failure message, so a failing run shows why the
        // service did not report Bestanden.
        Assert.True(result.Status == NetworkDiagnosticStatus.Bestanden, string.Join(" ", result.WarningReasons));
        Assert.NotNull(result.GatewayAverageMs);
        Assert.NotNull(result.InternetAverageMs);
        Assert.NotNull(result.DnsAverageMs);
        Assert.True(result.DownloadMbPerSecond > 0);
        Assert.True(result.UploadMbPerSecond > 0);
        // Pings to loopback are expected to lose nothing, so packet loss must be exactly zero.
        Assert.Equal(0, result.PacketLossPercent);
        Assert.StartsWith("Ziel nach 1 Hop", result.RoutingText);
        // Only one adapter was handed in and it passed, which gives the metric value "1 / 1".
        Assert.Contains(result.Metrics, metric => metric is { Name: "Geprüfte Adapter", Value: "1 / 1" });
    }

    [Fact]
    public async Task Unreachable_test_server_gives_a_warning_instead_of_throwing()
    {
        using var server = StartServer();
        // Replaces the URL that StartServer wrote with a port that FreePort has already released.
        // Nothing listens there, so the HTTP steps fail while ping and DNS still work on
        // localhost.
        Environment.SetEnvironmentVariable("RENLATO_NETWORK_TEST_SERVER", $"http://localhost:{FreePort()}");

        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(LocalAdapter, NetworkTestMode.Schnelltest, new Progress<NetworkTestProgress>(), CancellationToken.None);

        // A failed transfer must come back as a Warnung result with zero throughput and
        // "fehlgeschlagen" texts. The exception must not escape the test.
        Assert.Equal(NetworkDiagnosticStatus.Warnung, result.Status);
        Assert.Equal(0, result.DownloadMbPerSecond);
        Assert.Equal(0, result.UploadMbPerSecond);
        Assert.StartsWith("Upload-Test fehlgeschlagen", result.UploadStatusText);
        Assert.Contains(result.WarningReasons, reason => reason.StartsWith("Download-Test fehlgeschlagen"));
    }

    [Fact]
    public async Task Adapter_off_the_primary_route_gets_no_internet_figures()
    {
        using var server = StartServer();
        // IsPrimary is left unset and the gateway is loopback, so the gateway ping still gives a
        // figure. The internet, DNS, throughput and routing steps are skipped, which yields
        // NichtBewertbar and "n. v.".
        NetworkAdapterInfo adapter = new() { Id = "second", Name = "Zweitadapter", IsUp = true, PrimaryGateway = "127.0.0.1", HealthStatusText = "OK" };

        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(adapter, NetworkTestMode.Schnelltest, new Progress<NetworkTestProgress>(), CancellationToken.None);

        Assert.Equal(NetworkDiagnosticStatus.NichtBewertbar, result.Status);
        Assert.NotNull(result.GatewayAverageMs);
        Assert.True(result is { InternetAverageMs: null, DnsAverageMs: null, DownloadMbPerSecond: 0, UploadMbPerSecond: 0, RoutingText: "n. v." });
    }

    [Fact]
    public async Task Test_server_given_as_an_IP_address_leaves_DNS_not_assessable()
    {
        // With an IP address as host there is no name to resolve. The DNS step is therefore logged
        // as NichtBewertbar, and that alone must not lower the overall Bestanden status.
        using var server = StartServer("127.0.0.1");

        NetworkDiagnosticResult result = await new NetworkDiagnosticService()
            .RunDiagnosticAsync(LocalAdapter, NetworkTestMode.Schnelltest, new Progress<NetworkTestProgress>(), CancellationToken.None);

        Assert.Null(result.DnsAverageMs);
        Assert.Contains(result.LogEntries, entry => entry is { Type: "DNS", Status: NetworkDiagnosticStatus.NichtBewertbar });
        Assert.True(result.Status == NetworkDiagnosticStatus.Bestanden, string.Join(" ", result.WarningReasons));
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

    /// <summary>
    /// The interface type alone does not decide the kind. Ethernet adapters are sorted into
    /// Bluetooth, UsbLan, Vpn or Virtuell by their description, PPP counts as Vpn, and an Unknown
    /// type with an unrecognised description gives Unbekannt.
    /// </summary>
    [Theory]
    [InlineData(NetworkInterfaceType.Wireless80211, "Intel(R) Wi-Fi 6 AX201", "Wlan")]
    [InlineData(NetworkInterfaceType.Ethernet, "Bluetooth Device (Personal Area Network)", "Bluetooth")]
    [InlineData(NetworkInterfaceType.Ethernet, "Realtek USB GbE Family Controller", "UsbLan")]
    [InlineData(NetworkInterfaceType.Ethernet, "TAP-Windows Adapter V9", "Vpn")]
    [InlineData(NetworkInterfaceType.Ppp, "WAN Miniport (IKEv2)", "Vpn")]
    [InlineData(NetworkInterfaceType.Ethernet, "Hyper-V Virtual Ethernet Adapter", "Virtuell")]
    [InlineData(NetworkInterfaceType.GigabitEthernet, "Intel(R) Ethernet Connection I219-V", "Lan")]
    [InlineData(NetworkInterfaceType.Unknown, "Unbekanntes Gerät", "Unbekannt")]
    public void ClassifyAdapter_sorts_by_type_and_description(NetworkInterfaceType type, string description, string expected)
    {
        // The name argument is always "Adapter", so only type and description vary. ToString
        // compares the enum member name with the expected text.
        Assert.Equal(expected, NetworkDiagnosticService.ClassifyAdapter(type, "Adapter", description).ToString());
    }

    /// <summary>
    /// The cases trace the order of checks. A link that is down gives Getrennt even with an address
    /// and a gateway. Link-local IPv6 alone counts as no address, 169.254.x.x gives the APIPA text,
    /// and a missing gateway comes next. A single global IPv6 address is enough for OK.
    /// </summary>
    [Theory]
    [InlineData(false, "192.168.1.20", true, "Getrennt")]
    [InlineData(true, "fe80::1", true, "Keine IP-Adresse")]
    [InlineData(true, "169.254.10.2,fe80::1", true, "Nur APIPA-Adresse (kein DHCP)")]
    [InlineData(true, "192.168.1.20", false, "Kein Gateway")]
    [InlineData(true, "2001:db8::5", true, "OK")]
    public void DetermineHealthStatus_needs_link_usable_address_and_gateway(bool isUp, string addresses, bool hasGateway, string expected)
    {
        // Each case passes its addresses as one comma-separated string, which is parsed here into
        // an IPAddress array.
        IPAddress[] parsed = addresses.Split(',').Select(IPAddress.Parse).ToArray();
        Assert.Equal(expected, NetworkDiagnosticService.DetermineHealthStatus(isUp, parsed, hasGateway));
    }

    private static VendorServerHost StartServer(string hostName = "localhost")
    {
        VendorServerHost host = new($"http://{hostName}:{FreePort()}/");
        Environment.SetEnvironmentVariable("RENLATO_NETWORK_TEST_SERVER", host.BaseUrl);
        return host;
    }

    /// <summary>
    /// Port 0 makes the OS choose an ephemeral port. The listener is disposed on return, so the
    /// port is free again when the caller binds to it.
    /// </summary>
    private static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
