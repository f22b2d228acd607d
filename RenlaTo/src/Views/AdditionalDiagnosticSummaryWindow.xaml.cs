/*
 * Renders one DiagnosticAreaResult as a read-only report window, building its rows in code rather
 * than through data templates. The constructor fills every field once. Warnings, errors and
 * recommendations each get a header and bullet list that are shown only when non-empty, and the
 * technical details section works the same way. Metrics and log steps always show something,
 * falling back to a single muted placeholder line. Each color arrives as a hex string and goes
 * through BrushFromHex, which turns an unparsable value into white instead of throwing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenlaTo.Services.Diagnostics.Common;

namespace RenlaTo.Views;

public partial class AdditionalDiagnosticSummaryWindow : Window
{
    public AdditionalDiagnosticSummaryWindow(DiagnosticAreaResult result)
    {
        InitializeComponent();
        ApplyResult(result);
    }

    private void ApplyResult(DiagnosticAreaResult result)
    {
        // The German suffix is appended directly to the area title, so "Netzwerk" becomes
        // "Netzwerkbericht".
        Title = $"{result.Title}bericht";
        TitleText.Text = $"{result.Title}bericht";
        SubtitleText.Text = result.Title;
        // Times use day.month.year with a 24-hour clock, independent of the current culture's
        // default pattern.
        DurationText.Text = $"Laufzeit {result.DurationText} | Start {result.StartTime:dd.MM.yyyy HH:mm:ss} | Ende {result.EndTime:dd.MM.yyyy HH:mm:ss}";
        StatusText.Text = result.StatusText;
        // StatusBrush is a color string from the result and is converted here; a bad value shows
        // the status in white.
        StatusText.Foreground = BrushFromHex(result.StatusBrush);
        SummaryText.Text = result.Summary;

        WarningsHeader.Visibility = result.Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The list copies the header's visibility so the two always appear or hide together.
        WarningsList.Visibility = WarningsHeader.Visibility;
        WarningsList.ItemsSource = CreateBulletItems(result.Warnings, "#FFBD45");

        ErrorsHeader.Visibility = result.Errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ErrorsList.Visibility = ErrorsHeader.Visibility;
        ErrorsList.ItemsSource = CreateBulletItems(result.Errors, "#FF4D78");

        RecommendationsHeader.Visibility = result.Recommendations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecommendationsList.Visibility = RecommendationsHeader.Visibility;
        RecommendationsList.ItemsSource = CreateBulletItems(result.Recommendations, "#17D8FF");

        var hasTechnicalDetails = !string.IsNullOrWhiteSpace(result.TechnicalDetails);
        TechnicalDetailsHeader.Visibility = hasTechnicalDetails ? Visibility.Visible : Visibility.Collapsed;
        TechnicalDetailsText.Visibility = hasTechnicalDetails ? Visibility.Visible : Visibility.Collapsed;
        TechnicalDetailsText.Text = result.TechnicalDetails;

        // Each metric becomes a bordered two-column row; an empty list shows one placeholder line
        // instead of a blank section.
        MetricsList.ItemsSource = result.Metrics.Count > 0
            ? result.Metrics.Select(CreateMetricRow).Cast<object>().ToArray()
            : new object[] { CreatePlainLine("Keine Messwerte verfügbar.", "#A8B9D8") };

        // Each log entry's category is drawn in that entry's own accent color, and its message in
        // a fixed color.
        StepsList.ItemsSource = result.LogEntries.Count > 0
            ? result.LogEntries.Select(entry => CreateStepLine(entry.Category, entry.Message, entry.AccentBrush)).Cast<object>().ToArray()
            : new object[] { CreatePlainLine("Keine Protokolleinträge verfügbar.", "#A8B9D8") };
    }

    /// <summary>
    /// Turns each value into a wrapping line prefixed with a bullet in the given color; an empty
    /// list yields an empty array, while the caller hides the section.
    /// </summary>
    private static TextBlock[] CreateBulletItems(IReadOnlyList<string> values, string brush)
    {
        return values.Select(value => CreatePlainLine("• " + value, brush)).ToArray();
    }

    private static TextBlock CreatePlainLine(string text, string brush)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = BrushFromHex(brush),
            FontSize = 15,
            LineHeight = 24,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 7)
        };
    }

    /// <summary>
    /// Builds a row with a fixed 190-unit name column and a star-sized value column, so long values
    /// wrap instead of pushing the names aside. A one-unit bottom border separates the rows.
    /// </summary>
    private static Border CreateMetricRow(DiagnosticMetric metric)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var name = new TextBlock
        {
            Text = metric.Name,
            Foreground = BrushFromHex("#A8B9D8"),
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0)
        };

        var value = new TextBlock
        {
            Text = metric.Value,
            Foreground = BrushFromHex(metric.AccentBrush),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        // The name stays in the default column 0; only the value needs an explicit column.
        Grid.SetColumn(value, 1);
        grid.Children.Add(name);
        grid.Children.Add(value);

        return new Border
        {
            BorderBrush = BrushFromHex("#203B5B"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 8),
            Child = grid
        };
    }

    /// <summary>
    /// Builds the same two-column layout as a metric row, but with a narrower 130-unit category
    /// column and no separator border.
    /// </summary>
    private static Grid CreateStepLine(string category, string message, string brush)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var tag = new TextBlock
        {
            Text = category,
            Foreground = BrushFromHex(brush),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        var text = new TextBlock
        {
            Text = message,
            Foreground = BrushFromHex("#C7D8F5"),
            TextWrapping = TextWrapping.Wrap
        };

        Grid.SetColumn(text, 1);
        grid.Children.Add(tag);
        grid.Children.Add(text);

        return grid;
    }

    /// <summary>
    /// Accepts any string BrushConverter understands, such as "#17D8FF"; any conversion exception
    /// yields white, so one bad color cannot break building the window.
    /// </summary>
    private static Brush BrushFromHex(string value)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(value)!;
        }
        catch
        {
            return Brushes.White;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
