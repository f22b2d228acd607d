/*
 * Shows the About dialog with a support ID and logo, and lets the user check for updates, open an
 * update's download link and send a hardware report. A check that finds an update stores the
 * result in _availableUpdate, which the download handler reads later. Each new check clears that
 * field first. Sending a report passes through a request dialog and a confirmation, builds a
 * report file and mails it. If mailing fails, Explorer opens with the file selected. Both async
 * handlers disable their button while busy and restore it in finally.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using RenlaTo.Models;
using RenlaTo.Services.Localization;
using RenlaTo.Services;

namespace RenlaTo.Views;

public partial class AboutWindow : Window
{
    private readonly SupportDiagnosticService _supportDiagnosticService;
    private readonly SupportMailService _supportMailService;
    /// <summary>
    /// Holds a result only when the last check found an update; while it is null, the download
    /// handler shows a notice instead of opening a link.
    /// </summary>
    private UpdateCheckResult? _availableUpdate;

    public AboutWindow(SupportDiagnosticService supportDiagnosticService, SupportMailService supportMailService, string logoSource)
    {
        _supportDiagnosticService = supportDiagnosticService;
        _supportMailService = supportMailService;
        InitializeComponent();
        SupportIdTextBlock.Text = SupportIdentityService.GetSupportId();
        // An empty or whitespace logoSource falls back to the packaged logo; any other value must
        // be an absolute URI, or the Uri constructor throws.
        LogoImage.Source = new BitmapImage(new Uri(string.IsNullOrWhiteSpace(logoSource) ? "pack://application:,,,/Assets/logo_blk.png" : logoSource, UriKind.Absolute));
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Cleared first so a failed or negative check cannot leave an older update's link
        // reachable.
        _availableUpdate = null;
        OpenUpdateButton.Visibility = Visibility.Collapsed;
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateButton.Content = LocalizationManager.Text("Support.CheckingUpdateButton");
        UpdateStatusText.Text = LocalizationManager.Text("Support.CheckingUpdateStatus");

        try
        {
            var result = await UpdateCheckService.CheckForUpdatesAsync();
            if (result is null)
            {
                UpdateStatusText.Text = LocalizationManager.Text("Support.UpdateCheckFailed");
                return;
            }

            if (!result.WasSuccessful)
            {
                UpdateStatusText.Text = result.Message;
                return;
            }

            if (!result.IsUpdateAvailable)
            {
                // With no update, the server's title and message are shown when
                // ShouldShowServerMessage allows it; otherwise a localized text with the current
                // version is shown.
                UpdateStatusText.Text = ShouldShowServerMessage(result)
                    ? $"{result.Title}: {result.Message}"
                    : LocalizationManager.Format("Support.UpdateUnavailableFormat", result.CurrentVersion);
                return;
            }

            _availableUpdate = result;
            UpdateStatusText.Text = LocalizationManager.Format(result.IsMandatory ? "Support.UpdateMandatoryFormat" : "Support.UpdateAvailableFormat", result.LatestVersion, result.Message);
            // The open button appears only when the server supplied a download URL.
            OpenUpdateButton.Visibility = string.IsNullOrWhiteSpace(result.DownloadUrl) ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = $"{LocalizationManager.Text("Support.UpdateCheckFailed")} {ex.Message}";
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            // Restored through a resource reference, so the caption follows the resource with that
            // key rather than a fixed string.
            CheckUpdateButton.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "Support.CheckUpdateButton");
        }
    }

    /// <summary>
    /// Returns false for an empty message, for a message containing "keine neuere Version" in any
    /// letter case, or for the title "Kein Update"; for example, title "Wartung" with message
    /// "Server offline" returns true.
    /// </summary>
    private static bool ShouldShowServerMessage(UpdateCheckResult result)
    {
        if (string.IsNullOrWhiteSpace(result.Message))
        {
            return false;
        }

        if (result.Message.Contains("keine neuere Version", StringComparison.CurrentCultureIgnoreCase) ||
            result.Message.Contains("keine neuere version", StringComparison.CurrentCultureIgnoreCase))
        {
            return false;
        }

        return !string.Equals(result.Title, "Kein Update", StringComparison.CurrentCultureIgnoreCase);
    }

    private void OpenUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing link and a link that is not an absolute URI both lead to the same notice.
        if (string.IsNullOrWhiteSpace(_availableUpdate?.DownloadUrl) || !Uri.TryCreate(_availableUpdate.DownloadUrl, UriKind.Absolute, out var uri))
        {
            MessageBox.Show(this, LocalizationManager.Text("Support.UpdateDownloadMissing"), LocalizationManager.Text("Nav.Support"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // UseShellExecute hands the URL to the system's default handler instead of starting it as
        // an executable.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private async void SendHardwareDataButton_Click(object sender, RoutedEventArgs e)
    {
        var requestWindow = new SupportRequestWindow { Owner = this };
        // Cancelling this dialog, or answering No below, stops before any report is built.
        if (requestWindow.ShowDialog() != true) return;

        var confirmResult = MessageBox.Show(this,
            LocalizationManager.Text("Support.ConfirmMessage"),
            LocalizationManager.Text("Support.ConfirmTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (confirmResult != MessageBoxResult.Yes) return;

        SendHardwareDataButton.IsEnabled = false;
        SendHardwareDataButton.Content = LocalizationManager.Text("Support.SendingButton");

        try
        {
            var report = await _supportDiagnosticService.CreateReportAsync(
                requestWindow.SupportId,
                requestWindow.Reason,
                requestWindow.ContactEmail);

            var mailResult = await _supportMailService.SendReportAsync(
                report.FilePath,
                requestWindow.SupportId,
                requestWindow.ContactEmail,
                requestWindow.SendCopy);

            if (mailResult.WasSent)
            {
                MessageBox.Show(this,
                    mailResult.Message,
                    LocalizationManager.Text("Nav.Support"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Reached only when the mail was not sent; the user gets the file to send by other
            // means.
            OpenReportFolder(report.FilePath);

            // When mailing is not configured, the mail service's own message is placed before the
            // general fallback text.
            var fallbackMessage = mailResult.IsConfigured
                ? LocalizationManager.Text("Support.FallbackMessage")
                : $"{mailResult.Message}{Environment.NewLine}{Environment.NewLine}{LocalizationManager.Text("Support.FallbackMessage")}";

            MessageBox.Show(this,
                fallbackMessage,
                LocalizationManager.Text("Nav.Support"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                LocalizationManager.Text("Support.ReportCreationFailed") + Environment.NewLine + ex.Message,
                LocalizationManager.Text("Nav.Support"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SendHardwareDataButton.IsEnabled = true;
            SendHardwareDataButton.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "Support.SendButton");
        }
    }

    /// <summary>
    /// Opens Explorer with the report file selected; it returns silently when the path has no
    /// folder or the folder does not exist.
    /// </summary>
    private static void OpenReportFolder(string reportPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(reportPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{reportPath}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Die Statusmeldung bleibt ausreichend; das Öffnen im Explorer ist nur Komfort.
        }
    }
}
