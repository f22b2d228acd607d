/*
 * Holds the fill, border and opacity of one numbered cell in a memory visualization as notifying
 * properties for binding. Each Set method assigns all three properties to one fixed style, so the
 * last call decides the look.
 */
using RenlaTo.Helpers;

namespace RenlaTo.ViewModels;

public sealed class RamVisualBlock : ObservableObject
{
    private string _fill = "#0A1322";
    private string _borderBrush = "#1E334F";
    private string _label = string.Empty;
    /// <summary>
    /// The field defaults match SetPending, so a new block starts out pending.
    /// </summary>
    private double _opacity = 0.58;

    public RamVisualBlock(int index)
    {
        Index = index;
        // One-based, two-digit label: index 0 gives "01", index 11 gives "12", and index 99 gives
        // "100".
        Label = (index + 1).ToString("00");
    }

    public int Index { get; }

    public string Label { get => _label; private set => SetProperty(ref _label, value); }

    public string Fill { get => _fill; set => SetProperty(ref _fill, value); }

    public string BorderBrush { get => _borderBrush; set => SetProperty(ref _borderBrush, value); }

    public double Opacity { get => _opacity; set => SetProperty(ref _opacity, value); }

    public void SetPending()
    {
        Fill = "#0A1322";
        BorderBrush = "#1E334F";
        Opacity = 0.58;
    }

    public void SetCompleted()
    {
        Fill = "#103540";
        BorderBrush = "#25E0A5";
        Opacity = 0.96;
    }

    public void SetActive()
    {
        Fill = "#123E52";
        BorderBrush = "#17D8FF";
        Opacity = 1.0;
    }

    public void SetError()
    {
        Fill = "#3A1222";
        BorderBrush = "#FF4D78";
        Opacity = 1.0;
    }

    public void SetFree()
    {
        // Same fill and border as SetPending; only the opacity differs, 0.62 against 0.58.
        Fill = "#0A1322";
        BorderBrush = "#1E334F";
        Opacity = 0.62;
    }

    public void SetReserved()
    {
        Fill = "#2A213F";
        BorderBrush = "#8C5CFF";
        Opacity = 0.95;
    }

    public void SetPlanned()
    {
        // Uses exactly the same values as SetActive.
        Fill = "#123E52";
        BorderBrush = "#17D8FF";
        Opacity = 1.0;
    }
}
