using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RenlaTo.Models;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Services.Hardware;

/// <summary>
/// Reads the hardware inventory through WMI on a worker thread. Callers within CacheLifetime get
/// the same device instances, so live values set on their sensors are seen by every page. A query
/// that fails only leaves its own devices out; the method never throws.
/// </summary>
public sealed class WindowsHardwareDetectionService : IHardwareDetectionService
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(30);
    private readonly object _sync = new();
    /// <summary>
    /// The shared detection task; it is reused until the rule in DetectDevicesAsync replaces it.
    /// </summary>
    private Task<IReadOnlyList<HardwareDevice>>? _detection;
    private DateTime _startedAt;

    public Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken = default)
    {
        // The lock makes check-and-start one step, so concurrent callers never start two
        // detections.
        lock (_sync)
        {
            // A running detection is shared; a finished one is reused unless it found nothing or
            // is older than CacheLifetime.
            if (_detection is null
                || (_detection.IsCompleted && (_detection.Result.Count == 0 || DateTime.UtcNow - _startedAt > CacheLifetime)))
            {
                // Age counts from the start of the detection, not from its end.
                _startedAt = DateTime.UtcNow;
                // DetectDevices catches every failure, so a completed task always has a Result
                // that can be read above.
                _detection = Task.Run(DetectDevices);
            }

            // Cancelling only ends this caller's wait; the detection keeps running for the cache
            // and other callers.
            return _detection.WaitAsync(cancellationToken);
        }
    }

    private static IReadOnlyList<HardwareDevice> DetectDevices()
    {
        var devices = new List<HardwareDevice>();
        // This order is also the order of the devices in the result.
        foreach (var detect in new Func<List<HardwareDevice>>[] { DetectCpus, DetectMemory, DetectMainboard, DetectGpus, DetectStorage, DetectNetwork })
        {
            try
            {
                devices.AddRange(detect());
            }
            catch (Exception)
            {
                // One unreadable area must not cost the others.
            }
        }

        return devices;
    }

    private static List<HardwareDevice> DetectCpus()
    {
        var devices = new List<HardwareDevice>();
        foreach (var cpu in Query("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, CurrentClockSpeed, MaxClockSpeed, Architecture, L2CacheSize, L3CacheSize, SocketDesignation FROM Win32_Processor"))
        {
            var name = Text(cpu, "Name");
            var manufacturer = Text(cpu, "Manufacturer") switch
            {
                "GenuineIntel" => "Intel",
                "AuthenticAMD" => "AMD",
                var other => HardwareIdentityNormalizer.NormalizeManufacturer(other)
            };
            // The id is the position in the WMI result, so "cpu-0" is always the first processor.
            var device = CreateDevice($"cpu-{devices.Count}", HardwareDeviceType.Cpu, name, manufacturer, name,
                ("Kerne", Text(cpu, "NumberOfCores")),
                ("Threads", Text(cpu, "NumberOfLogicalProcessors")),
                ("Aktueller Takt", WithUnit(Number(cpu, "CurrentClockSpeed"), "MHz")),
                ("Max. Takt", WithUnit(Number(cpu, "MaxClockSpeed"), "MHz")),
                ("Architektur", Number(cpu, "Architecture") switch { 0 => "x86", 5 => "ARM", 6 => "IA-64", 9 => "x64", 12 => "ARM64", _ => string.Empty }),
                ("L2-Cache", FormatBytes(Number(cpu, "L2CacheSize") * 1024)),
                ("L3-Cache", FormatBytes(Number(cpu, "L3CacheSize") * 1024)),
                ("Sockel", Text(cpu, "SocketDesignation")));
            // Windows measures one load for all processors, so only the first one carries sensors.
            if (devices.Count == 0)
            {
                AddSensors(device, "sensor-cpu-load", "sensor-cpu-temp");
            }

            devices.Add(device);
        }

        return devices;
    }

    private static List<HardwareDevice> DetectMemory()
    {
        // Only the first row counts; 0 when the query fails.
        var visibleBytes = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem").Select(system => Number(system, "TotalPhysicalMemory")).FirstOrDefault();
        // 0 when no array matches, which hides the slot line.
        var slots = Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray WHERE Use = 3").Sum(array => Number(array, "MemoryDevices"));
        var modules = Query("SELECT BankLabel, DeviceLocator, Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, FormFactor FROM Win32_PhysicalMemory")
            .Select((stick, index) => new
            {
                Title = $"Modul {index + 1}",
                Slot = FirstFilled(Text(stick, "DeviceLocator"), Text(stick, "BankLabel"), $"Steckplatz {index + 1}"),
                Bank = Text(stick, "BankLabel"),
                Manufacturer = HardwareIdentityNormalizer.ResolveRamManufacturer(Text(stick, "Manufacturer"), Text(stick, "PartNumber")),
                PartNumber = Text(stick, "PartNumber"),
                Capacity = Number(stick, "Capacity"),
                Speed = Number(stick, "ConfiguredClockSpeed") > 0 ? Number(stick, "ConfiguredClockSpeed") : Number(stick, "Speed"),
                Type = MemoryTypeName(Number(stick, "SMBIOSMemoryType")),
                FormFactor = Number(stick, "FormFactor") switch { 8 => "DIMM", 12 => "SODIMM", _ => string.Empty }
            })
            .ToList();
        // A device is still returned when only the visible total is known and no module could be
        // read.
        if (modules.Count == 0 && visibleBytes <= 0)
        {
            return [];
        }

        var installedBytes = modules.Sum(module => module.Capacity);
        // FirstOrDefault gives null when no module has a type, hence the fallback.
        var memoryType = modules.Select(module => module.Type).FirstOrDefault(type => type.Length > 0) ?? string.Empty;
        var manufacturers = string.Join(", ", modules.Select(module => module.Manufacturer).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        var details = new List<(string Name, string Value)>
        {
            ("Module", modules.Count.ToString(CultureInfo.InvariantCulture)),
            ("Steckplätze", slots > 0 ? $"{modules.Count} von {slots} belegt" : string.Empty),
            ("Installierte Kapazität", FormatBytes(installedBytes)),
            ("Gesamtgröße", FormatBytes(visibleBytes)),
            ("Speichertyp", memoryType),
            ("Hersteller", manufacturers),
            ("Takt", WithUnit(modules.Select(module => module.Speed).DefaultIfEmpty().Max(), "MHz")),
            ("Bestückung", string.Join(" | ", modules.Select(module => $"{module.Slot}: {string.Join(" ", new[] { FormatBytes(module.Capacity), module.Type, WithUnit(module.Speed, "MHz") }.Where(part => part.Length > 0))}")))
        };
        // One "Modul N" per stick with "Key: Value" lines; each key appears once per module.
        details.AddRange(modules.Select(module => (module.Title, string.Join("\n", new[]
        {
            Line("Slot", module.Slot),
            Line("Bank", module.Bank),
            Line("Hersteller", module.Manufacturer),
            Line("Teilenummer", module.PartNumber),
            Line("Kapazität", FormatBytes(module.Capacity)),
            Line("Takt", WithUnit(module.Speed, "MHz")),
            Line("Typ", module.Type),
            Line("Bauform", module.FormFactor)
        }.Where(line => line.Length > 0)))));

        var model = string.Join(", ", modules.Select(module => module.PartNumber).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        // The title prefers the installed capacity over the visible total; Trim removes the
        // trailing space when the type is empty.
        var device = CreateDevice("memory-0", HardwareDeviceType.Memory, $"Arbeitsspeicher {FormatBytes(installedBytes > 0 ? installedBytes : visibleBytes)} {memoryType}".Trim(), manufacturers, model, [.. details]);
        AddSensors(device, "sensor-ram-usage");
        return [device];
    }

    private static List<HardwareDevice> DetectMainboard()
    {
        var board = Query("SELECT Manufacturer, Product, Version FROM Win32_BaseBoard").FirstOrDefault();
        var bios = Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        var system = Query("SELECT Manufacturer, Model, SystemSKUNumber, PCSystemType, BootupState FROM Win32_ComputerSystem").FirstOrDefault();
        // Each query may fail on its own; Text on a null row gives empty strings, so a partial
        // device is still built.
        if (board is null && bios is null && system is null)
        {
            return [];
        }

        var manufacturer = Text(board, "Manufacturer");
        var product = Text(board, "Product");
        var name = HardwareIdentityNormalizer.NormalizeMainboardName(manufacturer, product);
        return
        [
            CreateDevice("mainboard-0", HardwareDeviceType.Mainboard, name.Length > 0 ? name : "Mainboard", HardwareIdentityNormalizer.NormalizeManufacturer(manufacturer), product,
                ("Board-Hersteller", manufacturer),
                ("Board-Modell", product),
                ("Board-Version", Text(board, "Version")),
                ("BIOS-Hersteller", Text(bios, "Manufacturer")),
                ("BIOS-Version", Text(bios, "SMBIOSBIOSVersion")),
                ("BIOS-Datum", FormatWmiDate(Text(bios, "ReleaseDate"))),
                ("Bootstatus", Text(system, "BootupState")),
                ("Systemhersteller", Text(system, "Manufacturer")),
                ("Systemmodell", Text(system, "Model")),
                ("SKU", Text(system, "SystemSKUNumber")),
                // The numeric PCSystemType code (2 = mobile) is what the benchmark compares.
                ("PC-Systemtyp", Text(system, "PCSystemType")))
        ];
    }

    private static List<HardwareDevice> DetectGpus()
    {
        var devices = new List<HardwareDevice>();
        // PCI adapters come first, so the first GPU is a real card rather than a remote or basic
        // display adapter.
        foreach (var gpu in Query("SELECT Name, AdapterCompatibility, VideoProcessor, AdapterRAM, DriverVersion, DriverDate, CurrentBitsPerPixel, CurrentRefreshRate, Status, PNPDeviceID FROM Win32_VideoController")
                     .OrderBy(gpu => Text(gpu, "PNPDeviceID").StartsWith("PCI", StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            var name = Text(gpu, "Name");
            // AdapterRAM is 32 bits wide and stops at 4 GB; the driver's registry entry has the full size.
            var (registryBytes, bios) = ReadAdapterRegistryInfo(name);
            // Falls back to AdapterRAM when no driver key matches the adapter name.
            var vramBytes = registryBytes > 0 ? registryBytes : Number(gpu, "AdapterRAM");
            var device = CreateDevice($"gpu-{devices.Count}", HardwareDeviceType.Gpu, name, HardwareIdentityNormalizer.NormalizeManufacturer(Text(gpu, "AdapterCompatibility")), name,
                ("Videoprozessor", Text(gpu, "VideoProcessor")),
                ("VRAM", FormatBytes(vramBytes)),
                ("Treiber", Text(gpu, "DriverVersion")),
                ("Treiberdatum", FormatWmiDate(Text(gpu, "DriverDate"))),
                ("BIOS", bios),
                ("Farbtiefe", WithUnit(Number(gpu, "CurrentBitsPerPixel"), "Bit")),
                ("Bildwiederholrate", WithUnit(Number(gpu, "CurrentRefreshRate"), "Hz")),
                ("Status", Text(gpu, "Status")),
                ("PNP-ID", Text(gpu, "PNPDeviceID")));
            // Only the first GPU in PCI-first order carries the load and temperature sensors.
            if (devices.Count == 0)
            {
                AddSensors(device, "sensor-gpu-load", "sensor-gpu-temp");
            }

            devices.Add(device);
        }

        return devices;
    }

    /// <summary>
    /// The full VRAM size and the video BIOS from the adapter's driver key; 0 and empty when unknown.
    /// </summary>
    private static (long MemoryBytes, string Bios) ReadAdapterRegistryInfo(string adapterName)
    {
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var subKeyName in classKey?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using var adapterKey = classKey!.OpenSubKey(subKeyName);
                    // The match is by DriverDesc against the WMI name, and the first match wins,
                    // so identical cards get the same values. A memory size not stored as a 64-bit
                    // value is skipped.
                    if (adapterKey?.GetValue("DriverDesc") is string description
                        && description.Equals(adapterName, StringComparison.OrdinalIgnoreCase)
                        && adapterKey.GetValue("HardwareInformation.qwMemorySize") is long bytes)
                    {
                        // Drivers write BiosString as text or as UTF-16 bytes.
                        var bios = adapterKey.GetValue("HardwareInformation.BiosString") switch
                        {
                            string text => text,
                            byte[] data => System.Text.Encoding.Unicode.GetString(data),
                            _ => string.Empty
                        };
                        // Byte data often ends in NUL characters, which are removed before
                        // trimming.
                        return (bytes, bios.TrimEnd('\0').Trim());
                    }
                }
                catch (Exception)
                {
                    // Some subkeys ("Properties") are not readable; they hold no adapter.
                }
            }
        }
        catch (Exception)
        {
        }

        return (0, string.Empty);
    }

    private static List<HardwareDevice> DetectStorage()
    {
        // Win32_LogicalDiskToPartition links "Disk #0, Partition #1" to "C:".
        var lettersByDisk = new Dictionary<long, List<string>>();
        foreach (var link in Query("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
        {
            // For example "Disk #0, Partition #1" gives disk 0, and "DeviceID=\"C:\"" gives C:.
            var disk = Regex.Match(Text(link, "Antecedent"), @"Disk #(\d+)");
            var letter = Regex.Match(Text(link, "Dependent"), "DeviceID=\"([A-Za-z]:)\"");
            if (disk.Success && letter.Success)
            {
                var diskIndex = long.Parse(disk.Groups[1].Value, CultureInfo.InvariantCulture);
                if (!lettersByDisk.TryGetValue(diskIndex, out var letters))
                {
                    lettersByDisk[diskIndex] = letters = [];
                }

                // Upper-cased so the later comparison and the display of letters are consistent.
                letters.Add(letter.Groups[1].Value.ToUpperInvariant());
            }
        }

        // Grouped first because ToDictionary throws on a duplicate DeviceId; duplicates keep their
        // first row.
        var physicalDisks = Query("SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage")
            .GroupBy(disk => Text(disk, "DeviceId"))
            .ToDictionary(group => group.Key, group => group.First());
        // For example "C:\Windows\system32" gives "C:\" and then "C:"; empty when there is no
        // root.
        var systemLetter = (Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty).TrimEnd('\\');
        var devices = new List<HardwareDevice>();
        foreach (var disk in Query("SELECT Index, Model, InterfaceType, MediaType, Size, Partitions, Status FROM Win32_DiskDrive").OrderBy(disk => Number(disk, "Index")))
        {
            var index = Number(disk, "Index");
            var letters = lettersByDisk.GetValueOrDefault(index) ?? [];
            // Sorts the list held in the dictionary in place.
            letters.Sort(StringComparer.OrdinalIgnoreCase);
            // When no MSFT_PhysicalDisk row matches, physical stays null and Number returns 0, so
            // both fields fall back to Win32_DiskDrive.
            physicalDisks.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out var physical);
            var model = HardwareIdentityNormalizer.NormalizeStorageName(Text(disk, "Model"));
            var device = CreateDevice($"disk-{index}", HardwareDeviceType.Storage, model.Length > 0 ? model : $"Datenträger {index}", string.Empty, model,
                ("Schnittstelle", FirstFilled(BusTypeName(Number(physical, "BusType")), Text(disk, "InterfaceType"))),
                ("Medientyp", FirstFilled(Number(physical, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => string.Empty }, Text(disk, "MediaType"))),
                ("Datenträgertyp", Text(disk, "MediaType")),
                ("Größe", FormatBytes(Number(disk, "Size"))),
                ("Partitionen", Text(disk, "Partitions")),
                ("Status", Text(disk, "Status")),
                ("Systemlaufwerk", letters.Contains(systemLetter, StringComparer.OrdinalIgnoreCase) ? "Ja" : "Nein"),
                ("Laufwerksbuchstaben", string.Join(", ", letters)));
            // Usage is measured on the drive letters, so a disk without one has no usage sensor.
            if (letters.Count > 0)
            {
                AddSensors(device, $"sensor-disk-{index}-usage");
                // The usage sensor is named after the letters, for example "Belegung C:, D:".
                device.Sensors[0].Name = $"Belegung {string.Join(", ", letters)}";
            }

            devices.Add(device);
        }

        return devices;
    }

    private static List<HardwareDevice> DetectNetwork()
    {
        var devices = new List<HardwareDevice>();
        foreach (var adapter in Query("SELECT Index, Name, Manufacturer, NetConnectionID, AdapterType, Speed, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
        {
            var status = Number(adapter, "NetConnectionStatus");
            var speed = Number(adapter, "Speed");
            // The model is the adapter description, the name the monitoring service finds the
            // adapter's byte counters under.
            var device = CreateDevice($"net-{Number(adapter, "Index")}", HardwareDeviceType.Network, Text(adapter, "Name"), Text(adapter, "Manufacturer"), Text(adapter, "Name"),
                ("Verbindung", Text(adapter, "NetConnectionID")),
                ("Adaptertyp", Text(adapter, "AdapterType")),
                ("Link-Speed", status != 2 || speed <= 0 ? string.Empty : speed >= 1_000_000_000 ? $"{FormatNumber(speed / 1e9)} Gbit/s" : $"{FormatNumber(speed / 1e6)} Mbit/s"),
                ("Verbindungsstatus", status switch
                {
                    0 => "Getrennt",
                    1 => "Verbindung wird hergestellt",
                    2 => "Verbunden",
                    3 => "Wird getrennt",
                    4 => "Hardware nicht vorhanden",
                    5 => "Hardware deaktiviert",
                    6 => "Hardwarefehler",
                    7 => "Medium getrennt",
                    8 => "Authentifizierung läuft",
                    9 => "Authentifiziert",
                    10 => "Authentifizierung fehlgeschlagen",
                    11 => "Ungültige Adresse",
                    12 => "Anmeldedaten erforderlich",
                    _ => string.Empty
                }));
            device.IsOnline = status == 2;
            AddSensors(device, $"sensor-net-{Number(adapter, "Index")}-throughput");
            devices.Add(device);
        }

        return devices;
    }

    /// <summary>
    /// Runs a WMI query; any failure (no WMI on this OS, access denied, missing class) gives an
    /// empty list.
    /// </summary>
    internal static List<ManagementBaseObject> Query(string wql, string scope = @"root\cimv2")
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            // ToList enumerates inside the try, so failures that only appear while enumerating
            // also give an empty list.
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    internal static string Text(ManagementBaseObject? item, string property)
    {
        try
        {
            // A null row, a null value or a missing property (which throws) all give an empty
            // string.
            return Convert.ToString(item?[property], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Text that is not an integer, such as "3.5", gives 0; callers treat 0 as unknown.
    /// </summary>
    internal static long Number(ManagementBaseObject? item, string property) =>
        long.TryParse(Text(item, property), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static HardwareDevice CreateDevice(string id, HardwareDeviceType type, string name, string manufacturer, string model, params (string Name, string Value)[] details)
    {
        var device = new HardwareDevice { Id = id, Type = type, Name = name, Manufacturer = manufacturer, Model = model, LastSeen = DateTime.Now };
        // Blank values are dropped here, which is why the helpers return empty strings for unknown
        // data.
        foreach (var (detailName, value) in details.Where(detail => !string.IsNullOrWhiteSpace(detail.Value)))
        {
            device.Details.Add(new HardwareDeviceDetail { Name = detailName, Value = value });
        }

        return device;
    }

    private static void AddSensors(HardwareDevice device, params string[] sensorIds)
    {
        foreach (var sensorId in sensorIds)
        {
            device.Sensors.Add(WindowsSensorMonitoringService.CreateSensor(sensorId, device.Id));
        }
    }

    private static string MemoryTypeName(long smbiosType) => smbiosType switch
    {
        18 => "DDR",
        19 or 20 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => string.Empty
    };

    private static string BusTypeName(long busType) => busType switch
    {
        1 => "SCSI",
        3 => "ATA",
        7 => "USB",
        8 => "RAID",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        17 => "NVMe",
        _ => string.Empty
    };

    /// <summary>
    /// German number text ("7,5"), which both the benchmark and the GPU service parse back.
    /// </summary>
    private static string FormatNumber(double value) => value.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Binary units: 1.5 × 2^30 bytes gives "1,5 GB"; anything below 1 MB is shown in KB, and zero
    /// or less gives empty.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        <= 0 => string.Empty,
        >= 1L << 40 => $"{FormatNumber(bytes / (double)(1L << 40))} TB",
        >= 1L << 30 => $"{FormatNumber(bytes / (double)(1L << 30))} GB",
        >= 1L << 20 => $"{FormatNumber(bytes / (double)(1L << 20))} MB",
        _ => $"{FormatNumber(bytes / 1024d)} KB"
    };

    /// <summary>
    /// Zero or a negative value gives empty, so the detail is dropped.
    /// </summary>
    private static string WithUnit(long value, string unit) => value > 0 ? $"{value} {unit}" : string.Empty;

    private static string Line(string key, string value) => value.Length > 0 ? $"{key}: {value}" : string.Empty;

    private static string FirstFilled(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    /// <summary>
    /// WMI dates look like "20230512000000.000000+000"; the date part is shown as "12.05.2023".
    /// </summary>
    private static string FormatWmiDate(string value) =>
        value.Length >= 8 && DateTime.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : value;
}
