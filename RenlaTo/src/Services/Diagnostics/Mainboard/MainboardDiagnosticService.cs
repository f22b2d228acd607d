/*
 * Builds snapshots of the mainboard: identity and firmware state, rated board sensors and
 * voltages, and the devices on each bus with their error codes. PollAsync does one pass: it
 * detects hardware and reads sensors through the injected services, reads the identity once and
 * caches it, queries PnP devices, rates everything and returns a snapshot; RunAsync repeats this
 * as a live loop. Between polls the instance keeps a newest-first log, the previous poll's
 * findings, the device count per bus and counters for polls, timeouts and communication errors, so
 * one instance holds one session and changes these fields without locking. Each external read goes
 * through ReadAsync with a five-second timeout, and WMI reads go through Query, which turns
 * failures into null.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Monitoring;

namespace RenlaTo.Services.Diagnostics.Mainboard;

/// <summary>
/// Reads the board's identity and firmware state (WMI, the Secure Boot registry value,
/// GetFirmwareType) and polls its sensors (ISensorMonitoringService) and buses (Win32_PnPEntity).
/// A value Windows does not give is shown as "Über Windows nicht auslesbar"; apart from the
/// cancellation that ends RunAsync nothing here throws.
/// </summary>
public sealed class MainboardDiagnosticService
{
    /// <summary>
    /// Compared by value later, so a field holding this text is treated as unread.
    /// </summary>
    private const string NotReadable = "Über Windows nicht auslesbar";
    private const string NotReported = "Vom Board nicht gemeldet";
    private const string BoardSource = "Mainboard-Sensor";
    private const string Cimv2 = @"root\cimv2";
    /// <summary>
    /// The log keeps the 200 newest entries.
    /// </summary>
    private const int MaximumLogEntries = 200;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Applies to each wrapped read separately.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Each bus is recognised by the PnP device ID prefix of the devices behind it.
    /// </summary>
    private static readonly (string Name, string[] Prefixes)[] Buses =
    [
        ("PCI / PCIe", [@"PCI\"]),
        ("USB", [@"USB\", @"USBSTOR\"]),
        ("SATA / NVMe", [@"SCSI\", @"IDE\", @"NVME\"]),
        ("HD-Audio", [@"HDAUDIO\"]),
        ("ACPI", [@"ACPI\"]),
        ("HID", [@"HID\"])
    ];

    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly ISensorMonitoringService _sensorMonitoringService;
    private readonly List<MainboardDiagnosticLogEntry> _log = [];
    /// <summary>
    /// Keys of the findings present in the previous poll; a finding is logged only when its key is
    /// missing here.
    /// </summary>
    private readonly HashSet<string> _activeFindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys found during the current poll; at the end of PollAsync they replace the active set.
    /// </summary>
    private readonly HashSet<string> _pollFindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Device count per bus from the last poll, used to log changes.
    /// </summary>
    private readonly Dictionary<string, int> _busDeviceCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Read once per session; LoadInitialAsync clears it so the next poll reads it afresh.
    /// </summary>
    private BoardIdentity? _identity;
    private int _communicationErrors;
    private int _timeouts;
    private int _pollCount;

    public MainboardDiagnosticService(IHardwareDetectionService hardwareDetectionService, ISensorMonitoringService sensorMonitoringService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _sensorMonitoringService = sensorMonitoringService;
    }

    /// <summary>
    /// Reads identity and firmware afresh and makes one pass over sensors and buses.
    /// </summary>
    public Task<MainboardDiagnosticSnapshot> LoadInitialAsync(CancellationToken cancellationToken)
    {
        // Clearing the cache forces a fresh identity read. The poll is not live, so it adds no
        // poll count, no Live-Polling step and no poll log line.
        _identity = null;
        return PollAsync(false, cancellationToken);
    }

    /// <summary>
    /// Clears the log, findings, bus counts and counters, but keeps the cached identity.
    /// </summary>
    public void ResetSession()
    {
        _log.Clear();
        _activeFindings.Clear();
        _busDeviceCounts.Clear();
        _communicationErrors = 0;
        _timeouts = 0;
        _pollCount = 0;
    }

    /// <summary>
    /// Polls every two seconds and reports each snapshot until the token is cancelled, then throws
    /// OperationCanceledException; it never returns on its own.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken, IProgress<MainboardDiagnosticSnapshot> progress)
    {
        AddLog("Start", MainboardDiagnosticStatus.Ok, "Live-Diagnose gestartet, Intervall 2 Sekunden.");
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each snapshot is reported once its poll finishes and the wait follows, so polls
            // start about two seconds plus the poll's own duration apart.
            progress.Report(await PollAsync(true, cancellationToken).ConfigureAwait(false));
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<MainboardDiagnosticSnapshot> PollAsync(bool live, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        // Each poll starts with no findings.
        _pollFindings.Clear();
        if (live) _pollCount++;

        // A failed or timed-out detection gives an empty list, so the later reads still run.
        IReadOnlyList<HardwareDevice> devices = await ReadAsync("Hardwareerkennung", () => _hardwareDetectionService.DetectDevicesAsync(token), token).ConfigureAwait(false) ?? [];
        // null here means the sensor read failed or timed out; the Sensorabfrage step reports that
        // separately from an empty result.
        var readings = await ReadAsync("Sensorabfrage", () => _sensorMonitoringService.GetLatestReadingsAsync(devices, token), token).ConfigureAwait(false);
        // The sensor time includes device detection, because both ran on the same stopwatch.
        var sensorMs = watch.ElapsedMilliseconds;
        var board = devices.FirstOrDefault(device => device.Type == HardwareDeviceType.Mainboard);
        // The identity read is not wrapped in ReadAsync, so it has no timeout; its WMI reads
        // already turn errors into NotReadable values.
        var identity = _identity ??= await Task.Run(() => ReadIdentity(board), token).ConfigureAwait(false);
        var busWatch = Stopwatch.StartNew();
        var pnp = await ReadAsync("Busabfrage", () => Task.Run(ReadPnpDevices, token), token).ConfigureAwait(false);
        // ReadPnpDevices returns null on a failed WMI query without throwing, so that failure is
        // counted here. On Windows a timeout, which ReadAsync has already counted, also adds a
        // communication error here.
        if (pnp is null && OperatingSystem.IsWindows()) _communicationErrors++;

        // Only readings of a mainboard, motherboard or SuperIO category count as board readings.
        var boardReadings = (readings ?? []).Where(IsBoardReading).ToList();
        var allSensors = boardReadings.Select(reading => RateSensor(reading.SensorName, reading, sensorMs)).ToList();
        var voltages = boardReadings.Where(reading => reading.Kind == SensorKind.Voltage).Select(RateVoltage).ToList();
        var buses = BuildBusItems(pnp, busWatch.ElapsedMilliseconds);
        // The summary is built before the placeholder voltage row below is added, so its voltage
        // count covers real sensors only.
        var sensors = BuildSensorSummary(readings ?? [], boardReadings, voltages, sensorMs);
        // The CPU row repeats a board sensor unless it fell back to the processor's own one.
        foreach (var item in allSensors.Concat(sensors.Take(1).Where(item => item.Source != BoardSource)).Where(item => item.Status is MainboardDiagnosticStatus.Warning or MainboardDiagnosticStatus.Critical))
            Finding("sensor:" + item.Name, item.Status, "Sensor", $"{item.Name}: {item.ValueText} über dem Grenzwert.");
        // Only voltages rated Warning become findings; unreadable ones appear only in the list.
        foreach (var item in voltages.Where(item => item.Status == MainboardDiagnosticStatus.Warning))
            Finding("volt:" + item.Name, item.Status, "Spannung", $"{item.Name}: {item.ValueText} außerhalb {item.RangeText}.");
        // When no plausible ATX rail was found, for example when only a core voltage was reported,
        // a placeholder row is appended.
        if (!voltages.Any(item => item.Status != MainboardDiagnosticStatus.ReadIssue && item.RangeText.StartsWith("ATX", StringComparison.Ordinal)))
            voltages.Add(new MainboardVoltageDiagnosticItem { Name = "Spannungen", ValueText = NotReported, RangeText = "Keine plausiblen Rail-Sensoren gemeldet" });

        var chipset = FindChipset(pnp);
        // Latency covers the whole poll so far, from device detection to the chipset lookup.
        var latency = watch.ElapsedMilliseconds;
        // The sensor, voltage and bus steps take the worst status of their items; the firmware
        // step depends only on whether the manufacturer could be read.
        var steps = new List<MainboardDiagnosticStepItem>
        {
            new() { Name = "Firmware und Identität", Detail = identity.Manufacturer == NotReadable ? NotReadable : $"{identity.Manufacturer} {identity.Model}, BIOS {identity.BiosVersion}", Status = identity.Manufacturer == NotReadable ? MainboardDiagnosticStatus.ReadIssue : MainboardDiagnosticStatus.Ok },
            new() { Name = "Sensorabfrage", Detail = readings is null ? "Sensoren haben nicht geantwortet." : boardReadings.Count == 0 ? NotReported : $"{boardReadings.Count} Board-Sensoren in {sensorMs} ms", Status = readings is null ? MainboardDiagnosticStatus.ReadIssue : boardReadings.Count == 0 ? MainboardDiagnosticStatus.Unavailable : Worst(allSensors.Select(item => item.Status)) },
            new() { Name = "Spannungsprüfung", Detail = $"{voltages.Count(item => item.RangeText.StartsWith("ATX", StringComparison.Ordinal))} ATX-Schienen, {voltages.Count(item => item.Status == MainboardDiagnosticStatus.Warning)} außerhalb der Toleranz", Status = Worst(voltages.Select(item => item.Status)) },
            new() { Name = "Busprüfung", Detail = pnp is null ? NotReadable : $"{buses.Sum(item => item.ErrorCount)} Geräte mit Fehlercode", Status = Worst(buses.Select(item => item.Status)) }
        };
        if (live)
        {
            // The live step turns to ReadIssue as soon as any timeout or communication error has
            // happened in the session.
            steps.Add(new() { Name = "Live-Polling", Detail = $"{_pollCount} Abfragen, {_communicationErrors} Kommunikationsfehler, {_timeouts} Timeouts", Status = _communicationErrors + _timeouts > 0 ? MainboardDiagnosticStatus.ReadIssue : MainboardDiagnosticStatus.Ok });
            AddLog("Abfrage", MainboardDiagnosticStatus.Ok, $"Abfrage {_pollCount}: {boardReadings.Count} Board-Sensoren, {pnp?.Count ?? 0} Busgeräte, {latency} ms.");
        }

        // The active set becomes exactly this poll's findings, so a finding that cleared can be
        // logged again when it returns.
        _activeFindings.Clear();
        _activeFindings.UnionWith(_pollFindings);
        // The header joins manufacturer and model and leaves out unreadable parts; when both are
        // unreadable it says the board was not recognised.
        return new MainboardDiagnosticSnapshot
        {
            HeaderTitle = identity.Manufacturer == NotReadable && identity.Model == NotReadable ? "Mainboard nicht erkannt" : string.Join(" ", new[] { identity.Manufacturer, identity.Model }.Where(value => value != NotReadable)),
            HeaderSubtitle = "BIOS Version: " + identity.BiosVersion,
            Manufacturer = identity.Manufacturer,
            Model = identity.Model,
            BiosVersion = identity.BiosVersion,
            BiosDate = identity.BiosDate,
            StatusText = live ? "Live-Diagnose aktiv" : "Bereit",
            PollingLatencyText = $"{latency} ms",
            CurrentActivity = live ? "Live-Polling" : "Bereit",
            CurrentActivityDetail = live ? $"Abfrage {_pollCount}: Sensoren, Spannungen und Busse werden alle 2 Sekunden gelesen." : "Noch keine Live-Diagnose gestartet.",
            CommunicationErrorCount = _communicationErrors,
            TimeoutCount = _timeouts,
            InformationItems =
            [
                Info("Systemhersteller", identity.SystemManufacturer),
                Info("Board-Hersteller", identity.Manufacturer),
                Info("Board-Modell", identity.Model),
                Info("BIOS-Datum", identity.BiosDate),
                Info("BIOS-Kennung", identity.BiosId),
                Info("Chipsatz", chipset)
            ],
            FirmwareItems =
            [
                Info("BIOS-Version", identity.BiosVersion),
                new() { Name = "TPM Status", Value = identity.Tpm.Text, Status = identity.Tpm.Status },
                new() { Name = "Secure Boot Status", Value = identity.SecureBoot.Text, Status = identity.SecureBoot.Status },
                new() { Name = "Bootmodus", Value = identity.BootMode.Text, Status = identity.BootMode.Status }
            ],
            SensorItems = sensors,
            AllSensorItems = allSensors,
            VoltageItems = voltages,
            BusItems = buses,
            DiagnosticSteps = steps,
            LogEntries = _log.ToArray()
        };
    }

    /// <summary>
    /// Runs one read with the timeout; a timeout or failure is counted and logged and gives null.
    /// Only cancellation passes through.
    /// </summary>
    private async Task<T?> ReadAsync<T>(string name, Func<Task<T>> read, CancellationToken token) where T : class?
    {
        try
        {
            // WaitAsync stops waiting after five seconds, but the read itself is not cancelled and
            // may still finish in the background.
            return await read().WaitAsync(ReadTimeout, token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Timeouts and failures are counted separately, and both are shown in the Live-Polling
            // step.
            _timeouts++;
            AddLog("Timeout", MainboardDiagnosticStatus.ReadIssue, $"{name} hat nicht innerhalb von {ReadTimeout.TotalSeconds:0} Sekunden geantwortet.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _communicationErrors++;
            AddLog("Kommunikation", MainboardDiagnosticStatus.ReadIssue, $"{name} fehlgeschlagen: {exception.Message}");
        }

        // Reached only after a timeout or a failure.
        return null;
    }

    private List<MainboardSensorDiagnosticItem> BuildSensorSummary(IReadOnlyList<SensorReading> readings, List<SensorReading> board, List<MainboardVoltageDiagnosticItem> voltages, long sensorMs)
    {
        var temperatures = board.Where(reading => reading.Kind == SensorKind.Temperature).ToList();
        // The CPU temperature comes from a board sensor with cpu in its name; otherwise the first
        // package, Tctl or Tdie reading of the processor itself is used.
        var cpu = Find(temperatures, "cpu")
            ?? readings.FirstOrDefault(reading => reading.Kind == SensorKind.Temperature && !reading.IsDashboardAlias && reading.HardwareCategory.Contains("Cpu", StringComparison.OrdinalIgnoreCase) && ContainsAny(reading.SensorName, "package", "tctl", "tdie"));
        // Fan speeds are joined into one row, which rates Notice when no fan turns; the voltage
        // row takes the worst status of the rated voltages.
        var fans = board.Where(reading => reading.Kind == SensorKind.FanSpeed).ToList();
        // The row order is fixed with CPU first, which PollAsync relies on when it takes the first
        // row.
        return
        [
            RateSensor("CPU Temperatur", cpu, sensorMs),
            RateSensor("Mainboard Temperatur", Find(temperatures, "mainboard", "motherboard", "system", "board"), sensorMs),
            RateSensor("VRM Temperatur", Find(temperatures, "vrm", "mos"), sensorMs),
            RateSensor("Chipsatz Temperatur", Find(temperatures, "pch", "chipset", "chipsatz"), sensorMs),
            fans.Count == 0
                ? RateSensor("Lüfterdrehzahlen", null, sensorMs)
                : new() { Name = "Lüfterdrehzahlen", ValueText = string.Join(" / ", fans.Select(fan => fan.Value.ToString("N0"))) + " RPM", Source = BoardSource, ResponseTimeText = $"{sensorMs} ms", Status = fans.Any(fan => fan.Value > 0) ? MainboardDiagnosticStatus.Ok : MainboardDiagnosticStatus.Notice },
            voltages.Count == 0
                ? RateSensor("Spannungen", null, sensorMs)
                : new() { Name = "Spannungen", ValueText = $"{voltages.Count} Spannungssensoren", Source = BoardSource, ResponseTimeText = $"{sensorMs} ms", Status = Worst(voltages.Select(item => item.Status)) }
        ];
    }

    /// <summary>
    /// A missing reading gives a row without a status and with the text Vom Board nicht gemeldet.
    /// </summary>
    private static MainboardSensorDiagnosticItem RateSensor(string name, SensorReading? reading, long sensorMs)
    {
        if (reading is null)
            return new() { Name = name, ValueText = NotReported, Source = BoardSource };

        // NaN is implausible for any kind; for temperatures, so is anything at or below 0 °C or
        // above 150 °C.
        var implausible = double.IsNaN(reading.Value) || (reading.Kind == SensorKind.Temperature && (reading.Value <= 0 || reading.Value > 150));
        // Source shows the board label for board readings and the reading's own source otherwise;
        // Info and Normal both map to Ok.
        return new()
        {
            Name = name,
            ValueText = implausible ? "Sensorwert unplausibel" : reading.DisplayValue,
            Source = IsBoardReading(reading) ? BoardSource : reading.Source,
            ResponseTimeText = $"{sensorMs} ms",
            Status = implausible ? MainboardDiagnosticStatus.ReadIssue : reading.Status switch
            {
                MetricStatus.Critical => MainboardDiagnosticStatus.Critical,
                MetricStatus.Warning => MainboardDiagnosticStatus.Warning,
                _ => MainboardDiagnosticStatus.Ok
            }
        };
    }

    /// <summary>
    /// The +12 V, +5 V and +3.3 V rails are judged against the ATX tolerance of ±5 %; a reading
    /// outside half to one and a half times its rail (or above 15 V for other voltages) is a
    /// mis-scaled sensor, not a fault. Percent is the share of the upper limit.
    /// </summary>
    private static MainboardVoltageDiagnosticItem RateVoltage(SensorReading reading)
    {
        // The lookbehind stops matches inside larger numbers, so +12V and 3.3 V match while 1.5V
        // and 15V do not. A match of 3 alone is treated as the 3.3 V rail.
        var match = Regex.Match(reading.SensorName, @"(?<![\d.,])(12|5|3[.,]3|3)\s*V", RegexOptions.IgnoreCase);
        double? rail = !match.Success ? null : match.Groups[1].Value switch { "12" => 12, "5" => 5, _ => 3.3 };
        var value = reading.Value;
        // The upper ATX limit is 12.6 V for the 12 V rail; a voltage without a rail uses 15 V.
        var upper = rail * 1.05 ?? 15;
        // The plausible range is half to one and a half times the rail, e.g. 6 to 18 V for 12 V,
        // or above 0 up to 15 V without a rail.
        if (double.IsNaN(value) || value <= 0 || value > (rail * 1.5 ?? 15) || value < (rail * 0.5 ?? 0))
            return new() { Name = reading.SensorName, ValueText = reading.DisplayValue, RangeText = "Sensorwert unplausibel", Status = MainboardDiagnosticStatus.ReadIssue };

        // Worked example for 12 V: 12.4 V is within 0.6 V and rates Ok at 98.4 % of 12.6 V, while
        // 11.3 V is 0.7 V off and rates Warning. Voltages without a rail always rate Ok.
        return new()
        {
            Name = reading.SensorName,
            ValueText = $"{value:0.000} V",
            Percent = Math.Min(100, value / upper * 100),
            RangeText = rail is null ? "Board-Sensor, keine ATX-Toleranz" : $"ATX ±5 %: {rail * 0.95:0.00} – {upper:0.00} V",
            Status = rail is null || Math.Abs(value - rail.Value) <= rail.Value * 0.05 ? MainboardDiagnosticStatus.Ok : MainboardDiagnosticStatus.Warning
        };
    }

    /// <summary>
    /// One row per bus, in the order of Buses; without a device list each bus is shown as
    /// unreadable.
    /// </summary>
    private List<MainboardBusDiagnosticItem> BuildBusItems(IReadOnlyList<PnpDevice>? devices, long responseMs)
    {
        var items = new List<MainboardBusDiagnosticItem>();
        foreach (var (name, prefixes) in Buses)
        {
            if (devices is null)
            {
                items.Add(new() { Name = name, DeviceCountText = "-", Status = MainboardDiagnosticStatus.ReadIssue, Details = NotReadable });
                continue;
            }

            // Membership is decided by device ID prefix, without regard to case.
            var members = devices.Where(device => prefixes.Any(prefix => device.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).ToList();
            // Code 22 is a device the user disabled, not a fault.
            var faulty = members.Where(device => device.ErrorCode is not 0 and not 22).ToList();
            // The first poll of a session only stores the count; later polls log any change.
            if (_busDeviceCounts.TryGetValue(name, out var previous) && previous != members.Count)
                AddLog("Bus", MainboardDiagnosticStatus.Notice, $"{name}: Geräteanzahl von {previous} auf {members.Count} geändert.");
            _busDeviceCounts[name] = members.Count;
            // Each faulty device is a finding keyed by its device ID, so it is logged once until
            // it clears.
            foreach (var device in faulty)
                Finding("bus:" + device.Id, MainboardDiagnosticStatus.Warning, "Bus", $"{name}: {device.Name} meldet Fehlercode {device.ErrorCode}.");

            // A bus without devices is Unavailable, not a fault.
            items.Add(new()
            {
                Name = name,
                DeviceCountText = members.Count == 1 ? "1 Gerät" : $"{members.Count} Geräte",
                Status = members.Count == 0 ? MainboardDiagnosticStatus.Unavailable : faulty.Count > 0 ? MainboardDiagnosticStatus.Warning : MainboardDiagnosticStatus.Ok,
                ErrorCount = faulty.Count,
                LastResponseText = $"{responseMs} ms",
                Details = faulty.Count > 0 ? string.Join(", ", faulty.Select(device => $"{device.Name} (Code {device.ErrorCode})")) : members.Count == 0 ? "Keine Geräte an diesem Bus" : "Alle Geräte ohne Fehlercode"
            });
        }

        return items;
    }

    /// <summary>
    /// A finding is logged when it first appears and again only after it has cleared.
    /// </summary>
    private void Finding(string key, MainboardDiagnosticStatus status, string type, string message)
    {
        // Worked example: a key seen in polls 1 and 2, absent in poll 3 and back in poll 4 is
        // logged in polls 1 and 4. The same key twice in one poll is logged once.
        if (_pollFindings.Add(key) && !_activeFindings.Contains(key))
            AddLog(type, status, message);
    }

    private void AddLog(string type, MainboardDiagnosticStatus status, string message)
    {
        // Inserting at index 0 keeps the list newest first, so trimming the end drops the oldest
        // entry.
        _log.Insert(0, new MainboardDiagnosticLogEntry { Type = type, Status = status, Message = message });
        if (_log.Count > MaximumLogEntries) _log.RemoveAt(_log.Count - 1);
    }

    private static BoardIdentity ReadIdentity(HardwareDevice? board)
    {
        // Each WMI value wins. Missing ones fall back to the board details from hardware
        // detection, then to NotReadable.
        var baseBoard = Query(Cimv2, "SELECT Manufacturer, Product FROM Win32_BaseBoard", item => (Manufacturer: Text(item, "Manufacturer"), Product: Text(item, "Product")))?.FirstOrDefault();
        var system = Query(Cimv2, "SELECT Manufacturer FROM Win32_ComputerSystem", item => Text(item, "Manufacturer"))?.FirstOrDefault();
        // SMBIOSBIOSVersion is shown as the BIOS version, and the Version property as the BIOS ID.
        var bios = Query(Cimv2, "SELECT SMBIOSBIOSVersion, ReleaseDate, Version FROM Win32_BIOS", item => (Version: Text(item, "SMBIOSBIOSVersion"), Date: FormatBiosDate(Text(item, "ReleaseDate")), Id: Text(item, "Version")))?.FirstOrDefault();
        // Read first because the Secure Boot check needs to know whether the board runs a legacy
        // BIOS.
        var bootMode = ReadBootMode();
        return new BoardIdentity(
            Pick(system, board, "Systemhersteller"),
            Pick(baseBoard?.Manufacturer, board, "Board-Hersteller"),
            Pick(baseBoard?.Product, board, "Board-Modell"),
            Pick(bios?.Version, board, "BIOS-Version"),
            Pick(bios?.Date, board, "BIOS-Datum"),
            bios?.Id ?? NotReadable,
            ReadTpm(),
            ReadSecureBoot(bootMode.Status == MainboardDiagnosticStatus.Notice),
            bootMode);
    }

    private static (string Text, MainboardDiagnosticStatus Status) ReadTpm()
    {
        // Win32_Tpm answers only to administrators; a refusal reads as not readable.
        var tpm = Query(@"root\CIMV2\Security\MicrosoftTpm", "SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm",
            item => (Enabled: item["IsEnabled_InitialValue"] is true && item["IsActivated_InitialValue"] is true, Version: Text(item, "SpecVersion")?.Split(',')[0].Trim()));
        // null means the query failed or was refused; an empty list means it ran and found no TPM.
        if (tpm is null) return (NotReadable, MainboardDiagnosticStatus.ReadIssue);
        if (tpm.Count == 0) return ("Nicht vorhanden", MainboardDiagnosticStatus.Notice);
        // Enabled needs both initial flags to be true. SpecVersion lists several versions
        // separated by commas, and only the first is shown.
        return tpm[0].Enabled ? ($"Aktiv (TPM {tpm[0].Version})", MainboardDiagnosticStatus.Ok) : ($"TPM {tpm[0].Version} vorhanden, ausgeschaltet", MainboardDiagnosticStatus.Notice);
    }

    private static (string Text, MainboardDiagnosticStatus Status) ReadSecureBoot(bool legacyBios)
    {
        try
        {
            var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null);
            // An integer 1 means active; any other integer means switched off.
            if (value is int enabled) return enabled == 1 ? ("Aktiv", MainboardDiagnosticStatus.Ok) : ("Ausgeschaltet", MainboardDiagnosticStatus.Notice);
            // Without the value, a legacy BIOS explains its absence; otherwise it counts as
            // unreadable.
            if (legacyBios) return ("Nicht unterstützt (Legacy-BIOS)", MainboardDiagnosticStatus.Notice);
        }
        catch (Exception)
        {
            // No registry on this system, or no read access.
        }

        return (NotReadable, MainboardDiagnosticStatus.ReadIssue);
    }

    private static (string Text, MainboardDiagnosticStatus Status) ReadBootMode()
    {
        try
        {
            if (GetFirmwareType(out var type))
            {
                // The values follow the Windows firmware type enumeration: 2 is UEFI and 1 is
                // legacy BIOS. Any other value, or a failed call, counts as unreadable.
                if (type == 2) return ("UEFI aktiv", MainboardDiagnosticStatus.Ok);
                if (type == 1) return ("Legacy-BIOS", MainboardDiagnosticStatus.Notice);
            }
        }
        catch (Exception)
        {
            // kernel32 is missing outside Windows.
        }

        return (NotReadable, MainboardDiagnosticStatus.ReadIssue);
    }

    /// <summary>
    /// The name falls back to the device ID, and the error code to 0 when WMI gives none.
    /// </summary>
    private static IReadOnlyList<PnpDevice>? ReadPnpDevices() =>
        Query(Cimv2, "SELECT DeviceID, Name, ConfigManagerErrorCode FROM Win32_PnPEntity",
            item => new PnpDevice(Text(item, "DeviceID") ?? string.Empty, Text(item, "Name") ?? Text(item, "DeviceID") ?? "Unbekanntes Gerät", Convert.ToInt32(item["ConfigManagerErrorCode"] ?? 0)));

    /// <summary>
    /// The chipset shows itself as the LPC/eSPI bridge, or else as the SMBus controller.
    /// </summary>
    private static string FindChipset(IReadOnlyList<PnpDevice>? devices) =>
        devices?.FirstOrDefault(device => ContainsAny(device.Name, "LPC", "eSPI", "Chipset", "Chipsatz"))?.Name
        ?? devices?.FirstOrDefault(device => ContainsAny(device.Name, "SMBus"))?.Name
        ?? NotReadable;

    /// <summary>
    /// Runs a WMI query; null when WMI is missing (outside Windows), refuses access or fails.
    /// </summary>
    private static List<T>? Query<T>(string scope, string query, Func<ManagementBaseObject, T> map)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            var rows = new List<T>();
            foreach (ManagementBaseObject item in results)
            {
                // Each row is disposed right after mapping, so map must copy what it needs out of
                // the object.
                using (item) rows.Add(map(item));
            }

            // An empty list means the query ran without results; callers tell that apart from
            // null.
            return rows;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank or whitespace values become null, so Pick falls through to the next source.
    /// </summary>
    private static string? Text(ManagementBaseObject item, string property) =>
        item[property]?.ToString()?.Trim() is { Length: > 0 } value ? value : null;

    private static string? FormatBiosDate(string? cimDate)
    {
        try
        {
            // Converts the CIM date string; a string that cannot be parsed is shown unchanged.
            return cimDate is null ? null : ManagementDateTimeConverter.ToDateTime(cimDate).ToString("dd.MM.yyyy");
        }
        catch (Exception)
        {
            return cimDate;
        }
    }

    /// <summary>
    /// The detail name must equal the name used for the Info row, and a detail reading n. v. counts
    /// as missing.
    /// </summary>
    private static string Pick(string? wmiValue, HardwareDevice? board, string detailName) =>
        wmiValue
        ?? board?.Details.FirstOrDefault(detail => detail.Name == detailName && !string.IsNullOrWhiteSpace(detail.Value) && detail.Value != "n. v.")?.Value
        ?? NotReadable;

    private static MainboardInfoItem Info(string name, string value) =>
        new() { Name = name, Value = value, Status = value == NotReadable ? MainboardDiagnosticStatus.ReadIssue : MainboardDiagnosticStatus.Ok };

    /// <summary>
    /// Dashboard alias readings never count as board readings.
    /// </summary>
    private static bool IsBoardReading(SensorReading reading) =>
        !reading.IsDashboardAlias && ContainsAny(reading.HardwareCategory, "Mainboard", "Motherboard", "SuperIO");

    private static SensorReading? Find(IEnumerable<SensorReading> readings, params string[] terms) =>
        readings.FirstOrDefault(reading => ContainsAny(reading.SensorName, terms));

    private static bool ContainsAny(string text, params string[] terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Critical before Warning before ReadIssue; Ok when nothing else is present.
    /// </summary>
    private static MainboardDiagnosticStatus Worst(IEnumerable<MainboardDiagnosticStatus> statuses)
    {
        // Notice and Unavailable are not ranked, so a list holding only those, or nothing at all,
        // gives Ok.
        var all = statuses.ToList();
        foreach (var status in new[] { MainboardDiagnosticStatus.Critical, MainboardDiagnosticStatus.Warning, MainboardDiagnosticStatus.ReadIssue })
        {
            if (all.Contains(status)) return status;
        }

        return MainboardDiagnosticStatus.Ok;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFirmwareType(out int firmwareType);

    private sealed record PnpDevice(string Id, string Name, int ErrorCode);

    private sealed record BoardIdentity(
        string SystemManufacturer,
        string Manufacturer,
        string Model,
        string BiosVersion,
        string BiosDate,
        string BiosId,
        (string Text, MainboardDiagnosticStatus Status) Tpm,
        (string Text, MainboardDiagnosticStatus Status) SecureBoot,
        (string Text, MainboardDiagnosticStatus Status) BootMode);
}
