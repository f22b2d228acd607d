/*
 * Starts the WPF application. A command-line check chooses between two paths: running the sensor
 * helper, which ends the process with its result code, or the normal interactive startup. The
 * normal path loads saved settings to set the language and shows a splash screen. It then builds
 * each service by hand, wires them into MainViewModel, and awaits its initialization before the
 * main window appears. Shutdown stays explicit until the main window is shown. On exit, the main
 * window's data context is disposed if it is disposable.
 */
using System.Windows;
using RenlaTo.Services;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Storage;
using RenlaTo.Services.Notifications;
using RenlaTo.Services.Windowing;
using RenlaTo.Services.Monitoring;
using RenlaTo.Services.SystemInfo;
using RenlaTo.Services.Licensing;
using RenlaTo.ViewModels;
using RenlaTo.Views;

namespace RenlaTo;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Set before any window opens, because under the default mode closing the splash, the only
        // open window, would end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        WindowWorkAreaService.EnableForAllWindows();

        // Helper mode shows no UI and exits with code 0 on success or -1 on any exception.
        if (SensorHelperHost.IsHelperRequest(e.Args))
        {
            try
            {
                await SensorHelperHost.RunAsync();
                Shutdown(0);
            }
            catch
            {
                Shutdown(-1);
            }

            return;
        }

        var storageService = new SqliteStorageService();
        // The language is applied before the first window is created.
        LocalizationManager.ApplyLanguage((await storageService.LoadSettingsAsync()).Language);

        var splashWindow = new SplashWindow();
        splashWindow.Show();
        // Awaiting an empty callback at ContextIdle priority yields until higher-priority
        // dispatcher work, including rendering, is done. This lets the splash paint before the
        // service construction below blocks the UI thread.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);

        var hardwareDetectionService = new WindowsHardwareDetectionService();
        var sensorMonitoringService = new WindowsSensorMonitoringService();
        var notificationService = new NotificationService();
        var alertService = new AlertService(storageService);
        var systemInfoService = new WindowsSystemInfoService();
        var licenseService = new ZalbeDexLicenseService();
        var supportDiagnosticService = new SupportDiagnosticService(hardwareDetectionService, sensorMonitoringService);
        var supportMailService = new SupportMailService();
        var dialogService = new AppDialogService(supportDiagnosticService, supportMailService);
        var viewModel = new MainViewModel(hardwareDetectionService, sensorMonitoringService, alertService, notificationService, storageService, systemInfoService, dialogService, licenseService);
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;

        try
        {
            await viewModel.InitializeAsync();
            window.Show();
            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            splashWindow.Close();
        }
        catch (Exception ex)
        {
            splashWindow.Close();
            MessageBox.Show(
                $"RenlaTo konnte nicht gestartet werden.{Environment.NewLine}{ex.Message}",
                "Startfehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the view model, which may own running monitoring or sensor resources.
        if (MainWindow?.DataContext is IDisposable disposable)
        {
            disposable.Dispose();
        }

        base.OnExit(e);
    }
}
