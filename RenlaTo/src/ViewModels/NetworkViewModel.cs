/*
 * Shows the network adapters found by the hardware detection service, with a localized summary of
 * how many there are. InitializeAsync and RefreshCommand both run LoadAsync, which keeps only
 * network-type devices, refills Adapters and rewrites Summary. A static language-change handler
 * rebuilds DisplayName and Summary in the new language, and Dispose unhooks it.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class NetworkViewModel : BaseViewModel
{
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private string _summary = LocalizationManager.Text("Hardware.SummaryNotUpdated");

    public NetworkViewModel(IHardwareDetectionService hardwareDetectionService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        DisplayName = LocalizationManager.Text("Nav.Network");
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        // The command can run only while IsBusy is false, so a refresh is refused while a
        // detection run is still going.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public ObservableCollection<HardwareDevice> Adapters { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }

    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    public override Task InitializeAsync(CancellationToken cancellationToken = default) => LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            // CanExecute is re-queried after each IsBusy change, and the finally block re-enables
            // the command even when detection throws.
            RefreshCommand.RaiseCanExecuteChanged();
            var devices = await _hardwareDetectionService.DetectDevicesAsync();
            // Cleared only after detection returns, so a detection call that throws leaves the
            // previous list in place.
            Adapters.Clear();
            foreach (var adapter in devices.Where(device => device.Type == HardwareDeviceType.Network))
            {
                Adapters.Add(adapter);
            }

            // One adapter gets the singular text, and any other count, zero included, goes through
            // the count format.
            Summary = Adapters.Count == 1
                ? LocalizationManager.Text("Network.ActiveAdapterSingle")
                : LocalizationManager.Format("Network.ActiveAdapterCountFormat", Adapters.Count);
        }
        finally
        {
            IsBusy = false;
            RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    public override void Dispose()
    {
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        DisplayName = LocalizationManager.Text("Nav.Network");
        // Unlike LoadAsync, an empty list here shows the not-updated text instead of a zero count.
        Summary = Adapters.Count == 0
            ? LocalizationManager.Text("Hardware.SummaryNotUpdated")
            : Adapters.Count == 1
                ? LocalizationManager.Text("Network.ActiveAdapterSingle")
                : LocalizationManager.Format("Network.ActiveAdapterCountFormat", Adapters.Count);
    }
}
