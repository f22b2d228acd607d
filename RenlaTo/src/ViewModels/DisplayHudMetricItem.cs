/*
 * One metric tile for the display HUD. The title, accent brush and icon are fixed at construction.
 * The value, detail and chart path can be updated later and raise change notifications.
 */
using RenlaTo.Helpers;

namespace RenlaTo.ViewModels;

public sealed class DisplayHudMetricItem : ObservableObject
{
    private string _value;

    private string _detail;

    private string _chartPathData;

    public DisplayHudMetricItem(
        string title,
        string value,
        string detail,
        string accentBrush,
        string iconPathData,
        string chartPathData = "M0,20 L18,18 L36,12 L54,16 L72,8 L90,14")
    {
        Title = title;
        _value = value;
        _detail = detail;
        AccentBrush = accentBrush;
        IconPathData = iconPathData;
        _chartPathData = chartPathData;
    }

    public string Title { get; }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public string AccentBrush { get; }

    public string IconPathData { get; }

    /// <summary>
    /// Setting an identical path string raises no notification, because SetProperty is used.
    /// </summary>
    public string ChartPathData
    {
        get => _chartPathData;
        set => SetProperty(ref _chartPathData, value);
    }
}
