/*
 * Pairs a filter key, which defaults to "all", with its label; ToString returns the label.
 */
namespace RenlaTo.ViewModels;

public sealed class HardwareFilterOption
{
    public string Key { get; init; } = "all";
    public string DisplayName { get; init; } = string.Empty;
    public override string ToString() => DisplayName;
}
