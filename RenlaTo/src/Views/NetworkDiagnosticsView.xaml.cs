/*
 * Code-behind for the network diagnostics panel. On load it hooks the owner window's Escape key to
 * cancel a running test, subscribes to the view model's completion event, and starts
 * initialization when no adapters are loaded yet. Each completed result is kept and shown in a
 * summary window, with at most one such window open at a time. Unload undoes the subscriptions and
 * closes that window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenlaTo.Services.Diagnostics.Network;
using RenlaTo.ViewModels;

namespace RenlaTo.Views;

public partial class NetworkDiagnosticsView : UserControl
{
    private Window? _ownerWindow;
    private NetworkDiagnosticsViewModel? _viewModel;
    private NetworkDiagnosticSummaryWindow? _summaryWindow;
    private NetworkDiagnosticResult? _lastResult;

    public NetworkDiagnosticsView()
    {
        InitializeComponent();
        // PreviewMouseWheel tunnels before child controls see the wheel, so the nearest enclosing
        // ScrollViewer scrolls even while the pointer is over nested content.
        PreviewMouseWheel += OnPreviewMouseWheel;
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _ownerWindow = Window.GetWindow(this);

        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown += OnOwnerPreviewKeyDown;
        }

        // AttachViewModel ignores a repeat of the same instance, so calling it here and from
        // DataContextChanged subscribes only once.
        AttachViewModel(DataContext as NetworkDiagnosticsViewModel);

        // A reload that finds adapters already present, or a load in progress, starts no second
        // initialization.
        if (_viewModel is
            {
                Adapters.Count: 0,
                IsBusy: false
            })
        {
            _ = _viewModel.InitializeAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown -= OnOwnerPreviewKeyDown;
            _ownerWindow = null;
        }

        // Detaching removes the event subscription, so the view model no longer holds a reference
        // to this view.
        AttachViewModel(null);
        _summaryWindow?.Close();
        _summaryWindow = null;
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollViewer? scrollViewer = FindAncestor<ScrollViewer>(this);

        if (scrollViewer is null)
        {
            return;
        }

        // A positive Delta means the wheel was rolled away from the user. At offset 300 with Delta
        // 120, the new offset is 180, which moves the content up.
        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void OnOwnerPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is marked handled only while a test runs. Otherwise it passes on to other
        // handlers.
        if (_viewModel?.IsNetworkTestRunning == true)
        {
            _viewModel.CancelActiveTest();
            e.Handled = true;
        }
    }

    private void OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        AttachViewModel(e.NewValue as NetworkDiagnosticsViewModel);
    }

    private void AttachViewModel(NetworkDiagnosticsViewModel? viewModel)
    {
        // A null value detaches without attaching anything new.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.NetworkDiagnosticCompleted -= OnNetworkDiagnosticCompleted;
        }

        _viewModel = viewModel;

        if (_viewModel is not null)
        {
            _viewModel.NetworkDiagnosticCompleted += OnNetworkDiagnosticCompleted;
        }
    }

    private void OnNetworkDiagnosticCompleted(
        object? sender,
        NetworkDiagnosticResult result)
    {
        // The result is kept so that OpenProtocol_Click can reopen the summary later.
        _lastResult = result;

        // InvokeAsync runs the window creation on this control's dispatcher thread, whatever
        // thread raised the event.
        _ = Dispatcher.InvokeAsync(() => ShowNetworkDiagnosticSummary(result));
    }

    private void AdapterDetails_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element must carry a NetworkAdapterInfo as its DataContext, as an item
        // template provides. Otherwise nothing opens.
        if (sender is not FrameworkElement { DataContext: NetworkAdapterInfo adapter })
        {
            return;
        }

        var window = new NetworkAdapterDetailsWindow(adapter);
        // Falls back to a fresh lookup if the click arrives before Loaded has cached the owner.
        Window? ownerWindow = _ownerWindow ?? Window.GetWindow(this);

        if (ownerWindow is not null)
        {
            window.Owner = ownerWindow;
        }

        window.Show();
        window.Activate();
    }

    private void OpenProtocol_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        ShowNetworkDiagnosticSummary(_lastResult);
    }

    private void ShowNetworkDiagnosticSummary(NetworkDiagnosticResult result)
    {
        // A visible summary is closed before the new one opens, which keeps a single summary
        // window.
        if (_summaryWindow is
            {
                IsVisible: true
            })
        {
            _summaryWindow.Close();
        }

        _summaryWindow = new NetworkDiagnosticSummaryWindow(result);

        Window? ownerWindow = _ownerWindow ?? Window.GetWindow(this);

        if (ownerWindow is not null)
        {
            _summaryWindow.Owner = ownerWindow;
        }

        // Clearing the field on close lets the next call build a fresh window instead of reusing a
        // closed one.
        _summaryWindow.Closed += (_, _) =>
        {
            _summaryWindow = null;
        };

        _summaryWindow.Show();
        _summaryWindow.Activate();
    }

    /// <summary>
    /// The search starts at the parent, never at the element itself, and returns null once the root
    /// is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            current = VisualTreeHelper.GetParent(current);

            if (current is T typedAncestor)
            {
                return typedAncestor;
            }
        }

        return null;
    }
}
