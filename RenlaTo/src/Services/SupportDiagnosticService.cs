/*
 * Gathers hardware devices and sensor readings from the injected detection and monitoring
 * services, adds operating system, physical memory and volume data read directly from the system,
 * and renders it all as a plain-text report that is saved under local application data.
 * CreateReportAsync fixes the order: detection runs first because the sensor query takes the
 * detected device list, then the text is built, then saved. Failures in either service are
 * swallowed and become empty lists, so a report is still produced with "Not available" sections.
 * Device details are copied only by fixed German detail names mapped to English labels, and
 * details or memory-module lines matching a sensitive term are dropped.
 */
using System.Runtime.InteropServices;
using System.Text;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Services;

/// <summary>
/// Creates a compact, non-personal diagnostic report for support tickets.
/// </summary>
public sealed class SupportDiagnosticService
{
    /// <summary>
    /// Printed in the report header. Being internal, it is also readable elsewhere in the assembly.
    /// </summary>
    internal const string VersionText = "2026 Build 1.1.58_2109";

    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly ISensorMonitoringService _sensorMonitoringService;

    public SupportDiagnosticService(
        IHardwareDetectionService hardwareDetectionService,
        ISensorMonitoringService sensorMonitoringService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _sensorMonitoringService = sensorMonitoringService;
    }

    /// <summary>
    /// All three text inputs default to empty, which SafeValue prints as "Not available". One
    /// timestamp is taken first and reused for the Generated line and the file name, so the two
    /// always match. Cancellation during detection or sensor reading is caught like any other
    /// failure and yields empty lists, so only the final file write can surface it as an exception.
    /// </summary>
    public async Task<SupportDiagnosticReport> CreateReportAsync(
        string supportId = "",
        string reason = "",
        string contactEmail = "",
        CancellationToken cancellationToken = default)
    {
        var generatedAt = DateTime.Now;
        var devices = await TryDetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        var readings = await TryReadSensorsAsync(devices, cancellationToken).ConfigureAwait(false);
        var reportText = BuildReport(generatedAt, devices, readings, supportId, reason, contactEmail);
        var filePath = await SaveReportAsync(generatedAt, reportText, cancellationToken).ConfigureAwait(false);

        return new SupportDiagnosticReport
        {
            GeneratedAt = generatedAt,
            ReportText = reportText,
            FilePath = filePath
        };
    }

    private static async Task<string> SaveReportAsync(
        DateTime generatedAt,
        string reportText,
        CancellationToken cancellationToken)
    {
        // The target is LocalApplicationData\RenlaTo\SupportReports. CreateDirectory does nothing
        // when the folder already exists, so repeated reports need no check.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenlaTo",
            "SupportReports");

        Directory.CreateDirectory(folder);

        // The stamp has one-second precision. Two reports generated within the same second get the
        // same name, and the later write replaces the earlier file.
        var fileName = $"Zalberio_SupportReport_{generatedAt:yyyyMMdd_HHmmss}.txt";
        var filePath = Path.Combine(folder, fileName);

        // UTF8Encoding(false) writes the text without a byte-order mark.
        await File.WriteAllTextAsync(filePath, reportText, new UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);

        return filePath;
    }

    /// <summary>
    /// Any exception, cancellation included, becomes an empty device list. Every device section
    /// then prints "Not available" instead of failing the whole report.
    /// </summary>
    private async Task<IReadOnlyList<HardwareDevice>> TryDetectDevicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _hardwareDetectionService.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return Array.Empty<HardwareDevice>();
        }
    }

    /// <summary>
    /// Receives the detected list even when it is empty. A failure here likewise yields no readings
    /// rather than an exception.
    /// </summary>
    private async Task<IReadOnlyList<SensorReading>> TryReadSensorsAsync(
        IReadOnlyList<HardwareDevice> devices,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _sensorMonitoringService.GetLatestReadingsAsync(devices, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return Array.Empty<SensorReading>();
        }
    }

    /// <summary>
    /// The free-text fields come first, then the sections in a fixed order. Each Append method
    /// writes a "[Title]" line and ends with a blank line, which keeps the sections separated.
    /// </summary>
    private static string BuildReport(
        DateTime generatedAt,
        IReadOnlyList<HardwareDevice> devices,
        IReadOnlyList<SensorReading> readings,
        string supportId,
        string reason,
        string contactEmail)
    {
        var builder = new StringBuilder();

        builder.AppendLine("RenlaTo - Support Diagnostic Report");
        builder.AppendLine("==========================================");
        builder.AppendLine("This report contains technical system information only. No personal files, passwords or product keys are included.");
        builder.AppendLine();
        builder.AppendLine($"Version: {VersionText}");
        builder.AppendLine($"Generated: {generatedAt:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Support ID: {SafeValue(supportId)}");
        builder.AppendLine($"Contact email: {SafeValue(contactEmail)}");
        builder.AppendLine("Issue:");
        builder.AppendLine(SafeValue(reason));
        builder.AppendLine();

        AppendOperatingSystem(builder);
        AppendCpu(builder, devices);
        AppendMemory(builder, devices);
        AppendMainboard(builder, devices);
        AppendGpu(builder, devices);
        AppendDrives(builder, devices);
        AppendVolumes(builder);
        AppendNetwork(builder, devices);
        AppendSensors(builder, readings);

        return builder.ToString();
    }

    private static void AppendOperatingSystem(StringBuilder builder)
    {
        AppendSection(builder, "Operating System");
        AppendValue(builder, "Windows", RuntimeInformation.OSDescription);
        AppendValue(builder, "Version", Environment.OSVersion.VersionString);
        AppendValue(builder, "Architecture", RuntimeInformation.OSArchitecture.ToString());
        AppendValue(builder, "Process architecture", RuntimeInformation.ProcessArchitecture.ToString());
        AppendValue(builder, "64-bit OS", Environment.Is64BitOperatingSystem ? "Yes" : "No");
        builder.AppendLine();
    }

    private static void AppendCpu(StringBuilder builder, IReadOnlyList<HardwareDevice> devices)
    {
        AppendSection(builder, "CPU");
        // One block is written per CPU device. Details a device lacks are skipped silently, so a
        // block may hold only the name, manufacturer and model lines.
        foreach (var device in devices.Where(device => device.Type == HardwareDeviceType.Cpu))
        {
            AppendDeviceHeader(builder, device);
            AppendSafeDetail(builder, device, "Kerne", "Physical cores");
            AppendSafeDetail(builder, device, "Threads", "Logical cores");
            AppendSafeDetail(builder, device, "Aktueller Takt", "Current clock");
            AppendSafeDetail(builder, device, "Max. Takt", "Maximum clock");
            AppendSafeDetail(builder, device, "Architektur", "Architecture");
        }

        // "Not available" is printed only when no CPU device exists at all, not when individual
        // details are missing.
        AppendNoneIfMissing(builder, devices.Any(device => device.Type == HardwareDeviceType.Cpu));
        builder.AppendLine();
    }

    private static void AppendMemory(StringBuilder builder, IReadOnlyList<HardwareDevice> devices)
    {
        AppendSection(builder, "Memory");

        // Physical memory is read from the Windows API, independent of the device list. Used is
        // derived as total minus available.
        if (TryGetMemoryStatus(out var memoryStatus))
        {
            AppendValue(builder, "Total", FormatBytes(memoryStatus.TotalPhys));
            AppendValue(builder, "Used", FormatBytes(memoryStatus.TotalPhys - memoryStatus.AvailPhys));
            AppendValue(builder, "Free", FormatBytes(memoryStatus.AvailPhys));
        }

        foreach (var device in devices.Where(device => device.Type == HardwareDeviceType.Memory))
        {
            AppendDeviceHeader(builder, device);
            AppendSafeDetail(builder, device, "Module", "Modules");
            AppendSafeDetail(builder, device, "Gesamtgröße", "Detected total");
            AppendSafeDetail(builder, device, "Bestückung", "Configuration");
            AppendSafeDetail(builder, device, "Speichertyp", "Memory type");
            AppendSafeDetail(builder, device, "Hersteller", "Manufacturer");

            // Per-module entries are found by the case-insensitive prefix "Modul " with a trailing
            // space. That space keeps the summary detail named "Module" out of this loop, while
            // every slot entry is listed and filtered line by line.
            foreach (var module in device.Details.Where(detail => detail.Name.StartsWith("Modul ", StringComparison.OrdinalIgnoreCase)))
            {
                AppendValue(builder, module.Name, FilterMemoryModuleDetail(module.Value));
            }
        }

        // memoryStatus is assigned by the out parameter even when the call fails. The section
        // counts as filled if a memory device exists or the API reported a nonzero total.
        AppendNoneIfMissing(builder, devices.Any(device => device.Type == HardwareDeviceType.Memory) || memoryStatus.TotalPhys > 0);
        builder.AppendLine();
    }

    private static void AppendMainboard(StringBuilder builder, IReadOnlyList<HardwareDevice> devices)
    {
        AppendSection(builder, "Mainboard");
        foreach (var device in devices.Where(device => device.Type == HardwareDeviceType.Mainboard))
        {
            AppendDeviceHeader(builder, device);
            AppendSafeDetail(builder, device, "Board-Hersteller", "Board manufacturer");
            AppendSafeDetail(builder, device, "Board-Modell", "Board model");
            AppendSafeDetail(builder, device, "Board-Version", "Board version");
            AppendSafeDetail(builder, device, "BIOS-Hersteller", "BIOS manufacturer");
            AppendSafeDetail(builder, device, "BIOS-Version", "BIOS version");
            AppendSafeDetail(builder, device, "BIOS-Datum", "BIOS date");
            AppendSafeDetail(builder, device, "Bootstatus", "Boot mode/status");
        }

        AppendNoneIfMissing(builder, devices.Any(device => device.Type == HardwareDeviceType.Mainboard));
        builder.AppendLine();
    }

    private static void AppendGpu(StringBuilder builder, IReadOnlyList<HardwareDevice> devices)
    {
        AppendSection(builder, "GPU");
        foreach (var device in devices.Where(device => device.Type == HardwareDeviceType.Gpu))
        {
            AppendDeviceHeader(builder, device);
            AppendSafeDetail(builder, device, "Videoprozessor", "Video processor");
            AppendSafeDetail(builder, device, "VRAM", "VRAM");
            AppendSafeDetail(builder, device, "Treiber", "Driver version");
            AppendSafeDetail(builder, device, "Treiberdatum", "Driver date");
            AppendSafeDetail(builder, device, "Farbtiefe", "Color depth");
            AppendSafeDetail(builder, device, "Bildwiederholrate", "Refresh rate");
            AppendSafeDetail(builder, device, "Status", "Status");
        }

        AppendNoneIfMissing(builder, devices.Any(device => device.Type == HardwareDeviceType.Gpu));
        builder.AppendLine();
    }

    private static void AppendDrives(StringBuilder builder, IReadOnlyList<HardwareDevice> devices)
    {
        AppendSection(builder, "Drives");
        foreach (var device in devices.Where(device => device.Type == HardwareDeviceType.Storage))
        {
            AppendDeviceHeader(builder, device);
            AppendSafeDetail(builder, device, "Schnittstelle", "Interface");
            AppendSafeDetail(builder, device, "Medientyp", "Media type");
            AppendSafeDetail(builder, device, "Größe", "Size");
            AppendSafeDetail(builder, device, "Partitionen", "Partitions");
            AppendSafeDetail(builder, device, "Status", "Health/status");
        }

        AppendNoneIfMissing(builder, devices.Any(device => device.Type == HardwareDeviceType.Storage));
        builder.AppendLine();
    }

    private static void AppendVolumes(StringBuilder builder)
    {
        AppendSection(builder, "Partitions / Volumes");
        var hasAny = false;
        // Reads volumes straight from the system rather than from detected devices. Drives that
        // report not ready, such as an optical drive without media, are skipped, because their
        // size properties cannot be read.
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
        {
            hasAny = true;
            AppendValue(builder, "Volume", drive.Name);
            AppendValue(builder, "File system", SafeValue(drive.DriveFormat));
            AppendValue(builder, "Total size", FormatBytes(drive.TotalSize));
            AppendValue(builder, "Free space", FormatBytes(drive.AvailableFreeSpace));
            // This blank line separates volumes, so the last volume is followed by two blank
            // lines.
            builder.AppendLine();
        }

        AppendNoneIfMissing(builder, hasAny);
        builder.AppendLine();
    }

    private static void AppendNetwork(StringBuilder builder, IReadOnlyList<HardwareDevice> devices)
    {
        AppendSection(builder, "Network");
        foreach (var device in devices.Where(device => device.Type == HardwareDeviceType.Network))
        {
            AppendDeviceHeader(builder, device);
            AppendSafeDetail(builder, device, "Verbindung", "Connection");
            AppendSafeDetail(builder, device, "Adaptertyp", "Connection type");
            AppendSafeDetail(builder, device, "Link-Speed", "Link speed");
            AppendSafeDetail(builder, device, "Verbindungsstatus", "Connection status");
        }

        AppendNoneIfMissing(builder, devices.Any(device => device.Type == HardwareDeviceType.Network));
        builder.AppendLine();
    }

    private static void AppendSensors(StringBuilder builder, IReadOnlyList<SensorReading> readings)
    {
        AppendSection(builder, "Sensors");
        // Only these six sensor kinds are listed, sorted by device name and then sensor name. At
        // most 80 lines are written.
        foreach (var reading in readings.Where(reading => reading.Kind is SensorKind.Load or SensorKind.Temperature or SensorKind.MemoryUsage or SensorKind.StorageUsage or SensorKind.Throughput or SensorKind.FanSpeed)
                                         .OrderBy(reading => reading.DeviceName)
                                         .ThenBy(reading => reading.SensorName)
                                         .Take(80))
        {
            AppendValue(builder, $"{reading.DeviceName} / {reading.SensorName}", reading.DisplayValue);
        }

        // The test uses the unfiltered count. If readings exist but none has a listed kind, the
        // section stays empty with no "Not available" line.
        AppendNoneIfMissing(builder, readings.Count > 0);
        builder.AppendLine();
    }

    private static void AppendDeviceHeader(StringBuilder builder, HardwareDevice device)
    {
        AppendValue(builder, "Name", SafeValue(device.Name));
        AppendValue(builder, "Manufacturer", SafeValue(device.Manufacturer));
        AppendValue(builder, "Model", SafeValue(device.Model));
    }

    /// <summary>
    /// Takes the first detail whose name equals detailName, ignoring case. A missing detail prints
    /// nothing, not "Not available". The sensitivity test checks the detail's name, so a requested
    /// name that contains a sensitive term is still suppressed.
    /// </summary>
    private static void AppendSafeDetail(StringBuilder builder, HardwareDevice device, string detailName, string reportName)
    {
        var detail = device.Details.FirstOrDefault(item => item.Name.Equals(detailName, StringComparison.OrdinalIgnoreCase));
        if (detail is null || IsSensitiveDetail(detail.Name))
        {
            return;
        }

        AppendValue(builder, reportName, detail.Value);
    }

    /// <summary>
    /// Terms are matched as case-insensitive substrings anywhere in a name, so short terms catch
    /// more than their word. For example, "mac" also drops a detail named "Machine type", and
    /// "user" drops any name containing those letters.
    /// </summary>
    private static readonly string[] SensitiveDetailTerms =
    [
        "serial",
        "serien",
        "processor id",
        "pnp",
        "device id",
        "mac",
        "guid",
        "produkt",
        "product key",
        "license",
        "lizenz",
        "benutzer",
        "user",
        "domain",
        "domäne",
        "sku"
    ];

    private static bool IsSensitiveDetail(string detailName)
    {
        return SensitiveDetailTerms.Any(term => detailName.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits on both Windows and Unix newlines, trims each line and drops empty ones. Lines with a
    /// sensitive term or "Teilenummer" are removed and the rest are joined with "; ". For example,
    /// "8 GB", "Seriennummer: X" and "3200 MHz" give "8 GB; 3200 MHz" (the middle line matches
    /// "serien"). If every line is removed, the result is "Not available".
    /// </summary>
    private static string FilterMemoryModuleDetail(string detail)
    {
        var lines = detail.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !IsSensitiveDetail(line) && !line.Contains("Teilenummer", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return lines.Length == 0 ? "Not available" : string.Join("; ", lines);
    }

    private static void AppendSection(StringBuilder builder, string title)
    {
        builder.AppendLine($"[{title}]");
    }

    private static void AppendValue(StringBuilder builder, string name, string value)
    {
        builder.AppendLine($"{name}: {SafeValue(value)}");
    }

    private static void AppendNoneIfMissing(StringBuilder builder, bool hasValues)
    {
        if (!hasValues)
        {
            builder.AppendLine("Not available");
        }
    }

    private static string SafeValue(string? value)
    {
        // Blank or null input becomes "Not available"; anything else is trimmed. AppendValue
        // applies this again, which is harmless because the placeholder is neither blank nor
        // padded.
        return string.IsNullOrWhiteSpace(value) ? "Not available" : value.Trim();
    }

    /// <summary>
    /// Zero or negative counts print "Not available". Otherwise the value is divided by 1024 until
    /// it is below 1024 or PB is reached, and printed with at most two decimals in the current
    /// culture. For example, 1536 gives 1.5 KB and 17179869184 gives 16 GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "Not available";
        }

        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        var value = (double)bytes;
        var index = 0;

        while (value >= 1024d && index < units.Length - 1)
        {
            value /= 1024d;
            index++;
        }

        return $"{value:0.##} {units[index]}";
    }

    internal static bool TryGetMemoryStatus(out MemoryStatusEx status)
    {
        // GlobalMemoryStatusEx requires Length to hold the structure size before the call. The
        // method returns false when the call fails.
        status = new MemoryStatusEx
        {
            Length = (uint)Marshal.SizeOf<MemoryStatusEx>()
        };

        return GlobalMemoryStatusEx(ref status);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    /// <summary>
    /// Field order and types follow the Win32 MEMORYSTATUSEX layout. Sequential layout keeps that
    /// order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public long TotalPhys;
        public long AvailPhys;
        public long TotalPageFile;
        public long AvailPageFile;
        public long TotalVirtual;
        public long AvailVirtual;
        public long AvailExtendedVirtual;
    }
}
