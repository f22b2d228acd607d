/*
 * Turns the dashboard's flat list of sensor readings into ordered per-device groups for display,
 * and rebuilds them whenever the dashboard reports new readings or the language changes. A rebuild
 * first saves each category's expanded state, then drops alias readings and keeps one data source
 * per physical device. It then groups and sorts what is left, reuses existing group view models by
 * key, and reorders the bound collection in place rather than replacing it. Grouping, ordering and
 * the choice of provider all start from GetDeviceType, so its first-match order decides where a
 * reading lands.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class SensorsViewModel : BaseViewModel
{
    private readonly DashboardViewModel _dashboardViewModel;
    /// <summary>
    /// Expanded state per category key, compared ignoring case, handed to every group on creation
    /// or update and kept across rebuilds; this class only adds or overwrites entries.
    /// </summary>
    private readonly Dictionary<string, bool> _categoryExpansionState = new(StringComparer.OrdinalIgnoreCase);

    public SensorsViewModel(DashboardViewModel dashboardViewModel)
    {
        _dashboardViewModel = dashboardViewModel;
        DisplayName = LocalizationManager.Text("Nav.Sensors");
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        _dashboardViewModel.SensorReadingsUpdated += OnSensorReadingsUpdated;
        RebuildGroups();
    }

    public ObservableCollection<SensorDeviceGroupViewModel> SensorGroups { get; } = new();

    public ObservableCollection<SensorReading> Readings => _dashboardViewModel.SensorReadings;

    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// Counts come from the built groups, so alias readings and readings from discarded providers
    /// are not included.
    /// </summary>
    public int SensorCount => SensorGroups.Sum(group => group.SensorCount);

    public int HardwareGroupCount => SensorGroups.Count;

    public string SummaryText => LocalizationManager.Format("Sensor.SummaryFormat", SensorCount, HardwareGroupCount);

    /// <summary>
    /// Unhooks both handlers so neither the dashboard nor the static language event keeps
    /// triggering rebuilds on this instance.
    /// </summary>
    public override void Dispose()
    {
        _dashboardViewModel.SensorReadingsUpdated -= OnSensorReadingsUpdated;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    private async Task RefreshAsync()
    {
        await _dashboardViewModel.RefreshAsync();
    }

    private void OnSensorReadingsUpdated(object? sender, EventArgs eventArgs)
    {
        RebuildGroups();
    }

    private void OnLanguageChanged(object? sender, EventArgs eventArgs)
    {
        DisplayName = LocalizationManager.Text("Nav.Sensors");
        RebuildGroups();
        OnPropertyChanged(nameof(SummaryText));
    }

    private void RebuildGroups()
    {
        // Runs before any group is touched so the current states are stored and can be passed to
        // the updated or newly created groups.
        CaptureExpansionState();

        // Category and sort order both derive from the device type, so groups are in effect split
        // by exact device name plus type. Groups sort by type rank with CPU first and unknown
        // types last, then by name; readings inside a group sort by kind rank, then by sensor
        // name.
        var groupedReadings = SelectPrimaryProviderReadings(Readings.Where(reading => !reading.IsDashboardAlias))
            .GroupBy(reading => new { reading.DeviceName, DeviceType = GetDeviceType(reading), DeviceCategory = GetDeviceCategory(reading), SortOrder = GetDeviceSortOrder(reading) })
            .OrderBy(group => group.Key.SortOrder)
            .ThenBy(group => group.Key.DeviceName)
            .Select(group => new
            {
                GroupKey = $"{group.Key.DeviceName}|{group.Key.DeviceType}|{group.Key.DeviceCategory}",
                group.Key.DeviceName,
                group.Key.DeviceType,
                group.Key.DeviceCategory,
                group.Key.SortOrder,
                Readings = group
                    .OrderBy(reading => GetSensorSortOrder(reading.Kind))
                    .ThenBy(reading => reading.SensorName)
                    .ToList()
            })
            .ToList();

        var desiredGroups = new List<SensorDeviceGroupViewModel>();
        foreach (var group in groupedReadings)
        {
            // The key is matched ignoring case, so a known device keeps its view model instance
            // and its UI state and only receives new readings.
            var existingGroup = SensorGroups.FirstOrDefault(item => item.GroupKey.Equals(group.GroupKey, StringComparison.OrdinalIgnoreCase));
            if (existingGroup is null)
            {
                existingGroup = new SensorDeviceGroupViewModel(group.GroupKey, group.DeviceName, group.DeviceType, group.DeviceCategory, group.SortOrder, group.Readings, _categoryExpansionState);
            }
            else
            {
                existingGroup.UpdateReadings(group.Readings, _categoryExpansionState);
            }

            desiredGroups.Add(existingGroup);
        }

        // Uses in-place inserts, moves and removals so bound views see incremental changes instead
        // of a reset.
        SynchronizeSensorGroups(desiredGroups);

        OnPropertyChanged(nameof(SensorCount));
        OnPropertyChanged(nameof(HardwareGroupCount));
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>
    /// Buckets readings by device type plus normalized name; when a bucket holds several sources,
    /// only the best-scoring source's readings survive. Example: sources A (3 positive
    /// temperatures, 12 positive values, priority 1) and B (no temperatures, 40 values, priority 5)
    /// score 30121 and 405, so only A is kept. Ties fall to reading count, then to the first source
    /// seen, because OrderByDescending is stable.
    /// </summary>
    private static IEnumerable<SensorReading> SelectPrimaryProviderReadings(IEnumerable<SensorReading> readings)
    {
        return readings
            .GroupBy(GetProviderDeduplicationKey, StringComparer.OrdinalIgnoreCase)
            .SelectMany(deviceGroup =>
            {
                var providerGroups = deviceGroup
                    .GroupBy(reading => NormalizeSource(reading.Source), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With a single source, including blank sources folded into Unknown, there is
                // nothing to choose, so the whole bucket passes through.
                if (providerGroups.Count <= 1)
                {
                    return deviceGroup;
                }

                return providerGroups
                    .OrderByDescending(ScoreProviderGroup)
                    .ThenByDescending(group => group.Count())
                    .First();
            })
            .ToList();
    }

    private void CaptureExpansionState()
    {
        foreach (var categoryGroup in SensorGroups.SelectMany(group => group.CategoryGroups))
        {
            _categoryExpansionState[categoryGroup.ExpansionStateKey] = categoryGroup.IsExpanded;
        }
    }

    /// <summary>
    /// Example: current [A, B, C], desired [C, A]. At index 0, C moves from 2 to 0, giving [C, A,
    /// B]. At index 1, A is already in place. The backward sweep then removes B, and running from
    /// the end keeps the remaining indexes valid while deleting.
    /// </summary>
    private void SynchronizeSensorGroups(IReadOnlyList<SensorDeviceGroupViewModel> desiredGroups)
    {
        for (var index = 0; index < desiredGroups.Count; index++)
        {
            var group = desiredGroups[index];
            var currentIndex = SensorGroups.IndexOf(group);
            if (currentIndex < 0)
            {
                SensorGroups.Insert(index, group);
                continue;
            }

            if (currentIndex != index)
            {
                SensorGroups.Move(currentIndex, index);
            }
        }

        for (var index = SensorGroups.Count - 1; index >= 0; index--)
        {
            if (!desiredGroups.Contains(SensorGroups[index]))
            {
                SensorGroups.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// The first match wins, testing the id prefix or a category substring in a fixed order. An id
    /// starting with cpu therefore yields CPU even if its category names another kind, and anything
    /// unmatched becomes Hardware. GetDeviceSortOrder switches on these exact strings, so renaming
    /// one means changing both.
    /// </summary>
    private static string GetDeviceType(SensorReading reading)
    {
        if (reading.DeviceId.StartsWith("cpu", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Cpu", StringComparison.OrdinalIgnoreCase))
            return "CPU";

        if (reading.DeviceId.StartsWith("mem", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Memory", StringComparison.OrdinalIgnoreCase))
            return "RAM";

        if (reading.DeviceId.StartsWith("gpu", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Gpu", StringComparison.OrdinalIgnoreCase))
            return "GPU";

        if (reading.DeviceId.StartsWith("disk", StringComparison.OrdinalIgnoreCase) || reading.DeviceId.StartsWith("drive", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Storage", StringComparison.OrdinalIgnoreCase))
            return "Drive";

        if (reading.DeviceId.StartsWith("net", StringComparison.OrdinalIgnoreCase) || reading.DeviceId.StartsWith("network", StringComparison.OrdinalIgnoreCase) || reading.HardwareCategory.Contains("Network", StringComparison.OrdinalIgnoreCase))
            return "Netzwerk";

        if (reading.HardwareCategory.Contains("Motherboard", StringComparison.OrdinalIgnoreCase))
            return "Mainboard";

        return "Hardware";
    }

    private static string GetProviderDeduplicationKey(SensorReading reading)
    {
        return $"{GetDeviceType(reading)}|{NormalizeDeviceName(reading.DeviceName)}";
    }

    /// <summary>
    /// Example: " Foo  Bar Processor " is trimmed and upper-cased to "FOO  BAR PROCESSOR", loses "
    /// PROCESSOR" to become "FOO  BAR", and the loop collapses the double space to "FOO BAR". The
    /// longer suffix is removed first so it goes whole, rather than leaving " 16-CORE" behind.
    /// </summary>
    private static string NormalizeDeviceName(string deviceName)
    {
        var normalized = deviceName.Trim().ToUpperInvariant()
            .Replace(" 16-CORE PROCESSOR", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" PROCESSOR", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" CPU", string.Empty, StringComparison.OrdinalIgnoreCase);

        while (normalized.Contains("  ", StringComparison.Ordinal))
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);

        return normalized;
    }

    private static string NormalizeSource(string source)
    {
        return string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim();
    }

    /// <summary>
    /// Each positive temperature adds 10000 and each positive value of any kind adds 10, so
    /// temperatures dominate. The priority (1 to 5) stays below 10 and only decides between equal
    /// counts. NaN, zero and negative values add nothing.
    /// </summary>
    private static int ScoreProviderGroup(IGrouping<string, SensorReading> providerGroup)
    {
        var temperatureCount = providerGroup.Count(reading => reading.Kind == SensorKind.Temperature && !double.IsNaN(reading.Value) && reading.Value > 0);
        var validCount = providerGroup.Count(reading => !double.IsNaN(reading.Value) && reading.Value > 0);
        var sourcePriority = GetProviderPriority(providerGroup.Key);

        return (temperatureCount * 10000) + (validCount * 10) + sourcePriority;
    }

    /// <summary>
    /// The names are matched exactly and case-sensitively; any other source, including Unknown,
    /// gets the lowest priority.
    /// </summary>
    private static int GetProviderPriority(string source)
    {
        return source switch
        {
            "OpenHardwareMonitor" => 5,
            "LibreHardwareMonitor" => 4,
            "Windows" => 2,
            _ => 1
        };
    }

    private static string GetDeviceCategory(SensorReading reading)
    {
        return GetDeviceType(reading);
    }

    private static int GetDeviceSortOrder(SensorReading reading)
    {
        return GetDeviceType(reading) switch
        {
            "CPU" => 0,
            "RAM" => 1,
            "GPU" => 2,
            "Drive" => 3,
            "Netzwerk" => 4,
            "Mainboard" => 5,
            _ => 9,
        };
    }

    /// <summary>
    /// Usage kinds share one rank, as do voltage and current, so within a rank the order falls back
    /// to sensor name; unlisted kinds go last.
    /// </summary>
    private static int GetSensorSortOrder(SensorKind kind)
    {
        return kind switch
        {
            SensorKind.Temperature => 0,
            SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage => 1,
            SensorKind.FanSpeed => 2,
            SensorKind.Clock => 3,
            SensorKind.Power => 4,
            SensorKind.Voltage or SensorKind.Current => 5,
            SensorKind.Throughput => 6,
            _ => 9,
        };
    }
}
