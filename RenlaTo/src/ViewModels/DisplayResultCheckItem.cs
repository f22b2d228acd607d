/*
 * Holds fixed display data for one display result check: a title, detail text, accent brush and
 * icon path.
 */
namespace RenlaTo.ViewModels;

public sealed class DisplayResultCheckItem(
    string title,
    string detail,
    string accentBrush,
    string iconPathData)
{
    public string Title { get; } = title;

    public string Detail { get; } = detail;

    public string AccentBrush { get; } = accentBrush;

    public string IconPathData { get; } = iconPathData;
}
