/*
 * Shows a monitor test on a window moved onto a chosen display, with either solid test backgrounds
 * or drawn patterns. The constructor builds the step list for the chosen pattern, and key or mouse
 * input moves an index through it. ApplyStep sets the background and labels, then RenderPattern
 * clears the canvas and draws contrast shapes or starts the response animation. For the response
 * pattern a DispatcherTimer moves a marker across the screen and keeps recent intervals between
 * ticks to show an average frame time and rate. On load the target monitor is found through Win32
 * monitor enumeration.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenlaTo.Views;

public partial class MonitorPixelTestWindow : Window
{
    private readonly string? _targetDisplayName;
    private readonly MonitorTestPattern _pattern;
    private readonly DispatcherTimer _animationTimer;
    /// <summary>
    /// Rolling window of at most 90 accepted tick intervals in milliseconds, averaged on every
    /// tick.
    /// </summary>
    private readonly Queue<double> _responseFrameTimes = new();
    private readonly Stopwatch _responseStopwatch = new();
    /// <summary>
    /// Fixed at construction; _index is kept inside its bounds by modular arithmetic wherever it
    /// changes.
    /// </summary>
    private readonly (string Name, Brush Brush)[] _steps;
    private readonly double _expectedRefreshHz;
    private int _index;
    private Rectangle? _responseMarker;
    /// <summary>
    /// X position of the marker's right edge, since the marker is drawn at this value minus its
    /// width; RenderPattern does not reset it.
    /// </summary>
    private double _responsePosition;
    /// <summary>
    /// Zero means no earlier tick since the last reset, so the next tick only records a time and
    /// adds no interval.
    /// </summary>
    private TimeSpan _lastResponseTick = TimeSpan.Zero;

    public MonitorPixelTestWindow(string? targetDisplayName = null, MonitorTestPattern pattern = MonitorTestPattern.Pixel, double expectedRefreshHz = 0)
    {
        _targetDisplayName = targetDisplayName;
        _pattern = pattern;
        _expectedRefreshHz = expectedRefreshHz;
        _steps = CreateSteps(pattern);
        // At 16 ms the timer aims for about 60 ticks per second; the measured frame time is the
        // spacing of these ticks.
        _animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _animationTimer.Tick += OnAnimationTick;
        InitializeComponent();
        Loaded += OnLoaded;
        // The pattern geometry comes from ActualWidth and ActualHeight, so any resize redraws it,
        // which also restarts a running response measurement.
        SizeChanged += (_, _) => RenderPattern();
        ApplyStep();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Placement runs on Loaded so a presentation source exists for the DPI transform; without
        // one, Identity is used and physical pixels are taken as-is.
        MoveToSelectedDisplay();
    }

    protected override void OnClosed(EventArgs e)
    {
        _animationTimer.Stop();
        base.OnClosed(e);
    }

    private void MoveToSelectedDisplay()
    {
        // A matching device name takes precedence, and the parsed index is used only when no name
        // matches.
        string? targetDeviceName = ExtractDeviceName(_targetDisplayName);
        int? targetIndex = ExtractDisplayIndex(_targetDisplayName);
        List<MonitorBounds> monitors = GetMonitors();
        MonitorBounds? target = null;

        if (!string.IsNullOrWhiteSpace(targetDeviceName))
        {
            target = monitors.Find(monitor =>
                string.Equals(monitor.DeviceName, targetDeviceName, StringComparison.OrdinalIgnoreCase));
        }

        // An index outside the enumerated list leaves the window where it is.
        if (target is null && targetIndex.HasValue && targetIndex.Value >= 0 && targetIndex.Value < monitors.Count)
        {
            target = monitors[targetIndex.Value];
        }

        if (target is null)
        {
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Normal;
        // The monitor bounds are physical pixels; the window is placed in device-independent units.
        Matrix fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Point topLeft = fromDevice.Transform(new Point(target.Left, target.Top));
        // Transforming a Vector applies scaling but no translation; at 150 % scaling a 2560 x 1440
        // monitor becomes about 1706.7 x 960 units.
        Vector size = fromDevice.Transform(new Vector(target.Width, target.Height));
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = size.X;
        Height = size.Y;
        Activate();
    }

    private static string? ExtractDeviceName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        // Finds a device path of the form \\.\DISPLAY followed by digits anywhere in the display
        // string.
        var match = System.Text.RegularExpressions.Regex.Match(displayName, @"\\\\\.\\DISPLAY\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Value : null;
    }

    private static int? ExtractDisplayIndex(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        // Takes the number after "DISPLAY", or from a leading "<n>." prefix, whichever matches
        // first.
        var match = System.Text.RegularExpressions.Regex.Match(
            displayName,
            @"DISPLAY(?<number>\d+)|^\s*(?<number>\d+)\.",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success || !int.TryParse(match.Groups["number"].Value, out int oneBasedIndex))
        {
            return null;
        }

        // The number is one-based, so "2. Monitor" gives index 1; a parsed 0 is clamped to index
        // 0.
        return Math.Max(0, oneBasedIndex - 1);
    }

    private static List<MonitorBounds> GetMonitors()
    {
        var monitors = new List<MonitorBounds>();
        // The callback runs once per monitor in enumeration order and returns true to continue. A
        // monitor whose info query fails is skipped, which shifts the indices of the monitors
        // after it.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            // Size must be set first so GetMonitorInfo fills the extended structure, including
            // DeviceName.
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                monitors.Add(new MonitorBounds(info.DeviceName, info.Monitor.Left, info.Monitor.Top, info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top));
            }

            return true;
        }, IntPtr.Zero);

        return monitors;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _animationTimer.Stop();
            Close();
        }
        else if (e.Key is Key.Left or Key.Up)
        {
            // Adding the length before the modulo keeps the result non-negative; with 6 steps,
            // index 0 goes back to 5.
            _index = (_index - 1 + _steps.Length) % _steps.Length;
            ApplyStep();
        }
        else if (e.Key is Key.Right or Key.Down or Key.Space or Key.Enter)
        {
            _index = (_index + 1) % _steps.Length;
            ApplyStep();
        }
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any mouse button advances one step, the same as Right or Space.
        _index = (_index + 1) % _steps.Length;
        ApplyStep();
    }

    private void ApplyStep()
    {
        var step = _steps[_index];
        // For the Contrast and Response patterns the brush is black and the canvas draws over it.
        Root.Background = step.Brush;
        TestTitleText.Text = GetTitle(_pattern);
        DescriptionText.Text = _pattern == MonitorTestPattern.Response
            ? "Der Test misst die Framezeit der Bewegung in Millisekunden. ESC beendet den Test."
            : "Pfeiltasten, Leertaste oder Mausklick wechseln das Testbild. ESC beendet den Test.";
        ColorNameText.Text = step.Name;
        RenderPattern();
    }

    private void RenderPattern()
    {
        // Calls that come before initialization completes draw nothing, because the drawing uses
        // the named XAML elements.
        if (!IsInitialized)
        {
            return;
        }

        // Every redraw stops the timer and clears all measurement state, so a step change or
        // resize starts a fresh measurement.
        _animationTimer.Stop();
        _responseMarker = null;
        _lastResponseTick = TimeSpan.Zero;
        _responseFrameTimes.Clear();
        _responseStopwatch.Reset();
        PatternCanvas.Children.Clear();

        if (_pattern == MonitorTestPattern.Contrast)
        {
            RenderContrastPattern();
        }
        else if (_pattern == MonitorTestPattern.Response)
        {
            RenderResponsePattern();
        }
    }

    private void RenderContrastPattern()
    {
        double width = Math.Max(ActualWidth, 1);
        double height = Math.Max(ActualHeight, 1);
        // The step index picks the drawing: 0 a checkerboard, 1 vertical bars, anything else a
        // gradient. These match the three Contrast step names.
        if (_index == 0)
        {
            const int columns = 16;
            const int rows = 16;
            double cellWidth = width / columns;
            double cellHeight = height / rows;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // One extra unit of width and height overlaps neighbouring cells, hiding seams
                    // where fractional cell sizes do not meet exactly.
                    var cell = new Rectangle { Width = cellWidth + 1, Height = cellHeight + 1, Fill = (column + row) % 2 == 0 ? Brushes.Black : Brushes.White };
                    Canvas.SetLeft(cell, column * cellWidth);
                    Canvas.SetTop(cell, row * cellHeight);
                    PatternCanvas.Children.Add(cell);
                }
            }
        }
        else if (_index == 1)
        {
            const int bars = 12;
            double barWidth = width / bars;
            for (int column = 0; column < bars; column++)
            {
                var bar = new Rectangle { Width = barWidth + 1, Height = height, Fill = column % 2 == 0 ? Brushes.Black : Brushes.White };
                Canvas.SetLeft(bar, column * barWidth);
                PatternCanvas.Children.Add(bar);
            }
        }
        else
        {
            // An angle of 0 runs the gradient horizontally, black on the left to white on the
            // right.
            var fill = new Rectangle { Width = width, Height = height, Fill = new LinearGradientBrush(Colors.Black, Colors.White, 0) };
            PatternCanvas.Children.Add(fill);
        }
    }

    private void RenderResponsePattern()
    {
        double height = Math.Max(ActualHeight, 1);
        var track = new Rectangle { Width = Math.Max(ActualWidth, 1), Height = 2, Fill = new SolidColorBrush(Color.FromRgb(23, 216, 255)), Opacity = .42 };
        Canvas.SetTop(track, height / 2);
        PatternCanvas.Children.Add(track);
        _responseMarker = new Rectangle { Width = 120, Height = 120, RadiusX = 8, RadiusY = 8, Fill = new SolidColorBrush(Color.FromRgb(23, 216, 255)) };
        PatternCanvas.Children.Add(_responseMarker);
        // The stopwatch was reset in RenderPattern, so elapsed times start from zero for this run.
        _responseStopwatch.Start();
        _animationTimer.Start();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        if (_responseMarker is null)
        {
            return;
        }

        double width = Math.Max(ActualWidth, 1);
        double height = Math.Max(ActualHeight, 1);
        TimeSpan now = _responseStopwatch.Elapsed;
        if (_lastResponseTick != TimeSpan.Zero)
        {
            double frameMs = (now - _lastResponseTick).TotalMilliseconds;
            // Zero intervals and pauses of 250 ms or more are discarded so they do not distort the
            // average.
            if (frameMs > 0 && frameMs < 250)
            {
                _responseFrameTimes.Enqueue(frameMs);
                // Keeps the 90 newest samples, about 1.5 seconds at 60 ticks per second.
                while (_responseFrameTimes.Count > 90)
                {
                    _responseFrameTimes.Dequeue();
                }
            }
        }
        _lastResponseTick = now;

        double averageFrameMs = _responseFrameTimes.Count > 0 ? _responseFrameTimes.Average() : 0;
        // Each rate is the reciprocal of a frame time; an average of 16.7 ms gives about 59.9,
        // shown as 60 FPS.
        double measuredRefreshHz = averageFrameMs > 0 ? 1000 / averageFrameMs : 0;
        double expectedFrameMs = _expectedRefreshHz > 0 ? 1000 / _expectedRefreshHz : 0;
        // Each tick advances by 1.2 % of the width, at least 12 units. The position wraps at width
        // plus marker width, so the marker leaves fully on the right and re-enters from the left.
        // With a width of 1920, it moves 23.04 per tick and wraps at 2040.
        _responsePosition = (_responsePosition + Math.Max(width * .012, 12)) % (width + _responseMarker.Width);
        Canvas.SetLeft(_responseMarker, _responsePosition - _responseMarker.Width);
        Canvas.SetTop(_responseMarker, height / 2 - _responseMarker.Height / 2);
        ColorNameText.Text = expectedFrameMs > 0
            ? $"Gemessen: {FormatMs(averageFrameMs)} ms | {FormatFps(measuredRefreshHz)} FPS | Ziel bei {FormatFps(_expectedRefreshHz)} Hz: {FormatMs(expectedFrameMs)} ms"
            : $"Gemessen: {FormatMs(averageFrameMs)} ms | {FormatFps(measuredRefreshHz)} FPS";
    }

    /// <summary>
    /// For Contrast and Response the brushes are only backgrounds; the names label the steps, and
    /// the Contrast step index selects what RenderContrastPattern draws.
    /// </summary>
    private static (string Name, Brush Brush)[] CreateSteps(MonitorTestPattern pattern)
    {
        return pattern switch
        {
            MonitorTestPattern.Color => new[] { ("Rot", (Brush)Brushes.Red), ("Grün", Brushes.Lime), ("Blau", Brushes.Blue), ("Cyan", Brushes.Cyan), ("Magenta", Brushes.Magenta), ("Gelb", Brushes.Yellow), ("Farbverlauf horizontal", new LinearGradientBrush(Colors.Red, Colors.Blue, 0)) },
            MonitorTestPattern.Brightness => new[] { ("Helligkeit 0 %", (Brush)Brushes.Black), ("Helligkeit 5 %", new SolidColorBrush(Color.FromRgb(13, 13, 13))), ("Helligkeit 25 %", new SolidColorBrush(Color.FromRgb(64, 64, 64))), ("Helligkeit 50 %", new SolidColorBrush(Color.FromRgb(128, 128, 128))), ("Helligkeit 75 %", new SolidColorBrush(Color.FromRgb(192, 192, 192))), ("Helligkeit 100 %", Brushes.White), ("Graustufenverlauf", new LinearGradientBrush(Colors.Black, Colors.White, 0)) },
            MonitorTestPattern.Contrast => new[] { ("Schachbrett-Kontrast", (Brush)Brushes.Black), ("Schwarz-Weiß-Balken", Brushes.Black), ("Kontrastverlauf", Brushes.Black) },
            MonitorTestPattern.Response => new[] { ("Messung startet ...", (Brush)Brushes.Black) },
            _ => new[] { ("Schwarz", (Brush)Brushes.Black), ("Weiß", Brushes.White), ("Rot", Brushes.Red), ("Grün", Brushes.Lime), ("Blau", Brushes.Blue), ("Grau", Brushes.Gray) }
        };
    }

    /// <summary>
    /// Values of zero or below, meaning no measurement yet, are shown as "n. v." instead of a
    /// number.
    /// </summary>
    private static string FormatMs(double value) => value <= 0 ? "n. v." : value.ToString("0.0", CultureInfo.CurrentCulture);
    private static string FormatFps(double value) => value <= 0 ? "n. v." : Math.Round(value).ToString("0", CultureInfo.CurrentCulture);
    private static string GetTitle(MonitorTestPattern pattern) => pattern switch
    {
        MonitorTestPattern.Color => "Farbtest",
        MonitorTestPattern.Brightness => "Helligkeitstest",
        MonitorTestPattern.Contrast => "Kontrasttest",
        MonitorTestPattern.Response => "Reaktionszeittest",
        _ => "Pixelfehler-Test"
    };

    /// <summary>
    /// Matches the native monitor enumeration callback: monitor handle, device context, clip
    /// rectangle pointer and caller state.
    /// </summary>
    private delegate bool MonitorEnumDelegate(IntPtr monitor, IntPtr hdc, IntPtr clip, IntPtr state);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumDelegate callback, IntPtr state);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

    private sealed record MonitorBounds(string DeviceName, int Left, int Top, int Width, int Height);

    /// <summary>
    /// Sequential layout mirrors the native MONITORINFOEX structure; DeviceName is a fixed
    /// 32-character inline buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfoEx
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }

    /// <summary>
    /// A C# struct has sequential layout by default, matching the native RECT of four ints.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
