/*
 * Draws a fixed 302-degree ring: a full track arc in TrackStroke, with a progress arc in Stroke on
 * top of it. The progress sweep is Value, clamped to 0–100, scaled to 302 degrees, and both arcs
 * start at -88 degrees. All four properties trigger a re-render when they change. DrawArc builds
 * each arc as a frozen StreamGeometry from endpoints that PointOnCircle computes in screen
 * coordinates.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RenlaTo.Controls;

/// <summary>A 302° arc gauge that draws a progress arc for a value from 0 to 100.</summary>
public sealed class CircularGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(CircularGauge),
            new FrameworkPropertyMetadata(
                0.0,
                FrameworkPropertyMetadataOptions.AffectsRender
            )
        );

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke),
            typeof(Brush),
            typeof(CircularGauge),
            new FrameworkPropertyMetadata(
                Brushes.DeepSkyBlue,
                FrameworkPropertyMetadataOptions.AffectsRender
            )
        );

    public static readonly DependencyProperty TrackStrokeProperty =
        DependencyProperty.Register(
            nameof(TrackStroke),
            typeof(Brush),
            typeof(CircularGauge),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(45, 61, 83)),
                FrameworkPropertyMetadataOptions.AffectsRender
            )
        );

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(
            nameof(StrokeThickness),
            typeof(double),
            typeof(CircularGauge),
            new FrameworkPropertyMetadata(
                7.0,
                FrameworkPropertyMetadataOptions.AffectsRender
            )
        );

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush TrackStroke
    {
        get => (Brush)GetValue(TrackStrokeProperty);
        set => SetValue(TrackStrokeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    /// <summary>
    /// Always asks for 88 by 88, whatever space is offered; the size it is finally arranged to can
    /// still differ.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        return new Size(88, 88);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Uses the smaller side so the circle fits a non-square box while staying centred in the
        // full area; nothing is drawn if that side cannot hold the stroke.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= StrokeThickness)
        {
            return;
        }

        // Subtracts the thickness so the stroke, which straddles the path, stays inside the size;
        // 88 with a thickness of 7 gives a radius of 40.5.
        var radius = (size - StrokeThickness) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // A Value of 50 gives a 151-degree sweep; values below 0 or above 100 clamp to an empty or
        // a full track.
        var activeSweep = 302 * Math.Clamp(Value, 0, 100) / 100;
        DrawArc(
            drawingContext,
            center,
            radius,
            -88,
            302,
            TrackStroke,
            StrokeThickness
        );
        // Skips tiny sweeps, for a Value under about 0.07, where start and end nearly coincide and
        // only the round caps would show.
        if (activeSweep > 0.2)
        {
            DrawArc(
                drawingContext,
                center,
                radius,
                -88,
                activeSweep,
                Stroke,
                StrokeThickness
            );
        }
    }

    private static void DrawArc(
        DrawingContext context,
        Point center,
        double radius,
        double startAngle,
        double sweepAngle,
        Brush brush,
        double thickness
    )
    {
        // ArcTo receives only the two endpoints, so the large-arc flag and the direction decide
        // which possible arc joins them; a 360-degree sweep would collapse to a single point.
        var start = PointOnCircle(center, radius, startAngle);
        var end = PointOnCircle(center, radius, startAngle + sweepAngle);
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            geometryContext.BeginFigure(start, false, false);
            // The large-arc flag is set above 180 degrees, so the 302-degree track takes the long
            // way round; positive sweeps run clockwise on screen because Y grows downward.
            geometryContext.ArcTo(
                end,
                new Size(radius, radius),
                0,
                Math.Abs(sweepAngle) > 180,
                sweepAngle >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                true,
                false
            );
        }
        // Freezing makes the geometry read-only, so WPF does not track changes to it.
        geometry.Freeze();

        // Round caps extend each end of the arc by half the thickness beyond the computed angle.
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        context.DrawGeometry(null, pen, geometry);
    }

    private static Point PointOnCircle(Point center, double radius, double angle)
    {
        // Angle 0 points right and, because Y points down, positive angles turn clockwise; -90 is
        // straight up, and -88 lies two degrees past it.
        var radians = angle * Math.PI / 180;
        return new Point(
            center.X + (radius * Math.Cos(radians)),
            center.Y + (radius * Math.Sin(radians))
        );
    }
}
