/*
 * Code-behind for a drive diagnostics panel that relays its view model's events into separate
 * windows: a live surface-scan window and a result summary window. Loaded hooks the owner window's
 * key handling and attaches the view model, and Unloaded undoes both and closes the open windows.
 * The attached view model raises its events possibly off the UI thread, so every handler marshals
 * through the Dispatcher before touching a window. A button also loads saved reports for the
 * selected drive and shows a chosen one in the same summary window used for live results.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenlaTo.Services.Diagnostics.Drives;
using RenlaTo.ViewModels;

namespace RenlaTo.Views
{
    public partial class DriveDiagnosticsView : UserControl
    {
        /// <summary>
        /// Kept from Loaded so Unloaded can unhook the same window's key handler even if the
        /// control is no longer in it.
        /// </summary>
        private Window? _ownerWindow;
        private DriveDiagnosticsViewModel? _viewModel;
        /// <summary>
        /// At most one summary and one scan window are tracked; each is cleared by its own Closed
        /// handler.
        /// </summary>
        private DriveDiagnosticSummaryWindow? _summaryWindow;
        private SurfaceScanWindow? _surfaceScanWindow;
        /// <summary>
        /// Used only by the saved-report button to read stored snapshots for a drive.
        /// </summary>
        private readonly DriveDiagnosticSnapshotService _snapshotService = new();

        public DriveDiagnosticsView()
        {
            // Handlers are wired once here, while Loaded and Unloaded can fire repeatedly as the
            // control enters and leaves the tree, each undoing the other.
            InitializeComponent();
            PreviewMouseWheel += OnPreviewMouseWheel;
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _ownerWindow = Window.GetWindow(this);
            if (_ownerWindow != null)
            {
                _ownerWindow.PreviewKeyDown += OnOwnerPreviewKeyDown;
            }

            AttachViewModel(DataContext as DriveDiagnosticsViewModel);

            // Drives are fetched only on the first load, when none exist yet and no load is
            // already running; reloading the view keeps the existing list.
            if (_viewModel is { Drives.Count: 0, IsBusy: false } viewModel)
            {
                _ = viewModel.InitializeAsync();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_ownerWindow != null)
            {
                _ownerWindow.PreviewKeyDown -= OnOwnerPreviewKeyDown;
                _ownerWindow = null;
            }

            AttachViewModel(null);
            _summaryWindow?.Close();
            _summaryWindow = null;
            _surfaceScanWindow?.Close();
            _surfaceScanWindow = null;
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The nearest ScrollViewer around the element under the mouse gets first chance; the
            // one enclosing this whole control is the fallback.
            ScrollViewer? nestedScrollViewer = FindAncestor<ScrollViewer>(e.OriginalSource as DependencyObject);
            ScrollViewer? pageScrollViewer = FindAncestor<ScrollViewer>(this);

            // For example, a nested list already at offset 0 with a wheel-up delta of 120 can't
            // scroll, so the page scrolls instead.
            ScrollViewer? target = CanScroll(nestedScrollViewer, e.Delta)
                ? nestedScrollViewer
                : pageScrollViewer;

            if (target is null)
            {
                return;
            }

            // A positive Delta means the wheel turned up, so the offset shrinks. One notch of 120
            // moves an offset of 300 to 180; a list that scrolls by items moves the system's wheel
            // lines in items (3 by default) per notch.
            target.ScrollToVerticalOffset(target.VerticalOffset - (target.CanContentScroll ? e.Delta / 120.0 * SystemParameters.WheelScrollLines : e.Delta));
            // Marking it handled stops the default wheel handling from scrolling a second time.
            e.Handled = true;
        }

        private static bool CanScroll(ScrollViewer? scrollViewer, int delta)
        {
            if (scrollViewer is null)
            {
                return false;
            }

            // A negative delta is a wheel-down turn, which needs room below; zero or positive
            // needs room above.
            return delta < 0
                ? scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight
                : scrollViewer.VerticalOffset > 0;
        }

        /// <summary>
        /// Hooked on the owner window, so Enter anywhere in that window cancels a running drive
        /// test; otherwise the key passes through.
        /// </summary>
        private void OnOwnerPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            if (DataContext is DriveDiagnosticsViewModel { IsDriveTestRunning: true } viewModel)
            {
                viewModel.CancelActiveTest();
                e.Handled = true;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            AttachViewModel(e.NewValue as DriveDiagnosticsViewModel);
        }

        private void AttachViewModel(DriveDiagnosticsViewModel? viewModel)
        {
            // Loaded and DataContextChanged can both deliver the same view model; this guard keeps
            // its events from being subscribed twice.
            if (ReferenceEquals(_viewModel, viewModel))
            {
                return;
            }

            if (_viewModel != null)
            {
                _viewModel.DriveDiagnosticCompleted -= OnDriveDiagnosticCompleted;
                _viewModel.SurfaceScanStarted -= OnSurfaceScanStarted;
                _viewModel.SurfaceScanProgressChanged -= OnSurfaceScanProgressChanged;
            }

            _viewModel = viewModel;

            if (_viewModel != null)
            {
                _viewModel.DriveDiagnosticCompleted += OnDriveDiagnosticCompleted;
                _viewModel.SurfaceScanStarted += OnSurfaceScanStarted;
                _viewModel.SurfaceScanProgressChanged += OnSurfaceScanProgressChanged;
            }
        }

        private void OnDriveDiagnosticCompleted(object? sender, DriveDiagnosticResult result)
        {
            // The scan window is finished before the summary opens, so both show the same result.
            _ = Dispatcher.InvokeAsync(() =>
            {
                _surfaceScanWindow?.Complete(result);
                ShowDriveDiagnosticSummary(result);
            });
        }

        private void OnSurfaceScanStarted(object? sender, SurfaceScanSessionInfo sessionInfo)
        {
            _ = Dispatcher.InvokeAsync(() => ShowSurfaceScanWindow(sessionInfo));
        }

        private void OnSurfaceScanProgressChanged(object? sender, SurfaceScanProgress progress)
        {
            _ = Dispatcher.InvokeAsync(() => _surfaceScanWindow?.ApplyProgress(progress));
        }

        private void ShowSurfaceScanWindow(SurfaceScanSessionInfo sessionInfo)
        {
            // A scan window still open from the previous scan is closed, so the new one shows this
            // scan's drive and options. Its Closed handler clears the field before the new window
            // is assigned.
            if (_surfaceScanWindow is { IsVisible: true } window)
            {
                window.Close();
            }

            // The cancel callback reads _viewModel when invoked, so after detaching it does
            // nothing; the two flags are read only once here.
            _surfaceScanWindow = new SurfaceScanWindow(
                sessionInfo,
                () => _viewModel?.CancelActiveTest(),
                _viewModel?.IsUltimateUnlocked == true,
                _viewModel?.SectorRegenerationEnabled == true);

            // Falls back to looking up the window when no owner was cached.
            Window? ownerWindow = _ownerWindow ?? Window.GetWindow(this);
            if (ownerWindow is not null)
            {
                _surfaceScanWindow.Owner = ownerWindow;
            }

            // Show is non-modal, so the scan runs on while the window stays open.
            _surfaceScanWindow.Closed += (_, _) => _surfaceScanWindow = null;
            _surfaceScanWindow.Show();
            _surfaceScanWindow.Activate();
        }

        private void ShowDriveDiagnosticSummary(DriveDiagnosticResult result)
        {
            // A newer result replaces an open summary rather than opening a second one.
            if (_summaryWindow is { IsVisible: true })
            {
                _summaryWindow.Close();
            }

            _summaryWindow = new DriveDiagnosticSummaryWindow(result);
            Window? ownerWindow = _ownerWindow ?? Window.GetWindow(this);
            if (ownerWindow is not null)
            {
                _summaryWindow.Owner = ownerWindow;
            }

            _summaryWindow.Closed += (_, _) => _summaryWindow = null;
            _summaryWindow.Show();
            _summaryWindow.Activate();
        }

        private async void LoadReportButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selected drive the user is told to pick one first and nothing is loaded.
            DriveDeviceInfo? selectedDrive = _viewModel?.SelectedDrive;
            if (selectedDrive is null)
            {
                MessageBox.Show(
                    _ownerWindow,
                    "Bitte wähle zuerst ein Laufwerk aus.",
                    "Prüfberichte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var reports = await _snapshotService.LoadReportsForDriveAsync(selectedDrive);
            // An empty list means no fully completed report is stored for the drive, which is
            // reported by model name.
            if (reports.Count == 0)
            {
                MessageBox.Show(
                    _ownerWindow,
                    $"Für {selectedDrive.Model} wurden noch keine vollständig abgeschlossenen Prüfberichte gespeichert.",
                    "Prüfberichte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var window = new SavedDriveReportsWindow(selectedDrive, reports)
            {
                Owner = _ownerWindow ?? Window.GetWindow(this)
            };

            // Only a confirmed dialog with a chosen snapshot opens its stored result in the
            // summary window.
            if (window.ShowDialog() == true && window.SelectedReport is DriveDiagnosticSnapshot snapshot)
            {
                ShowDriveDiagnosticSummary(snapshot.Result);
            }
        }

        private static T? FindAncestor<T>(DependencyObject? current)
            where T : DependencyObject
        {
            while (current is not null)
            {
                // The starting element counts, so a ScrollViewer passed in is returned itself.
                if (current is T match)
                {
                    return match;
                }

                current = GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// The logical parent is preferred; the visual parent covers elements, such as those built
        /// from a template, whose Parent is null.
        /// </summary>
        private static DependencyObject? GetParent(DependencyObject current)
        {
            if (current is FrameworkElement frameworkElement && frameworkElement.Parent is not null)
            {
                return frameworkElement.Parent;
            }

            if (current is FrameworkContentElement contentElement && contentElement.Parent is not null)
            {
                return contentElement.Parent;
            }

            return VisualTreeHelper.GetParent(current);
        }
    }
}
