/*
 * Classifies the machine's network adapters and tests one of them. ScanAdaptersAsync reads each
 * interface through ReadAdapter, which classifies it and derives its health text, and flags one
 * adapter as primary. RunDiagnosticAsync creates a TestRun that collects every sample and the log;
 * RunStepsAsync runs the steps in a fixed order and reports progress in fixed percent ranges.
 * Evaluate and BuildResult then turn the collected figures into reasons, a status and display
 * metrics. Transfers share one static HttpClient, and each step's time limit comes from a linked
 * cancellation source rather than from the client.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;

namespace RenlaTo.Services.Diagnostics.Network;

/// <summary>
/// Lan is 0, the default. Virtuell and Unbekannt keep their German names.
/// </summary>
public enum NetworkAdapterKind
{
    /// <summary>
    /// ClassifyAdapter checks in a fixed order: wireless type, Bluetooth, USB, VPN, virtual, and
    /// finally the Ethernet types.
    /// </summary>
    Lan,
    Wlan,
    UsbLan,
    Vpn,
    Virtuell,
    Bluetooth,
    Unbekannt
}

public enum NetworkDiagnosticStatus
{
    Info,
    Bestanden,
    Warnung,
    Kritisch,
    NichtBewertbar,
    Abgebrochen
}

/// <summary>
/// The modes only change the TestPlan figures: ping counts, DNS lookups, transfer sizes, the
/// transfer time limit and the hop limit.
/// </summary>
public enum NetworkTestMode
{
    Schnelltest,
    Standardtest,
    Intensivtest
}

/// <summary>
/// Reads the network adapters and runs the safe network test of one adapter: adapter data, gateway
/// ping, DNS timing, internet latency, download, upload, latency under download load, a TTL-limited
/// route check and the Wi-Fi data Windows reports. It changes no settings and scans no ports.
/// The outside targets come from RENLATO_NETWORK_TEST_SERVER (base URL of the test server; its host
/// is then also the ping and DNS target); unset, the vendor's test server and public targets are used.
/// Pings, DNS and HTTP take the primary route, so only the primary adapter gets internet figures.
/// </summary>
public sealed class NetworkDiagnosticService
{
    private const string TestServerVariable = "RENLATO_NETWORK_TEST_SERVER";
    /// <summary>
    /// Used together with the default ping and DNS targets when the variable gives no http or https
    /// URL.
    /// </summary>
    private const string DefaultTestServer = "https://speedtest.vendor.example";
    /// <summary>
    /// The download path takes the wanted size as a bytes query parameter.
    /// </summary>
    private const string DownloadPath = "/api/zalberio/network-test/download.php";
    private const string UploadPath = "/api/zalberio/network-test/upload.php";
    /// <summary>
    /// A ping without an answer within one second counts as lost.
    /// </summary>
    private const int PingTimeoutMs = 1000;
    /// <summary>
    /// The pause between consecutive pings of a series and of the load pinger.
    /// </summary>
    private const int PingIntervalMs = 250;
    /// <summary>
    /// MB in every figure here means 1,048,576 bytes.
    /// </summary>
    private const double BytesPerMegabyte = 1024d * 1024d;
    private static readonly string[] DefaultLatencyTargets = ["1.1.1.1", "8.8.8.8", "9.9.9.9"];
    private static readonly string[] DefaultDnsNames = ["cloudflare.com", "google.com", "microsoft.com"];
    /// <summary>
    /// Every ping carries 32 zero bytes as its payload.
    /// </summary>
    private static readonly byte[] PingBuffer = new byte[32];
    /// <summary>
    /// The client timeout is infinite because each transfer limits itself with its own cancellation
    /// source.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The first ping and DNS targets, which the live monitor probes as well.</summary>
    internal static string LivePingTarget => TestTargets.Resolve().LatencyTargets[0];
    /// <summary>
    /// null when the configured server host is an IP address, which leaves no name to resolve.
    /// </summary>
    internal static string? LiveDnsName => TestTargets.Resolve().DnsNames.FirstOrDefault();

    /// <summary>
    /// Lists every adapter except loopback and tunnel pseudo-interfaces. Never throws: an unreadable
    /// adapter list gives an empty result.
    /// </summary>
    public Task<IReadOnlyList<NetworkAdapterInfo>> ScanAdaptersAsync(CancellationToken cancellationToken = default)
    {
        // The token only prevents a start; the enumeration itself is not cancellable.
        return Task.Run<IReadOnlyList<NetworkAdapterInfo>>(() =>
        {
            List<NetworkAdapterInfo> adapters = new();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback and tunnel interfaces are never listed.
                    if (nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                    {
                        adapters.Add(ReadAdapter(nic));
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // A failed enumeration returns what was read so far, which may be nothing, and
                // marks no primary adapter.
                return adapters;
            }

            // .NET exposes no route metrics; the first connected adapter with an IPv4 gateway is
            // the one the default route normally uses.
            NetworkAdapterInfo? primary = adapters.FirstOrDefault(adapter => adapter.IsUp && adapter.PrimaryGateway is not null);
            if (primary is not null)
            {
                primary.IsPrimary = true;
            }

            return adapters;
        }, cancellationToken);
    }

    public static NetworkAdapterKind ClassifyAdapter(NetworkInterfaceType type, string name, string description)
    {
        // Name and description are searched together, in lower case.
        string text = $"{name} {description}".ToLowerInvariant();
        bool Has(params string[] words) => words.Any(text.Contains);

        // The interface type is checked first, so a USB Wi-Fi adapter reporting the wireless type
        // is Wlan, not UsbLan.
        if (type == NetworkInterfaceType.Wireless80211)
        {
            return NetworkAdapterKind.Wlan;
        }

        if (Has("bluetooth"))
        {
            return NetworkAdapterKind.Bluetooth;
        }

        // USB is checked before VPN and virtual, so any adapter whose text mentions usb is UsbLan.
        if (Has("usb"))
        {
            return NetworkAdapterKind.UsbLan;
        }

        if (type == NetworkInterfaceType.Ppp || Has("vpn", "tap-windows", "wireguard", "wintun", "openvpn", "tailscale", "zerotier"))
        {
            return NetworkAdapterKind.Vpn;
        }

        // For example, a vEthernet switch of Ethernet type is Virtuell, not Lan.
        if (Has("virtual", "hyper-v", "vmware", "virtualbox", "vethernet", "docker", "wsl"))
        {
            return NetworkAdapterKind.Virtuell;
        }

        // Only the Ethernet types reach Lan; all remaining types are Unbekannt.
        return type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit
            ? NetworkAdapterKind.Lan
            : NetworkAdapterKind.Unbekannt;
    }

    /// <summary>
    /// "OK" needs a connected adapter with a usable address (not IPv6 link-local, not an IPv4
    /// APIPA address, which means DHCP failed) and a gateway.
    /// </summary>
    public static string DetermineHealthStatus(bool isUp, IEnumerable<IPAddress> addresses, bool hasGateway)
    {
        if (!isUp)
        {
            return "Getrennt";
        }

        IPAddress[] all = addresses.ToArray();
        // Usable means neither IPv6 link-local nor APIPA. An adapter with only an APIPA address
        // and a link-local one reports the APIPA text; one with only a link-local address reports
        // Keine IP-Adresse.
        if (!all.Any(address => !address.IsIPv6LinkLocal && !IsApipa(address)))
        {
            return all.Any(IsApipa) ? "Nur APIPA-Adresse (kein DHCP)" : "Keine IP-Adresse";
        }

        // With a usable address, the gateway decides between OK and Kein Gateway.
        return hasGateway ? "OK" : "Kein Gateway";
    }

    /// <summary>
    /// Runs the test steps in order; the mode scales sample counts, transfer sizes and hop limit.
    /// Never throws: a cancel gives an Abgebrochen result with what was measured so far.
    /// </summary>
    public async Task<NetworkDiagnosticResult> RunDiagnosticAsync(NetworkAdapterInfo adapter, NetworkTestMode mode, IProgress<NetworkTestProgress> progress, CancellationToken token)
    {
        TestRun run = new(adapter, mode, progress);
        try
        {
            // A disconnected adapter is reported as not assessable without running any step.
            if (!adapter.IsUp)
            {
                run.AddLog("Adapter", $"{adapter.Name} ist nicht verbunden; es wurde nichts gemessen.", NetworkDiagnosticStatus.NichtBewertbar);
                return BuildResult(run, NetworkDiagnosticStatus.NichtBewertbar, ["Der Adapter ist nicht verbunden."], $"{adapter.Name} ist nicht verbunden und konnte nicht getestet werden.");
            }

            await RunStepsAsync(run, token).ConfigureAwait(false);
            List<string> reasons = new();
            // Evaluate fills the reasons and returns the status, and the summary counts them.
            NetworkDiagnosticStatus status = Evaluate(run, reasons);
            run.AddLog("Ergebnis", $"Netzwerkdiagnose beendet: {reasons.Count} Auffälligkeit(en).", status);
            return BuildResult(run, status, reasons, BuildSummary(run, reasons));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only a cancellation requested by the caller ends up here; an
            // OperationCanceledException from an inner time limit falls to the general handler
            // below.
            run.AddLog("Abbruch", "Netzwerkdiagnose wurde abgebrochen.", NetworkDiagnosticStatus.Abgebrochen);
            return BuildResult(run, NetworkDiagnosticStatus.Abgebrochen, [], "Netzwerkdiagnose wurde abgebrochen. Die bis dahin gemessenen Werte sind unvollständig.");
        }
        catch (Exception exception)
        {
            // Any other failure gives a not assessable result with the figures measured so far.
            run.AddLog("Fehler", exception.Message, NetworkDiagnosticStatus.NichtBewertbar);
            return BuildResult(run, NetworkDiagnosticStatus.NichtBewertbar, [$"Netzwerkdiagnose unerwartet beendet: {exception.Message}"], "Die Netzwerkdiagnose konnte nicht vollständig ausgeführt werden.");
        }
    }

    private static async Task RunStepsAsync(TestRun run, CancellationToken token)
    {
        NetworkAdapterInfo adapter = run.Adapter;
        TestPlan plan = TestPlan.For(run.Mode);
        // Targets are resolved anew for each run, so a changed environment variable applies from
        // the next run on.
        TestTargets targets = TestTargets.Resolve();

        run.Report("Adapterdaten", $"{adapter.Name} | {adapter.KindText} | {adapter.LinkSpeedText}", 2);
        // The adapter line rates Bestanden only when the health text is OK.
        run.AddLog("Adapter", $"{adapter.Name} ({adapter.KindText}), Link {adapter.LinkSpeedText}, IPv4 {adapter.Ipv4Text}, Zustand {adapter.HealthStatusText}.",
            adapter.HealthStatusText == "OK" ? NetworkDiagnosticStatus.Bestanden : NetworkDiagnosticStatus.Warnung);

        if (adapter.PrimaryGateway is { } gateway)
        {
            // Gateway pings fill 5–20 % of the bar.
            await PingSeriesAsync(run, run.GatewaySamples, gateway, plan.GatewayPings, "Gateway-Ping", 5, 20, token).ConfigureAwait(false);
            run.AddLog("Gateway", $"{gateway}: Ø {FormatMs(Average(run.GatewaySamples))}, Verlust {LossPercent(run.GatewaySamples):0.#} %, Jitter {Jitter(run.GatewaySamples):0.#} ms.", SampleStatus(run.GatewaySamples));
        }
        else
        {
            // Without an IPv4 gateway there are no gateway samples, so Evaluate cannot call the
            // gateway silent.
            run.AddLog("Gateway", "Kein IPv4-Gateway: Gateway-Ping entfällt.", NetworkDiagnosticStatus.NichtBewertbar);
        }

        // The internet steps run only for the primary adapter, because for any other adapter they
        // would measure the primary route anyway.
        if (adapter.IsPrimary)
        {
            await MeasureDnsAsync(run, targets.DnsNames, plan.DnsLookups, token).ConfigureAwait(false);

            for (int index = 0; index < targets.LatencyTargets.Count; index++)
            {
                string target = targets.LatencyTargets[index];
                // The 30–45 % latency share is split between the targets; with three targets they
                // take 30–35, 35–40 and 40–45 %.
                double start = 30 + 15d * index / targets.LatencyTargets.Count;
                List<double?> samples = new();
                await PingSeriesAsync(run, samples, target, plan.InternetPings, "Internet-Latenz", start, start + 15d / targets.LatencyTargets.Count, token).ConfigureAwait(false);
                // Each target's own series is logged first; then all of them join the internet
                // samples used for averages, loss and bufferbloat.
                run.InternetSamples.AddRange(samples);
                run.AddLog("Internet", $"{target}: Ø {FormatMs(Average(samples))} ({samples.Count(sample => sample.HasValue)}/{samples.Count} Antworten).", SampleStatus(samples));
            }

            // The latency under load is sampled while the download runs.
            using (CancellationTokenSource loadCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Started before the download so the pings run alongside it; the linked source
                // stops the pinger without cancelling the run.
                Task<List<double>> loadedLatency = PingWhileLoadedAsync(targets.LatencyTargets[0], loadCancellation.Token);
                // The download gets the caller's token and creates its own time limit inside.
                await DownloadAsync(run, targets.DownloadUrl(plan.DownloadBytes), plan.DownloadBytes, plan.TransferLimit, token).ConfigureAwait(false);
                loadCancellation.Cancel();
                // The pinger swallows its cancellation and returns its samples.
                List<double> loadedSamples = await loadedLatency.ConfigureAwait(false);
                // If the caller cancelled in the meantime, the loaded samples are dropped and the
                // cancellation is passed on.
                token.ThrowIfCancellationRequested();
                EvaluateBufferbloat(run, loadedSamples);
            }

            await UploadAsync(run, targets.UploadUrl, plan.UploadBytes, plan.TransferLimit, token).ConfigureAwait(false);
            // The route check uses the first latency target as its destination.
            await TraceRouteAsync(run, targets.LatencyTargets[0], plan.MaxHops, token).ConfigureAwait(false);
        }
        else
        {
            run.AddLog("Internet", $"{adapter.Name} trägt nicht die primäre Route: DNS, Internet-Latenz, Download, Upload und Routing wären die der primären Route und sind nicht bewertbar.", NetworkDiagnosticStatus.NichtBewertbar);
        }

        // Reported at 94 % whether the adapter is wireless or not.
        run.Report("WLAN-Qualität", adapter.IsWireless ? "Funkdaten werden von Windows abgefragt." : "Kein WLAN-Adapter.", 94);
        if (adapter.IsWireless)
        {
            await ReadWifiQualityAsync(run, token).ConfigureAwait(false);
        }

        run.Report("Fertig", "Netzwerkdiagnose abgeschlossen.", 100);
    }

    private static async Task PingSeriesAsync(TestRun run, List<double?> samples, string target, int count, string phase, double startPercent, double endPercent, CancellationToken token)
    {
        for (int index = 0; index < count; index++)
        {
            if (index > 0)
            {
                // The pause comes only between pings, so a series of 10 waits nine times.
                await Task.Delay(PingIntervalMs, token).ConfigureAwait(false);
            }

            PingReply? reply = await PingAsync(target, 128, token).ConfigureAwait(false);
            // No answer, a failed status or a failed send all become a null sample, which counts
            // as lost.
            double? sample = reply?.Status == IPStatus.Success ? reply.RoundtripTime : null;
            samples.Add(sample);
            // Keeps the last answered time for the live progress display.
            run.LastLatencyMs = sample ?? run.LastLatencyMs;
            // Worked example: gateway ping 4 of 10 in the 5–20 % range reports 5 + 15 × 4 / 10 =
            // 11 %.
            run.Report(phase, $"{target}: {index + 1}/{count} ({(sample.HasValue ? FormatMs(sample) : "keine Antwort")})",
                startPercent + (endPercent - startPercent) * (index + 1) / count);
        }
    }

    private static async Task<PingReply?> PingAsync(string target, int ttl, CancellationToken token)
    {
        try
        {
            using Ping ping = new();
            // Each call uses a fresh Ping, with TTL 128 for normal pings and small TTLs for the
            // route check; fragmentation is allowed.
            return await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(PingTimeoutMs), PingBuffer, new PingOptions(ttl, false), token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is PingException or SocketException or InvalidOperationException)
        {
            // These send failures count as no reply; cancellation and other exceptions propagate.
            return null;
        }
    }

    private static async Task MeasureDnsAsync(TestRun run, IReadOnlyList<string> names, int lookups, CancellationToken token)
    {
        // No names means the test server was given as an IP address.
        if (names.Count == 0)
        {
            run.AddLog("DNS", "Das Testziel ist eine IP-Adresse: keine DNS-Messung, nicht bewertbar.", NetworkDiagnosticStatus.NichtBewertbar);
            return;
        }

        // The 20–30 % DNS share is split over all lookups of all names.
        int total = names.Count * lookups;
        int done = 0;
        foreach (string name in names)
        {
            List<double> times = new();
            for (int index = 0; index < lookups; index++)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    // Each lookup gets two seconds, and the stopwatch includes all the time the
                    // resolver needed.
                    IPAddress[] addresses = await Dns.GetHostAddressesAsync(name, token).WaitAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                    // A lookup that returns no addresses counts as failed.
                    if (addresses.Length > 0)
                    {
                        times.Add(stopwatch.Elapsed.TotalMilliseconds);
                    }
                }
                catch (Exception exception) when (exception is SocketException or TimeoutException or ArgumentException)
                {
                }

                done++;
                // The progress display shows the latest successful time for this name.
                run.Report("DNS-Auflösung", $"{name}: {index + 1}/{lookups}", 20 + 10d * done / total, dnsMs: times.Count > 0 ? times[^1] : null);
            }

            run.DnsTimes.AddRange(times);
            // Every lookup without a time counts as a failure.
            run.DnsFailures += lookups - times.Count;
            // A name rates Bestanden only when all its lookups succeeded, and Kritisch when none
            // did.
            run.AddLog("DNS", times.Count > 0
                    ? $"{name}: Ø {FormatMs(times.Average())} ({times.Count}/{lookups} aufgelöst)."
                    : $"{name} konnte nicht aufgelöst werden.",
                times.Count == lookups ? NetworkDiagnosticStatus.Bestanden : times.Count > 0 ? NetworkDiagnosticStatus.Warnung : NetworkDiagnosticStatus.Kritisch);
        }
    }

    /// <summary>Reads at most the planned bytes; when the time limit ends the transfer, the bytes read so far count.</summary>
    private static async Task DownloadAsync(TestRun run, Uri url, long bytes, TimeSpan limit, CancellationToken token)
    {
        run.Report("Download", $"{bytes / BytesPerMegabyte:0} MB von {url.Host}", 45);
        using CancellationTokenSource timeLimit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The limit runs from here, so connection set-up and waiting for the headers count toward
        // it.
        timeLimit.CancelAfter(limit);
        Stopwatch stopwatch = Stopwatch.StartNew();
        long received = 0;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            // The no-cache headers ask caches on the way not to serve a stored copy.
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeLimit.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using Stream stream = await response.Content.ReadAsStreamAsync(timeLimit.Token).ConfigureAwait(false);
            byte[] buffer = new byte[81920];
            TimeSpan lastReport = TimeSpan.Zero;
            int read;
            // Reads until the server ends the body or the time limit cancels the read.
            while ((read = await stream.ReadAsync(buffer, timeLimit.Token).ConfigureAwait(false)) > 0)
            {
                received += read;
                // Progress is reported at most every 250 ms; for example, 15 MB of 30 MB reports
                // 52.5 % within the 45–60 % range.
                if (stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                {
                    lastReport = stopwatch.Elapsed;
                    run.Report("Download", $"{received / BytesPerMegabyte:0.#} von {bytes / BytesPerMegabyte:0} MB", 45 + 15d * received / bytes,
                        download: received / BytesPerMegabyte / stopwatch.Elapsed.TotalSeconds);
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && received > 0)
        {
            run.AddLog("Download", $"Zeitlimit von {limit.TotalSeconds:0} s erreicht; gemessen wird die bis dahin übertragene Menge.", NetworkDiagnosticStatus.Info);
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // A time limit with no data, or any other failure, is stored as DownloadError and
            // leaves the download speed at 0.
            run.DownloadError = exception is OperationCanceledException ? $"keine Daten innerhalb von {limit.TotalSeconds:0} s" : exception.Message;
            run.AddLog("Download", $"Download-Test fehlgeschlagen: {run.DownloadError}", NetworkDiagnosticStatus.Warnung);
            return;
        }

        // The time includes the request and the wait for headers; for example, 30 MiB in 3 s give
        // 10 MB/s.
        run.DownloadMbPerSecond = received / BytesPerMegabyte / Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
        run.Report("Download", $"{received / BytesPerMegabyte:0.#} MB in {stopwatch.Elapsed.TotalSeconds:0.##} s", 60, download: run.DownloadMbPerSecond);
        run.AddLog("Download", $"{received / BytesPerMegabyte:0.#} MB in {stopwatch.Elapsed.TotalSeconds:0.##} s: {run.DownloadMbPerSecond:0.#} MB/s.", NetworkDiagnosticStatus.Bestanden);
    }

    private static async Task<List<double>> PingWhileLoadedAsync(string target, CancellationToken token)
    {
        List<double> samples = new();
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Only answered pings are kept, so losses under load are not counted.
                PingReply? reply = await PingAsync(target, 128, token).ConfigureAwait(false);
                if (reply?.Status == IPStatus.Success)
                {
                    samples.Add(reply.RoundtripTime);
                }

                // Once the download has finished, the delay ends with an
                // OperationCanceledException, which ends the loop.
                await Task.Delay(PingIntervalMs, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }

        return samples;
    }

    private static void EvaluateBufferbloat(TestRun run, List<double> loadedSamples)
    {
        double? idle = Average(run.InternetSamples);
        // Needs loaded samples, an idle average and a successful download; a failed download
        // leaves nothing to compare against.
        if (loadedSamples.Count == 0 || idle is null || run.DownloadMbPerSecond <= 0)
        {
            run.AddLog("Last", "Latenz unter Last nicht messbar.", NetworkDiagnosticStatus.NichtBewertbar);
            return;
        }

        // The increase over the idle average is never negative. Worked example: 20 ms idle and 75
        // ms loaded give +55 ms, rated Mittel.
        double increase = Math.Max(0, loadedSamples.Average() - idle.Value);
        string rating = increase < 30 ? "Gering" : increase < 100 ? "Mittel" : "Hoch";
        // The text starts with the rating; Evaluate and BuildResult test it for the Hoch prefix.
        run.BufferbloatText = $"{rating} (+{increase:0.#} ms unter Last)";
        run.AddLog("Last", $"Latenz unter Downloadlast Ø {FormatMs(loadedSamples.Average())} gegenüber {FormatMs(idle)} im Leerlauf: {run.BufferbloatText}.",
            rating == "Hoch" ? NetworkDiagnosticStatus.Warnung : NetworkDiagnosticStatus.Bestanden);
    }

    /// <summary>
    /// Sends generated bytes; the server's reply names how many arrived, and only those count. When
    /// the time limit ends the transfer, the bytes sent so far count, as in the download.
    /// </summary>
    private static async Task UploadAsync(TestRun run, Uri url, long bytes, TimeSpan limit, CancellationToken token)
    {
        run.Report("Upload", $"{bytes / BytesPerMegabyte:0} MB an {url.Host}", 65);
        // The whole payload is allocated up front: 4, 12 or 40 MiB, depending on the mode.
        byte[] payload = new byte[bytes];
        // Random bytes do not compress.
        Random.Shared.NextBytes(payload);
        using CancellationTokenSource timeLimit = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeLimit.CancelAfter(limit);
        // Its position tracks how much HttpClient has taken from the payload.
        PayloadStream sent = new(payload);
        using StreamContent content = new(sent);
        content.Headers.ContentType = new("application/octet-stream");
        // Started before the request, so connection set-up counts toward the time.
        Stopwatch stopwatch = Stopwatch.StartNew();
        long received;
        try
        {
            using HttpResponseMessage response = await Http.PostAsync(url, content, timeLimit.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The reply is read before the clock stops, so the server's handling is included in
            // the time.
            string reply = await response.Content.ReadAsStringAsync(timeLimit.Token).ConfigureAwait(false);
            stopwatch.Stop();
            using JsonDocument document = JsonDocument.Parse(reply);
            // A reply without received_bytes throws and is reported as a failed upload.
            received = document.RootElement.GetProperty("received_bytes").GetInt64();
            // A size mismatch leaves the upload speed at 0, so Evaluate lists the status text as a
            // finding.
            if (received != bytes)
            {
                run.UploadStatusText = $"Upload unvollständig: {received} von {bytes} Bytes angekommen";
                run.AddLog("Upload", run.UploadStatusText + ".", NetworkDiagnosticStatus.Warnung);
                return;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && sent.Position > 0)
        {
            // The amount handed to the request when the limit struck becomes the measured amount.
            received = sent.Position;
            run.AddLog("Upload", $"Zeitlimit von {limit.TotalSeconds:0} s erreicht; gemessen wird die bis dahin gesendete Menge.", NetworkDiagnosticStatus.Info);
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // A time limit with nothing sent, or any other failure, leaves only this text, and the
            // speed stays 0.
            run.UploadStatusText = exception is OperationCanceledException
                ? $"Upload-Test nach {limit.TotalSeconds:0} s abgebrochen (Zeitlimit)"
                : $"Upload-Test fehlgeschlagen: {exception.Message}";
            run.AddLog("Upload", run.UploadStatusText + ".", NetworkDiagnosticStatus.Warnung);
            return;
        }

        // Worked example: 12 MiB received in 4 s give 3 MB/s.
        run.UploadMbPerSecond = received / BytesPerMegabyte / Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
        run.UploadStatusText = $"{run.UploadMbPerSecond:0.#} MB/s";
        run.Report("Upload", $"{received / BytesPerMegabyte:0.#} MB in {stopwatch.Elapsed.TotalSeconds:0.##} s", 80, upload: run.UploadMbPerSecond);
        run.AddLog("Upload", $"{received / BytesPerMegabyte:0.#} MB in {stopwatch.Elapsed.TotalSeconds:0.##} s: {run.UploadMbPerSecond:0.#} MB/s.", NetworkDiagnosticStatus.Bestanden);
    }

    /// <summary>
    /// The upload payload. A MemoryStream subclass is copied in chunks through Read (a plain
    /// MemoryStream hands its whole buffer over at once), so Position is what has been sent.
    /// </summary>
    private sealed class PayloadStream(byte[] payload) : MemoryStream(payload, writable: false);

    /// <summary>Pings with rising TTL; each hop that lets the TTL expire names itself. No ports are touched.</summary>
    private static async Task TraceRouteAsync(TestRun run, string target, int maxHops, CancellationToken token)
    {
        List<string> hops = new();
        for (int ttl = 1; ttl <= maxHops; ttl++)
        {
            // The route check fills 80–92 %; with 20 hops, hop 5 reports 83 %.
            run.Report("Routing", $"{target}: Hop {ttl}", 80 + 12d * ttl / maxHops);
            PingReply? reply = await PingAsync(target, ttl, token).ConfigureAwait(false);
            // A success means the target itself answered within this TTL, which ends the trace.
            if (reply?.Status == IPStatus.Success)
            {
                hops.Add(reply.Address.ToString());
                run.RoutingText = $"Ziel nach {ttl} Hop(s) erreicht: {string.Join(" → ", hops)}";
                run.AddLog("Routing", run.RoutingText + ".", NetworkDiagnosticStatus.Bestanden);
                return;
            }

            // Routers that let the TTL expire name themselves, and a silent hop is shown as an
            // asterisk.
            hops.Add(reply?.Status is IPStatus.TtlExpired or IPStatus.TimeExceeded ? reply.Address.ToString() : "*");
        }

        // Not reaching the target within the hop limit is a Warnung; BuildResult recognises this
        // text by nicht erreicht.
        run.RoutingText = $"Ziel nach {maxHops} Hops nicht erreicht: {string.Join(" → ", hops)}";
        run.AddLog("Routing", run.RoutingText + ".", NetworkDiagnosticStatus.Warnung);
    }

    /// <summary>Reads signal, SSID, channel, radio type and receive rate from `netsh wlan show interfaces` (German or English output).</summary>
    private static async Task ReadWifiQualityAsync(TestRun run, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
        {
            run.AddLog("WLAN", "WLAN-Funkdaten stellt nur Windows bereit.", NetworkDiagnosticStatus.NichtBewertbar);
            return;
        }

        string output;
        try
        {
            using CancellationTokenSource timeLimit = CancellationTokenSource.CreateLinkedTokenSource(token);
            // netsh gets five seconds for its output and its exit together.
            timeLimit.CancelAfter(TimeSpan.FromSeconds(5));
            using Process process = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            // The output is read to the end before waiting for the exit.
            output = await process.StandardOutput.ReadToEndAsync(timeLimit.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(timeLimit.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            run.AddLog("WLAN", $"WLAN-Daten nicht lesbar: {exception.Message}", NetworkDiagnosticStatus.NichtBewertbar);
            return;
        }

        // netsh prints one block of key-value lines per wireless interface, each block starting
        // with a Name line.
        List<Dictionary<string, string>> blocks = new();
        foreach (string line in output.Split('\n'))
        {
            // Only the first colon splits the line, so values that contain colons stay whole;
            // lines without a colon, or starting with one, are skipped.
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            string key = line[..separator].Trim();
            string value = line[(separator + 1)..].Trim();
            // A Name key starts a new block, and the first pair opens one even without a Name
            // line.
            if (key == "Name" || blocks.Count == 0)
            {
                blocks.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }

            // Within a block the first occurrence of a key wins.
            blocks[^1].TryAdd(key, value);
        }

        // The block of the tested adapter is preferred; otherwise the first block that reports a
        // signal is used.
        Dictionary<string, string>? block = blocks.FirstOrDefault(item => item.GetValueOrDefault("Name") == run.Adapter.Name)
            ?? blocks.FirstOrDefault(item => item.ContainsKey("Signal"));
        if (block is null || !block.TryGetValue("Signal", out string? signal))
        {
            run.AddLog("WLAN", "Windows meldet keine WLAN-Verbindung für diesen Adapter.", NetworkDiagnosticStatus.NichtBewertbar);
            return;
        }

        // Looks up a key by its German or English prefix, such as Kanal or Channel.
        string? Find(params string[] prefixes) => block.FirstOrDefault(pair => prefixes.Any(prefix => pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).Value;
        // The digits of the signal text form the percent, e.g. 78 from 78%; a text without digits
        // gives no percent.
        run.WifiSignalPercent = int.TryParse(new string(signal.Where(char.IsDigit).ToArray()), out int percent) ? percent : null;
        // Missing parts are left out of the joined text.
        run.WifiSignalText = string.Join(" | ", new[]
        {
            $"Signal {signal}",
            block.TryGetValue("SSID", out string? ssid) ? $"SSID {ssid}" : null,
            Find("Kanal", "Channel") is { } channel ? $"Kanal {channel}" : null,
            Find("Funktyp", "Radio type"),
            Find("Empfangsrate", "Receive rate") is { } rate ? $"Empfang {rate} Mbit/s" : null
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // A missing percent compares as false here, so it rates Bestanden.
        run.AddLog("WLAN", run.WifiSignalText + ".", run.WifiSignalPercent < 40 ? NetworkDiagnosticStatus.Warnung : NetworkDiagnosticStatus.Bestanden);
    }

    /// <summary>
    /// Kritisch: no internet target and no download reachable, a silent gateway, all DNS lookups
    /// failed or a loss of 10 % and more. Each other finding is a Warnung.
    /// </summary>
    private static NetworkDiagnosticStatus Evaluate(TestRun run, List<string> reasons)
    {
        bool critical = false;
        // Every finding becomes a reason; only those marked critical change the status to
        // Kritisch.
        void Add(string reason, bool isCritical = false)
        {
            reasons.Add(reason);
            critical |= isCritical;
        }

        // Loss is computed over gateway and internet pings together.
        double loss = run.PacketLossPercent;
        double? gateway = Average(run.GatewaySamples);
        double? internet = Average(run.InternetSamples);
        double? dns = run.DnsTimes.Count > 0 ? run.DnsTimes.Average() : null;

        // Gateway samples exist, but none of them was answered.
        if (run.GatewaySamples.Count > 0 && gateway is null)
            Add($"Das Gateway {run.Adapter.PrimaryGateway} antwortet nicht.", true);
        // Counted only for the primary adapter: no internet reply and no downloaded data.
        if (run.Adapter.IsPrimary && internet is null && run.DownloadMbPerSecond <= 0)
            Add("Kein Internetziel erreichbar.", true);
        // Worked example: 3 lost of 30 pings is exactly 10 % and critical, while 2 lost of 30 (6.7
        // %) is a warning.
        if (loss >= 10)
            Add($"Hoher Paketverlust: {loss:0.#} %.", true);
        else if (loss > 0)
            Add($"Paketverlust: {loss:0.#} %.");
        // All lookups failing is critical; only some failing is a warning.
        if (run.DnsFailures > 0)
            Add(dns is null ? "Die DNS-Auflösung ist fehlgeschlagen." : $"{run.DnsFailures} DNS-Anfrage(n) ohne Antwort.", dns is null);
        // Comparisons with a missing average are false, so unmeasured values add no reason.
        if (gateway > 50)
            Add($"Hohe Gateway-Latenz: {gateway:0.#} ms.");
        if (internet > 150)
            Add($"Hohe Internet-Latenz: {internet:0.#} ms.");
        if (run.JitterMs > 30)
            Add($"Hoher Jitter: {run.JitterMs:0.#} ms.");
        if (dns > 150)
            Add($"Langsame DNS-Auflösung: {dns:0.#} ms.");
        if (run.DownloadError is not null)
            Add($"Download-Test fehlgeschlagen: {run.DownloadError}.");
        // A failed or incomplete upload adds its status text; an upload that never ran adds
        // nothing.
        if (run.UploadMbPerSecond <= 0 && run.UploadAttempted)
            Add($"{run.UploadStatusText}.");
        if (run.BufferbloatText.StartsWith("Hoch", StringComparison.Ordinal))
            Add($"Starker Latenzanstieg unter Last: {run.BufferbloatText}.");
        if (run.WifiSignalPercent < 40)
            Add($"Schwaches WLAN-Signal: {run.WifiSignalPercent} %.");

        // Without reasons only the primary adapter passes. Another adapter without findings is not
        // assessable, because its internet steps were skipped.
        return critical ? NetworkDiagnosticStatus.Kritisch : reasons.Count > 0 ? NetworkDiagnosticStatus.Warnung
            : run.Adapter.IsPrimary ? NetworkDiagnosticStatus.Bestanden : NetworkDiagnosticStatus.NichtBewertbar;
    }

    private static string BuildSummary(TestRun run, List<string> reasons)
    {
        // Unmeasured figures appear as n. v.
        string figures = $"{run.Adapter.Name} ({run.Mode}): Gateway {FormatMs(Average(run.GatewaySamples))}, Internet {FormatMs(Average(run.InternetSamples))}, " +
            $"DNS {FormatMs(run.DnsTimes.Count > 0 ? run.DnsTimes.Average() : null)}, Paketverlust {run.PacketLossPercent:0.#} %, " +
            $"Download {FormatMbPerSecond(run.DownloadMbPerSecond)}, Upload {FormatMbPerSecond(run.UploadMbPerSecond)}.";
        return reasons.Count == 0 ? $"{figures} Keine Auffälligkeiten erkannt." : $"{figures} {reasons.Count} Auffälligkeit(en) erkannt.";
    }

    private static NetworkDiagnosticResult BuildResult(TestRun run, NetworkDiagnosticStatus status, IReadOnlyList<string> reasons, string summary)
    {
        NetworkAdapterInfo adapter = run.Adapter;
        double? gateway = Average(run.GatewaySamples);
        double? internet = Average(run.InternetSamples);
        double? dns = run.DnsTimes.Count > 0 ? run.DnsTimes.Average() : null;
        // Unmeasured metrics are grey and not assessable; measured ones are green or amber
        // depending on their limit.
        NetworkMetricValue Metric(string name, string value, bool measured, bool ok) =>
            new(name, value, !measured ? "Nicht vollständig bewertbar" : ok ? "Bestanden" : "Warnung", !measured ? "#A8B9D8" : ok ? "#25E0A5" : "#FFBD45");
        // The first row shows 0 / 1 after a cancel and 1 / 1 otherwise; packet loss passes only at
        // exactly 0 %.
        List<NetworkMetricValue> metrics =
        [
            new("Geprüfte Adapter", status == NetworkDiagnosticStatus.Abgebrochen ? "0 / 1" : "1 / 1", status == NetworkDiagnosticStatus.Abgebrochen ? "Abgebrochen" : "Info", "#17D8FF"),
            Metric("Gateway-Latenz", FormatMs(gateway), gateway.HasValue, gateway <= 50),
            Metric("Internet-Latenz", FormatMs(internet), internet.HasValue, internet <= 150),
            Metric("Paketverlust", $"{run.PacketLossPercent:0.#} %", run.GatewaySamples.Count + run.InternetSamples.Count > 0, run.PacketLossPercent <= 0),
            Metric("Jitter", $"{run.JitterMs:0.#} ms", run.GatewaySamples.Count + run.InternetSamples.Count > 0, run.JitterMs <= 30),
            Metric("DNS-Zeit", FormatMs(dns), dns.HasValue, dns <= 150 && run.DnsFailures == 0),
            Metric("Download", FormatMbPerSecond(run.DownloadMbPerSecond), run.DownloadMbPerSecond > 0 || run.DownloadError is not null, run.DownloadMbPerSecond > 0),
            Metric("Upload", run.UploadMbPerSecond > 0 ? FormatMbPerSecond(run.UploadMbPerSecond) : run.UploadStatusText, run.UploadMbPerSecond > 0 || run.UploadAttempted, run.UploadMbPerSecond > 0),
            Metric("Bufferbloat", run.BufferbloatText, run.BufferbloatText != "n. v.", !run.BufferbloatText.StartsWith("Hoch", StringComparison.Ordinal)),
            Metric("Routing", run.RoutingText, run.RoutingText != "n. v.", !run.RoutingText.Contains("nicht erreicht", StringComparison.Ordinal))
        ];
        // The WLAN row exists only for wireless adapters, and it is grey when no signal percent
        // was read.
        if (adapter.IsWireless)
        {
            metrics.Add(Metric("WLAN", run.WifiSignalText, run.WifiSignalPercent.HasValue, run.WifiSignalPercent >= 40));
        }

        return new NetworkDiagnosticResult
        {
            Mode = run.Mode,
            Status = status,
            AdapterName = adapter.Name,
            AdapterType = adapter.KindText,
            LinkSpeedText = adapter.LinkSpeedText,
            Ipv4Text = adapter.Ipv4Text,
            Ipv6Text = adapter.Ipv6Text,
            GatewayText = adapter.GatewayText,
            DnsServersText = adapter.DnsServersText,
            WifiSignalText = run.WifiSignalText,
            GatewayAverageMs = gateway,
            InternetAverageMs = internet,
            PacketLossPercent = run.PacketLossPercent,
            JitterMs = run.JitterMs,
            DnsAverageMs = dns,
            DownloadMbPerSecond = run.DownloadMbPerSecond,
            UploadMbPerSecond = run.UploadMbPerSecond,
            UploadStatusText = run.UploadStatusText,
            BufferbloatText = run.BufferbloatText,
            RoutingText = run.RoutingText,
            Duration = run.Clock.Elapsed,
            Summary = summary,
            WarningReasons = reasons,
            Metrics = metrics,
            LogEntries = run.Log.ToArray()
        };
    }

    /// <summary>
    /// An empty list has no unanswered sample and rates Bestanden.
    /// </summary>
    private static NetworkDiagnosticStatus SampleStatus(IReadOnlyCollection<double?> samples) =>
        samples.All(sample => sample.HasValue) ? NetworkDiagnosticStatus.Bestanden
        : samples.Any(sample => sample.HasValue) ? NetworkDiagnosticStatus.Warnung
        : NetworkDiagnosticStatus.Kritisch;

    /// <summary>
    /// Unanswered pings are ignored; the result is null when none was answered.
    /// </summary>
    private static double? Average(IEnumerable<double?> samples)
    {
        double[] values = samples.Where(sample => sample.HasValue).Select(sample => sample!.Value).ToArray();
        return values.Length == 0 ? null : values.Average();
    }

    /// <summary>
    /// Worked example: 2 of 25 unanswered give 8 %, and no samples give 0.
    /// </summary>
    private static double LossPercent(IReadOnlyCollection<double?> samples) =>
        samples.Count == 0 ? 0 : 100d * samples.Count(sample => !sample.HasValue) / samples.Count;

    /// <summary>Mean absolute difference of consecutive answered pings.</summary>
    private static double Jitter(IEnumerable<double?> samples)
    {
        double[] values = samples.Where(sample => sample.HasValue).Select(sample => sample!.Value).ToArray();
        // Worked example: 10, 14 and 11 ms give (4 + 3) / 2 = 3.5 ms; fewer than two answers give
        // 0.
        return values.Length < 2 ? 0 : values.Zip(values.Skip(1), (first, second) => Math.Abs(second - first)).Average();
    }

    private static bool IsApipa(IPAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        // Matches only IPv4 addresses whose first two bytes are 169 and 254.
        return address.AddressFamily == AddressFamily.InterNetwork && bytes[0] == 169 && bytes[1] == 254;
    }

    private static string FormatMs(double? value) => value.HasValue ? $"{value.Value:0.#} ms" : "n. v.";

    private static string FormatMbPerSecond(double value) => value > 0 ? $"{value:0.#} MB/s" : "n. v.";

    /// <summary>
    /// Uses decimal units: 2,500,000,000 bit/s give 2.5 Gbit/s and 100,000,000 give 100 Mbit/s,
    /// while an unknown or negative speed gives n. v.
    /// </summary>
    private static string FormatLinkSpeed(long bitsPerSecond) => bitsPerSecond switch
    {
        <= 0 => "n. v.",
        >= 1_000_000_000 => $"{bitsPerSecond / 1_000_000_000d:0.#} Gbit/s",
        >= 1_000_000 => $"{bitsPerSecond / 1_000_000d:0.#} Mbit/s",
        _ => $"{bitsPerSecond / 1_000d:0.#} Kbit/s"
    };

    private static NetworkAdapterInfo ReadAdapter(NetworkInterface nic)
    {
        IPInterfaceProperties? properties = null;
        long speed = -1;
        try
        {
            // An unreadable interface keeps empty lists and a speed of -1, which is shown as n. v.
            properties = nic.GetIPProperties();
            speed = nic.Speed;
        }
        catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException)
        {
        }

        IPAddress[] addresses = properties?.UnicastAddresses.Select(item => item.Address).ToArray() ?? [];
        // Unspecified gateway entries are dropped.
        IPAddress[] gateways = properties?.GatewayAddresses.Select(item => item.Address)
            .Where(address => !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)).ToArray() ?? [];
        IPAddress[] dnsServers = properties?.DnsAddresses.ToArray() ?? [];
        // Only an IPv4 gateway becomes the primary gateway, which ScanAdaptersAsync and the
        // gateway ping rely on.
        string? ipv4Gateway = gateways.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        bool isUp = nic.OperationalStatus == OperationalStatus.Up;
        byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
        static string Join(IEnumerable<IPAddress> items) => string.Join(", ", items) is { Length: > 0 } text ? text : "n. v.";

        // The MAC is written as hex pairs joined by hyphens; an empty or all-zero address shows n.
        // v.
        return new NetworkAdapterInfo
        {
            Id = nic.Id,
            Name = nic.Name,
            Description = nic.Description,
            Kind = ClassifyAdapter(nic.NetworkInterfaceType, nic.Name, nic.Description),
            IsUp = isUp,
            LinkSpeedText = FormatLinkSpeed(speed),
            Ipv4Text = Join(addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork)),
            Ipv6Text = Join(addresses.Where(address => address.AddressFamily == AddressFamily.InterNetworkV6)),
            GatewayText = Join(gateways),
            DnsServersText = Join(dnsServers),
            MacAddressText = mac.Length == 0 || mac.All(part => part == 0) ? "n. v." : Convert.ToHexString(mac).Chunk(2).Select(pair => new string(pair)).Aggregate((left, right) => $"{left}-{right}"),
            PrimaryGateway = ipv4Gateway,
            HealthStatusText = DetermineHealthStatus(isUp, addresses, gateways.Length > 0)
        };
    }

    private sealed record TestPlan(int GatewayPings, int InternetPings, int DnsLookups, long DownloadBytes, long UploadBytes, TimeSpan TransferLimit, int MaxHops)
    {
        /// <summary>
        /// Standardtest, for example, sends 25 gateway pings, 8 pings per internet target and 5
        /// lookups per name, moves 30 MiB down and 12 MiB up with 15 s per transfer, and traces up
        /// to 20 hops.
        /// </summary>
        public static TestPlan For(NetworkTestMode mode) => mode switch
        {
            NetworkTestMode.Schnelltest => new(10, 4, 3, 10L << 20, 4L << 20, TimeSpan.FromSeconds(8), 10),
            NetworkTestMode.Intensivtest => new(50, 15, 10, 100L << 20, 40L << 20, TimeSpan.FromSeconds(30), 30),
            _ => new(25, 8, 5, 30L << 20, 12L << 20, TimeSpan.FromSeconds(15), 20)
        };
    }

    private sealed record TestTargets(IReadOnlyList<string> LatencyTargets, IReadOnlyList<string> DnsNames, string ServerBase)
    {
        public Uri UploadUrl => new(ServerBase + UploadPath);

        /// <summary>
        /// The server's script is asked for exactly the planned number of bytes.
        /// </summary>
        public Uri DownloadUrl(long bytes) => new($"{ServerBase}{DownloadPath}?bytes={bytes}");

        /// <summary>
        /// A configured http or https base supplies the only ping target and, if its host is a
        /// name, the only DNS name; GetLeftPart keeps scheme, host and port and drops any path.
        /// Anything else falls back to the defaults.
        /// </summary>
        public static TestTargets Resolve()
        {
            // A literal address is no name to look up: it leaves no DNS target.
            return Uri.TryCreate(ServerSettings.BaseUrl(TestServerVariable, string.Empty), UriKind.Absolute, out Uri? server) && server.Scheme is "http" or "https"
                ? new([server.DnsSafeHost], server.HostNameType == UriHostNameType.Dns ? [server.DnsSafeHost] : [], server.GetLeftPart(UriPartial.Authority))
                : new(DefaultLatencyTargets, DefaultDnsNames, DefaultTestServer);
        }
    }

    /// <summary>What one test run has measured so far, and its log.</summary>
    private sealed class TestRun(NetworkAdapterInfo adapter, NetworkTestMode mode, IProgress<NetworkTestProgress> progress)
    {
        public NetworkAdapterInfo Adapter { get; } = adapter;
        public NetworkTestMode Mode { get; } = mode;
        /// <summary>
        /// Starts with the run, so Duration covers every step.
        /// </summary>
        public Stopwatch Clock { get; } = Stopwatch.StartNew();
        /// <summary>
        /// Lost pings are null entries, so the lists count every ping sent, answered or not.
        /// </summary>
        public List<double?> GatewaySamples { get; } = new();
        public List<double?> InternetSamples { get; } = new();
        public List<double> DnsTimes { get; } = new();
        public int DnsFailures { get; set; }
        /// <summary>
        /// The last answered ping time, kept across lost pings.
        /// </summary>
        public double? LastLatencyMs { get; set; }
        public double DownloadMbPerSecond { get; set; }
        public string? DownloadError { get; set; }
        public double UploadMbPerSecond { get; set; }
        /// <summary>
        /// The default text doubles as the marker for a skipped upload. UploadAttempted compares
        /// against it, so both must stay the same.
        /// </summary>
        public string UploadStatusText { get; set; } = "Upload-Test nicht ausgeführt";
        public bool UploadAttempted => UploadStatusText != "Upload-Test nicht ausgeführt";
        public string BufferbloatText { get; set; } = "n. v.";
        public string RoutingText { get; set; } = "n. v.";
        public string WifiSignalText { get; set; } = "n. v.";
        public int? WifiSignalPercent { get; set; }
        public List<NetworkDiagnosticLogEntry> Log { get; } = new();

        /// <summary>Loss over every gateway and internet ping.</summary>
        public double PacketLossPercent => LossPercent([.. GatewaySamples, .. InternetSamples]);

        /// <summary>Jitter of the gateway pings, or of the internet pings when there is no gateway.</summary>
        public double JitterMs => Jitter(GatewaySamples.Count > 0 ? GatewaySamples : InternetSamples);

        public void AddLog(string type, string message, NetworkDiagnosticStatus status) => Log.Add(new(DateTime.Now, type, message, status));

        /// <summary>
        /// Loss and jitter are recomputed from all samples so far on every report, and the percent
        /// is clamped to 0–100.
        /// </summary>
        public void Report(string phase, string detail, double percent, double download = 0, double upload = 0, double? dnsMs = null) =>
            progress.Report(new NetworkTestProgress
            {
                Phase = phase,
                Detail = detail,
                ProgressPercent = Math.Clamp(percent, 0, 100),
                CurrentLatencyMs = LastLatencyMs,
                PacketLossPercent = PacketLossPercent,
                JitterMs = JitterMs,
                DownloadMbPerSecond = download,
                UploadMbPerSecond = upload,
                DnsTimeMs = dnsMs,
                Elapsed = Clock.Elapsed
            });
    }
}
