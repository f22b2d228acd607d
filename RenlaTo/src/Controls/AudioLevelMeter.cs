/*
 * Animates a segmented decibel meter. Setting LevelDb clamps the new value into the
 * MinimumDb–MaximumDb range, stores it as a target and starts a 28 ms dispatcher timer. Each tick
 * eases the displayed level toward that target and updates a decaying peak, and OnRender draws
 * segments, a glow and a peak marker from those two fields. The timer stops itself once display
 * and peak have settled, and also on Unloaded. Loaded snaps all three levels to the current
 * LevelDb, so the meter does not animate in from its starting value.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenlaTo.Controls;

/// <summary>A 28-segment microphone level meter with smoothed animation and peak hold.</summary>
public sealed class AudioLevelMeter : FrameworkElement
{
    /// <summary>
    /// This property has no AffectsRender flag; repaints come from OnAnimationTick calling
    /// InvalidateVisual, so a new level appears on the next tick.
    /// </summary>
    public static readonly DependencyProperty LevelDbProperty =
        DependencyProperty.Register(
            nameof(LevelDb),
            typeof(double),
            typeof(AudioLevelMeter),
            new FrameworkPropertyMetadata(-60.0, OnLevelChanged)
        );

    public static readonly DependencyProperty MinimumDbProperty =
        DependencyProperty.Register(
            nameof(MinimumDb),
            typeof(double),
            typeof(AudioLevelMeter),
            new FrameworkPropertyMetadata(-60.0, FrameworkPropertyMetadataOptions.AffectsRender)
        );

    public static readonly DependencyProperty MaximumDbProperty =
        DependencyProperty.Register(
            nameof(MaximumDb),
            typeof(double),
            typeof(AudioLevelMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender)
        );

    /// <summary>
    /// The timer runs only while the displayed level or the peak is still moving; OnLevelChanged
    /// starts it and OnAnimationTick stops it.
    /// </summary>
    private readonly DispatcherTimer _animationTimer;
    /// <summary>
    /// _displayDb is the eased value that gets drawn, _targetDb is the clamped latest LevelDb, and
    /// _peakDb is the peak-hold value; all start at -60, matching the default LevelDb and
    /// MinimumDb.
    /// </summary>
    private double _displayDb = -60;
    private double _targetDb = -60;
    private double _peakDb = -60;

    public AudioLevelMeter()
    {
        _animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(28) };
        _animationTimer.Tick += OnAnimationTick;
        Loaded += (_, _) =>
        {
            // Clamped against the range the same way as in OnLevelChanged, so the first render
            // shows the level without easing.
            _targetDb = Math.Clamp(LevelDb, MinimumDb, MaximumDb);
            _displayDb = _targetDb;
            _peakDb = _targetDb;
        };
        // Stopping here keeps a removed meter from ticking; the next LevelDb change restarts the
        // timer.
        Unloaded += (_, _) => _animationTimer.Stop();
    }

    public double LevelDb
    {
        get => (double)GetValue(LevelDbProperty);
        set => SetValue(LevelDbProperty, value);
    }

    public double MinimumDb
    {
        get => (double)GetValue(MinimumDbProperty);
        set => SetValue(MinimumDbProperty, value);
    }

    public double MaximumDb
    {
        get => (double)GetValue(MaximumDbProperty);
        set => SetValue(MaximumDbProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Asks for the full width when it is finite, 180 otherwise, and always a height of 12.
        return new Size(
            double.IsInfinity(availableSize.Width) ? 180 : availableSize.Width,
            12
        );
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var totalWidth = ActualWidth;
        var height = ActualHeight <= 0 ? 12 : ActualHeight;
        if (totalWidth <= 0)
        {
            return;
        }

        const int segmentCount = 28;
        const double gap = 3;
        // The width is split into 28 segments with 27 gaps of 3, so 180 wide gives (180 − 81) / 28
        // ≈ 3.54 per segment; a segment is never narrower than 2, so very narrow widths overflow
        // instead of shrinking.
        var segmentWidth = Math.Max(2, (totalWidth - ((segmentCount - 1) * gap)) / segmentCount);
        // An empty or inverted range yields 0, which avoids dividing by zero or by a negative
        // span. For example, a display of -30 in a -60..0 range gives 0.5.
        var ratio = MaximumDb <= MinimumDb
            ? 0
            : Math.Clamp((_displayDb - MinimumDb) / (MaximumDb - MinimumDb), 0, 1);
        var peakRatio = MaximumDb <= MinimumDb
            ? 0
            : Math.Clamp((_peakDb - MinimumDb) / (MaximumDb - MinimumDb), 0, 1);
        // Gives the lit segment count, from 0 to 28, so a ratio of 0.5 lights 14. The peak index
        // scales by 27 instead, so a full peak lands on the last segment: 0.5 × 27 = 13.5, which
        // rounds away from zero to 14.
        var activeCount = (int)Math.Round(ratio * segmentCount, MidpointRounding.AwayFromZero);
        var peakIndex = Math.Clamp(
            (int)Math.Round(peakRatio * (segmentCount - 1), MidpointRounding.AwayFromZero),
            0,
            segmentCount - 1
        );

        for (var index = 0; index < segmentCount; index++)
        {
            var x = index * (segmentWidth + gap);
            var rect = new Rect(x, 0, segmentWidth, height);
            // Segments below activeCount get the gradient brush and the rest get the dim idle
            // brush; both brushes are built fresh for each segment on every render.
            var brush = index < activeCount
                ? CreateActiveBrush(index, segmentCount)
                : CreateIdleBrush(index, segmentCount);
            drawingContext.DrawRoundedRectangle(brush, null, rect, 1.6, 1.6);
        }

        if (activeCount > 0)
        {
            // The glow covers the lit segments without the trailing gap, is capped to the control
            // width, and extends one unit above and below.
            var glowWidth = Math.Max(2, (activeCount * (segmentWidth + gap)) - gap);
            var glow = new Rect(0, -1, Math.Min(totalWidth, glowWidth), height + 2);
            drawingContext.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(42, 23, 216, 255)),
                null,
                glow,
                3,
                3
            );
        }

        // The marker is skipped while the peak sits within 0.5 dB of the floor, so a silent meter
        // shows no marker.
        if (_peakDb > MinimumDb + 0.5)
        {
            var peakX = peakIndex * (segmentWidth + gap);
            var peak = new Rect(peakX, -1, Math.Max(2, segmentWidth), height + 2);
            drawingContext.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromRgb(142, 92, 255)),
                null,
                peak,
                2,
                2
            );
        }
    }

    private static Brush CreateActiveBrush(int index, int segmentCount)
    {
        // Gives the position along the bar from 0 to 1. Segments past 0.78, which are indexes 22
        // to 27, end in violet instead of cyan, and every gradient starts from green.
        var ratio = segmentCount <= 1 ? 0 : index / (double)(segmentCount - 1);
        var end = ratio > 0.78
            ? Color.FromRgb(142, 92, 255)
            : Color.FromRgb(23, 216, 255);
        return new LinearGradientBrush(
            Color.FromRgb(37, 224, 165),
            end,
            new Point(0, 0),
            new Point(1, 0)
        );
    }

    private static Brush CreateIdleBrush(int index, int segmentCount)
    {
        // Alpha rises from 34 at the first segment to 52 at the last, so idle segments brighten
        // slightly toward the right.
        var ratio = segmentCount <= 1 ? 0 : index / (double)(segmentCount - 1);
        return new SolidColorBrush(
            Color.FromArgb((byte)(34 + (ratio * 18)), 23, 39, 58)
        );
    }

    private static void OnLevelChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args
    )
    {
        if (dependencyObject is not AudioLevelMeter meter)
        {
            return;
        }

        // Clamps against the range as it stands at this moment; for example, +3 with the default
        // maximum of 0 is stored as 0.
        meter._targetDb = Math.Clamp(
            (double)args.NewValue,
            meter.MinimumDb,
            meter.MaximumDb
        );
        if (!meter._animationTimer.IsEnabled)
        {
            meter._animationTimer.Start();
        }
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        // The level rises fast and falls slowly. From -60 toward -20, one tick moves 40 × 0.42 =
        // 16.8 to reach -43.2, while from -20 toward -60 it moves only 3 to reach -23.
        var factor = _targetDb > _displayDb ? 0.42 : 0.075;
        _displayDb += (_targetDb - _displayDb) * factor;
        // The peak follows the display upward; otherwise it falls 0.42 dB per tick, about 15 dB
        // per second at 28 ms, and never drops below MinimumDb.
        if (_displayDb > _peakDb)
        {
            _peakDb = _displayDb;
        }
        else
        {
            _peakDb = Math.Max(MinimumDb, _peakDb - 0.42);
        }

        // The timer stops only when the display is within 0.12 dB of the target and the peak is
        // within 0.6 dB of the display. It therefore keeps running while the peak marker falls,
        // and the display then snaps exactly onto the target.
        if (Math.Abs(_targetDb - _displayDb) < 0.12 && Math.Abs(_peakDb - _displayDb) < 0.6)
        {
            _displayDb = _targetDb;
            _animationTimer.Stop();
        }

        InvalidateVisual();
    }
}
