/*
 * Holds fixed display data for one display quick test, together with the monitor test pattern it
 * stands for, so a selection can be passed on with its pattern.
 */
using RenlaTo.Views;

namespace RenlaTo.ViewModels;

public sealed class DisplayQuickTestItem(
    string title,
    string detail,
    string iconPathData,
    string accentBrush,
    MonitorTestPattern testPattern)
{
    public string Title { get; } = title;

    public string Detail { get; } = detail;

    public string IconPathData { get; } = iconPathData;

    public string AccentBrush { get; } = accentBrush;

    public MonitorTestPattern TestPattern { get; } = testPattern;
}
