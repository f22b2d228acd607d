/*
 * Holds the readings of one sensor category within a device, with count, status and last-update
 * texts for display. The owning device group creates it with an initial expansion state and later
 * calls UpdateReadings to swap the readings in place. ExpansionStateKey is how the owner finds
 * this instance again on each refresh.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class SensorCategoryGroupViewModel : ObservableObject
{
    private bool _isExpanded;

    public SensorCategoryGroupViewModel(
        string expansionStateKey,
        string title,
        string subtitle,
        int sortOrder,
        IEnumerable<SensorReading> readings,
        bool isExpanded)
    {
        ExpansionStateKey = expansionStateKey;
        Title = title;
        Subtitle = subtitle;
        SortOrder = sortOrder;
        // Copies the given readings into a new collection owned by this group.
        Readings = new ObservableCollection<SensorReading>(readings);
        _isExpanded = isExpanded;
    }

    public string ExpansionStateKey { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public int SortOrder { get; }

    public ObservableCollection<SensorReading> Readings { get; }

    public int SensorCount => Readings.Count;

    public string SensorCountText => LocalizationManager.Format("Sensor.ValueCountFormat", SensorCount);

    public string StatusText
    {
        get
        {
            // Critical outranks Warning, so one critical reading decides the status whatever else
            // is present, and an empty group falls through to the plain "OK".
            if (Readings.Any(reading => reading.Status == MetricStatus.Critical))
            {
                return LocalizationManager.Text("Status.Critical");
            }

            if (Readings.Any(reading => reading.Status == MetricStatus.Warning))
            {
                return LocalizationManager.Text("Status.Warning");
            }

            return "OK";
        }
    }

    /// <summary>
    /// Latest timestamp among the readings, or "-" when there are none.
    /// </summary>
    public string LastUpdatedText => Readings.Count == 0 ? "-" : Readings.Max(reading => reading.Timestamp).ToString("HH:mm:ss");

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public void UpdateReadings(IEnumerable<SensorReading> readings)
    {
        Readings.Clear();
        foreach (var reading in readings)
        {
            Readings.Add(reading);
        }

        // These properties are computed from Readings with no backing field, so without these
        // calls bound views would keep the old values.
        OnPropertyChanged(nameof(SensorCount));
        OnPropertyChanged(nameof(SensorCountText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(LastUpdatedText));
    }
}
