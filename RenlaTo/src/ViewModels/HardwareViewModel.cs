/*
 * Turns the hardware detection service's device list into card view models and keeps them in step
 * with the dashboard's sensor readings. The cards are then narrowed by device type and search text
 * into a second collection. LoadDevicesAsync rebuilds the cards, the filtered view, the count
 * properties and the summary, and the refresh command is disabled while a load is running.
 * Handlers on the static language event and the dashboard's update event are attached in the
 * constructor and detached in Dispose.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class HardwareViewModel : BaseViewModel
{
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly DashboardViewModel _dashboardViewModel;
    private HardwareFilterOption? _selectedFilter;
    /// <summary>
    /// Shows the "not updated" text until the first load finishes.
    /// </summary>
    private string _summary = LocalizationManager.Text("Hardware.SummaryNotUpdated");
    private string _searchText = string.Empty;

    public HardwareViewModel(IHardwareDetectionService hardwareDetectionService, DashboardViewModel dashboardViewModel)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _dashboardViewModel = dashboardViewModel;
        DisplayName = LocalizationManager.Text("Nav.Hardware");
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        _dashboardViewModel.SensorReadingsUpdated += OnSensorReadingsUpdated;
        // The refresh command can run only when IsBusy is false. LoadDevicesAsync re-raises
        // CanExecuteChanged whenever it changes IsBusy.
        RefreshCommand = new AsyncRelayCommand(LoadDevicesAsync, () => !IsBusy);
        // With no filter chosen yet, BuildFilterOptions falls back to the "all" key, which is also
        // the first option that the next line selects.
        BuildFilterOptions();
        SelectedFilter = FilterOptions.FirstOrDefault();
    }

    public ObservableCollection<HardwareDeviceCardViewModel> Devices { get; } = new();

    public ObservableCollection<HardwareDeviceCardViewModel> FilteredDevices { get; } = new();

    public ObservableCollection<HardwareFilterOption> FilterOptions { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The filtered list is rebuilt only when the text actually changes.
            if (SetProperty(ref _searchText, value))
            {
                RefreshFilteredDevices();
            }
        }
    }

    public HardwareFilterOption? SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            if (SetProperty(ref _selectedFilter, value))
            {
                RefreshFilteredDevices();
            }
        }
    }

    public int DeviceCount => Devices.Count;

    /// <summary>
    /// Together with OfflineDeviceCount this always adds up to DeviceCount.
    /// </summary>
    public int OnlineDeviceCount => Devices.Count(device => device.IsOnline);

    public int OfflineDeviceCount => Devices.Count(device => !device.IsOnline);

    /// <summary>
    /// Sensors with a threshold of zero or below never count. For example, a sensor with threshold
    /// 80 and value 85 counts as one warning, and the totals are summed over every device's
    /// sensors.
    /// </summary>
    public int WarningCount => Devices.Sum(device => device.Sensors.Count(sensor => sensor.WarningThreshold > 0 && sensor.CurrentValue >= sensor.WarningThreshold));

    public override Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        try
        {
            // Busy is set and announced before the await, so the command cannot start a second
            // detection while this one is running.
            IsBusy = true;
            RefreshCommand.RaiseCanExecuteChanged();

            var devices = await _hardwareDetectionService.DetectDevicesAsync();

            // The card list is replaced outright. Each new card receives the dashboard's latest
            // readings before it is added, so the counts are correct without waiting for the next
            // update event.
            Devices.Clear();
            foreach (var device in devices)
            {
                var card = new HardwareDeviceCardViewModel(device);
                card.ApplyReadings(_dashboardViewModel.SensorReadings);
                Devices.Add(card);
            }

            // FilteredDevices is a separate collection and the counts are computed properties, so
            // both must be refreshed explicitly after the rebuild.
            RefreshFilteredDevices();
            RaiseCountPropertiesChanged();
            Summary = LocalizationManager.Format("Hardware.DeviceCountFormat", Devices.Count);
        }
        finally
        {
            // Runs even if detection throws, so the command is re-enabled; the exception still
            // propagates to the caller.
            IsBusy = false;
            RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    public override void Dispose()
    {
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        _dashboardViewModel.SensorReadingsUpdated -= OnSensorReadingsUpdated;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        DisplayName = LocalizationManager.Text("Nav.Hardware");
        BuildFilterOptions();
        // Rebuilds the summary in the new language: the "not updated" text when there are no
        // devices, otherwise the device count.
        Summary = Devices.Count == 0
            ? LocalizationManager.Text("Hardware.SummaryNotUpdated")
            : LocalizationManager.Format("Hardware.DeviceCountFormat", Devices.Count);
    }

    private void BuildFilterOptions()
    {
        // The key is saved before the list is cleared, so the choice survives the rebuild with new
        // option objects and falls back to the first option if the key is not found. The keys are
        // enum names so that they match device.Type.ToString() in RefreshFilteredDevices.
        var selectedKey = SelectedFilter?.Key ?? "all";
        FilterOptions.Clear();
        FilterOptions.Add(new HardwareFilterOption { Key = "all", DisplayName = LocalizationManager.Text("Hardware.FilterAll") });
        FilterOptions.Add(new HardwareFilterOption { Key = HardwareDeviceType.Cpu.ToString(), DisplayName = LocalizationManager.Text("Nav.Cpu") });
        FilterOptions.Add(new HardwareFilterOption { Key = HardwareDeviceType.Mainboard.ToString(), DisplayName = LocalizationManager.Text("Nav.Mainboard") });
        FilterOptions.Add(new HardwareFilterOption { Key = HardwareDeviceType.Memory.ToString(), DisplayName = LocalizationManager.Text("Nav.Ram") });
        FilterOptions.Add(new HardwareFilterOption { Key = HardwareDeviceType.Gpu.ToString(), DisplayName = LocalizationManager.Text("Nav.Graphics") });
        FilterOptions.Add(new HardwareFilterOption { Key = HardwareDeviceType.Storage.ToString(), DisplayName = LocalizationManager.Text("Nav.Drives") });
        FilterOptions.Add(new HardwareFilterOption { Key = HardwareDeviceType.Network.ToString(), DisplayName = LocalizationManager.Text("Nav.Network") });

        SelectedFilter = FilterOptions.FirstOrDefault(option => option.Key.Equals(selectedKey, StringComparison.OrdinalIgnoreCase))
            ?? FilterOptions.FirstOrDefault();
    }

    private void RefreshFilteredDevices()
    {
        // The query is trimmed, so text made only of whitespace applies no search and shows every
        // device in the selected type.
        var query = SearchText.Trim();
        var filterKey = SelectedFilter?.Key ?? "all";

        var filtered = Devices.Where(device =>
        {
            // For example, the key "Gpu" keeps only devices whose type is Gpu, compared without
            // regard to case, while "all" keeps every type. A device that passes is then tested
            // against the query by name and by MatchesSearch.
            var matchesFilter = filterKey.Equals("all", StringComparison.OrdinalIgnoreCase)
                || device.Type.ToString().Equals(filterKey, StringComparison.OrdinalIgnoreCase);

            if (!matchesFilter)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            return device.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || device.MatchesSearch(query);
        });

        // The same card instances are reused here, so readings applied to Devices also show in
        // FilteredDevices.
        FilteredDevices.Clear();
        foreach (var device in filtered)
        {
            FilteredDevices.Add(device);
        }
    }

    private void RaiseCountPropertiesChanged()
    {
        OnPropertyChanged(nameof(DeviceCount));
        OnPropertyChanged(nameof(OnlineDeviceCount));
        OnPropertyChanged(nameof(OfflineDeviceCount));
        OnPropertyChanged(nameof(WarningCount));
    }

    private void OnSensorReadingsUpdated(object? sender, EventArgs e)
    {
        // Readings go to every card, including those that are filtered out.
        foreach (var device in Devices)
        {
            device.ApplyReadings(_dashboardViewModel.SensorReadings);
        }

        // The set of cards does not change here, so the filter is not rerun and only the counts
        // are re-announced.
        RaiseCountPropertiesChanged();
    }
}
