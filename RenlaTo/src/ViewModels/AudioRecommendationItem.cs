/*
 * Display data for one audio recommendation. Title, detail and accent brush can be changed later
 * and raise change notifications through SetProperty. The icon path is fixed.
 */
using RenlaTo.Helpers;

namespace RenlaTo.ViewModels;

public sealed class AudioRecommendationItem : ObservableObject
{
    private string _title;

    private string _detail;

    private string _accentBrush;

    public AudioRecommendationItem(
        string title,
        string detail,
        string accentBrush,
        string iconPathData)
    {
        _title = title;
        _detail = detail;
        _accentBrush = accentBrush;
        // IconPathData has no setter, so it keeps its constructor value for the object's lifetime.
        IconPathData = iconPathData;
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public string AccentBrush
    {
        get => _accentBrush;
        set => SetProperty(ref _accentBrush, value);
    }

    public string IconPathData { get; }
}
