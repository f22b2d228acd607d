/*
 * Runs and displays an uninstall of the given install path in a WPF window. Texts are localized
 * once at construction. The uninstall button runs InstallerService.Uninstall on a worker thread,
 * and progress comes back through Progress<InstallProgress> to the bar, the status text and a
 * timestamped log. _isUninstalling blocks re-entry and closing during a run, while _isCompleted
 * turns the same button into a close action after success.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ZenroNia.Localization;
using ZenroNia.Models;
using ZenroNia.Services;

namespace ZenroNia
{
    public partial class UninstallWindow : Window
    {
        private readonly string _installPath;
        private readonly string _languageCode;
        private readonly InstallerService _installerService = new InstallerService();

        private bool _isUninstalling;
        private bool _isCompleted;

        public UninstallWindow(string installPath, string languageCode = "de")
        {
            _installPath = installPath;
            // The normalized code serves both the T lookups and the Uninstall call, so service
            // messages match the window's language.
            _languageCode = InstallerTextCatalog.NormalizeLanguageCode(languageCode);

            // Named controls are only assigned by InitializeComponent, so the text setup must
            // follow it.
            InitializeComponent();

            InstallPathTextBlock.Text = installPath;
            ApplyLanguage();
        }

        private string T(string key) => InstallerTextCatalog.Text(_languageCode, key);

        private void ApplyLanguage()
        {
            Title = T("UninstallWindowTitle");
            HeaderTitleTextBlock.Text = T("UninstallHeader");
            CloseButton.Content = T("Close");

            MainHeadingTextBlock.Text = T("UninstallMainHeading");
            MainSubtitleTextBlock.Text = T("UninstallSubtitle");
            InstallPathLabelTextBlock.Text = T("UninstallPathLabel");
            StatusTextBlock.Text = T("UninstallReady");

            UninstallInfoTitleTextBlock.Text = T("UninstallInfoTitle");
            UninstallInfoDescriptionTextBlock.Text = T("UninstallInfoText");

            CancelButton.Content = T("Cancel");
            UninstallButton.Content = T("Uninstall");
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while a run is active, so the window stays open until Uninstall
            // returns.
            if (_isUninstalling)
                return;

            Close();
        }

        private async void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUninstalling)
                return;

            // After success the button reads Close, so a second click only closes the window.
            if (_isCompleted)
            {
                Close();
                return;
            }

            _isUninstalling = true;
            UninstallButton.IsEnabled = false;
            UninstallButton.Content = T("Uninstalling");

            UninstallProgressBar.Value = 0;
            LogTextBlock.Text = string.Empty;

            // Created on the UI thread, the Progress instance posts ReportProgress back to that
            // thread even though Uninstall reports from the worker.
            var progress = new Progress<InstallProgress>(ReportProgress);

            try
            {
                await Task.Run(() =>
                {
                    _installerService.Uninstall(_installPath, progress, _languageCode);
                });

                _isCompleted = true;

                StatusTextBlock.Text = T("UninstallCompleted");
                AppendLog(T("UninstallFinalCleanup"));
                UninstallButton.Content = T("Close");
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = T("UninstallFailed");
                AppendLog(ex.Message);
                UninstallButton.Content = T("UninstallRetry");
            }
            finally
            {
                // This runs after both outcomes; after a failure _isCompleted stays false, so the
                // next click starts a fresh run as a retry.
                _isUninstalling = false;
                UninstallButton.IsEnabled = true;
            }
        }

        private void ReportProgress(InstallProgress progress)
        {
            UninstallProgressBar.Value = progress.Percent;
            StatusTextBlock.Text = progress.Message;
            AppendLog(progress.Message);
        }

        private void AppendLog(string message)
        {
            // Produces lines such as "14:05:09  Removing files", with two spaces before the
            // message.
            var line = $"{DateTime.Now:HH:mm:ss}  {message}";

            // The first entry is written without a leading newline.
            LogTextBlock.Text = string.IsNullOrWhiteSpace(LogTextBlock.Text)
                ? line
                : $"{LogTextBlock.Text}{Environment.NewLine}{line}";
        }
    }
}
