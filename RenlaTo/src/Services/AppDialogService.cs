/*
 * Builds the about window from the two support services supplied at construction and shows it
 * modally, owned by the application's main window, so callers only pass a logo source.
 */
using System.Windows;
using RenlaTo.Views;

namespace RenlaTo.Services;

/// <summary>
/// Opens application dialogs without leaking UI construction concerns into the view model.
/// </summary>
public sealed class AppDialogService : IAppDialogService
{
    private readonly SupportDiagnosticService _supportDiagnosticService;
    private readonly SupportMailService _supportMailService;

    public AppDialogService(
        SupportDiagnosticService supportDiagnosticService,
        SupportMailService supportMailService)
    {
        _supportDiagnosticService = supportDiagnosticService;
        _supportMailService = supportMailService;
    }

    public void ShowAboutWindow(string logoSource)
    {
        // Setting Owner before ShowDialog ties the dialog to the main window. ShowDialog blocks
        // until the window closes.
        var window = new AboutWindow(_supportDiagnosticService, _supportMailService, logoSource)
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }
}
