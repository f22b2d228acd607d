/*
 * Runs a multi-stage PC benchmark and reports the scores to a ranking server. RunAsync first
 * retries hardware detection until the inventory is complete. It then measures, in this order, the
 * CPU, RAM, a shared-memory platform test, each eligible internal drive and the GPU, reporting
 * progress fractions from 0.05 up to 1 and collecting raw figures in a metrics dictionary. CPU,
 * RAM and platform runs are repeated six times and reduced to medians, and their spread feeds a
 * stability score; fixed weights combine all component scores into a total. UploadAsync,
 * CheckPublicNameAsync and GetExistingPublicNameAsync post JSON to the server, each identifying
 * the machine by a hashed installation ID, while private helpers turn the German-labelled hardware
 * detail strings into names, RAM modules, drive roots and a system identity.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;

namespace RenlaTo.Services.Benchmark;

/// <summary>
/// Zalberio 2 – PC-Benchmark.
///
/// Ziel ist ein präziser Prozessor-, Arbeitsspeicher- und Systemtest, dessen Ergebnisse auch
/// über mehrere Messungen vergleichbar bleiben. Prozessor, Mainboard-Durchsatz und Arbeitsspeicher
/// werden über sechs Intensivläufe pro Suite gemessen.
/// </summary>
public sealed class PcBenchmarkService
{
    /// <summary>
    /// Both endpoint URLs are rebuilt on every access from ServerSettings.BaseUrl with the shown
    /// key and default base, so a changed server setting takes effect on the next request.
    /// </summary>
    private static string SubmitUrl => ServerSettings.BaseUrl("RENLATO_RANKING_SERVER", "https://ranking-server.example") + "/api/zalberio/submit.php";
    private static string PublicNameUrl => ServerSettings.BaseUrl("RENLATO_RANKING_SERVER", "https://ranking-server.example") + "/api/zalberio/public-name.php";

    private readonly IHardwareDetectionService _hardware;
    /// <summary>
    /// One client per service instance, shared by the upload and both name lookups; any request
    /// that takes longer than 30 seconds is cancelled by the client timeout.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public PcBenchmarkService(IHardwareDetectionService hardware)
    {
        _hardware = hardware;
    }

    /// <summary>
    /// Drives the whole benchmark. Cancelling the token stops it between or inside measurement
    /// phases. The returned result carries every component score, the resolved names and the
    /// metrics dictionary that UploadAsync later sends unchanged.
    /// </summary>
    public async Task<BenchmarkResult> RunAsync(IProgress<BenchmarkProgress> progress, CancellationToken token)
    {
        IReadOnlyList<HardwareDevice> devices = Array.Empty<HardwareDevice>();
        // Detection is tried up to three times with a 750 ms pause between tries (two pauses at
        // most), because a first detection pass may return details that are still incomplete.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            devices = await _hardware.DetectDevicesAsync(token);
            if (HasCompleteBenchmarkInventory(devices)) break;
            if (attempt < 3)
                await Task.Delay(750, token);
        }
        // The check is repeated after the loop so that a third failed attempt ends the run before
        // any measurement starts, instead of producing a result with missing identity data.
        if (!HasCompleteBenchmarkInventory(devices))
        {
            throw new InvalidOperationException(
                "Die vollständigen Hardwaredaten konnten nicht gelesen werden. Bitte 'Hardware neu erkennen' ausführen und den Benchmark erneut starten; es wird kein unvollständiger Ranking-Eintrag übertragen.");
        }

        var cpu = devices.FirstOrDefault(x => x.Type == HardwareDeviceType.Cpu);
        var gpu = devices.FirstOrDefault(x => x.Type == HardwareDeviceType.Gpu);
        var board = devices.FirstOrDefault(x => x.Type == HardwareDeviceType.Mainboard);
        var memory = devices.Where(x => x.Type == HardwareDeviceType.Memory).ToList();
        var internalStorages = devices
            .Where(IsRankableInternalStorage)
            .ToList();
        var storage = internalStorages.FirstOrDefault(IsSystemStorage) ?? internalStorages.FirstOrDefault();
        // The total RAM size comes from the first parseable capacity detail, with the GC memory
        // figure as a fallback; it is only used for names and the payload, never for scoring.
        var ramMb = ResolveRamMb(memory);
        var ramModules = ResolveRamModules(memory);
        // Identical sticks collapse into one group with a count. For example, two modules with the
        // same manufacturer, part number, 16384 MB and 3200 MHz become one group with Count 2, and
        // groups are listed largest capacity first, then by part number.
        var ramGroups = ramModules
            .GroupBy(x => new { x.Manufacturer, x.ProductName, x.PartNumber, x.CapacityMb, x.SpeedMhz })
            .Select(x => new RamModuleGroup(
                x.Key.Manufacturer, x.Key.ProductName, x.Key.PartNumber, x.Key.CapacityMb, x.Key.SpeedMhz, x.Count()))
            .OrderByDescending(x => x.CapacityMb)
            .ThenBy(x => x.PartNumber)
            .ToList();
        // All GPU devices are passed, not just the first, so a mobile GPU anywhere in the list can
        // mark the system as a notebook.
        var systemIdentity = ResolveSystemIdentity(board, memory, devices.Where(x => x.Type == HardwareDeviceType.Gpu));
        var metrics = new Dictionary<string, object>();

        progress.Report(new BenchmarkProgress("CPU", "Ganzzahl- und Gleitkommaberechnung", 0.05, null));
        // Six three-second CPU windows are run, and the progress fraction advances by 0.045 per
        // window, from 0.05 to 0.275.
        var cpuSamples = new List<double>();
        for (var sample = 0; sample < 6; sample++)
        {
            token.ThrowIfCancellationRequested();
            var cpuOps = await Task.Run(() => MeasureCpu(token, sample), token);
            cpuSamples.Add(cpuOps);
            progress.Report(new BenchmarkProgress(
                "CPU",
                $"Messfenster {sample + 1}/6 · Integer, Gleitkomma, Hashing und Matrix",
                0.05 + sample * 0.045,
                cpuOps / 1_000_000,
                "MOp/s"));
        }
        // Median of six samples takes the fourth-smallest value, because Median picks the upper
        // middle element on even counts.
        var cpuOpsPerSecond = Median(cpuSamples);
        // The scale maps 1.6 million operations per second to one point; for example 1.6e9 op/s
        // gives a CPU score of 1000.
        var cpuScore = Score(cpuOpsPerSecond / 1.6e6);
        metrics["cpu"] = new { unit = "operations_per_second", samples = cpuSamples, value = cpuOpsPerSecond, score = cpuScore };

        progress.Report(new BenchmarkProgress("RAM", "Intensivtest wird vorbereitet", 0.30, null));
        // Two 128 MiB buffers are allocated once and reused by all six RAM suites, so each suite
        // works on the same memory instead of allocating anew.
        var ramSource = GC.AllocateUninitializedArray<byte>(128 * 1024 * 1024);
        var ramTarget = GC.AllocateUninitializedArray<byte>(128 * 1024 * 1024);
        // Only the first MiB of the source is filled with random bytes; the copy phase moves the
        // whole 128 MiB regardless of content.
        Random.Shared.NextBytes(ramSource.AsSpan(0, 1024 * 1024));
        var ramSuites = new List<RamSuiteMeasurement>();
        for (var sample = 0; sample < 6; sample++)
        {
            var suite = await Task.Run(() => MeasureRamSuite(ramSource, ramTarget, token, sample), token);
            ramSuites.Add(suite);
            progress.Report(new BenchmarkProgress(
                "RAM",
                $"Intensivlauf {sample + 1}/6: Kopieren, Schreiben, Lesen, Zufallszugriff und Verifikation",
                0.31 + sample * 0.035,
                suite.CompositeMiBs,
                "MiB/s"));
        }
        var ramSamples = ramSuites.Select(x => x.CompositeMiBs).ToList();
        // Medians are taken separately for the composite throughput and for random access, so a
        // single outlier suite does not drive either figure.
        var ramThroughput = Median(ramSamples);
        var ramRandomMops = Median(ramSuites.Select(x => x.RandomAccessMops));
        // Fraction of the six suites whose sampled target bytes matched the fill value; for
        // example 5 verified of 6 gives about 0.833.
        var ramVerification = ramSuites.Count(x => x.Verified) / (double)ramSuites.Count;
        // Composite throughput and random access are weighted and then scaled by the verification
        // ratio. Example: 20000 MiB/s and 50 Mop/s give 2200 + 150 = 2350, and halving the
        // verified runs halves that to 1175.
        var ramScore = Score((ramThroughput * 0.11 + ramRandomMops * 3.0) * ramVerification);
        metrics["ram"] = new
        {
            unit = "MiB/s",
            samples = ramSuites,
            value = ramThroughput,
            copyMiBs = Median(ramSuites.Select(x => x.CopyMiBs)),
            writeMiBs = Median(ramSuites.Select(x => x.WriteMiBs)),
            readMiBs = Median(ramSuites.Select(x => x.ReadMiBs)),
            randomAccessMops = ramRandomMops,
            verifiedRuns = ramSuites.Count(x => x.Verified),
            runs = ramSuites.Count,
            verificationRatio = ramVerification,
            score = ramScore,
            methodology = "installed_configuration",
            modules = ramModules,
            groups = ramGroups
        };

        progress.Report(new BenchmarkProgress("Mainboard", "Intensiver Plattformtest wird vorbereitet", 0.53, null));
        // Six two-second platform runs are performed, and progress moves by 0.025 per run from
        // 0.54 to 0.665.
        var platformSamples = new List<double>();
        for (var sample = 0; sample < 6; sample++)
        {
            var throughput = await Task.Run(() => MeasurePlatform(token, sample), token);
            platformSamples.Add(throughput);
            progress.Report(new BenchmarkProgress(
                "Mainboard",
                $"Plattformlauf {sample + 1}/6: Speicherpfad, Thread-Synchronisation und Datenintegrität",
                0.54 + sample * 0.025,
                throughput / 1_000_000,
                "MOp/s"));
        }
        var platformMedian = Median(platformSamples);
        // The platform spread is kept for the mainboard metrics and is also one of the three
        // inputs to the overall stability coefficient further down.
        var platformCv = CoefficientOfVariation(platformSamples);

        // This check comes after the CPU, RAM and platform phases, so a machine without a rankable
        // internal drive still spends time on those phases before failing here.
        if (internalStorages.Count == 0)
        {
            throw new InvalidOperationException(
                "Es wurde kein internes Laufwerk mit eindeutigem Hersteller und Modell für den Benchmark erkannt.");
        }

        var storageResults = new List<StorageComponentMeasurement>();
        // The storage phase shares the progress range 0.70 to 0.82 evenly among drives. With two
        // drives, the first drive reports from 0.70 to 0.76 and the second from 0.76 to 0.82.
        for (var index = 0; index < internalStorages.Count; index++)
        {
            var drive = internalStorages[index];
            var root = ResolveStorageRoot(drive);
            // The root is resolved again because free space or mounting can change after the
            // filter ran; a drive that no longer qualifies is skipped without a score.
            if (root == null) continue;

            var name = ResolveStorageProductName(drive);
            var driveStart = 0.70 + index * 0.12 / internalStorages.Count;
            var driveSpan = 0.12 / internalStorages.Count;
            progress.Report(new BenchmarkProgress(
                "SSD / HDD",
                $"Datenträger {index + 1}/{internalStorages.Count}: {name}. Bei mechanischen HDDs kann dieser Test mehrere Minuten dauern – bitte warten.",
                driveStart,
                null));

            // Progress from the native storage test, given as a fraction of one drive, is mapped
            // into this drive's slice of the overall bar.
            var storageProgress = new Progress<StorageBenchmarkProgress>(state => progress.Report(new BenchmarkProgress(
                "SSD / HDD",
                $"{name}: {state.Phase}. Bei einer HDD sind längere Reaktionszeiten normal.",
                driveStart + driveSpan * state.Fraction,
                state.Value,
                state.Unit)));

            var measurement = await NativeStorageBenchmark.RunAsync(root, storageProgress, token);
            // Example: 3000 MiB/s read, 2000 MiB/s write and 10000 random read IOPS give 1200 +
            // 600 + 350 = 2150. The square root keeps very high IOPS values from dominating.
            var driveScore = Score(
                measurement.ReadMiBs * 0.40
                + measurement.WriteMiBs * 0.30
                + Math.Sqrt(measurement.RandomReadIops) * 3.5);
            storageResults.Add(new StorageComponentMeasurement(drive, name, root, measurement, driveScore));

            progress.Report(new BenchmarkProgress(
                "SSD / HDD",
                $"{name} · Lesen {measurement.ReadMiBs:N1} MiB/s · Schreiben {measurement.WriteMiBs:N1} MiB/s",
                0.70 + (index + 1) * 0.12 / internalStorages.Count,
                measurement.ReadMiBs,
                "MiB/s"));
        }
        // If every drive was skipped in the loop, no storage score exists, and the run ends rather
        // than uploading a result without storage data.
        if (storageResults.Count == 0)
        {
            throw new InvalidOperationException(
                "Keines der erkannten internen Laufwerke besitzt ein beschreibbares Volume für den Benchmark.");
        }
        // The system drive's result becomes the storage score when it was measured; otherwise the
        // first measured drive is used. Other drives appear only in the drives list of the
        // metrics.
        var primaryStorage = storageResults.FirstOrDefault(x => IsSystemStorage(x.Device))
            ?? storageResults[0];
        var storageMeasurement = primaryStorage.Measurement;
        var storageScore = primaryStorage.Score;
        metrics["storage"] = new
        {
            unit = "MiB/s",
            write = storageMeasurement.WriteMiBs,
            read = storageMeasurement.ReadMiBs,
            writeMiBs = storageMeasurement.WriteMiBs,
            readMiBs = storageMeasurement.ReadMiBs,
            randomReadIops = storageMeasurement.RandomReadIops,
            cacheBypassed = storageMeasurement.CacheBypassed,
            primaryDrive = primaryStorage.Name,
            score = storageScore,
            drives = storageResults.Select(x => new
            {
                name = x.Name,
                score = x.Score,
                writeMiBs = x.Measurement.WriteMiBs,
                readMiBs = x.Measurement.ReadMiBs,
                randomReadIops = x.Measurement.RandomReadIops,
                cacheBypassed = x.Measurement.CacheBypassed,
                systemDrive = IsSystemStorage(x.Device),
                pcieCurrent = DetailValue(x.Device, "PCIe-Anbindung aktuell"),
                pcieMaximum = DetailValue(x.Device, "PCIe-Anbindung maximal")
            }).ToArray()
        };

        // The GPU phase reports its own progress through the same progress object, starting after
        // the 0.84 mark set here.
        progress.Report(new BenchmarkProgress("Grafikkarte", "DirectCompute-Grafiktest wird vorbereitet", 0.84, null));
        var gpuResult = await GpuComputeBenchmark.RunAsync(progress, token);
        // Weighted sum of the compute, mixed and memory throughput results. Example: 30 ALU GOPS,
        // 20 mixed GOPS and 400 GB/s give 840 + 440 + 480 = 1760.
        var gpuScore = Score(gpuResult.AluGigaOps * 28.0 + gpuResult.MixedGigaOps * 22.0 + gpuResult.MemoryGbPerSecond * 1.2);
        metrics["gpu"] = new
        {
            api = "DirectCompute_DX12",
            adapter = gpuResult.AdapterName,
            aluGiops = gpuResult.AluGigaOps,
            mixedGiops = gpuResult.MixedGigaOps,
            memoryGbps = gpuResult.MemoryGbPerSecond,
            score = gpuScore
        };

        // The worst of the CPU, RAM and platform coefficients of variation is taken, so one
        // unsteady phase is enough to lower stability.
        var overallCv = Math.Max(Math.Max(CoefficientOfVariation(cpuSamples), CoefficientOfVariation(ramSamples)), platformCv);
        // Example: a coefficient of 0.1 gives 1 − 0.25 = 0.75, so the score is 750. From a
        // coefficient of 0.26 upward, the floor of 0.35 holds the score at 350.
        var stabilityScore = Score(1000.0 * Math.Max(0.35, 1.0 - overallCv * 2.5));
        // Median platform operations per second divided by 100,000; for example 1.2e8 op/s gives
        // 1200.
        var platformScore = Score(platformMedian / 1e5);
        // The mainboard score mixes the platform subscore with RAM, storage and stability, so it
        // depends on every earlier phase and can only be computed here.
        var mainboardScore = Score(platformScore * 0.70 + ramScore * 0.15 + storageScore * 0.05 + stabilityScore * 0.10);
        // The thermal score is a fixed value, and the metrics record the system as not thermally
        // limited.
        var thermalScore = 1000;
        metrics["stability"] = new { variationCoefficient = overallCv, score = stabilityScore };
        metrics["thermal"] = new { limited = false, score = thermalScore };
        metrics["mainboard"] = new
        {
            productName = ResolveMainboardProductName(board),
            score = mainboardScore,
            method = "intensive_platform_path",
            samples = platformSamples,
            value = platformMedian,
            coefficientOfVariation = platformCv,
            runs = platformSamples.Count,
            subscore = platformScore
        };
        // The weights add up to exactly 1.0, so the total is a weighted average of the seven
        // scores. For example, all scores at 1000 give a total of 1000.
        var total = (int)Math.Round(
            cpuScore * 0.25
            + gpuScore * 0.25
            + ramScore * 0.15
            + storageScore * 0.15
            + mainboardScore * 0.10
            + stabilityScore * 0.07
            + thermalScore * 0.03);

        progress.Report(new BenchmarkProgress("Auswertung", "Benchmark abgeschlossen", 1, null));
        var ramName = ResolveRamProductName(ramGroups, ramMb);
        // Notebooks are named by manufacturer and model; desktops, which are all labelled Custom
        // PC, are named by their mainboard instead.
        var systemName = systemIdentity.Kind == "notebook"
            ? systemIdentity.DisplayName
            : ResolveMainboardProductName(board);
        return new BenchmarkResult(
            cpuScore,
            gpuScore,
            ramScore,
            storageScore,
            mainboardScore,
            stabilityScore,
            thermalScore,
            total,
            cpu?.Name ?? "Unbekannte CPU",
            gpuResult.AdapterName,
            systemIdentity.Manufacturer,
            systemIdentity.Model,
            systemIdentity.Kind,
            systemName,
            ramName,
            primaryStorage.Name,
            ramMb,
            metrics);
    }

    /// <summary>
    /// Sends a finished result to the ranking server and returns the server's overall score,
    /// ranking link and benchmark id. It throws InvalidOperationException whenever the server
    /// rejects the result or does not mark it complete.
    /// </summary>
    public async Task<BenchmarkUploadResult> UploadAsync(BenchmarkResult result, string publicName, CancellationToken token)
    {
        // The same hashed ID is sent by both name lookups, so the server can tie the public name
        // and the uploads to one installation.
        var installationId = GetInstallationId();
        // A blank public name becomes "Custom PC". When no RAM name was resolved, the size is used
        // instead, for example 15872 MB becomes "15.5 GB RAM" through the 0.# format.
        var payload = new
        {
            category = "pc",
            installation_id = installationId,
            manufacturer = result.SystemManufacturer,
            model = result.SystemModel,
            system_type = result.SystemModel,
            product_type = result.SystemKind,
            product_name = result.CpuName + " | " + result.GpuName,
            is_desktop = result.SystemKind == "desktop",
            external_gpu_requested = true,
            public_name = string.IsNullOrWhiteSpace(publicName) ? "Custom PC" : publicName.Trim(),
            os_name = "Microsoft Windows",
            os_version = Environment.OSVersion.VersionString,
            cpu_name = result.CpuName,
            gpu_name = result.GpuName,
            mainboard_name = result.MainboardName,
            ram_name = string.IsNullOrWhiteSpace(result.RamName)
                ? $"{result.RamMb / 1024.0:0.#} GB RAM"
                : result.RamName,
            storage_name = result.StorageName,
            ram_mb = result.RamMb,
            benchmark_version = "PC-3.4",
            app_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
            is_complete = true,
            scores = new
            {
                cpu = result.CpuScore,
                gpu = result.GpuScore,
                ram = result.RamScore,
                storage = result.StorageScore,
                mainboard = result.MainboardScore,
                battery = 0,
                stability = result.StabilityScore,
                thermal = result.ThermalScore
            },
            metrics = result.Metrics
        };

        // The body is read before the status is checked, because an error response may carry a
        // JSON message that is preferred over the bare status code.
        using var response = await _http.PostAsJsonAsync(SubmitUrl, payload, token);
        var json = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                // An InvalidOperationException thrown inside this try is not caught by the
                // JsonException handler, so a server message reaches the caller; only unparsable
                // bodies fall through to the generic error below.
                using var error = JsonDocument.Parse(json);
                if (error.RootElement.TryGetProperty("message", out var errorMessage) &&
                    !string.IsNullOrWhiteSpace(errorMessage.GetString()))
                {
                    throw new InvalidOperationException(errorMessage.GetString());
                }
            }
            catch (JsonException)
            {
                // HTTP-Statuscode ist ausreichend; unten folgt eine konkrete Fehlermeldung.
            }

            throw new InvalidOperationException($"Ranking-Upload fehlgeschlagen (HTTP {(int)response.StatusCode}).");
        }
        using var document = JsonDocument.Parse(json);
        var resultElement = document.RootElement;
        // A 2xx response is still treated as failure unless it contains "success": true; the
        // server's message is used when present.
        if (!resultElement.TryGetProperty("success", out var success) || !success.GetBoolean())
        {
            throw new InvalidOperationException(
                resultElement.TryGetProperty("message", out var message)
                    ? message.GetString()
                    : "Ranking-Upload fehlgeschlagen.");
        }

        // A missing is_complete field counts as false, so a successful response still fails unless
        // the server explicitly confirms completeness.
        var completed = resultElement.TryGetProperty("is_complete", out var isComplete) && isComplete.GetBoolean();
        if (!completed)
            throw new InvalidOperationException("Der Ranking-Server hat den Benchmark nicht als vollständig angenommen.");

        // overall_score, ranking_url and benchmark_id are read with GetProperty, which throws if
        // the property is absent; a null ranking URL falls back to the default page and a null id
        // becomes empty.
        return new BenchmarkUploadResult(
            resultElement.GetProperty("overall_score").GetInt32(),
            resultElement.GetProperty("ranking_url").GetString() ?? "https://ranking-server.example/zalberio-ranking/",
            resultElement.GetProperty("benchmark_id").GetString() ?? "",
            completed);
    }

    /// <summary>
    /// Asks the server whether a public name can be used by this installation. publicName must not
    /// be null, because Trim is called on it before any check.
    /// </summary>
    public async Task<PublicNameAvailability> CheckPublicNameAsync(string publicName, CancellationToken token)
    {
        var normalized = publicName.Trim();
        // A blank name is answered locally as unavailable and not owned, without a network
        // request.
        if (string.IsNullOrWhiteSpace(normalized)) return new PublicNameAvailability(false, false, "Bitte gib einen öffentlichen Gerätenamen ein.");
        var payload = new { category = "pc", installation_id = GetInstallationId(), public_name = normalized };
        using var response = await _http.PostAsJsonAsync(PublicNameUrl, payload, token);
        var json = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Der öffentliche Gerätename konnte nicht geprüft werden.");

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Missing fields are read as false or as an empty message, so a sparse reply means the
        // name is not available.
        var available = root.TryGetProperty("available", out var availableElement) && availableElement.GetBoolean();
        var owned = root.TryGetProperty("owned_by_this_installation", out var ownedElement) && ownedElement.GetBoolean();
        var message = root.TryGetProperty("message", out var messageElement) ? messageElement.GetString() ?? "" : "";
        return new PublicNameAvailability(available, owned, message);
    }

    /// <summary>
    /// Looks up the public name stored on the server for this installation; lookup_only tells the
    /// same endpoint to report rather than check a name.
    /// </summary>
    public async Task<string> GetExistingPublicNameAsync(CancellationToken token)
    {
        var payload = new { category = "pc", installation_id = GetInstallationId(), lookup_only = true };
        using var response = await _http.PostAsJsonAsync(PublicNameUrl, payload, token);
        var json = await response.Content.ReadAsStringAsync(token);
        // A failed status yields an empty string instead of an exception, so callers treat it the
        // same as having no stored name.
        if (!response.IsSuccessStatusCode) return string.Empty;
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("current_public_name", out var name) ? name.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Returns CPU operations per second over a window of about three seconds. Every logical
    /// processor runs the same integer-shift and floating-point loop, and the workload number seeds
    /// it.
    /// </summary>
    private static double MeasureCpu(CancellationToken token, int workload)
    {
        var start = Stopwatch.GetTimestamp();
        // The deadline is set once before the workers start, so all threads stop at the same
        // moment, whatever time each one began.
        var until = start + Stopwatch.Frequency * 3L;
        long operations = 0;
        Parallel.For(0, Environment.ProcessorCount, new ParallelOptions { CancellationToken = token }, _ =>
        {
            var a = 1.000001d;
            // Each worker starts from the same seed, derived from the window number; the xorshift
            // steps below need a nonzero state, and workload + 17 is never zero here.
            var integerState = (ulong)(workload + 17);
            var localOps = 0L;
            while (Stopwatch.GetTimestamp() < until)
            {
                integerState ^= integerState << 13;
                integerState ^= integerState >> 7;
                integerState ^= integerState << 17;
                var divisor = Math.Log(a + 2.71828) + 1.0;
                a = workload % divisor;
                // Each loop pass is counted as ten operations; this fixed count, not actual
                // instruction counts, is what the score scales.
                localOps += 10;
            }
            // Workers add their local count once at the end, so the shared counter is touched once
            // per thread rather than once per pass.
            Interlocked.Add(ref operations, localOps);
            // Keeping the final values alive makes the loop results observable, so the JIT cannot
            // drop the arithmetic as unused.
            GC.KeepAlive(a + integerState);
        });
        // Elapsed time is measured after all workers join and is clamped to at least a
        // millisecond, which keeps the division defined.
        var seconds = (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency;
        return operations / Math.Max(seconds, 0.001);
    }

    /// <summary>
    /// Runs one RAM suite on the shared buffers: timed copy, fill, strided read and random byte
    /// reads, followed by a sampled check that the fill survived. It returns per-phase rates and a
    /// weighted composite.
    /// </summary>
    private static RamSuiteMeasurement MeasureRamSuite(byte[] source, byte[] target, CancellationToken token, int pass)
    {
        // Copy runs for one second and the other phases for 0.8 seconds; each full 128 MiB pass is
        // credited as 128 MiB.
        var copy = TimedMemoryOperation(token, 1.0, () => Buffer.BlockCopy(source, 0, target, 0, source.Length), source.Length);
        // Each pass uses a different fill byte so verification can tell this pass's data from the
        // last; pass 0 fills 90 and pass 5 fills 175, all within the byte range.
        var fill = (byte)(90 + pass * 17);
        var write = TimedMemoryOperation(token, 0.8, () => Array.Fill(target, fill), target.Length);

        long checksum = 0;
        // The target is read as 64-bit words, and the loop below reads every eighth word, touching
        // one word per 64 bytes.
        var words = MemoryMarshal.Cast<byte, long>(target.AsSpan());
        var readTimer = Stopwatch.StartNew();
        long readBytes = 0;
        while (readTimer.Elapsed.TotalSeconds < 0.8)
        {
            token.ThrowIfCancellationRequested();
            for (var word = 0; word < words.Length; word += 8)
                checksum ^= words[word];
            // Each pass credits 8 bytes per word read; for a 128 MiB buffer that is 16M / 8 × 8 =
            // 16 MiB per pass.
            readBytes += words.Length / 8 * 8;
        }
        var read = readBytes / 1024.0 / 1024.0 / Math.Max(readTimer.Elapsed.TotalSeconds, 0.001);

        var randomAccessTimer = Stopwatch.StartNew();
        long ops = 0;
        var pointerState = 17 + pass;
        // Random reads run in batches of 250,000 so the cancellation check and the timer are only
        // consulted between batches.
        while (randomAccessTimer.Elapsed.TotalSeconds < 0.8)
        {
            token.ThrowIfCancellationRequested();
            for (var i = 0; i < 250_000; i++)
            {
                // The LCG wraps around on overflow in unchecked arithmetic, and masking with
                // int.MaxValue keeps the state non-negative, so the modulo always gives a valid
                // index.
                pointerState = pointerState * 1103515245 + 12345 & int.MaxValue;
                checksum ^= target[pointerState % target.Length];
            }
            ops += 250_000;
        }
        var randomMops = ops / Math.Max(randomAccessTimer.Elapsed.TotalSeconds, 0.001) / 1_000_000.0;

        var verified = true;
        // Verification samples 4096 evenly spaced bytes: with 128 MiB the stride is 32768. The
        // first mismatch marks the suite as unverified.
        var stride = Math.Max(1, target.Length / 4096);
        for (var i = 0; i < target.Length; i += stride)
        {
            if (target[i] != fill)
            {
                verified = false;
                break;
            }
        }
        GC.KeepAlive(checksum);
        // The composite weights copy 0.45, write 0.25 and read 0.30; random access is reported
        // separately and not included.
        var composite = copy * 0.45 + write * 0.25 + read * 0.30;
        return new RamSuiteMeasurement(copy, write, read, randomMops, composite, verified);
    }

    /// <summary>
    /// Repeats an operation until the time budget has passed and returns MiB/s. An operation that
    /// overruns the budget still counts fully, since bytes are added per completed call.
    /// </summary>
    private static double TimedMemoryOperation(CancellationToken token, double seconds, Action operation, int bytesPerOperation)
    {
        var timer = Stopwatch.StartNew();
        long bytes = 0;
        while (timer.Elapsed.TotalSeconds < seconds)
        {
            token.ThrowIfCancellationRequested();
            operation();
            bytes += bytesPerOperation;
        }
        return bytes / 1024.0 / 1024.0 / Math.Max(timer.Elapsed.TotalSeconds, 0.001);
    }

    /// <summary>
    /// Measures random read-modify-write operations on a 16 MiB integer array shared by all workers
    /// for about two seconds, and returns operations per second.
    /// </summary>
    private static double MeasurePlatform(CancellationToken token, int pass)
    {
        // The array is not initialised, so the first values read are arbitrary; they only feed the
        // checksum, which is kept alive and never compared.
        var values = GC.AllocateUninitializedArray<int>(4 * 1024 * 1024);
        var start = Stopwatch.GetTimestamp();
        var until = start + Stopwatch.Frequency * 2L;
        long operations = 0;
        long checksum = 0;
        // At least two workers run even on a single-core machine, so the test always involves more
        // than one thread on the shared array.
        Parallel.For(0, Math.Max(2, Environment.ProcessorCount), new ParallelOptions { CancellationToken = token }, worker =>
        {
            var state = (worker + 1) * 7919 + pass;
            long localOps = 0;
            long localChecksum = 0;
            while (Stopwatch.GetTimestamp() < until)
            {
                // Each worker has its own seed from its index and the pass; masking keeps the
                // state non-negative for indexing, as in the RAM test.
                state = state * 1664525 + 1013904223 & int.MaxValue;
                var index = state % values.Length;
                // The workers write to the shared array without locks; each pass counts as four
                // operations no matter whether threads collide on an index.
                var previous = values[index];
                values[index] = previous ^ state;
                localChecksum += previous;
                localOps += 4;
            }
            Interlocked.Add(ref operations, localOps);
            Interlocked.Add(ref checksum, localChecksum);
        });
        GC.KeepAlive(checksum);
        var seconds = (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency;
        return operations / Math.Max(seconds, 0.001);
    }

    /// <summary>
    /// Returns total RAM in MB from the first memory detail whose name contains "Kapaz" and holds a
    /// number taken as GB; for example "32 GB" gives 32768.
    /// </summary>
    private static int ResolveRamMb(IEnumerable<HardwareDevice> memory)
    {
        foreach (var detail in memory.SelectMany(x => x.Details))
        {
            if (detail.Name.Contains("Kapaz", StringComparison.OrdinalIgnoreCase) && TryParseNumber(detail.Value, out var gb))
                return (int)Math.Round(gb * 1024);
        }

        // Without a usable capacity detail, the memory available to the GC, converted to MB, is
        // used instead.
        var info = GC.GetGCMemoryInfo();
        return (int)(info.TotalAvailableMemoryBytes / 1024 / 1024);
    }

    /// <summary>
    /// Builds a label from manufacturer and model, listing a repeated value only once, then falls
    /// back to the device name and finally to the given text.
    /// </summary>
    private static string DeviceLabel(HardwareDevice? device, string fallback)
    {
        if (device == null) return fallback;
        var identity = new[] { device.Manufacturer, device.Model }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var joined = string.Join(" ", identity).Trim();
        if (!string.IsNullOrWhiteSpace(joined)) return joined;
        if (!string.IsNullOrWhiteSpace(device.Name)) return device.Name;
        return fallback;
    }

    /// <summary>
    /// Builds the mainboard name from the board manufacturer and board model details. Placeholder
    /// values are removed, and the device name is used when the model is missing.
    /// </summary>
    private static string ResolveMainboardProductName(HardwareDevice? board)
    {
        if (board == null) return "Unbekanntes Mainboard";
        var manufacturer = board.Details.FirstOrDefault(x => x.Name.Equals("Board-Hersteller", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
        var model = board.Details.FirstOrDefault(x => x.Name.Equals("Board-Modell", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
        if (IsPlaceholderHardwareValue(model)) model = null;
        if (IsPlaceholderHardwareValue(manufacturer)) manufacturer = null;
        if (string.IsNullOrWhiteSpace(model) && !IsPlaceholderHardwareValue(board.Name))
            model = board.Name.Trim();
        var normalized = HardwareIdentityNormalizer.NormalizeMainboardName(manufacturer, model);
        // This fixed text for an unknown board is also what HasCompleteBenchmarkInventory tests
        // for, so both places must stay in step.
        return string.IsNullOrWhiteSpace(normalized) ? "Unbekanntes Mainboard" : normalized;
    }

    /// <summary>
    /// Classifies the machine as desktop or notebook and picks its manufacturer and model. Desktops
    /// always get the generic Custom PC identity.
    /// </summary>
    private static SystemIdentity ResolveSystemIdentity(HardwareDevice? board, IReadOnlyCollection<HardwareDevice> memory, IEnumerable<HardwareDevice> graphics)
    {
        var manufacturer = DetailValue(board, "Systemhersteller").Trim();
        var model = DetailValue(board, "Systemmodell").Trim();
        var sku = DetailValue(board, "SKU").Trim();
        var chassisType = DetailValue(board, "PC-Systemtyp").Trim();
        // Any one of four signs is enough for notebook evidence: a GPU name with "Laptop GPU",
        // SODIMM in any memory detail, one of the listed chassis codes, or the listed model
        // string.
        var mobileGraphics = graphics.Any(x => (x.Name + " " + x.Model).Contains("Laptop GPU", StringComparison.OrdinalIgnoreCase));
        var mobilePlatform = memory.SelectMany(x => x.Details).Any(x => x.Value.Contains("SODIMM", StringComparison.OrdinalIgnoreCase));
        var mobileChassis = chassisType is "2" or "8" or "9" or "10" or "14";
        var knownNotebookModel = (model + " " + sku).Contains("AN517-41", StringComparison.OrdinalIgnoreCase);
        var notebookEvidence = mobileGraphics || mobilePlatform || mobileChassis || knownNotebookModel;

        if (IsPlaceholderHardwareValue(manufacturer)) manufacturer = string.Empty;
        if (IsPlaceholderHardwareValue(model)) model = string.Empty;
        if (IsPlaceholderHardwareValue(sku)) sku = string.Empty;
        // When the system model is only a placeholder, the SKU is used as the model.
        if (string.IsNullOrWhiteSpace(model)) model = sku;
        manufacturer = HardwareIdentityNormalizer.NormalizeManufacturer(manufacturer);

        if (!notebookEvidence)
            return new SystemIdentity("Custom PC", "Custom PC", "desktop");

        var boardModel = DetailValue(board, "Board-Modell");
        // A catalog match supplies the notebook's manufacturer and model; otherwise the detail
        // values are used with "Notebook" as the default.
        var match = HardwareIdentityCatalog.FindNotebook(manufacturer, model, sku, boardModel);
        if (match != null) return new SystemIdentity(match.Manufacturer, match.Model, "notebook");

        // Manufacturer and model are joined, with a repeated value listed once; when both are
        // empty the model becomes "Notebook".
        var joined = string.Join(" ", new[] { manufacturer, model }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)).Trim();
        if (string.IsNullOrWhiteSpace(joined)) joined = "Notebook";
        return new SystemIdentity(string.IsNullOrWhiteSpace(manufacturer) ? "Notebook" : manufacturer, string.IsNullOrWhiteSpace(model) ? joined : model, "notebook");
    }

    /// <summary>
    /// Null and whitespace count as placeholders too, so callers can use this as an "is this value
    /// unusable" test.
    /// </summary>
    private static bool IsPlaceholderHardwareValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim();
        return normalized.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("System Manufacturer", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Default string", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("None", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A complete inventory needs three things: a mainboard whose name resolves, a memory device
    /// with a detail value containing "Teilenummer", and a system drive whose name does not start
    /// with "Laufwerk ".
    /// </summary>
    private static bool HasCompleteBenchmarkInventory(IReadOnlyCollection<HardwareDevice> devices)
    {
        var board = devices.FirstOrDefault(x => x.Type == HardwareDeviceType.Mainboard);
        var memory = devices.FirstOrDefault(x => x.Type == HardwareDeviceType.Memory);
        var storage = devices.FirstOrDefault(x => x.Type == HardwareDeviceType.Storage
            && x.Details.Any(d => d.Name.Equals("Systemlaufwerk", StringComparison.OrdinalIgnoreCase)
                && d.Value.Equals("Ja", StringComparison.OrdinalIgnoreCase)));
        if (board == null || ResolveMainboardProductName(board).Equals("Unbekanntes Mainboard", StringComparison.OrdinalIgnoreCase))
            return false;
        // Only the first memory device is examined; the check looks for "Teilenummer" in the
        // detail values, not in the detail names.
        if (memory == null || !memory.Details.Any(d => d.Value.Contains("Teilenummer", StringComparison.OrdinalIgnoreCase)))
            return false;
        return storage != null && !storage.Name.StartsWith("Laufwerk ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A drive counts as the system drive only when it has a "Systemlaufwerk" detail with the value
    /// "Ja", compared without regard to case.
    /// </summary>
    private static bool IsSystemStorage(HardwareDevice storage) =>
        storage.Details.Any(d => d.Name.Equals("Systemlaufwerk", StringComparison.OrdinalIgnoreCase)
            && d.Value.Equals("Ja", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decides whether a drive may be benchmarked and ranked: it must be a storage device, not look
    /// external or removable, carry a specific name, and have a writable root with enough free
    /// space.
    /// </summary>
    private static bool IsRankableInternalStorage(HardwareDevice storage)
    {
        if (storage.Type != HardwareDeviceType.Storage)
            return false;

        // All detail names and values are joined into one text so that "USB", "External" or
        // "Removable" anywhere in them excludes the drive.
        var deviceIdentity = string.Join(" ",
            storage.Details.Select(x => x.Name + " " + x.Value));
        if (deviceIdentity.Contains("USB", StringComparison.OrdinalIgnoreCase)
            || deviceIdentity.Contains("External", StringComparison.OrdinalIgnoreCase)
            || deviceIdentity.Contains("Removable", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Generic names without a maker or model are rejected, so a ranking entry always names a
        // specific drive.
        var name = storage.Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name)
            || name.StartsWith("Laufwerk ", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Volume", StringComparison.OrdinalIgnoreCase)
            || name.Contains("USB Device", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SCSI Disk Device", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SABRENT SCSI Disk Device", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ResolveStorageRoot(storage) != null;
    }

    /// <summary>
    /// Returns the root such as "D:\" for the first listed drive letter. Input "D:, E:" gives
    /// "D:\". The system drive without letters falls back to the root of the system directory.
    /// </summary>
    private static string? ResolveStorageRoot(HardwareDevice storage)
    {
        var letters = storage.Details.FirstOrDefault(x => x.Name.Equals("Laufwerksbuchstaben", StringComparison.OrdinalIgnoreCase))?.Value;
        if (string.IsNullOrWhiteSpace(letters) && IsSystemStorage(storage))
            letters = Path.GetPathRoot(Environment.SystemDirectory);
        var firstLetter = (letters ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(x => x.Length >= 2 && char.IsLetter(x[0]) && x[1] == ':');
        if (firstLetter == null) return null;

        var root = Path.GetPathRoot(firstLetter + Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
        try
        {
            // A root qualifies only with at least 3 GiB free; a DriveInfo failure is treated as
            // "no usable root".
            return new DriveInfo(root).AvailableFreeSpace >= 3L * 1024 * 1024 * 1024 ? root : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the normalized drive name and appends the size when the name does not already contain
    /// it. For example a name "X" with size "1 TB" gives "X — 1 TB"; without a size detail, the
    /// device model is used as the size text.
    /// </summary>
    private static string ResolveStorageProductName(HardwareDevice? storage)
    {
        if (storage == null) return "Unbekanntes Systemlaufwerk";
        var capacity = storage.Details.FirstOrDefault(x => x.Name.Contains("Größe", StringComparison.OrdinalIgnoreCase))?.Value ?? storage.Model;
        var model = HardwareIdentityNormalizer.NormalizeStorageName(string.IsNullOrWhiteSpace(storage.Name)
            ? DeviceLabel(storage, "Systemlaufwerk")
            : storage.Name.Trim());
        return !string.IsNullOrWhiteSpace(capacity) && !model.Contains(capacity, StringComparison.OrdinalIgnoreCase)
            ? $"{model} — {capacity}"
            : model;
    }

    /// <summary>
    /// Parses each memory detail named "Modul …" as lines of "Key: Value" pairs and returns one
    /// entry per module, with 0 for a capacity or speed that cannot be parsed.
    /// </summary>
    private static IReadOnlyList<RamModuleInfo> ResolveRamModules(IReadOnlyCollection<HardwareDevice> memory)
    {
        var modules = new List<RamModuleInfo>();
        foreach (var moduleDevice in memory.SelectMany(x => x.Details).Where(x => x.Name.StartsWith("Modul ", StringComparison.OrdinalIgnoreCase)))
        {
            // Each line is split at its first colon only, so values that contain colons stay
            // whole; lines without a colon are dropped, and a repeated key within one module makes
            // ToDictionary throw.
            var fields = moduleDevice.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(':', 2, StringSplitOptions.TrimEntries))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
            fields.TryGetValue("Slot", out var slot);
            fields.TryGetValue("Hersteller", out var rawManufacturer);
            fields.TryGetValue("Teilenummer", out var partNumber);
            fields.TryGetValue("Kapazität", out var capacity);
            fields.TryGetValue("Takt", out var speed);
            partNumber = partNumber?.Trim().ToUpperInvariant();
            var manufacturer = HardwareIdentityNormalizer.ResolveRamManufacturer(
                IsPlaceholderHardwareValue(rawManufacturer) ? null : rawManufacturer,
                partNumber);
            // Capacity is read as GB and stored in MB, for example "16 GB" gives 16384; speed is
            // rounded to whole MHz.
            var capacityMb = TryParseNumber(capacity ?? "", out var gb) ? (int)Math.Round(gb * 1024) : 0;
            var speedMhz = TryParseNumber(speed ?? "", out var mhz) ? (int)Math.Round(mhz) : 0;
            modules.Add(new RamModuleInfo(
                slot ?? moduleDevice.Name,
                string.IsNullOrWhiteSpace(manufacturer) ? "Unbekannt" : manufacturer,
                HardwareIdentityNormalizer.ResolveRamProductFamily(partNumber),
                partNumber ?? "Unbekannte Teilenummer",
                capacityMb,
                speedMhz));
        }
        return modules;
    }

    /// <summary>
    /// Joins each group's manufacturer, product family and part number, drops empty parts and the
    /// bare word "RAM", and links distinct names with " + ". Without groups it reports only the
    /// total size.
    /// </summary>
    private static string ResolveRamProductName(IReadOnlyCollection<RamModuleGroup> groups, int ramMb)
    {
        if (groups.Count == 0) return $"Unbekannte RAM-Bestückung — {ramMb / 1024.0:0.#} GB gesamt";
        var names = groups.Select(x => string.Join(" ", new[] { x.Manufacturer, x.ProductName, x.PartNumber }
            .Where(part => !string.IsNullOrWhiteSpace(part) && !part.Equals("RAM", StringComparison.OrdinalIgnoreCase))));
        return string.Join(" + ", names.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps only digits, commas and dots and turns commas into dots before parsing with the
    /// invariant culture; for example "31,9 GB" becomes 31.9.
    /// </summary>
    private static bool TryParseNumber(string text, out double value)
    {
        var number = new string(text.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray()).Replace(',', '.');
        return double.TryParse(number, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
    private static string DetailValue(HardwareDevice? device, string name) => device?.Details.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
    /// <summary>
    /// Scores are rounded and kept at 1 or more, so even a failed or near-zero measurement never
    /// gives 0.
    /// </summary>
    private static int Score(double value) => (int)Math.Clamp(Math.Round(value), 1, int.MaxValue);

    /// <summary>
    /// Returns 0 for no values; for an even count it returns the upper of the two middle values,
    /// for example the fourth of six.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.Order().ToArray();
        return ordered.Length == 0 ? 0 : ordered[ordered.Length / 2];
    }

    /// <summary>
    /// Uses the population variance. Callers always pass six samples, since Average throws on an
    /// empty list.
    /// </summary>
    private static double CoefficientOfVariation(IEnumerable<double> values)
    {
        var array = values.ToArray();
        var mean = array.Average();
        // A mean of zero or less counts as maximal variation, which pushes stability toward its
        // floor.
        if (mean <= 0) return 1;
        var variance = array.Sum(x => Math.Pow(x - mean, 2)) / array.Length;
        return Math.Sqrt(variance) / mean;
    }

    /// <summary>
    /// Derives a per-machine ID from the Windows MachineGuid, or from the machine name when it
    /// cannot be read. Hashing with a fixed prefix means the raw value is never sent.
    /// </summary>
    private static string GetInstallationId()
    {
        using var key = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid")?.ToString();
        if (string.IsNullOrWhiteSpace(machineGuid)) machineGuid = Environment.MachineName;
        // SHA-256 yields 32 bytes, so the ID is always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Zalberio-PC-2|" + machineGuid))).ToLowerInvariant();
    }

    private sealed record RamModuleInfo(string Slot, string Manufacturer, string ProductName, string PartNumber, int CapacityMb, int SpeedMhz);
    /// <summary>
    /// One group of identical modules; the Count field holds how many identical sticks the group
    /// contains.
    /// </summary>
    private sealed record RamModuleGroup(string Manufacturer, string ProductName, string PartNumber, int CapacityMb, int SpeedMhz, int Count);
    private sealed record SystemIdentity(string Manufacturer, string Model, string Kind)
    {
        /// <summary>
        /// Manufacturer and model are joined, and a repeated value is listed once.
        /// </summary>
        public string DisplayName => string.Join(" ", new[] { Manufacturer, Model }
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)).Trim();
    }
    /// <summary>
    /// Per-suite RAM figures in MiB/s and million random reads per second; these records are also
    /// serialized into the RAM samples of the metrics.
    /// </summary>
    private sealed record RamSuiteMeasurement(double CopyMiBs, double WriteMiBs, double ReadMiBs, double RandomAccessMops, double CompositeMiBs, bool Verified);
    /// <summary>
    /// Pairs one measured drive with its display name, root path, raw measurement and derived
    /// score, so the primary drive can be chosen after all drives have run.
    /// </summary>
    private sealed record StorageComponentMeasurement(HardwareDevice Device, string Name, string Root, StorageMeasurement Measurement, int Score);
}
