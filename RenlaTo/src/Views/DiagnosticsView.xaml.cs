/*
 * Code-behind of the diagnostics page: it routes wheel scrolling across nested scroll areas and
 * manages the child windows the page opens. It follows the view model's PropertyChanged to open
 * the mainboard log window when a mainboard diagnostic starts and to close it when the diagnostic
 * ends. The GPU test window hands its result to the view model, and once that window closes the
 * result appears in a summary window; fan control is set back to automatic after a test. Each
 * child window lives in one field, is brought forward while visible, clears its field when closed
 * and is closed when the view unloads.
 */
using RenlaTo.Services.Diagnostics.Gpu;
using RenlaTo.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace RenlaTo.Views;

public partial class DiagnosticsView : UserControl
{
    private DiagnosticsViewModel? _viewModel;
    /// <summary>
    /// One field per child window, null when that window is not open, so a click brings an open
    /// window forward instead of opening a second one.
    /// </summary>
    private MainboardDiagnosticLogWindow? _mainboardDiagnosticLogWindow;
    private GpuDiagnosticWindow? _gpuDiagnosticWindow;
    private GpuFanControlWindow? _gpuFanControlWindow;
    private GpuDiagnosticSummaryWindow? _gpuDiagnosticSummaryWindow;
    /// <summary>
    /// Holds the result of a finished GPU test until its window closes, because the summary is
    /// shown only from the Closed handler.
    /// </summary>
    private GpuDiagnosticResult? _pendingGpuDiagnosticSummary;

    public DiagnosticsView()
    {
        InitializeComponent();
        // Handled in the preview phase, so this view picks the scroll area before the inner
        // controls see the wheel.
        PreviewMouseWheel += OnPreviewMouseWheel;
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;

        var scrollViewer = FindScrollTarget(source, e.Delta);
        if (scrollViewer is null) return;

        // Turning the wheel away from the user gives a positive Delta, for example 120, so the
        // offset drops by 120 and the view scrolls up; marking the event handled stops the wheel
        // from being routed further.
        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the old view model first, so a replaced view model no longer drives
        // these windows.
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        _viewModel = e.NewValue as DiagnosticsViewModel;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A view loaded again with the same DataContext gets no DataContextChanged, so the
        // subscription that OnUnloaded removed is made again here; removing first keeps the first
        // load from subscribing twice.
        if (_viewModel is null) return;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        // Unloading closes every child window and forgets a pending summary, so no window opened
        // by this page outlives it.
        _mainboardDiagnosticLogWindow?.CloseWithoutPrompt();
        _mainboardDiagnosticLogWindow = null;
        _gpuDiagnosticWindow?.Close();
        _gpuDiagnosticWindow = null;
        _gpuFanControlWindow?.Close();
        _gpuFanControlWindow = null;
        _gpuDiagnosticSummaryWindow?.Close();
        _gpuDiagnosticSummaryWindow = null;
        _pendingGpuDiagnosticSummary = null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DiagnosticsViewModel.IsMainboardDiagnosticRunning)) return;

        // Posted through the dispatcher, so the window is opened or closed on the UI thread even
        // when the property change is raised from another thread.
        if (_viewModel?.IsMainboardDiagnosticRunning == true)
            _ = Dispatcher.InvokeAsync(ShowMainboardDiagnosticLogWindow);
        else
            _ = Dispatcher.InvokeAsync(CloseMainboardDiagnosticLogWindow);
    }

    private void OpenMainboardLogWindow_Click(object sender, RoutedEventArgs e)
    {
        ShowMainboardDiagnosticLogWindow();
    }

    private void StartGpuDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while the view model says the test can't start; a test window that is
        // already visible is restored and activated instead.
        if (_viewModel is null || !_viewModel.CanStartGpuDiagnostic) return;

        if (_gpuDiagnosticWindow?.IsVisible == true)
        {
            if (_gpuDiagnosticWindow.WindowState == WindowState.Minimized)
                _gpuDiagnosticWindow.WindowState = WindowState.Normal;
            _gpuDiagnosticWindow.Activate();
            return;
        }

        // The settings are built once here and passed to the new window together with the view
        // model's diagnostic service.
        var settings = _viewModel.BuildGpuTestSettings();
        _gpuDiagnosticWindow = new GpuDiagnosticWindow(settings, _viewModel.GpuDiagnosticService);

        var owner = Window.GetWindow(this);
        if (owner is not null) _gpuDiagnosticWindow.Owner = owner;

        // When a test completes, the result goes to the view model at once while the summary waits
        // for the window's Closed event; an open fan control window is set back to automatic.
        _gpuDiagnosticWindow.TestCompleted += async (_, result) =>
        {
            _pendingGpuDiagnosticSummary = result;
            _viewModel.ApplyGpuDiagnosticResult(result);
            await RestoreGpuFanAutomaticAsync().ConfigureAwait(true);
        };
        // Fans are restored here too, which covers a window closed without a completed test; the
        // held result, if any, is then shown once and cleared.
        _gpuDiagnosticWindow.Closed += async (_, _) =>
        {
            await RestoreGpuFanAutomaticAsync().ConfigureAwait(true);
            _gpuDiagnosticWindow = null;
            var result = _pendingGpuDiagnosticSummary;
            _pendingGpuDiagnosticSummary = null;
            if (result is not null) ShowGpuDiagnosticSummaryWindow(result);
        };
        _gpuDiagnosticWindow.Show();
    }

    private void OpenGpuFanControl_Click(object sender, RoutedEventArgs e)
    {
        if (_gpuFanControlWindow?.IsVisible == true)
        {
            if (_gpuFanControlWindow.WindowState == WindowState.Minimized)
                _gpuFanControlWindow.WindowState = WindowState.Normal;
            _gpuFanControlWindow.Activate();
            return;
        }

        _gpuFanControlWindow = new GpuFanControlWindow();

        var owner = Window.GetWindow(this);
        if (owner is not null) _gpuFanControlWindow.Owner = owner;

        // Clears the field so the next click creates a new window.
        _gpuFanControlWindow.Closed += (_, _) => _gpuFanControlWindow = null;
        _gpuFanControlWindow.Show();
    }

    private async Task RestoreGpuFanAutomaticAsync()
    {
        if (_gpuFanControlWindow?.IsVisible == true)
            await _gpuFanControlWindow.RestoreAutomaticAsync().ConfigureAwait(true);
    }

    private void ShowMainboardDiagnosticLogWindow()
    {
        if (_viewModel is null) return;

        if (_mainboardDiagnosticLogWindow?.IsVisible == true)
        {
            if (_mainboardDiagnosticLogWindow.WindowState == WindowState.Minimized)
                _mainboardDiagnosticLogWindow.WindowState = WindowState.Normal;
            _mainboardDiagnosticLogWindow.Activate();
            return;
        }

        _mainboardDiagnosticLogWindow = new MainboardDiagnosticLogWindow
        {
            DataContext = _viewModel
        };

        var owner = Window.GetWindow(this);
        if (owner is not null) _mainboardDiagnosticLogWindow.Owner = owner;

        _mainboardDiagnosticLogWindow.Closed += (_, _) => _mainboardDiagnosticLogWindow = null;
        _mainboardDiagnosticLogWindow.Show();
    }

    private void CloseMainboardDiagnosticLogWindow()
    {
        _mainboardDiagnosticLogWindow?.CloseWithoutPrompt();
        _mainboardDiagnosticLogWindow = null;
    }

    private void ShowGpuDiagnosticSummaryWindow(GpuDiagnosticResult result)
    {
        // An open summary is replaced, so only the newest result is on screen.
        if (_gpuDiagnosticSummaryWindow?.IsVisible == true) _gpuDiagnosticSummaryWindow.Close();

        _gpuDiagnosticSummaryWindow = new GpuDiagnosticSummaryWindow(result);
        var owner = Window.GetWindow(this);
        if (owner is not null) _gpuDiagnosticSummaryWindow.Owner = owner;
        _gpuDiagnosticSummaryWindow.Closed += (_, _) => _gpuDiagnosticSummaryWindow = null;
        _gpuDiagnosticSummaryWindow.Show();
        _gpuDiagnosticSummaryWindow.Activate();
    }

    /// <summary>
    /// Walks up from the element under the mouse and returns the first ScrollViewer that can still
    /// move in the wheel direction. If none can, it returns the innermost ScrollViewer, so the
    /// event is still marked handled. It returns null only when there is no ScrollViewer on the
    /// path.
    /// </summary>
    private static ScrollViewer? FindScrollTarget(DependencyObject current, int delta)
    {
        ScrollViewer? nestedScrollViewer = null;

        while (current is not null)
        {
            if (current is ScrollViewer scrollViewer)
            {
                nestedScrollViewer ??= scrollViewer;
                if (CanScroll(scrollViewer, delta)) return scrollViewer;
            }

            // The loop ends when GetParent returns null at the root.
            current = GetParent(current)!;
        }

        return nestedScrollViewer;
    }

    /// <summary>
    /// A negative Delta means the wheel turned toward the user, which scrolls down, so there must
    /// be room below; otherwise the offset must be above 0.
    /// </summary>
    private static bool CanScroll(ScrollViewer scrollViewer, int delta)
    {
        return delta < 0
            ? scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight
            : scrollViewer.VerticalOffset > 0;
    }

    /// <summary>
    /// The logical parent is tried first, which also covers content elements such as text runs; the
    /// visual parent is the fallback when no logical parent is set.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject current)
    {
        if (current is FrameworkElement { Parent: not null } element)
            return element.Parent;

        if (current is FrameworkContentElement { Parent: not null } contentElement)
            return contentElement.Parent;

        return VisualTreeHelper.GetParent(current);
    }
}
