/*
 * Groups one device's sensor readings into category sections for display and keeps those sections
 * stable across refreshes. UpdateReadings replaces the flat Readings list, builds fresh category
 * groups from it, then reconciles CategoryGroups against them, so existing sections are updated,
 * moved, inserted or removed rather than rebuilt. The expansion-state dictionary decides whether a
 * new section starts open, while a section that already exists keeps its own state. Counts,
 * last-update time and their localized texts are computed from Readings and re-announced after
 * each update.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class SensorDeviceGroupViewModel : ObservableObject
{
    public SensorDeviceGroupViewModel(
        string groupKey,
        string deviceName,
        string deviceType,
        string deviceCategory,
        int sortOrder,
        IEnumerable<SensorReading> readings,
        IReadOnlyDictionary<string, bool> expansionState)
    {
        GroupKey = groupKey;
        DeviceName = deviceName;
        DeviceType = deviceType;
        DeviceCategory = deviceCategory;
        SortOrder = sortOrder;
        // Both collections must exist before UpdateReadings runs, since it fills them;
        // construction takes the same path as a refresh.
        Readings = new ObservableCollection<SensorReading>();
        CategoryGroups = new ObservableCollection<SensorCategoryGroupViewModel>();
        UpdateReadings(readings, expansionState);
    }

    public string GroupKey { get; }

    public string DeviceName { get; }

    public string DeviceType { get; }

    public string DeviceCategory { get; }

    public int SortOrder { get; }

    public ObservableCollection<SensorReading> Readings { get; }

    public ObservableCollection<SensorCategoryGroupViewModel> CategoryGroups { get; }

    public int SensorCount => Readings.Count;

    public int CategoryCount => CategoryGroups.Count;

    public int TemperatureCount => Readings.Count(reading => reading.Kind == SensorKind.Temperature);

    /// <summary>
    /// Counts the same three kinds that GetCategoryKey puts in the Usage category.
    /// </summary>
    public int LoadCount => Readings.Count(reading => reading.Kind is SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage);

    public int AlertRelevantCount => Readings.Count(reading => reading.HasThresholds);

    /// <summary>
    /// DateTime.MinValue stands for no readings, and LastUpdatedText turns it into "-".
    /// </summary>
    public DateTime LastUpdated => Readings.Count == 0 ? DateTime.MinValue : Readings.Max(reading => reading.Timestamp);

    public string LastUpdatedText => LastUpdated == DateTime.MinValue ? "-" : LastUpdated.ToString("HH:mm:ss");

    /// <summary>
    /// Only the Drive type is localized; any other type string is shown as it is.
    /// </summary>
    public string DeviceTypeDisplay => DeviceType switch
    {
        "Drive" => LocalizationManager.Text("Sensor.DeviceTypeDrive"),
        _ => DeviceType
    };

    public string ComponentText => LocalizationManager.Format("Sensor.ComponentFormat", DeviceTypeDisplay);

    /// <summary>
    /// Icon path geometry is picked by an exact, case-sensitive match on the device type string,
    /// and unmatched types get the generic fallback path.
    /// </summary>
    public string IconPathData => DeviceType switch
    {
        "CPU" => "M9,9 L23,9 L23,23 L9,23 Z M12,12 L20,12 L20,20 L12,20 Z M4,11 L8,11 M4,16 L8,16 M4,21 L8,21 M24,11 L28,11 M24,16 L28,16 M24,21 L28,21 M11,4 L11,8 M16,4 L16,8 M21,4 L21,8 M11,24 L11,28 M16,24 L16,28 M21,24 L21,28",
        "GPU" => "M5,10 L23,10 L23,22 L5,22 Z M23,13 L28,13 L28,19 L23,19 M9,14 L15,14 M9,18 L19,18 M25,15 L28,15 M25,17 L28,17",
        "RAM" => "M6,11 L26,11 L26,21 L6,21 Z M9,21 L9,24 M13,21 L13,24 M17,21 L17,24 M21,21 L21,24 M10,15 L12,15 M15,15 L17,15 M20,15 L22,15",
        "Drive" => "M7,9 L25,9 Q27,9 27,12 L27,22 Q27,25 25,25 L7,25 Q5,25 5,22 L5,12 Q5,9 7,9 Z M9,21 L12,21 M15,21 L18,21 M22,21 L24,21",
        "Netzwerk" => "M16,7 L16,14 M8,25 L13,19 M24,25 L19,19 M13,19 L19,19 M13,14 L19,14 M16,14 L13,19 M16,14 L19,19 M14,5 L18,5 L18,9 L14,9 Z M6,23 L10,23 L10,27 L6,27 Z M22,23 L26,23 L26,27 L22,27 Z",
        "Mainboard" => "M7,7 L25,7 L25,25 L7,25 Z M11,11 L18,11 L18,18 L11,18 Z M20,10 L23,10 M20,14 L23,14 M20,18 L23,18 M10,22 L15,22 M18,22 L22,22",
        _ => "M7,7 L25,7 L25,25 L7,25 Z M11,11 L21,11 L21,21 L11,21 Z"
    };

    public string SensorCountText => LocalizationManager.Format("Sensor.SensorCountFormat", SensorCount);

    public string TemperatureCountText => LocalizationManager.Format("Sensor.TemperatureCountFormat", TemperatureCount);

    public string CategoryCountText => LocalizationManager.Format("Sensor.GroupCountFormat", CategoryCount);

    public string LastUpdatedBadgeText => LocalizationManager.Format("Sensor.UpdateFormat", LastUpdatedText);

    public void UpdateReadings(IEnumerable<SensorReading> readings, IReadOnlyDictionary<string, bool> expansionState)
    {
        // Materialized before Clear, so a caller passing Readings itself or a lazy query over it
        // still supplies the readings instead of an emptied collection.
        var readingList = readings.ToList();
        Readings.Clear();
        foreach (var reading in readingList)
        {
            Readings.Add(reading);
        }

        // ToList runs the lazy query once, after Readings is refilled, and gives the indexable
        // list that SynchronizeCategoryGroups walks by position.
        var desiredGroups = CreateCategoryGroups(expansionState).ToList();
        SynchronizeCategoryGroups(desiredGroups);

        // Every computed property is re-announced because none has a backing field that would
        // raise its own notification.
        OnPropertyChanged(nameof(SensorCount));
        OnPropertyChanged(nameof(CategoryCount));
        OnPropertyChanged(nameof(TemperatureCount));
        OnPropertyChanged(nameof(LoadCount));
        OnPropertyChanged(nameof(AlertRelevantCount));
        OnPropertyChanged(nameof(LastUpdated));
        OnPropertyChanged(nameof(LastUpdatedText));
        OnPropertyChanged(nameof(SensorCountText));
        OnPropertyChanged(nameof(TemperatureCountText));
        OnPropertyChanged(nameof(CategoryCountText));
        OnPropertyChanged(nameof(LastUpdatedBadgeText));
    }

    private IEnumerable<SensorCategoryGroupViewModel> CreateCategoryGroups(IReadOnlyDictionary<string, bool> expansionState)
    {
        // Buckets readings by a key carrying category key, title, subtitle and sort order
        // together; kinds sharing a category key also share the other three, so they land in one
        // bucket. Buckets are ordered by sort order, then by localized title, and each becomes a
        // new group whose readings are sorted by sensor name.
        return Readings
            .GroupBy(reading => new
            {
                CategoryKey = GetCategoryKey(reading.Kind),
                Title = GetCategoryTitle(reading.Kind),
                Subtitle = GetCategorySubtitle(reading.Kind),
                SortOrder = GetCategorySortOrder(reading.Kind)
            })
            .OrderBy(group => group.Key.SortOrder)
            .ThenBy(group => group.Key.Title)
            .Select(group =>
            {
                // Combines device name and category: a device named "CPU 0" with temperature
                // readings gives "CPU 0|Temperature", which is looked up in the saved state and
                // used to match groups on refresh.
                var expansionStateKey = $"{DeviceName}|{group.Key.CategoryKey}";
                var orderedReadings = group.OrderBy(reading => reading.SensorName).ToList();
                // A saved value, true or false, wins over the default rule.
                var expanded = expansionState.TryGetValue(expansionStateKey, out var savedExpanded)
                    ? savedExpanded
                    : ShouldExpandByDefault(group.Key.CategoryKey, orderedReadings.Count);

                return new SensorCategoryGroupViewModel(
                    expansionStateKey,
                    group.Key.Title,
                    group.Key.Subtitle,
                    group.Key.SortOrder,
                    orderedReadings,
                    expanded);
            });
    }

    /// <summary>
    /// Reconciles CategoryGroups with the desired list in two passes: the first makes each position
    /// hold the group with the desired key in desired order, and the second removes groups whose
    /// keys are no longer wanted.
    /// </summary>
    private void SynchronizeCategoryGroups(IReadOnlyList<SensorCategoryGroupViewModel> desiredGroups)
    {
        for (var index = 0; index < desiredGroups.Count; index++)
        {
            var desiredGroup = desiredGroups[index];
            // Keys are compared ignoring case, so keys differing only in case match the same
            // section.
            var existingGroup = CategoryGroups.FirstOrDefault(group =>
                group.ExpansionStateKey.Equals(desiredGroup.ExpansionStateKey, StringComparison.OrdinalIgnoreCase));

            if (existingGroup is null)
            {
                // Positions before index already hold the earlier desired groups, so inserting
                // here keeps the order built so far.
                CategoryGroups.Insert(index, desiredGroup);
                continue;
            }

            // The existing instance is kept and only its readings are replaced; its Title,
            // Subtitle and IsExpanded stay as they were, and the new desired instance is dropped.
            existingGroup.UpdateReadings(desiredGroup.Readings);

            var currentIndex = CategoryGroups.IndexOf(existingGroup);
            if (currentIndex != index)
            {
                // Move keeps the same object in the collection, so bound views see a reorder
                // instead of a removed and a new item.
                CategoryGroups.Move(currentIndex, index);
            }
        }

        // Walks backwards so RemoveAt does not shift items still to be checked.
        for (var index = CategoryGroups.Count - 1; index >= 0; index--)
        {
            var group = CategoryGroups[index];
            if (!desiredGroups.Any(desiredGroup =>
                desiredGroup.ExpansionStateKey.Equals(group.ExpansionStateKey, StringComparison.OrdinalIgnoreCase)))
            {
                CategoryGroups.RemoveAt(index);
            }
        }
    }

    private static bool ShouldExpandByDefault(string categoryKey, int count)
    {
        // Temperature is always open; other categories open only with at most eight readings, so 8
        // clock readings start open and 9 start closed.
        return categoryKey == "Temperature" || count <= 8;
    }

    private static string GetCategoryKey(SensorKind kind)
    {
        // Kinds not listed keep their enum name as key and form their own category; Health and
        // Status, for instance, get separate keys although they share a title.
        return kind switch
        {
            SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage => "Usage",
            SensorKind.Data or SensorKind.SmallData => "Data",
            SensorKind.Voltage or SensorKind.Current => "Electrical",
            _ => kind.ToString()
        };
    }

    private static string GetCategoryTitle(SensorKind kind)
    {
        return kind switch
        {
            SensorKind.Temperature => LocalizationManager.Text("Sensor.CategoryTemperature"),
            SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage => LocalizationManager.Text("Sensor.CategoryLoad"),
            SensorKind.FanSpeed => LocalizationManager.Text("Sensor.CategoryFan"),
            SensorKind.Clock => LocalizationManager.Text("Sensor.CategoryClock"),
            SensorKind.Power => LocalizationManager.Text("Sensor.KindPower"),
            SensorKind.Voltage or SensorKind.Current => LocalizationManager.Text("Sensor.CategoryElectrical"),
            SensorKind.Throughput => LocalizationManager.Text("Sensor.KindThroughput"),
            SensorKind.Data or SensorKind.SmallData => LocalizationManager.Text("Sensor.CategoryData"),
            SensorKind.Control => LocalizationManager.Text("Sensor.KindControl"),
            SensorKind.Level => LocalizationManager.Text("Sensor.CategoryLevel"),
            SensorKind.Factor => LocalizationManager.Text("Sensor.KindFactor"),
            SensorKind.Energy => LocalizationManager.Text("Nav.Energy"),
            SensorKind.Flow => LocalizationManager.Text("Sensor.KindFlow"),
            SensorKind.Time => LocalizationManager.Text("Sensor.CategoryTime"),
            SensorKind.Noise => LocalizationManager.Text("Sensor.CategoryNoise"),
            SensorKind.Health or SensorKind.Status => LocalizationManager.Text("Common.Status"),
            _ => kind.ToString()
        };
    }

    private static string GetCategorySubtitle(SensorKind kind)
    {
        return kind switch
        {
            SensorKind.Temperature => LocalizationManager.Text("Sensor.CategoryTemperatureSubtitle"),
            SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage => LocalizationManager.Text("Sensor.CategoryLoadSubtitle"),
            SensorKind.FanSpeed => LocalizationManager.Text("Sensor.CategoryFanSubtitle"),
            SensorKind.Clock => LocalizationManager.Text("Sensor.CategoryClockSubtitle"),
            SensorKind.Power => LocalizationManager.Text("Sensor.CategoryPowerSubtitle"),
            SensorKind.Voltage or SensorKind.Current => LocalizationManager.Text("Sensor.CategoryElectricalSubtitle"),
            SensorKind.Throughput => LocalizationManager.Text("Sensor.CategoryThroughputSubtitle"),
            _ => LocalizationManager.Text("Sensor.CategoryDefaultSubtitle")
        };
    }

    private static int GetCategorySortOrder(SensorKind kind)
    {
        // Listed categories come first in this order; all others share 10 and are then ordered by
        // title in CreateCategoryGroups.
        return kind switch
        {
            SensorKind.Temperature => 0,
            SensorKind.Load or SensorKind.MemoryUsage or SensorKind.StorageUsage => 1,
            SensorKind.FanSpeed => 2,
            SensorKind.Clock => 3,
            SensorKind.Power => 4,
            SensorKind.Voltage or SensorKind.Current => 5,
            SensorKind.Throughput => 6,
            _ => 10
        };
    }
}
