/*
 * Holds fixed display data for one audio quick test: a title, detail text and icon path.
 */
namespace RenlaTo.ViewModels;

public sealed class AudioQuickTestItem(string title, string detail, string iconPathData)
{
    public string Title { get; } = title;

    public string Detail { get; } = detail;

    public string IconPathData { get; } = iconPathData;
}
