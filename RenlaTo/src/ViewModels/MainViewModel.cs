/*
 * Main window view model that owns the shared services, builds every page view model and the
 * navigation tree once in InitializeAsync, and switches CurrentViewModel when a navigation item is
 * chosen. Items are first built into three private master lists. RebuildNavigation then copies
 * them into the bound collections, including the licensed group only while the settings unlock it.
 * A one-second DispatcherTimer refreshes the clock strings. Alert collection changes, settings
 * changes and language changes raise the derived header properties again. The constructor
 * subscribes to those events and Dispose removes them, so Dispose belongs to the same lifetime as
 * construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Benchmark;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Licensing;
using RenlaTo.Services.Monitoring;
using RenlaTo.Services.Notifications;
using RenlaTo.Services.Storage;
using RenlaTo.Services.SystemInfo;

namespace RenlaTo.ViewModels;

public sealed class MainViewModel : BaseViewModel
{
    /// <summary>
    /// External targets for the shop and ranking commands; the methods that open them swallow any
    /// exception from the launcher.
    /// </summary>
    private const string UltimateShopUrl = "https://vendor.example/shop/index.php";
    private const string RankingUrl = "https://vendor.example/zalberio-ranking/";

    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly ISensorMonitoringService _sensorMonitoringService;
    private readonly IAlertService _alertService;
    private readonly INotificationService _notificationService;
    private readonly IStorageService _storageService;
    private readonly ISystemInfoService _systemInfoService;
    private readonly IAppDialogService _appDialogService;
    private readonly ILicenseService _licenseService;
    private readonly DispatcherTimer _clockTimer;
    /// <summary>
    /// Master lists hold every item built during initialization, whatever the license state;
    /// RebuildNavigation copies from them, and Dispose walks them so hidden licensed pages are
    /// disposed too.
    /// </summary>
    private readonly List<NavigationItemViewModel> _primaryNavigationItems = [];
    private readonly List<NavigationItemViewModel> _licensedNavigationItems = [];
    private readonly List<NavigationItemViewModel> _footerNavigationItems = [];
    private BaseViewModel? _currentViewModel;
    /// <summary>
    /// Last item that received a page; Navigate uses it to restore highlighting after action-only
    /// items, and OnLanguageChanged uses it to rebuild the title.
    /// </summary>
    private NavigationItemViewModel? _selectedNavigationItem;
    /// <summary>
    /// Set only at the very end of InitializeAsync, after every awaited step has completed.
    /// </summary>
    private bool _isInitialized;
    private DashboardViewModel? _dashboardViewModel;
    /// <summary>
    /// Stays null until settings are loaded; the license-dependent properties treat null as locked
    /// and keep the upgrade hint hidden.
    /// </summary>
    private AppSettings? _settings;
    private string _currentNavigationTitle = LocalizationManager.Text("Nav.Dashboard");
    /// <summary>
    /// Start values only: UpdateClock overwrites these three strings on every timer tick.
    /// </summary>
    private string _currentDateTimeText = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
    private string _currentDateText = DateTime.Now.ToString("dd.MM.yyyy");
    private string _currentTimeText = DateTime.Now.ToString("HH:mm:ss");
    private string _systemStatusText = LocalizationManager.Text("Status.SystemOk");
    /// <summary>
    /// Placeholder subtitle shown until InitializeAsync replaces it with "machine | operating
    /// system".
    /// </summary>
    private string _systemSubtitle = "Monitoring-Core bereit";

    /// <summary>
    /// Flat union of the visible groups in the order primary, licensed, footer, refilled on every
    /// rebuild.
    /// </summary>
    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; } = [];

    public ObservableCollection<NavigationItemViewModel> PrimaryNavigationItems { get; } = [];

    /// <summary>
    /// Empty unless the settings report the license as unlocked.
    /// </summary>
    public ObservableCollection<NavigationItemViewModel> UltimateNavigationItems { get; } = [];

    public ObservableCollection<NavigationItemViewModel> FooterNavigationItems { get; } = [];

    public MainViewModel(
        IHardwareDetectionService hardwareDetectionService,
        ISensorMonitoringService sensorMonitoringService,
        IAlertService alertService,
        INotificationService notificationService,
        IStorageService storageService,
        ISystemInfoService systemInfoService,
        IAppDialogService appDialogService,
        ILicenseService licenseService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _sensorMonitoringService = sensorMonitoringService;
        _alertService = alertService;
        _notificationService = notificationService;
        _storageService = storageService;
        _systemInfoService = systemInfoService;
        _appDialogService = appDialogService;
        _licenseService = licenseService;
        DisplayName = "RenlaTo";

        // Parameters that are not navigation items are ignored, so a binding with a wrong or null
        // parameter does nothing.
        NavigateCommand = new RelayCommand(parameter =>
        {
            if (parameter is NavigationItemViewModel navigationItem)
            {
                Navigate(navigationItem);
            }
        });
        ShowAboutCommand = new RelayCommand(_ => ShowAboutWindow());
        OpenShopCommand = new RelayCommand(_ => OpenUltimateShop());
        OpenRankingListCommand = new RelayCommand(_ => OpenRankingList());

        // The timer ticks on the dispatcher of the constructing thread and starts at once, so the
        // clock runs even before InitializeAsync.
        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();

        // Both subscriptions are removed in Dispose.
        _alertService.ActiveAlerts.CollectionChanged += OnAlertsChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public ICommand NavigateCommand { get; }

    public ICommand ShowAboutCommand { get; }

    public ICommand OpenShopCommand { get; }

    public ICommand OpenRankingListCommand { get; }

    public BaseViewModel? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public string CurrentNavigationTitle
    {
        get => _currentNavigationTitle;
        private set => SetProperty(ref _currentNavigationTitle, value);
    }

    /// <summary>
    /// Reads the settings directly and has no backing field, so its change notification is raised
    /// by InitializeAsync and OnSettingsChanged instead.
    /// </summary>
    public bool IsUltimateUnlocked => _settings?.IsUltimateUnlocked ?? false;

    /// <summary>
    /// False both when unlocked and while settings are still unloaded.
    /// </summary>
    public bool IsUltimateUpgradeVisible => _settings is not null && !_settings.IsUltimateUnlocked;

    public string LogoSource =>
        IsUltimateUnlocked
            ? "pack://application:,,,/Assets/logo_blk_ultimate.png"
            : "pack://application:,,,/Assets/logo_blk.png";

    public string CurrentDateTimeText
    {
        get => _currentDateTimeText;
        private set => SetProperty(ref _currentDateTimeText, value);
    }

    public string CurrentDateText
    {
        get => _currentDateText;
        private set => SetProperty(ref _currentDateText, value);
    }

    public string CurrentTimeText
    {
        get => _currentTimeText;
        private set => SetProperty(ref _currentTimeText, value);
    }

    public string SystemStatusText
    {
        get => _systemStatusText;
        private set => SetProperty(ref _systemStatusText, value);
    }

    public string SystemSubtitle
    {
        get => _systemSubtitle;
        private set => SetProperty(ref _systemSubtitle, value);
    }

    public int ActiveAlertCount => _alertService.ActiveAlerts.Count;

    public string AlertBadgeText => ActiveAlertCount == 0 ? "0" : ActiveAlertCount.ToString();

    /// <summary>
    /// Computed from the live alert collection; OnAlertsChanged and OnLanguageChanged raise its
    /// change notification.
    /// </summary>
    public string SystemStatusValue => ActiveAlertCount == 0
        ? "OK"
        : LocalizationManager.Text("Status.Warning");

    public string ActiveAlertsText => LocalizationManager.Format("Status.ActiveWarnings", ActiveAlertCount);

    /// <summary>
    /// Runs once: load settings, initialize alerts, build all pages and navigation, show the first
    /// primary page, then initialize the pages that need data.
    /// </summary>
    public override async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_isInitialized)
        {
            return;
        }

        IsBusy = true;

        AppSettings settings = await _storageService.LoadSettingsAsync(cancellationToken);
        _settings = settings;
        // Subscribed before any page exists, so later language or license changes on this shared
        // settings object reach the shell.
        _settings.PropertyChanged += OnSettingsChanged;
        LocalizationManager.ApplyLanguage(settings.Language);

        // The license properties depend on _settings, which was null until now, so bindings must
        // re-read them.
        OnPropertyChanged(nameof(IsUltimateUnlocked));
        OnPropertyChanged(nameof(IsUltimateUpgradeVisible));
        OnPropertyChanged(nameof(LogoSource));

        await _alertService.InitializeAsync(cancellationToken);
        // Fetched here but only written to SystemSubtitle after the page initializations finish.
        SystemStatusSnapshot systemStatus = await _systemInfoService.GetSystemStatusAsync(cancellationToken);

        // The dashboard is built first because the hardware, sensors and settings pages take it or
        // its ApplySettings method as input.
        _dashboardViewModel = new DashboardViewModel(
            _hardwareDetectionService,
            _sensorMonitoringService,
            _alertService,
            _notificationService,
            settings);

        HardwareViewModel hardwareViewModel = new(_hardwareDetectionService, _dashboardViewModel);
        BenchmarkViewModel benchmarkViewModel = new(new PcBenchmarkService(_hardwareDetectionService));
        SensorsViewModel sensorsViewModel = new(_dashboardViewModel);
        NetworkViewModel networkViewModel = new(_hardwareDetectionService);
        AlertsViewModel alertsViewModel = new(_alertService);
        HistoryViewModel historyViewModel = new(_alertService);
        DiagnosticsViewModel diagnosticsViewModel = new(settings, _licenseService, _hardwareDetectionService, _sensorMonitoringService);
        // Passing ApplySettings lets the settings page push changed settings into the dashboard.
        SettingsViewModel settingsViewModel = new(settings, _storageService, _licenseService, _dashboardViewModel.ApplySettings);

        // Cleared so the item lists are rebuilt from scratch on this run.
        _primaryNavigationItems.Clear();
        _licensedNavigationItems.Clear();
        _footerNavigationItems.Clear();

        _primaryNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Dashboard",
            "M5,18 L13,10 L20,16 L27,8 M7,22 L12,22 M16,22 L25,22 M7,26 L18,26 M5,6 L27,6 L27,28 L5,28 Z",
            _dashboardViewModel));
        _primaryNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Hardware",
            "M9,9 L23,9 L23,23 L9,23 Z M12,12 L20,12 L20,20 L12,20 Z M4,11 L8,11 M4,16 L8,16 M4,21 L8,21 M24,11 L28,11 M24,16 L28,16 M24,21 L28,21 M11,4 L11,8 M16,4 L16,8 M21,4 L21,8 M11,24 L11,28 M16,24 L16,28 M21,24 L21,28",
            hardwareViewModel));
        _primaryNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Benchmark",
            "M6,24 L10,17 L14,20 L19,10 L23,14 L27,6 M6,27 L27,27 M23,6 L27,6 L27,10",
            benchmarkViewModel));
        _primaryNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Sensors",
            "M16,5 A11,11 0 1 0 16,27 A11,11 0 1 0 16,5 M16,9 L16,16 L21,20 M8,16 L11,16 M21,16 L24,16 M16,8 L16,11 M16,21 L16,24",
            sensorsViewModel));
        _primaryNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Network",
            "M16,7 L16,14 M8,23 L24,23 M8,23 L8,18 L24,18 L24,23 M16,14 L8,18 M16,14 L24,18 M13,7 L19,7 L19,13 L13,13 Z",
            networkViewModel));

        // Diagnostics parent; every child below shares the same DiagnosticsViewModel, is flagged
        // as child and licensed, and carries an action that opens one section of it.
        NavigationItemViewModel diagnosticsNavigationItem = new(
            "Nav.Diagnostics",
            "M6,7 L26,7 L26,24 L6,24 Z M10,11 L15,11 M10,15 L22,15 M10,19 L18,19 M21,10 L23,12 L27,8 M21,21 L24,24 L28,18",
            diagnosticsViewModel,
            isUltimate: true);
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Cpu", "M9,9 L23,9 L23,23 L9,23 Z M12,12 L20,12 L20,20 L12,20 Z M4,11 L8,11 M24,11 L28,11 M11,4 L11,8 M21,24 L21,28", diagnosticsViewModel, () => diagnosticsViewModel.OpenCpuTestsCommand.Execute(null), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Ram", "M8,11 L24,11 L24,23 L8,23 Z M11,8 L21,8 L21,11 L11,11 Z M11,15 L21,15 M11,19 L21,19", diagnosticsViewModel, () => diagnosticsViewModel.OpenRamTestCommand.Execute(null), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Mainboard", "M7,8 L25,8 L25,24 L7,24 Z M11,12 L16,12 L16,17 L11,17 Z M20,12 L22,12 M20,16 L22,16 M11,21 L22,21", diagnosticsViewModel, () => diagnosticsViewModel.OpenMainboardDiagnosticCommand.Execute(null), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Graphics", "M5,10 L27,10 L27,22 L5,22 Z M9,14 L15,14 M19,14 L23,14 M10,26 L22,26", diagnosticsViewModel, () => diagnosticsViewModel.OpenGpuDiagnosticCommand.Execute(null), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Drives", "M8,9 L24,9 L27,16 L24,23 L8,23 L5,16 Z M9,18 L23,18 M21,13 L23,13", diagnosticsViewModel, () => diagnosticsViewModel.OpenDriveDiagnosticCommand.Execute(null), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Network", "M16,7 L16,14 M8,23 L24,23 M8,23 L8,18 L24,18 L24,23 M16,14 L8,18 M16,14 L24,18 M13,7 L19,7 L19,13 L13,13 Z", diagnosticsViewModel, () => diagnosticsViewModel.OpenNetworkDiagnosticCommand.Execute(null), true, true));
        // The remaining children open sections through one command and tell them apart by the
        // string parameter.
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Audio", "M7,13 L12,13 L18,8 L18,24 L12,19 L7,19 Z M22,12 C24,14 24,18 22,20", diagnosticsViewModel, () => diagnosticsViewModel.OpenAdditionalDiagnosticCommand.Execute("Audio"), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Display", "M5,8 L27,8 L27,22 L5,22 Z M13,26 L19,26 M16,22 L16,26", diagnosticsViewModel, () => diagnosticsViewModel.OpenAdditionalDiagnosticCommand.Execute("Display"), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Usb", "M16,5 L16,20 M12,9 L16,5 L20,9 M11,15 L8,15 L8,12 M21,15 L24,15 L24,12 M16,20 A3,3 0 1 0 16,26 A3,3 0 1 0 16,20", diagnosticsViewModel, () => diagnosticsViewModel.OpenAdditionalDiagnosticCommand.Execute("Usb"), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Cooling", "M16,7 C20,11 20,21 16,25 C12,21 12,11 16,7 M7,16 C11,12 21,12 25,16 C21,20 11,20 7,16", diagnosticsViewModel, () => diagnosticsViewModel.OpenAdditionalDiagnosticCommand.Execute("Cooling"), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Energy", "M18,4 L9,17 L16,17 L14,28 L23,14 L16,14 Z", diagnosticsViewModel, () => diagnosticsViewModel.OpenAdditionalDiagnosticCommand.Execute("Energy"), true, true));
        diagnosticsNavigationItem.Children.Add(new NavigationItemViewModel("Nav.Report", "M9,5 L21,5 L25,9 L25,27 L9,27 Z M21,5 L21,10 L25,10 M12,15 L22,15 M12,19 L22,19 M12,23 L18,23", diagnosticsViewModel, () => diagnosticsViewModel.OpenAdditionalDiagnosticCommand.Execute("Report"), true, true));
        // The licensed group holds Diagnostics and History; RebuildNavigation shows it only when
        // unlocked.
        _licensedNavigationItems.Add(diagnosticsNavigationItem);
        _licensedNavigationItems.Add(new NavigationItemViewModel(
            "Nav.History",
            "M16,5 A11,11 0 1 1 7,10 M7,10 L7,5 M7,10 L12,10 M16,10 L16,17 L21,20",
            historyViewModel,
            isUltimate: true));

        _footerNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Alerts",
            "M16,5 L28,27 L4,27 Z M16,12 L16,19 M16,23 L16,24",
            alertsViewModel));
        _footerNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Settings",
            "M16,6 L18,6 L19,10 L22,11 L25,9 L27,12 L24,15 L24,17 L27,20 L25,23 L22,21 L19,22 L18,26 L14,26 L13,22 L10,21 L7,23 L5,20 L8,17 L8,15 L5,12 L7,9 L10,11 L13,10 L14,6 Z M16,13 A3,3 0 1 0 16,19 A3,3 0 1 0 16,13",
            settingsViewModel));
        // Support has no page, so Navigate only runs its action (the about window) and keeps the
        // previous selection highlighted.
        _footerNavigationItems.Add(new NavigationItemViewModel(
            "Nav.Support",
            "M16,5 A11,11 0 1 0 16,27 A11,11 0 1 0 16,5 M16,9 A7,7 0 1 0 16,23 A7,7 0 1 0 16,9 M9,9 L13,13 M23,9 L19,13 M9,23 L13,19 M23,23 L19,19",
            viewModel: null,
            navigationAction: ShowAboutWindow));

        // Fills the bound collections without navigating; navigation to the first primary item,
        // the dashboard, follows explicitly.
        RebuildNavigation(false);

        Navigate(PrimaryNavigationItems[0]);

        // Pages are initialized one after another and only after the dashboard is already shown;
        // the benchmark, sensors, alerts, history and settings pages are not initialized here.
        await _dashboardViewModel.InitializeAsync(cancellationToken);
        await hardwareViewModel.InitializeAsync(cancellationToken);
        await networkViewModel.InitializeAsync(cancellationToken);
        await diagnosticsViewModel.InitializeAsync(cancellationToken);
        SystemStatusText = LocalizationManager.Text("Status.SystemOk");
        SystemSubtitle = $"{systemStatus.MachineName} | {systemStatus.OperatingSystem}";

        IsBusy = false;
        _isInitialized = true;
    }

    /// <summary>
    /// Only top-level items are walked, so the diagnostics page shared by its children is disposed
    /// once; items without a page, such as Support, are skipped by the null check.
    /// </summary>
    public override void Dispose()
    {
        _clockTimer.Stop();
        _alertService.ActiveAlerts.CollectionChanged -= OnAlertsChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        if (_settings is not null)
        {
            _settings.PropertyChanged -= OnSettingsChanged;
        }

        foreach (NavigationItemViewModel item in _primaryNavigationItems.Concat(_licensedNavigationItems).Concat(_footerNavigationItems))
        {
            item.ViewModel?.Dispose();
        }
    }

    /// <summary>
    /// Three cases: items without a page run their action and leave the selection unchanged; items
    /// with a page may first toggle expansion or steer the diagnostics page; then selection, title
    /// and page are updated.
    /// </summary>
    private void Navigate(NavigationItemViewModel selectedItem)
    {
        if (selectedItem.ViewModel is null)
        {
            // Remembered before the action runs, because the click may already have marked the
            // action item as selected.
            NavigationItemViewModel? previousSelection = _selectedNavigationItem;
            selectedItem.InvokeNavigationAction();
            selectedItem.IsSelected = false;
            if (previousSelection is not null)
            {
                previousSelection.IsSelected = true;
            }

            return;
        }

        if (selectedItem.HasChildren)
        {
            // A first click on an unselected parent always expands it; a click while it is already
            // selected toggles, e.g. expanded true becomes false.
            selectedItem.IsExpanded = selectedItem.IsSelected ? !selectedItem.IsExpanded : true;
        }

        // Diagnostics children open their section through their action, while the parent, which
        // has no action, resets the page to its overview.
        if (selectedItem.ViewModel is DiagnosticsViewModel diagnosticsViewModel)
        {
            if (selectedItem.HasNavigationAction)
            {
                selectedItem.InvokeNavigationAction();
            }
            else
            {
                diagnosticsViewModel.ReturnToOverview();
            }
        }

        // Walks children of collapsed parents as well, so a hidden child chosen earlier loses its
        // highlight.
        foreach (NavigationItemViewModel item in EnumerateAllNavigationItems())
        {
            item.IsSelected = ReferenceEquals(item, selectedItem);
        }

        _selectedNavigationItem = selectedItem;
        // Children get a composite title built from the diagnostics title and their own title,
        // while top-level items use their own title.
        CurrentNavigationTitle = selectedItem.IsChild
            ? LocalizationManager.Format("Nav.DiagnosticsChildTitle", LocalizationManager.Text("Nav.Diagnostics"), selectedItem.Title)
            : selectedItem.Title;
        CurrentViewModel = selectedItem.ViewModel;
    }

    /// <summary>
    /// The alert-derived properties have no backing fields, so each is raised again whenever the
    /// collection changes.
    /// </summary>
    private void OnAlertsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ActiveAlertCount));
        OnPropertyChanged(nameof(AlertBadgeText));
        OnPropertyChanged(nameof(SystemStatusValue));
        OnPropertyChanged(nameof(ActiveAlertsText));
    }

    /// <summary>
    /// A language change is forwarded to LocalizationManager, whose LanguageChanged event then
    /// reaches OnLanguageChanged; a license change re-publishes the license properties and rebuilds
    /// navigation.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.Language))
        {
            LocalizationManager.ApplyLanguage(_settings?.Language);
        }

        if (e.PropertyName == nameof(AppSettings.IsUltimateUnlocked))
        {
            OnPropertyChanged(nameof(IsUltimateUnlocked));
            OnPropertyChanged(nameof(IsUltimateUpgradeVisible));
            OnPropertyChanged(nameof(LogoSource));
            RebuildNavigation(preserveSelection: true);
        }
    }

    /// <summary>
    /// Item titles refresh through their own subscriptions; this handler refreshes only the shell's
    /// strings and falls back to the dashboard title when nothing is selected.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        SystemStatusText = LocalizationManager.Text("Status.SystemOk");
        OnPropertyChanged(nameof(SystemStatusValue));
        OnPropertyChanged(nameof(ActiveAlertsText));
        CurrentNavigationTitle = _selectedNavigationItem?.IsChild == true
            ? LocalizationManager.Format("Nav.DiagnosticsChildTitle", LocalizationManager.Text("Nav.Diagnostics"), _selectedNavigationItem.Title)
            : _selectedNavigationItem?.Title ?? LocalizationManager.Text("Nav.Dashboard");
    }

    private void UpdateClock()
    {
        DateTime now = DateTime.Now;
        CurrentDateTimeText = now.ToString("dd.MM.yyyy HH:mm:ss");
        CurrentDateText = now.ToString("dd.MM.yyyy");
        CurrentTimeText = now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Passes the current logo so the dialog matches the license state.
    /// </summary>
    private void ShowAboutWindow()
    {
        _appDialogService.ShowAboutWindow(LogoSource);
    }

    /// <summary>
    /// Any exception from the launcher is swallowed, so the command gives no feedback on failure.
    /// </summary>
    private static void OpenUltimateShop()
    {
        try
        {
            ExternalUriLauncher.Open(UltimateShopUrl);
        }
        catch
        {
        }
    }

    private static void OpenRankingList()
    {
        try
        {
            ExternalUriLauncher.Open(RankingUrl);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refills the bound collections from the master lists. With preserveSelection, the previously
    /// selected item is navigated to again if it is still visible, otherwise the first primary item
    /// is. For example, if History was selected and the license becomes locked, History is no
    /// longer visible and the dashboard is shown. Re-navigating runs the full Navigate logic,
    /// including its expansion and diagnostics-action steps.
    /// </summary>
    private void RebuildNavigation(bool preserveSelection)
    {
        // Captured before the collections are cleared, since Navigate has not run yet.
        NavigationItemViewModel? selectedItem = preserveSelection ? _selectedNavigationItem : null;
        NavigationItems.Clear();
        PrimaryNavigationItems.Clear();
        UltimateNavigationItems.Clear();
        FooterNavigationItems.Clear();

        foreach (NavigationItemViewModel item in _primaryNavigationItems)
        {
            PrimaryNavigationItems.Add(item);
            NavigationItems.Add(item);
        }

        if (_settings?.IsUltimateUnlocked ?? false)
        {
            foreach (NavigationItemViewModel item in _licensedNavigationItems)
            {
                UltimateNavigationItems.Add(item);
                NavigationItems.Add(item);
            }
        }

        foreach (NavigationItemViewModel item in _footerNavigationItems)
        {
            FooterNavigationItems.Add(item);
            NavigationItems.Add(item);
        }

        if (!preserveSelection)
        {
            return;
        }

        // Matching is by reference against visible items only, so a child under a collapsed parent
        // counts as not visible.
        selectedItem = EnumerateVisibleNavigationItems().FirstOrDefault(item => ReferenceEquals(item, selectedItem))
            ?? PrimaryNavigationItems.FirstOrDefault();
        if (selectedItem is not null)
        {
            Navigate(selectedItem);
        }
    }

    /// <summary>
    /// Yields children only under expanded parents, matching what the user can currently see.
    /// </summary>
    private IEnumerable<NavigationItemViewModel> EnumerateVisibleNavigationItems()
    {
        foreach (NavigationItemViewModel item in PrimaryNavigationItems.Concat(UltimateNavigationItems).Concat(FooterNavigationItems))
        {
            yield return item;
            if (!item.IsExpanded)
            {
                continue;
            }

            foreach (NavigationItemViewModel child in item.Children)
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Yields every child regardless of expansion, for operations that must reach hidden items.
    /// </summary>
    private IEnumerable<NavigationItemViewModel> EnumerateAllNavigationItems()
    {
        foreach (NavigationItemViewModel item in PrimaryNavigationItems.Concat(UltimateNavigationItems).Concat(FooterNavigationItems))
        {
            yield return item;
            foreach (NavigationItemViewModel child in item.Children)
            {
                yield return child;
            }
        }
    }
}
