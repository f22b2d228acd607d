/*
 * Observable state of one dashboard tile: raw value, optional text override, unit, availability,
 * progress and a history series. DisplayValue and DisplayUnit are computed from these, so each
 * setter that feeds them re-announces them when its value changes.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;

namespace RenlaTo.Models;

/// <summary>
/// Kachel-Metrik für die Dashboard-Übersicht.
/// </summary>
public sealed class DashboardMetric : ObservableObject
{
    private double _value;
    private double _progress;
    private MetricStatus _status;
    private bool _isAvailable;

    /// <summary>
    /// Stabile Kennung, unabhängig von der Anzeigesprache.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Subtitle { get => _subtitle; set => SetProperty(ref _subtitle, value); }
    /// <summary>
    /// Unit affects both the number format and the shown unit, hence two extra notifications; Value
    /// below only touches DisplayValue.
    /// </summary>
    public string Unit { get => _unit; set { if (SetProperty(ref _unit, value)) { OnPropertyChanged(nameof(DisplayValue)); OnPropertyChanged(nameof(DisplayUnit)); } } }
    public double Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
                OnPropertyChanged(nameof(DisplayValue));
        }
    }
    public string TextValue
    {
        get => _textValue;
        set
        {
            if (SetProperty(ref _textValue, value))
            {
                OnPropertyChanged(nameof(DisplayValue));
                OnPropertyChanged(nameof(DisplayUnit));
            }
        }
    }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    /// <summary>
    /// Clamped to 0–100 before storing, so 130 is kept as 100 and -5 as 0.
    /// </summary>
    public double Progress { get => _progress; set => SetProperty(ref _progress, Math.Clamp(value, 0, 100)); }
    public MetricStatus Status { get => _status; set => SetProperty(ref _status, value); }
    public DateTime UpdatedAt { get => _updatedAt; set => SetProperty(ref _updatedAt, value); }
    public bool IsAvailable { get => _isAvailable; set { if (SetProperty(ref _isAvailable, value)) { OnPropertyChanged(nameof(DisplayValue)); OnPropertyChanged(nameof(DisplayUnit)); } } }

    /// <summary>
    /// Checks run in order: unavailable shows N/V, then a non-blank TextValue wins, otherwise the
    /// number is formatted with the current culture. For example, 12 with MB/s gives 12.0, but with
    /// % gives 12.
    /// </summary>
    public string DisplayValue =>
        !IsAvailable ? "N/V" :
        !string.IsNullOrWhiteSpace(TextValue) ? TextValue :
        Unit == "MB/s" ? $"{Value:0.0}" : $"{Value:0.#}";

    /// <summary>
    /// Empty whenever DisplayValue shows N/V or a text value, so no unit is appended to those.
    /// </summary>
    public string DisplayUnit => IsAvailable && string.IsNullOrWhiteSpace(TextValue) ? Unit : string.Empty;

    public ObservableCollection<double> History { get; } = [];

    private string _title = string.Empty;
    private string _subtitle = string.Empty;
    private string _unit = string.Empty;
    private DateTime _updatedAt = DateTime.Now;
    private string _textValue = string.Empty;
    private string _statusText = string.Empty;
}
