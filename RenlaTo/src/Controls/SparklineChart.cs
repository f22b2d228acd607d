/*
 * Draws a single sparkline from the double values in ItemsSource. It can add a vertical gradient
 * under the line and a two-layer glow, both tinted with the Stroke colour. The vertical range is
 * either the data's own min and max (AutoScale) or a fixed 0..100. Changes to an observable
 * ItemsSource are followed through CollectionChangedEventManager, which uses weak event
 * subscriptions, so there is no detach step tied to the visual tree. Each render rebuilds a line
 * geometry and a closed area geometry in the same pass over the points.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RenlaTo.Controls;

public sealed class SparklineChart : FrameworkElement
{
    /// <summary>
    /// Registered with AffectsRender. OnItemsSourceChanged moves the collection subscription to the
    /// new value.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SparklineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnItemsSourceChanged));

    /// <summary>
    /// Any brush can be used for the line itself. The glow and the area fade are drawn only when
    /// Stroke is a SolidColorBrush, because they need its colour.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(SparklineChart),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Only checked for visibility. The fade itself is built from the Stroke colour, not from
    /// Fill's colour.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(SparklineChart),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// When true, the range is the data's min and max. When false, the range is fixed at 0..100.
    /// </summary>
    public static readonly DependencyProperty AutoScaleProperty =
        DependencyProperty.Register(nameof(AutoScale), typeof(bool), typeof(SparklineChart),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The two glow pens are this thickness plus 10 and plus 5.
    /// </summary>
    public static readonly DependencyProperty LineThicknessProperty =
        DependencyProperty.Register(nameof(LineThickness), typeof(double), typeof(SparklineChart),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Kept so the weak handler can be removed when ItemsSource changes.
    /// </summary>
    private INotifyCollectionChanged? _observableItems;

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public bool AutoScale
    {
        get => (bool)GetValue(AutoScaleProperty);
        set => SetValue(AutoScaleProperty, value);
    }

    public double LineThickness
    {
        get => (double)GetValue(LineThicknessProperty);
        set => SetValue(LineThicknessProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var values = ReadValues();
        // Nothing is drawn when there are no usable values or when the control is 2 px or smaller
        // in either direction.
        if (values.Count == 0 || ActualWidth <= 2 || ActualHeight <= 2)
        {
            return;
        }

        // A single value is duplicated, which gives a flat line across the whole width and a
        // non-zero divisor for step.
        if (values.Count == 1)
        {
            values.Add(values[0]);
        }

        var min = AutoScale ? values.Min() : 0;
        var max = AutoScale ? values.Max() : 100;
        // A flat range is widened by 10 on each side, so the division by max - min is never near
        // zero. For example, if every value is 42, the range becomes 32..52, each point normalises
        // to 0.5 and the line runs through the middle. With AutoScale off the range is 100, so
        // this never applies.
        if (Math.Abs(max - min) < 0.1)
        {
            min -= 10;
            max += 10;
        }

        // Leaves 4 px free above and below the drawing band.
        var bounds = new Rect(0, 4, ActualWidth, Math.Max(1, ActualHeight - 8));
        // There are at least two values here, so the divisor is at least 1. For example, a width
        // of 200 with 5 values gives a step of 50.
        var step = bounds.Width / (values.Count - 1);
        var geometry = new StreamGeometry();
        var areaGeometry = new StreamGeometry();
        using (var context = geometry.Open())
        using (var areaContext = areaGeometry.Open())
        {
            Point? first = null;
            Point? last = null;
            for (var index = 0; index < values.Count; index++)
            {
                // With the fixed 0..100 range, values outside it are clamped to an edge. For
                // example, 75 normalises to 0.75 and is placed 75 % of the band height above the
                // bottom.
                var normalized = (Math.Clamp(values[index], min, max) - min) / (max - min);
                var point = new Point(bounds.Left + index * step, bounds.Bottom - normalized * bounds.Height);
                if (index == 0)
                {
                    first = point;
                    context.BeginFigure(point, false, false);
                    // The area figure is filled and closed. It starts on the baseline under the
                    // first point and rises to that point, so it encloses the region below the
                    // line.
                    areaContext.BeginFigure(new Point(point.X, bounds.Bottom), true, true);
                    areaContext.LineTo(point, true, false);
                }
                else
                {
                    context.LineTo(point, true, false);
                    areaContext.LineTo(point, true, false);
                }

                last = point;
            }

            // After the last point, the area drops to the baseline and runs back to the start,
            // which completes the outline of the fill.
            if (first is { } a && last is { } b)
            {
                areaContext.LineTo(new Point(b.X, bounds.Bottom), true, false);
                areaContext.LineTo(new Point(a.X, bounds.Bottom), true, false);
            }
        }

        geometry.Freeze();
        areaGeometry.Freeze();
        // Both conditions are required: Fill must be visible and Stroke must supply a solid
        // colour, because the fade uses that colour.
        if (HasVisibleFill(Fill) && TryGetColor(Stroke, out var fadeColor))
        {
            drawingContext.DrawGeometry(CreateAreaFadeBrush(fadeColor), null, areaGeometry);
        }

        // For a non-solid Stroke the glow is skipped and only the plain line below is drawn.
        if (TryGetColor(Stroke, out var strokeColor))
        {
            drawingContext.DrawGeometry(null, CreateGlowPen(strokeColor, LineThickness + 10, 30), geometry);
            drawingContext.DrawGeometry(null, CreateGlowPen(strokeColor, LineThickness + 5, 62), geometry);
        }

        var pen = new Pen(Stroke, LineThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Subscriptions go through CollectionChangedEventManager, so the chart is attached by weak
    /// reference. The old collection is released before the new one is attached.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var chart = (SparklineChart)dependencyObject;
        if (chart._observableItems is not null)
        {
            CollectionChangedEventManager.RemoveHandler(chart._observableItems, chart.OnItemsCollectionChanged);
        }

        chart._observableItems = args.NewValue as INotifyCollectionChanged;
        if (chart._observableItems is not null)
        {
            CollectionChangedEventManager.AddHandler(chart._observableItems, chart.OnItemsCollectionChanged);
        }

        chart.InvalidateVisual();
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Only items that are boxed doubles are kept. Boxed int or float items do not match the
    /// pattern and are skipped, as are NaN and infinite values.
    /// </summary>
    private List<double> ReadValues()
    {
        if (ItemsSource is null)
        {
            return [];
        }

        var values = new List<double>();
        foreach (var item in ItemsSource)
        {
            if (item is double value && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// A SolidColorBrush counts as visible when its alpha is above 0, any other brush when its
    /// Opacity is above 0. A null brush yields a null comparison, which is false.
    /// </summary>
    private static bool HasVisibleFill(Brush? brush)
    {
        return brush is SolidColorBrush solidColorBrush ? solidColorBrush.Color.A > 0 : brush?.Opacity > 0;
    }

    private static bool TryGetColor(Brush? brush, out Color color)
    {
        if (brush is SolidColorBrush solidColorBrush)
        {
            color = solidColorBrush.Color;
            return true;
        }

        color = Colors.Transparent;
        return false;
    }

    /// <summary>
    /// The Color parameter is a copy, so changing A leaves the caller's colour untouched. The pen
    /// and brush are frozen before they are returned.
    /// </summary>
    private static Pen CreateGlowPen(Color color, double thickness, byte alpha)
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

    /// <summary>
    /// The gradient runs vertically from alpha 72 at the top, through 34 at 46 %, to fully
    /// transparent at the bottom. By default it is mapped to the bounding box of the area geometry,
    /// so it starts at the highest point.
    /// </summary>
    private static Brush CreateAreaFadeBrush(Color color)
    {
        var topColor = color;
        var middleColor = color;
        var bottomColor = color;

        topColor.A = 72;
        middleColor.A = 34;
        bottomColor.A = 0;

        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(topColor, 0),
                new GradientStop(middleColor, 0.46),
                new GradientStop(bottomColor, 1)
            }
        };
        brush.Freeze();
        return brush;
    }
}
