/*
 * Draws a percentage plot of the last minute for the metrics whose IDs are "cpu-load",
 * "ram-usage", "gpu-load" and "drive-usage", read from the DashboardMetric items in Metrics. It
 * redraws in three cases: when Metrics is replaced, when an observable Metrics collection changes,
 * and when any metric's History raises CollectionChanged. Every History subscription is recorded
 * in _observedHistories so that it can be removed again. The subscriptions are rebuilt whenever
 * the metric set changes or the control changes visual parent. Each render draws the frame, grid
 * and axis labels first, then each series as two translucent wide strokes under a solid 2 px line,
 * which gives the glow.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RenlaTo.Models;

namespace RenlaTo.Controls;

/// <summary>
/// Overview plot: glow, subtle grid and HUD labels.
/// </summary>
public sealed class OverviewChart : FrameworkElement
{
    /// <summary>
    /// Registered with AffectsRender, so assigning Metrics schedules a repaint. OnMetricsChanged
    /// moves the event subscriptions to the new value.
    /// </summary>
    public static readonly DependencyProperty MetricsProperty =
        DependencyProperty.Register(nameof(Metrics), typeof(IEnumerable), typeof(OverviewChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnMetricsChanged));

    /// <summary>
    /// Holds the Metrics collection the chart currently listens to, so its handler can be removed
    /// when Metrics is replaced.
    /// </summary>
    private INotifyCollectionChanged? _observableMetrics;
    /// <summary>
    /// Holds every History collection that currently has OnHistoryCollectionChanged attached.
    /// DetachHistoryHandlers unsubscribes all of them and empties the list, so a detach followed by
    /// an attach never leaves a collection subscribed twice.
    /// </summary>
    private readonly List<INotifyCollectionChanged> _observedHistories = [];

    public IEnumerable? Metrics
    {
        get => (IEnumerable?)GetValue(MetricsProperty);
        set => SetValue(MetricsProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Below 180 by 120 nothing is drawn at all, not even the frame or the grid.
        if (ActualWidth < 180 || ActualHeight < 120)
        {
            return;
        }

        // The margins are 56 px on the left for the percent labels, 12 px on top, 16 px on the
        // right and 36 px below for the time labels. For example, a 400 by 200 control gets a plot
        // at (56,12) that is 328 by 152.
        var plot = new Rect(56, 12, Math.Max(1, ActualWidth - 72), Math.Max(1, ActualHeight - 48));
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(60, 80, 104, 137)), 1);
        var border = new Pen(new SolidColorBrush(Color.FromArgb(130, 62, 83, 112)), 1);

        drawingContext.DrawRectangle(null, border, plot);
        // Five horizontal lines run from 100 % at the top to 0 % at the bottom. With a plot height
        // of 152, i = 2 gives y = 12 + 76 = 88, labelled "50 %". Each label sits 9 px above its
        // line.
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Top + i * plot.Height / 4;
            drawingContext.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
            DrawText(drawingContext, this, $"{100 - i * 25} %", 12, new Point(4, y - 9), new SolidColorBrush(Color.FromRgb(166, 180, 203)));
        }

        // Only the five inner vertical lines are drawn; they split the width into six columns, and
        // the border rectangle already covers both edges.
        for (var i = 1; i <= 5; i++)
        {
            var x = plot.Left + i * plot.Width / 6;
            drawingContext.DrawLine(grid, new Point(x, plot.Top), new Point(x, plot.Bottom));
        }

        // Seven labels, one every ten seconds. The last one depends on whether the UI culture's
        // two-letter language code is "de".
        var labels = new[] { "-60s", "-50s", "-40s", "-30s", "-20s", "-10s", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Jetzt" : "Now" };
        for (var i = 0; i < labels.Length; i++)
        {
            // Six intervals between seven labels put label i at i/6 of the width, on the vertical
            // grid lines. Each label is shifted 14 px to the left of its line.
            var x = plot.Left + i * plot.Width / (labels.Length - 1);
            DrawText(drawingContext, this, labels[i], 12, new Point(x - 14, plot.Bottom + 10), new SolidColorBrush(Color.FromRgb(166, 180, 203)));
        }

        // ReadMetrics takes a snapshot. Metrics with other IDs or with an empty History are
        // skipped.
        foreach (var metric in ReadMetrics())
        {
            if (!IsOverviewMetric(metric.Id) || metric.History.Count == 0)
            {
                continue;
            }

            DrawSeries(drawingContext, plot, metric);
        }
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        // Leaving the visual tree drops the history subscriptions; entering it attaches them again.
        DetachHistoryHandlers();
        if (VisualParent is not null)
        {
            AttachHistoryHandlers();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Order matters here. The old collection is unsubscribed and the histories of the old metrics
    /// are detached before the new value is stored. Only then are the new collection and its
    /// metrics' histories attached. This runs whether or not the control currently has a visual
    /// parent.
    /// </summary>
    private static void OnMetricsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var chart = (OverviewChart)dependencyObject;
        if (chart._observableMetrics is not null)
        {
            chart._observableMetrics.CollectionChanged -= chart.OnMetricsCollectionChanged;
        }

        chart.DetachHistoryHandlers();
        // A plain IEnumerable is still drawn, but metrics added to it or removed from it are not
        // noticed until Metrics is assigned again.
        chart._observableMetrics = args.NewValue as INotifyCollectionChanged;
        if (chart._observableMetrics is not null)
        {
            chart._observableMetrics.CollectionChanged += chart.OnMetricsCollectionChanged;
        }

        chart.AttachHistoryHandlers();
        chart.InvalidateVisual();
    }

    /// <summary>
    /// The event details are ignored. Any add, remove or reset rebuilds every History subscription
    /// from scratch, so new metrics are observed and removed ones are released.
    /// </summary>
    private void OnMetricsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        DetachHistoryHandlers();
        AttachHistoryHandlers();
        InvalidateVisual();
    }

    private void OnHistoryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Subscribes to the History of every DashboardMetric, not only the four drawn IDs, so changes
    /// to any of them trigger a repaint.
    /// </summary>
    private void AttachHistoryHandlers()
    {
        foreach (var metric in ReadMetrics())
        {
            metric.History.CollectionChanged += OnHistoryCollectionChanged;
            _observedHistories.Add(metric.History);
        }
    }

    private void DetachHistoryHandlers()
    {
        foreach (var history in _observedHistories)
        {
            history.CollectionChanged -= OnHistoryCollectionChanged;
        }

        _observedHistories.Clear();
    }

    /// <summary>
    /// Returns an empty list when Metrics is null and drops items that are not DashboardMetric.
    /// ToList makes the result a snapshot.
    /// </summary>
    private List<DashboardMetric> ReadMetrics() => Metrics?.OfType<DashboardMetric>().ToList() ?? [];

    private static bool IsOverviewMetric(string id)
    {
        return id is "cpu-load" or "ram-usage" or "gpu-load" or "drive-usage";
    }

    private static void DrawSeries(DrawingContext context, Rect plot, DashboardMetric metric)
    {
        // NaN and infinite values are removed before x positions are assigned, so the remaining
        // points close the gap instead of leaving a break.
        var values = metric.History.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToList();
        if (values.Count == 0)
        {
            return;
        }
        // A single value is duplicated so that the figure has one segment: a flat line across the
        // full width.
        if (values.Count == 1)
        {
            values.Add(values[0]);
        }

        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            for (var index = 0; index < values.Count; index++)
            {
                // Values outside 0..100 are pinned to the bottom or top edge.
                var value = Math.Clamp(values[index], 0, 100);
                // The series is stretched over the full width whatever its length: the first value
                // is at the left edge and the last at the right. With 61 values and a width of
                // 328, each step is 328 / 60 ≈ 5.47 px.
                var x = plot.Left + index * plot.Width / Math.Max(1, values.Count - 1);
                // 0 maps to plot.Bottom and 100 to plot.Top. For example, 50 with a height of 152
                // lands 76 px above the bottom.
                var y = plot.Bottom - value / 100.0 * plot.Height;
                var point = new Point(x, y);
                if (index == 0)
                {
                    // The figure is neither filled nor closed, so it is drawn as an open polyline.
                    figure.BeginFigure(point, false, false);
                }
                else
                {
                    figure.LineTo(point, true, false);
                }
            }
        }

        // The frozen geometry cannot change afterwards and is shared by the three draw calls
        // below.
        geometry.Freeze();
        var color = GetSeriesColor(metric.Id);
        // The widest and faintest stroke (9 px, alpha 26) is drawn first, then a 5 px stroke at
        // alpha 58, then the opaque line. Because of this order, the crisp line ends up on top of
        // the glow.
        context.DrawGeometry(null, CreateSeriesPen(color, 9, 26), geometry);
        context.DrawGeometry(null, CreateSeriesPen(color, 5, 58), geometry);
        var linePen = new Pen(FrozenBrush(color), 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        context.DrawGeometry(null, linePen, geometry);
    }

    /// <summary>
    /// Colours for the four overview IDs. Any other ID falls back to the default colour.
    /// </summary>
    private static Color GetSeriesColor(string id)
    {
        return id switch
        {
            "cpu-load" => Color.FromRgb(45, 129, 255),
            "ram-usage" => Color.FromRgb(147, 77, 255),
            "gpu-load" => Color.FromRgb(22, 218, 213),
            "drive-usage" => Color.FromRgb(77, 229, 77),
            _ => Color.FromRgb(23, 216, 255)
        };
    }

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Color is a struct, so setting A changes only this copy and not the caller's value. The alpha
    /// argument replaces the colour's original alpha.
    /// </summary>
    private static Pen CreateSeriesPen(Color color, double thickness, byte alpha)
    {
        color.A = alpha;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }

    private static void DrawText(DrawingContext context, Visual visual, string text, double size, Point origin, Brush brush)
    {
        // PixelsPerDip comes from the monitor DPI of this visual, so the text is laid out
        // correctly under display scaling.
        var dpi = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, dpi);
        context.DrawText(formatted, origin);
    }
}
