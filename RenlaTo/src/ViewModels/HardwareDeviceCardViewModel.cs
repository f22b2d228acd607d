/*
 * Wraps one hardware device for a UI card. It filters incoming sensor readings down to the ones
 * that belong to that device. From them it builds a live value, an average temperature, a rolling
 * chart history and the detail rows for the selected tab. The constructor sorts memory details
 * into summary rows, population lines and module cards before the first refresh, because the
 * memory detail lists depend on that split. ApplyReadings is the update path: it replaces
 * _latestReadings, writes values back onto the device's sensors, recomputes the display properties
 * and rebuilds DisplayedDetails. Changing SelectedTabKey also rebuilds DisplayedDetails.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class HardwareDeviceCardViewModel : ObservableObject
{
    /// <summary>
    /// Holds only the readings that MatchesDeviceReading accepted on the last ApplyReadings call.
    /// The live value, the average and every tab builder read from it, so it is replaced on each
    /// call rather than accumulated.
    /// </summary>
    private readonly List<SensorReading> _latestReadings = [];
    private double _liveProgress;
    private double _averageTemperatureProgress;
    /// <summary>
    /// Tab keys are plain strings compared by the Is...Selected properties, and any key that
    /// RefreshDisplayedDetails does not recognise falls through to the overview rows.
    /// </summary>
    private string _selectedTabKey = "overview";
    private string _liveValueText = "N/V";
    private string _averageTemperatureText = "N/V";

    public HardwareDeviceCardViewModel(HardwareDevice device)
    {
        Device = device;
        // Only string parameters are accepted, and the "details" key is refused while that tab
        // would show the same rows as the overview.
        SetTabCommand = new RelayCommand(parameter =>
        {
            if (parameter is not string key) return;
            if (key == "details" && !IsDetailsTabVisible) return;
            SelectedTabKey = key;
        });
        // Order matters: BuildMemoryDetails prefers MemorySummaryDetails, so the layout must be
        // filled before the first refresh builds any rows.
        BuildMemoryLayout();
        SeedHistory();
        RefreshDisplayedDetails();
    }

    public HardwareDevice Device { get; }
    public ICommand SetTabCommand { get; }
    /// <summary>
    /// Holds chart points in the range 0 to 100; SeedHistory fills 48 points up front and
    /// AppendHistory keeps it at that length.
    /// </summary>
    public ObservableCollection<double> LiveHistory { get; } = [];
    public ObservableCollection<HardwareDeviceDetail> DisplayedDetails { get; } = [];
    public ObservableCollection<HardwareDeviceDetail> MemorySummaryDetails { get; } = [];
    public ObservableCollection<MemoryModuleLineViewModel> MemoryPopulationLines { get; } = [];
    public ObservableCollection<MemoryModuleViewModel> MemoryModules { get; } = [];
    /// <summary>
    /// These forward to the device on every read, and this class raises no PropertyChanged for them
    /// itself.
    /// </summary>
    public string Id => Device.Id;
    public string Name => Device.Name;
    public string Manufacturer => Device.Manufacturer;
    public string Model => Device.Model;
    public HardwareDeviceType Type => Device.Type;
    public bool IsOnline => Device.IsOnline;
    public string StatusText => Device.StatusText;
    public ObservableCollection<HardwareSensor> Sensors => Device.Sensors;
    public ObservableCollection<HardwareDeviceDetail> Details => Device.Details;
    public DateTime LastSeen => Device.LastSeen;

    public string SelectedTabKey
    {
        get => _selectedTabKey;
        set
        {
            // SetProperty returns false for an unchanged key, so reselecting the current tab
            // raises nothing and skips the rebuild; a new flag derived from the key needs its own
            // notification here.
            if (SetProperty(ref _selectedTabKey, value))
            {
                OnPropertyChanged(nameof(IsOverviewSelected));
                OnPropertyChanged(nameof(IsDetailsSelected));
                OnPropertyChanged(nameof(IsTemperaturesSelected));
                OnPropertyChanged(nameof(IsPowerSelected));
                OnPropertyChanged(nameof(IsResultsSelected));
                OnPropertyChanged(nameof(IsDetailsTabVisible));
                OnPropertyChanged(nameof(IsMemoryModuleLayoutVisible));
                OnPropertyChanged(nameof(IsGenericDetailLayoutVisible));
                RefreshDisplayedDetails();
            }
        }
    }

    public bool IsOverviewSelected => SelectedTabKey == "overview";
    public bool IsDetailsSelected => SelectedTabKey == "details";
    /// <summary>
    /// Builds and compares both row lists on every read. For a non-memory device it is true only
    /// with more than 12 details, e.g. 15 details gives 12 overview rows against 15. For a memory
    /// device both sides come from BuildMemoryDetails, so it is false.
    /// </summary>
    public bool IsDetailsTabVisible => !AreDetailsEquivalent(BuildOverviewDetails(), BuildDetailsTabDetails());
    public bool IsTemperaturesSelected => SelectedTabKey == "temperatures";
    public bool IsPowerSelected => SelectedTabKey == "power";
    public bool IsResultsSelected => SelectedTabKey == "results";
    public bool IsMemory => Type == HardwareDeviceType.Memory;
    /// <summary>
    /// The module layout replaces the generic list only on the overview and details tabs; other
    /// tabs of a memory card still use DisplayedDetails.
    /// </summary>
    public bool IsMemoryModuleLayoutVisible => IsMemory && (IsOverviewSelected || IsDetailsSelected);
    public bool IsGenericDetailLayoutVisible => !IsMemoryModuleLayoutVisible;

    public string LiveValueText
    {
        get => _liveValueText;
        private set => SetProperty(ref _liveValueText, value);
    }

    public double LiveProgress
    {
        get => _liveProgress;
        private set => SetProperty(ref _liveProgress, value);
    }

    public string AverageTemperatureText
    {
        get => _averageTemperatureText;
        private set => SetProperty(ref _averageTemperatureText, value);
    }

    public double AverageTemperatureProgress
    {
        get => _averageTemperatureProgress;
        private set => SetProperty(ref _averageTemperatureProgress, value);
    }

    public void ApplyReadings(IReadOnlyList<SensorReading> readings)
    {
        _latestReadings.Clear();
        // Readings with NaN values still enter the list here; each later step filters NaN on its
        // own terms.
        _latestReadings.AddRange(readings.Where(MatchesDeviceReading));
        // The device's own sensors take their reading's value; a device with sensors is online
        // while at least one of them reports.
        var ownReadings = Device.Sensors.Select(sensor => (Sensor: sensor, Reading: _latestReadings.FirstOrDefault(reading => reading.SensorId.Equals(sensor.Id, StringComparison.OrdinalIgnoreCase) && !double.IsNaN(reading.Value)))).Where(pair => pair.Reading is not null).ToList();
        // Only sensors with a matching non-NaN reading change, and the others keep their previous
        // CurrentValue.
        foreach (var (sensor, reading) in ownReadings) sensor.CurrentValue = reading!.Value;
        // A device without sensors keeps its IsOnline value. LastSeen becomes the newest matched
        // timestamp and stays unchanged when nothing matched.
        if (Device.Sensors.Count > 0) Device.IsOnline = ownReadings.Count > 0;
        if (ownReadings.Count > 0) Device.LastSeen = ownReadings.Max(pair => pair.Reading!.Timestamp);

        // The chosen reading is not swapped for a lower-priority one when its value is NaN; the
        // card then shows the placeholder text.
        var live = SelectLiveReading();
        if (live is not null && !double.IsNaN(live.Value))
        {
            // Throughput always gets one decimal, e.g. 12.34 MB/s gives "12.3 MB/s". Other values
            // get up to one decimal, e.g. 45.0 with unit "%" gives "45 %", and the unit is dropped
            // when blank.
            LiveValueText = live.Unit == "MB/s" ? $"{live.Value:0.0} {live.Unit}" : string.IsNullOrWhiteSpace(live.Unit) ? $"{live.Value:0.#}" : $"{live.Value:0.#} {live.Unit}";
            // MB/s is scaled so that 125 fills the bar: 62.5 gives 50 and 200 clamps to 100. Other
            // units are taken as a percentage directly, so a fan at 1500 RPM shows 100.
            LiveProgress = live.Unit == "MB/s" ? Math.Clamp(live.Value / 125d * 100d, 0, 100) : Math.Clamp(live.Value, 0, 100);
        }
        else
        {
            LiveValueText = "N/V";
            LiveProgress = 0;
        }
        // A point is added on every call, including 0 when there is no live value, so the chart
        // keeps moving.
        AppendHistory(LiveProgress);

        // Zero, negative and NaN values are left out of the average; e.g. 40, 0 and 60 give 50,
        // shown as "50 °C" with progress 50.
        var temperatures = _latestReadings.Where(reading => reading.Kind == SensorKind.Temperature && !double.IsNaN(reading.Value) && reading.Value > 0).ToList();
        if (temperatures.Count > 0)
        {
            var average = temperatures.Average(reading => reading.Value);
            AverageTemperatureText = $"{average:0.#} °C";
            AverageTemperatureProgress = Math.Clamp(average, 0, 100);
        }
        else
        {
            AverageTemperatureText = "N/V";
            AverageTemperatureProgress = 0;
        }
        // DisplayedDetails is rebuilt so the current tab shows the new readings.
        RefreshDisplayedDetails();
    }

    /// <summary>
    /// A blank query matches every card. Otherwise the match is a case-insensitive substring test
    /// on name, model, manufacturer and any detail name or value; sensors are not searched.
    /// </summary>
    public bool MatchesSearch(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        return Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Model.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Manufacturer.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Details.Any(detail => detail.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || detail.Value.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshDisplayedDetails()
    {
        // A "details" key whose tab is hidden (the setter is public, unlike the guarded command)
        // falls back to the overview rows.
        var values = SelectedTabKey switch
        {
            "details" when !IsDetailsTabVisible => BuildOverviewDetails(),
            "details" => BuildDetailsTabDetails(),
            "temperatures" => BuildTemperatureDetails(),
            "power" => BuildPowerDetails(),
            "results" => BuildResultDetails(),
            _ => BuildOverviewDetails()
        };
        // The collection is cleared and refilled in place, so bound views see a reset followed by
        // one add per row.
        DisplayedDetails.Clear();
        foreach (var detail in values) DisplayedDetails.Add(detail);
    }

    private List<HardwareDeviceDetail> BuildOverviewDetails()
    {
        if (!IsMemory)
        {
            // Non-memory overviews show the first 12 details in device order.
            return Details.Take(12).ToList();
        }

        return BuildMemoryDetails();
    }

    private List<HardwareDeviceDetail> BuildDetailsTabDetails()
    {
        if (!IsMemory)
        {
            return Details.ToList();
        }

        return BuildMemoryDetails();
    }

    /// <summary>
    /// Rows are compared by position using ordinal Name and Value, so the same rows in a different
    /// order count as different.
    /// </summary>
    private static bool AreDetailsEquivalent(
        IReadOnlyList<HardwareDeviceDetail> overviewDetails,
        IReadOnlyList<HardwareDeviceDetail> details)
    {
        if (overviewDetails.Count != details.Count)
        {
            return false;
        }

        for (var i = 0; i < overviewDetails.Count; i++)
        {
            if (!string.Equals(overviewDetails[i].Name, details[i].Name, StringComparison.Ordinal) ||
                !string.Equals(overviewDetails[i].Value, details[i].Value, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private List<HardwareDeviceDetail> BuildMemoryDetails()
    {
        // Without summary rows, it falls back to the first 8 details that are not modules; that
        // fallback can include population details.
        return MemorySummaryDetails.Count > 0
            ? MemorySummaryDetails.ToList()
            : Details.Where(detail => !IsMemoryModuleDetail(detail)).Take(8).ToList();
    }

    /// <summary>
    /// Walks Details once in order and puts each detail into exactly one bucket: module card,
    /// population lines or summary. It runs only from the constructor, so later changes to Details
    /// are not re-sorted.
    /// </summary>
    private void BuildMemoryLayout()
    {
        if (!IsMemory)
        {
            return;
        }

        MemorySummaryDetails.Clear();
        MemoryPopulationLines.Clear();
        MemoryModules.Clear();

        foreach (var detail in Details)
        {
            if (IsMemoryModuleDetail(detail))
            {
                MemoryModules.Add(CreateMemoryModule(detail));
                continue;
            }

            if (IsMemoryPopulationDetail(detail))
            {
                foreach (var line in SplitPopulation(detail.Value))
                {
                    // Labels run on across every population detail: values "A | B" and then "C"
                    // give 1., 2. and 3.
                    MemoryPopulationLines.Add(new MemoryModuleLineViewModel
                    {
                        Label = $"{MemoryPopulationLines.Count + 1}.",
                        Value = line
                    });
                }

                continue;
            }

            MemorySummaryDetails.Add(detail);
        }
    }

    /// <summary>
    /// Each non-empty line becomes a row, split at its first colon. For example, "Size: 16 GB"
    /// gives label "Size" and value "16 GB", and "a: b: c" gives value "b: c". A line with no
    /// colon, or one that starts with a colon, becomes a value-only row.
    /// </summary>
    private static MemoryModuleViewModel CreateMemoryModule(HardwareDeviceDetail detail)
    {
        var module = new MemoryModuleViewModel { Title = detail.Name };
        foreach (var line in SplitLines(detail.Value))
        {
            var separator = line.IndexOf(':');
            if (separator > 0)
            {
                module.Lines.Add(new MemoryModuleLineViewModel
                {
                    Label = line[..separator].Trim(),
                    Value = line[(separator + 1)..].Trim()
                });
            }
            else
            {
                module.Lines.Add(new MemoryModuleLineViewModel { Value = line });
            }
        }

        return module;
    }

    /// <summary>
    /// Splits on '|' with trimming, so "A | | B" yields "A" and "B".
    /// </summary>
    private static IEnumerable<string> SplitPopulation(string value)
        => value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line));

    /// <summary>
    /// CRLF is turned into LF before splitting, so trimmed entries carry no stray carriage returns.
    /// </summary>
    private static IEnumerable<string> SplitLines(string value)
        => value.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line));

    /// <summary>
    /// Module details are recognised by name only, case-insensitively, with a trailing space
    /// required, so a name of just "Module" does not count.
    /// </summary>
    private static bool IsMemoryModuleDetail(HardwareDeviceDetail detail)
        => detail.Name.StartsWith("Modul ", StringComparison.OrdinalIgnoreCase) ||
           detail.Name.StartsWith("Module ", StringComparison.OrdinalIgnoreCase);

    private static bool IsMemoryPopulationDetail(HardwareDeviceDetail detail)
        => detail.Name.Equals("Bestückung", StringComparison.OrdinalIgnoreCase) ||
           detail.Name.Equals("Population", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists every non-NaN temperature reading, including the zero or negative ones that the
    /// average ignores. The fallback row appears only when there is no such reading, and in that
    /// case AverageTemperatureText also holds its placeholder.
    /// </summary>
    private List<HardwareDeviceDetail> BuildTemperatureDetails()
    {
        var details = _latestReadings
            .Where(reading => reading.Kind == SensorKind.Temperature && !double.IsNaN(reading.Value))
            .Select(reading => new HardwareDeviceDetail { Name = reading.SensorName, Value = reading.DisplayValue })
            .ToList();
        if (details.Count == 0) details.Add(new HardwareDeviceDetail { Name = LocalizationManager.Text("Hardware.AverageTemperature"), Value = AverageTemperatureText });
        return details;
    }

    /// <summary>
    /// Works in three tiers: live readings of the usage, throughput, clock and power kinds (NaN is
    /// not filtered here), then static details whose names contain one of the listed words, and
    /// finally a single live-load row.
    /// </summary>
    private List<HardwareDeviceDetail> BuildPowerDetails()
    {
        var details = _latestReadings
            .Where(reading => reading.Kind is SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage or SensorKind.Throughput or SensorKind.Clock or SensorKind.Power)
            .Select(reading => new HardwareDeviceDetail { Name = reading.SensorName, Value = reading.DisplayValue })
            .ToList();
        if (details.Count == 0)
        {
            details.AddRange(Details.Where(detail => detail.Name.Contains("Takt", StringComparison.OrdinalIgnoreCase) || detail.Name.Contains("Clock", StringComparison.OrdinalIgnoreCase) || detail.Name.Contains("Watt", StringComparison.OrdinalIgnoreCase) || detail.Name.Contains("VRAM", StringComparison.OrdinalIgnoreCase) || detail.Name.Contains("Link-Speed", StringComparison.OrdinalIgnoreCase) || detail.Name.Contains("Cache", StringComparison.OrdinalIgnoreCase) || detail.Name.Contains("Speicher", StringComparison.OrdinalIgnoreCase)));
        }
        if (details.Count == 0) details.Add(new HardwareDeviceDetail { Name = LocalizationManager.Text("Hardware.LiveLoad"), Value = LiveValueText });
        return details;
    }

    /// <summary>
    /// Always six rows, holding values as of the last rebuild; the time uses a 24-hour clock taken
    /// from LastSeen.
    /// </summary>
    private List<HardwareDeviceDetail> BuildResultDetails()
    {
        return
        [
            new HardwareDeviceDetail { Name = LocalizationManager.Text("Common.Status"), Value = StatusText },
            new HardwareDeviceDetail { Name = LocalizationManager.Text("Hardware.Sensors"), Value = Sensors.Count.ToString() },
            new HardwareDeviceDetail { Name = LocalizationManager.Text("Hardware.DetailCount"), Value = Details.Count.ToString() },
            new HardwareDeviceDetail { Name = LocalizationManager.Text("Hardware.LiveLoad"), Value = LiveValueText },
            new HardwareDeviceDetail { Name = LocalizationManager.Text("Hardware.AverageTemperature"), Value = AverageTemperatureText },
            new HardwareDeviceDetail { Name = LocalizationManager.Text("Common.Time"), Value = LastSeen.ToString("HH:mm:ss") }
        ];
    }

    /// <summary>
    /// Priority goes load and usage kinds first, then throughput, then fan speed or power, and
    /// within a tier the first reading in list order wins.
    /// </summary>
    private SensorReading? SelectLiveReading()
    {
        return _latestReadings.FirstOrDefault(reading => reading.Kind is SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage)
            ?? _latestReadings.FirstOrDefault(reading => reading.Kind == SensorKind.Throughput)
            ?? _latestReadings.FirstOrDefault(reading => reading.Kind is SensorKind.FanSpeed or SensorKind.Power);
    }

    /// <summary>
    /// Rules are tried in order, all case-insensitive: the sensor id belongs to this device, the
    /// device id is equal, one device name contains the other, and finally a per-type id or
    /// category keyword. The keyword rule lets one reading be accepted by several cards of the same
    /// type.
    /// </summary>
    private bool MatchesDeviceReading(SensorReading reading)
    {
        if (Device.Sensors.Any(sensor => sensor.Id.Equals(reading.SensorId, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (reading.DeviceId.Equals(Device.Id, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A blank DeviceName is skipped because Contains with an empty string is true for any
        // name, which would match every card.
        if (!string.IsNullOrWhiteSpace(reading.DeviceName) &&
            (Device.Name.Contains(reading.DeviceName, StringComparison.OrdinalIgnoreCase) ||
             reading.DeviceName.Contains(Device.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return Type switch
        {
            HardwareDeviceType.Cpu => reading.SensorId.Contains("cpu", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Cpu", StringComparison.OrdinalIgnoreCase),
            HardwareDeviceType.Gpu => reading.SensorId.Contains("gpu", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Gpu", StringComparison.OrdinalIgnoreCase),
            HardwareDeviceType.Memory => reading.SensorId.Contains("ram", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Memory", StringComparison.OrdinalIgnoreCase),
            HardwareDeviceType.Storage => reading.SensorId.Contains("drive", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Storage", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("HardDisk", StringComparison.OrdinalIgnoreCase),
            HardwareDeviceType.Network => reading.SensorId.Contains("network", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Network", StringComparison.OrdinalIgnoreCase),
            HardwareDeviceType.Mainboard => reading.HardwareCategory.Contains("Mainboard", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Motherboard", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("SuperIO", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Keeps at most 48 points by dropping the oldest from the front.
    /// </summary>
    private void AppendHistory(double value)
    {
        LiveHistory.Add(Math.Clamp(value, 0, 100));
        while (LiveHistory.Count > 48) LiveHistory.RemoveAt(0);
    }

    private void SeedHistory()
    {
        // The base is the first sensor's value or, with no sensors, four times the detail count,
        // clamped to 4..72; e.g. 10 details gives 40.
        var baseValue = Math.Clamp(Device.Sensors.FirstOrDefault()?.CurrentValue ?? Device.Details.Count * 4.0, 4, 72);
        var swing = new[] { -5d, 2d, 4d, -3d, 1d, 0d, 5d, -2d, 3d, -1d, 2d, 6d, -4d, -2d, 1d, 0d, 4d, -1d };
        // Casting Type to an int shifts where the 18-entry offset cycle starts; if it were 3, the
        // first point would be 40 + (-3) = 37. The cycle wraps to fill all 48 points.
        for (var i = 0; i < 48; i++) LiveHistory.Add(Math.Clamp(baseValue + swing[(i + (int)Type) % swing.Length], 0, 100));
    }
}
