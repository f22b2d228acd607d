using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics;
using RenlaTo.Services.Diagnostics.Common;
using RenlaTo.Services.Diagnostics.Drives;
using RenlaTo.Services.Diagnostics.Gpu;
using RenlaTo.Services.Diagnostics.Memory;
using RenlaTo.Services.Diagnostics.Network;
using RenlaTo.Services.Localization;
using RenlaTo.Views;

namespace RenlaTo.ViewModels;

/// <summary>
/// Logs, command states, the RAM plan and block maps, the GPU setup and result, the child
/// view-model handlers and the report publishing of the diagnostics page.
/// </summary>
public sealed partial class DiagnosticsViewModel : BaseViewModel
{
    private void RaiseCommandStates()
    {
        _backToOverviewCommand.RaiseCanExecuteChanged();
        _startCpuTestCommand.RaiseCanExecuteChanged();
        _startAllCpuTestsCommand.RaiseCanExecuteChanged();
        _stopCpuTestCommand.RaiseCanExecuteChanged();
        _startRamTestCommand.RaiseCanExecuteChanged();
        _stopRamTestCommand.RaiseCanExecuteChanged();
        _startMainboardDiagnosticCommand.RaiseCanExecuteChanged();
        _stopMainboardDiagnosticCommand.RaiseCanExecuteChanged();
    }

    private void AddLog(string level, string message, string foreground) => AddLogEntry(LogEntries, level, message, foreground);

    private void AddRamLog(string level, string message, string foreground) => AddLogEntry(RamLogEntries, level, message, foreground);

    /// <summary>
    /// Newest entry first; the oldest ones drop off past MaximumLogEntries.
    /// </summary>
    private static void AddLogEntry(ObservableCollection<StressTestLogEntry> log, string level, string message, string foreground)
    {
        log.Insert(0, new StressTestLogEntry(DateTime.Now, level, message, foreground));
        while (log.Count > MaximumLogEntries)
        {
            log.RemoveAt(log.Count - 1);
        }
    }

    /// <summary>
    /// The test classes' names are matched by the report hub and the Mandelbrot preview, so they
    /// stay unlocalized.
    /// </summary>
    private void RebuildCpuStressTests()
    {
        CpuStressTests.Clear();
        CpuStressTests.Add(new CpuStressTestOption("Floating Point", "FPU · Gleitkomma", "Sinus-, Kosinus- und Wurzelreihen; jede Prüfsumme wird mit dem ersten Durchlauf verglichen.", "M6,26 L26,6 M6,9 L14,9 M10,5 L10,13 M18,23 L26,23", "#17D8FF", () => new FloatingPointStressTest()));
        CpuStressTests.Add(new CpuStressTestOption("Integer", "ALU · Ganzzahl", "Xorshift-Folgen und Ganzzahlarithmetik mit Prüfsumme je Durchlauf.", "M11,4 L9,28 M23,4 L21,28 M4,11 L28,11 M4,21 L28,21", "#25E0A5", () => new IntegerStressTest()));
        CpuStressTests.Add(new CpuStressTestOption("Matrix", "SIMD · Matrizen", "Multiplikation von 96 × 96-Matrizen; die Spur jedes Ergebnisses wird verglichen.", "M4,4 L12,4 L12,12 L4,12 Z M20,4 L28,4 L28,12 L20,12 Z M4,20 L12,20 L12,28 L4,28 Z M20,20 L28,20 L28,28 L20,28 Z", "#8C5CFF", () => new MatrixStressTest()));
        CpuStressTests.Add(new CpuStressTestOption("Memory Cache", "Cache · Speicherzugriffe", "8 MB Muster je Thread schreiben und in großen Sprüngen über die Cache-Zeilen zurücklesen.", "M4,9 L28,9 L28,23 L4,23 Z M8,13 L12,13 L12,19 L8,19 Z M14,13 L18,13 L18,19 L14,19 Z M20,13 L24,13 L24,19 L20,19 Z M8,23 L8,27 M16,23 L16,27 M24,23 L24,27", "#FFBD45", () => new MemoryCacheStressTest()));
        CpuStressTests.Add(new CpuStressTestOption("Mandelbrot", "Fraktal · Live-Ansicht", "Fluchtiterationen über ein Mandelbrot-Raster, dazu eine Live-Vorschau des Fraktals.", "M16,4 A12,12 0 1 1 15.99,4 Z M16,10 A6,6 0 1 1 15.99,10 Z", "#FF4D78", () => new MandelbrotStressTest()));
        CpuStressTests.Add(new CpuStressTestOption("Mixed", "Kombiniert", "Gleitkomma-, Ganzzahl- und Speicherlast abwechselnd in einer Schleife.", DefaultCpuIconPathData, "#7F93B6", () => new MixedStressTest()));
    }

    private void InitializeRamVisualBlocks() => FillBlocks(RamVisualBlocks);

    private void InitializeRamPhysicalBlocks() => FillBlocks(RamPhysicalBlocks);

    private static void FillBlocks(ObservableCollection<RamVisualBlock> blocks)
    {
        blocks.Clear();
        for (int index = 0; index < RamVisualBlockCount; index++)
        {
            blocks.Add(new RamVisualBlock(index));
        }
    }

    /// <summary>
    /// Reads the planned test area and the physical memory, sets the plan texts and colours the
    /// physical blocks in proportion: used, then planned, then free.
    /// </summary>
    private void UpdateRamPlan()
    {
        long planned = Math.Max(0, _ramTestService.EstimateTestSizeBytes(SelectedRamTestMode));
        long available = _ramTestService.GetAvailablePhysicalMemoryBytes();
        long total = _ramTestService.GetTotalPhysicalMemoryBytes();
        long used = Math.Max(0, total - available);
        RamPlannedSizeText = planned > 0 ? FormatBytes(planned) : "Nicht genug freier RAM";
        RamAvailableMemoryText = FormatBytes(available);
        RamAvailablePercentText = total > 0 ? $"{available * 100.0 / total:0}%" : "-";
        RamTotalPhysicalMemoryText = FormatBytes(total);
        RamUsedMemoryText = FormatBytes(used);
        RamInstalledMemoryText = total > 0 ? $"Eingebauter RAM: {FormatBytes(total)}" : "Eingebauter RAM: nicht lesbar";
        RamPhysicalMemorySummary = total > 0
            ? $"{FormatBytes(used)} belegt, {FormatBytes(planned)} für den Test geplant, {FormatBytes(Math.Max(0, available - planned))} bleiben frei."
            : "Physischer Arbeitsspeicher konnte nicht gelesen werden.";

        int count = RamPhysicalBlocks.Count;
        int usedBlocks = total > 0 ? (int)Math.Round((double)used / total * count) : 0;
        int plannedBlocks = total > 0 ? (int)Math.Round((double)planned / total * count) : 0;
        for (int index = 0; index < count; index++)
        {
            if (index < usedBlocks) RamPhysicalBlocks[index].SetReserved();
            else if (index < usedBlocks + plannedBlocks) RamPhysicalBlocks[index].SetPlanned();
            else RamPhysicalBlocks[index].SetFree();
        }
    }

    private void UpdateRamVisualization(double progressPercent, string phase, long errorCount)
    {
        int count = RamVisualBlocks.Count;
        int completed = (int)Math.Clamp(Math.Floor(progressPercent * count / 100), 0, count);
        for (int index = 0; index < count; index++)
        {
            if (index < completed) RamVisualBlocks[index].SetCompleted();
            else if (index == completed && errorCount > 0) RamVisualBlocks[index].SetError();
            else if (index == completed) RamVisualBlocks[index].SetActive();
            else RamVisualBlocks[index].SetPending();
        }

        RamVisualStatusText = completed >= count
            ? $"{phase}: alle {count} Abschnitte geprüft."
            : $"{phase}: Abschnitt {completed + 1} von {count}{(errorCount > 0 ? $", {errorCount:N0} Fehler" : string.Empty)}.";
    }

    /// <summary>
    /// Each error marks the block its offset falls into within the tested area.
    /// </summary>
    private void MarkRamErrorBlocks(IReadOnlyList<RamTestError> errors, long testedBytes)
    {
        int count = RamVisualBlocks.Count;
        if (testedBytes <= 0 || count == 0)
        {
            return;
        }

        foreach (var error in errors)
        {
            RamVisualBlocks[(int)Math.Clamp(error.Offset * count / testedBytes, 0, count - 1)].SetError();
        }
    }

    private static string FormatBytes(long bytes) => RamStabilityTestService.FormatBytes(bytes);

    private static string BuildCpuDisplayName(HardwareDevice cpu)
    {
        string cores = DetailText(cpu, "Kerne");
        string threads = DetailText(cpu, "Threads");
        return cores == "n. v." || threads == "n. v." ? cpu.Name : $"{cpu.Name} ({cores} Kerne / {threads} Threads)";
    }

    private void ApplyGpuHardwareDevice(HardwareDevice? gpu)
    {
        GpuHardwareVramText = DetailText(gpu, "VRAM");
        GpuHardwareDriverText = DetailText(gpu, "Treiber");
        GpuHardwareBiosText = DetailText(gpu, "BIOS");
        string bus = DetailText(gpu, "Bus", "PCIe");
        GpuHardwareBusText = bus == "n. v." && DetailText(gpu, "PNP-ID").StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) ? "PCI Express" : bus;
        GpuHardwareDirectXText = DetailText(gpu, "DirectX");
    }

    /// <summary>
    /// The first non-empty detail whose name contains one of the names, or "n. v.".
    /// </summary>
    private static string DetailText(HardwareDevice? device, params string[] names) =>
        device?.Details.FirstOrDefault(detail => !string.IsNullOrWhiteSpace(detail.Value) && names.Any(name => detail.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))?.Value ?? "n. v.";

    private void InitializeGpuResolutionOptions()
    {
        GpuResolutionOptions.Clear();
        GpuResolutionOptions.Add(new GpuResolutionOption("1280 x 720 (HD)", 1280, 720));
        GpuResolutionOptions.Add(new GpuResolutionOption("1920 x 1080 (Full HD)", 1920, 1080));
        GpuResolutionOptions.Add(new GpuResolutionOption("2560 x 1440 (WQHD)", 2560, 1440));
        GpuResolutionOptions.Add(new GpuResolutionOption("3840 x 2160 (4K UHD)", 3840, 2160));
        GpuResolutionOptions.Add(new GpuResolutionOption("Randloses Vollbild", (int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight, isFullscreen: true));
        GpuResolutionOptions.Add(new GpuResolutionOption("Benutzerdefiniert", 0, 0, isCustom: true));
        GpuCustomWidth = 1920;
        GpuCustomHeight = 1080;
        SelectedGpuResolutionOption = GpuResolutionOptions[1];
    }

    private static int ClampGpuWidth(int width) => Math.Clamp(width, 800, 7680);

    private static int ClampGpuHeight(int height) => Math.Clamp(height, 600, 4320);

    private IReadOnlyList<string> BuildGpuModuleNames() => BuildGpuTestSettings().EnabledModuleNames;

    public GpuTestSettings BuildGpuTestSettings()
    {
        GpuResolutionOption? option = SelectedGpuResolutionOption;
        bool custom = option?.IsCustom == true;
        return new GpuTestSettings
        {
            Width = custom ? GpuCustomWidth : option?.Width ?? 1920,
            Height = custom ? GpuCustomHeight : option?.Height ?? 1080,
            IsFullscreen = option?.IsFullscreen == true,
            Mode = SelectedGpuTestMode,
            RenderingTestEnabled = GpuRenderingTestEnabled,
            FractalTestEnabled = GpuFractalTestEnabled,
            VramTestEnabled = GpuVramTestEnabled,
            ComputeTestEnabled = GpuComputeTestEnabled,
            CoolingTestEnabled = GpuCoolingTestEnabled,
            PcieTestEnabled = GpuPcieTestEnabled,
            AutoAbortOnCriticalTemperature = GpuAutoAbortOnCriticalTemperature,
            AdaptiveSafetyControlEnabled = GpuAdaptiveSafetyControlEnabled
        };
    }

    /// <summary>
    /// Shows the finished GPU test on the page and adds it to the report hub; the view opens the
    /// GPU summary window itself.
    /// </summary>
    public void ApplyGpuDiagnosticResult(GpuDiagnosticResult result)
    {
        GpuResultStatusText = result.StatusText;
        GpuResultSummary = result.Summary;
        GpuResultForeground = result.Status switch
        {
            GpuDiagnosticStatus.Ok => "#25E0A5",
            GpuDiagnosticStatus.Warning or GpuDiagnosticStatus.Aborted => "#FFBD45",
            GpuDiagnosticStatus.Critical => "#FF4D78",
            _ => "#17D8FF"
        };
        GpuResultGpuName = result.GpuName;
        GpuResultResolution = result.ResolutionText;
        GpuResultMode = result.ModeText;
        GpuResultFps = $"Ø {result.AverageFps:0} | Min {result.MinimumFps:0} | Max {result.MaximumFps:0}";
        GpuResultFrametime = $"Ø {result.AverageFrameTimeMs:0.0} ms | Max {result.MaximumFrameTimeMs:0.0} ms";
        GpuResultTemperature = $"GPU {FormatTemperature(result.MaximumGpuTemperature)} | Hotspot {FormatTemperature(result.MaximumHotspotTemperature)} | VRAM {FormatTemperature(result.MaximumVramTemperature)}";
        GpuResultVram = result.MaximumVramUsageMb is null ? "n. v." : $"{result.MaximumVramUsageMb.Value:N0} MB";
        GpuResultErrors = $"VRAM {result.VramErrors:N0} | Compute {result.ComputeErrors:N0}";
        GpuResultPcie = result.UploadBandwidthMbPerSecond > 0d || result.DownloadBandwidthMbPerSecond > 0d
            ? $"Upload {result.UploadBandwidthMbPerSecond:N0} MB/s | Download {result.DownloadBandwidthMbPerSecond:N0} MB/s"
            : "n. v.";
        GpuResultFan = result.FanBehavior;
        GpuResultSafety = BuildGpuSafetyResultText(result);
        GpuResultDuration = result.Duration.ToString(@"hh\:mm\:ss");
        GpuLogEntries.Clear();
        foreach (var entry in result.LogEntries)
        {
            GpuLogEntries.Add(entry);
        }

        PublishDiagnosticReport(BuildGpuDiagnosticAreaResult(result), false);
    }

    private static string BuildGpuSafetyResultText(GpuDiagnosticResult result)
    {
        var parts = new List<string>();
        if (result.WatchdogInterventions > 0) parts.Add($"{result.WatchdogInterventions:N0} Watchdog-Eingriffe");
        if (result.FanSafetyOverrides > 0) parts.Add($"{result.FanSafetyOverrides:N0} Lüfter-Schutzeingriffe");
        if (result.SafetyShutdowns > 0) parts.Add($"{result.SafetyShutdowns:N0} Schutzstopps");
        if (result.DeviceLostEvents > 0) parts.Add($"{result.DeviceLostEvents:N0} Device-Lost");
        if (result.TdrDetected) parts.Add("TDR erkannt");
        if (result.ThermalThrottlingDetected) parts.Add("thermische Drosselung");
        if (result.GpuLoadThrottlingWasActive) parts.Add("Lastdrosselung durch die Sicherheitssteuerung");
        return parts.Count == 0 ? "Keine Schutzeingriffe" : string.Join(", ", parts);
    }

    private static string FormatTemperature(double? celsius) => celsius is null ? "n. v." : $"{celsius.Value:0.#} °C";

    private static string BuildTechnicalDetails(IEnumerable<DiagnosticMetric> metrics) =>
        string.Join(Environment.NewLine, metrics.Select(metric => $"{metric.Name}: {metric.Value}"));

    private static DiagnosticLogEntry MapGpuLogEntry(GpuDiagnosticLogEntry entry) =>
        new() { Timestamp = entry.Timestamp, Category = entry.Type, Message = entry.Message, Status = MapGpuStatus(entry.Status) };

    private static DiagnosticLogEntry MapDriveLogEntry(DriveDiagnosticLogEntry entry) =>
        new() { Timestamp = entry.Timestamp, Category = entry.Type, Message = entry.Message, Status = MapDriveStatus(entry.Status) };

    private static DiagnosticLogEntry MapNetworkLogEntry(NetworkDiagnosticLogEntry entry) =>
        new() { Timestamp = entry.Timestamp, Category = entry.Type, Message = entry.Message, Status = MapNetworkStatus(entry.Status) };

    /// <summary>
    /// Like MapDriveStatus: one to one by name, Info and NichtBewertbar are not fully assessable.
    /// </summary>
    private static DiagnosticResultStatus MapNetworkStatus(NetworkDiagnosticStatus status) => status switch
    {
        NetworkDiagnosticStatus.Bestanden => DiagnosticResultStatus.Bestanden,
        NetworkDiagnosticStatus.Warnung => DiagnosticResultStatus.Warnung,
        NetworkDiagnosticStatus.Kritisch => DiagnosticResultStatus.Kritisch,
        NetworkDiagnosticStatus.Abgebrochen => DiagnosticResultStatus.Abgebrochen,
        _ => DiagnosticResultStatus.NichtVollstaendigBewertbar
    };

    private static DiagnosticResultStatus MapNetworkMetricStatus(NetworkMetricValue metric) => metric.Status switch
    {
        "Bestanden" => DiagnosticResultStatus.Bestanden,
        "Warnung" => DiagnosticResultStatus.Warnung,
        "Kritisch" => DiagnosticResultStatus.Kritisch,
        "Abgebrochen" => DiagnosticResultStatus.Abgebrochen,
        _ => DiagnosticResultStatus.NichtVollstaendigBewertbar
    };

    /// <summary>
    /// The first number of an "x / y" metric, e.g. 2 for "2 / 3"; 0 when the metric is missing.
    /// </summary>
    private static int ParseCoverageCompleted(IReadOnlyList<NetworkMetricValue> metrics, string metricName)
    {
        string? value = metrics.FirstOrDefault(metric => string.Equals(metric.Name, metricName, StringComparison.OrdinalIgnoreCase))?.Value;
        string completed = (value ?? string.Empty).Split('/')[0].Replace(".", string.Empty, StringComparison.Ordinal).Replace(",", string.Empty, StringComparison.Ordinal).Trim();
        return int.TryParse(completed, out int count) ? count : 0;
    }

    /// <summary>
    /// Every result goes to the report hub; with showSummary the stored (merged) result also opens
    /// in the summary window.
    /// </summary>
    private void PublishDiagnosticReport(DiagnosticAreaResult result, bool showSummary)
    {
        var stored = DiagnosticReportHub.Add(result);
        if (!showSummary)
        {
            return;
        }

        try
        {
            var window = new AdditionalDiagnosticSummaryWindow(stored)
            {
                Owner = Application.Current?.MainWindow
            };
            window.Show();
            window.Activate();
        }
        catch (Exception exception)
        {
            AddLog("Warnung", "Berichtfenster konnte nicht geöffnet werden: " + exception.Message, "#FFBD45");
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.IsUltimateUnlocked))
        {
            OnPropertyChanged(nameof(IsUltimateUnlocked));
            OnPropertyChanged(nameof(ProductCode));
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        DisplayName = LocalizationManager.Text("Nav.Diagnostics");
        if (_lastMainboardSnapshot is not null)
        {
            ApplyMainboardSnapshot(_lastMainboardSnapshot);
        }

        OnPropertyChanged(nameof(StressStatusText));
        OnPropertyChanged(nameof(MainboardDurationDisplayText));
        OnPropertyChanged(nameof(MainboardRemainingTimeDisplayText));
    }

    private void OnDriveDiagnosticsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DriveDiagnosticsViewModel.IsDriveTestRunning)) RaiseCommandStates();
    }

    private void OnNetworkDiagnosticsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NetworkDiagnosticsViewModel.IsNetworkTestRunning)) RaiseCommandStates();
    }

    private void OnAdditionalDiagnosticsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AdditionalDiagnosticsViewModel.IsDiagnosticRunning)) RaiseCommandStates();
    }

    private void OnDriveDiagnosticCompleted(object? sender, DriveDiagnosticResult result) =>
        PublishDiagnosticReport(BuildDriveDiagnosticAreaResult(result), false);

    private void OnNetworkDiagnosticCompleted(object? sender, NetworkDiagnosticResult result) =>
        PublishDiagnosticReport(BuildNetworkDiagnosticAreaResult(result), false);
}
