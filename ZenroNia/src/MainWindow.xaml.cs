/*
 * Runs a three-page WPF installer wizard (Welcome, Legal, Options) whose state lives in private
 * fields; ShowStep, UpdateNavigationState and UpdateStepVisuals read those fields to redraw the
 * pages, buttons and step cards. The user can move past the Legal page only after ticking the
 * acceptance box. InstallButton_Click builds InstallOptions from the controls and runs
 * InstallerService.Install on a pool thread, and progress reports come back to the UI thread
 * through ReportProgress. Switching language rewrites every localized string from
 * InstallerTextCatalog and clears the legal acceptance. After a successful install, closing the
 * window can start the installed executable once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ZenroNia.Localization;
using ZenroNia.Models;
using ZenroNia.Services;

namespace ZenroNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Written to the header both at construction and on every ApplyLanguage call.
    /// </summary>
    internal const string DisplayVersion = "2026 Build 1.1.59_1008";

    /// <summary>
    /// The one service instance that both computes the executable path and performs the install.
    /// </summary>
    private readonly InstallerService _installerService = new();

    /// <summary>
    /// Starting language; the constructor's ApplyLanguage call renders these texts first.
    /// </summary>
    private InstallerLanguage _language = InstallerLanguage.German;
    private SetupStep _currentStep = SetupStep.Welcome;
    /// <summary>
    /// True only while Install runs; most handlers return early while it is set.
    /// </summary>
    private bool _isInstalling;
    /// <summary>
    /// Set when Install returns without throwing; from then on Back is disabled, the inputs stay
    /// locked and the install button acts as Close.
    /// </summary>
    private bool _installationCompleted;
    /// <summary>
    /// Set when Install throws; it turns the install button into Retry and selects the failure
    /// status text.
    /// </summary>
    private bool _installationFailed;
    /// <summary>
    /// Raised when the user tries to advance without accepting; the validation text shows only
    /// while this is set and the box is unticked.
    /// </summary>
    private bool _showLegalRequirement;
    /// <summary>
    /// Decided after a successful install and read by CloseInstaller.
    /// </summary>
    private bool _shouldLaunchAfterClose;
    /// <summary>
    /// Stops CloseInstaller from starting the application a second time.
    /// </summary>
    private bool _hasLaunchedAfterClose;
    /// <summary>
    /// Derived from the chosen path before installing, so the launch checks after completion can
    /// use it.
    /// </summary>
    private string? _installedExecutablePath;

    public MainWindow()
    {
        // Must run first, because every later line uses named XAML controls.
        InitializeComponent();
        VersionTextBlock.Text = DisplayVersion;
        InstallPathTextBox.Text = InstallerService.GetDefaultInstallPath();
        // ApplyLanguage fills all texts and refreshes navigation; ShowStep then sets page
        // visibility and the step cards for the first page.
        ApplyLanguage();
        ShowStep(SetupStep.Welcome);
    }

    /// <summary>
    /// Language code passed into InstallOptions so the install uses the language chosen in the UI.
    /// </summary>
    private string LanguageCode => InstallerTextCatalog.Code(_language);

    /// <summary>
    /// Looks up a text key for the current language; used for every localized string in this
    /// window.
    /// </summary>
    private string T(string key) => InstallerTextCatalog.Text(_language, key);

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove needs the left button to be down, so the button state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Routed through CloseInstaller so that the in-progress guard and the launch-after-close
        // logic apply.
        CloseInstaller();
    }

    private void GermanLanguageButton_Click(object sender, RoutedEventArgs e)
    {
        SetLanguage(InstallerLanguage.German);
    }

    private void EnglishLanguageButton_Click(object sender, RoutedEventArgs e)
    {
        SetLanguage(InstallerLanguage.English);
    }

    private void SetLanguage(InstallerLanguage language)
    {
        // Ignored during installation and when the language is already active, so a repeated click
        // does not reset acceptance.
        if (_isInstalling || _language == language)
        {
            return;
        }

        _language = language;
        // A language change clears the acceptance and its warning, so the legal text has to be
        // accepted again in the new language.
        _showLegalRequirement = false;
        AcceptLegalCheckBox.IsChecked = false;
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        // Only controls listed here follow a language change, so any new localized element has to
        // be added to this method.
        Title = T("WindowTitle");
        HeaderTitleTextBlock.Text = T("ProductTitle");
        VersionTextBlock.Text = DisplayVersion;
        CloseButton.Content = T("Close");
        GermanLanguageButton.Content = T("LanguageGerman");
        EnglishLanguageButton.Content = T("LanguageEnglish");

        StepWelcomeTitleTextBlock.Text = T("StepWelcome");
        StepWelcomeHintTextBlock.Text = T("StepWelcomeHint");
        StepLegalTitleTextBlock.Text = T("StepLegal");
        StepLegalHintTextBlock.Text = T("StepLegalHint");
        StepOptionsTitleTextBlock.Text = T("StepOptions");
        StepOptionsHintTextBlock.Text = T("StepOptionsHint");

        WelcomeHeadingTextBlock.Text = T("WelcomeHeading");
        WelcomeSubtitleTextBlock.Text = T("WelcomeSubtitle");
        WelcomeIntroTitleTextBlock.Text = T("WelcomeIntroTitle");
        WelcomeIntroTextBlock.Text = T("WelcomeIntroText");
        WelcomePointOneTitleTextBlock.Text = T("WelcomePointOneTitle");
        WelcomePointOneTextBlock.Text = T("WelcomePointOneText");
        WelcomePointTwoTitleTextBlock.Text = T("WelcomePointTwoTitle");
        WelcomePointTwoTextBlock.Text = T("WelcomePointTwoText");
        LanguageChoiceTitleTextBlock.Text = T("LanguageChoiceTitle");
        LanguageChoiceTextBlock.Text = T("LanguageChoiceText");
        DeployTitleTextBlock.Text = T("DeployTitle");
        DeployTextBlock.Text = T("DeployText");

        LegalHeadingTextBlock.Text = T("LegalHeading");
        LegalSubtitleTextBlock.Text = T("LegalSubtitle");
        LegalTextBlock.Text = T("LegalText");
        AcceptLegalTitleTextBlock.Text = T("AcceptTitle");
        AcceptLegalDescriptionTextBlock.Text = T("AcceptText");

        OptionsHeadingTextBlock.Text = T("MainHeading");
        OptionsSubtitleTextBlock.Text = T("MainSubtitle");
        InstallPathLabelTextBlock.Text = T("InstallPathLabel");
        BrowseButton.Content = T("Browse");
        DesktopShortcutTitleTextBlock.Text = T("DesktopTitle");
        DesktopShortcutDescriptionTextBlock.Text = T("DesktopText");
        StartMenuShortcutTitleTextBlock.Text = T("StartMenuTitle");
        StartMenuShortcutDescriptionTextBlock.Text = T("StartMenuText");
        QuickLaunchShortcutTitleTextBlock.Text = T("QuickLaunchTitle");
        QuickLaunchShortcutDescriptionTextBlock.Text = T("QuickLaunchText");
        LaunchAfterInstallTitleTextBlock.Text = T("LaunchTitle");
        LaunchAfterInstallDescriptionTextBlock.Text = T("LaunchText");

        RightTitleTextBlock.Text = T("RightTitle");
        ScopeLabelTextBlock.Text = T("ScopeLabel");
        ScopeValueTextBlock.Text = T("ScopeValue");
        TechLabelTextBlock.Text = T("TechLabel");
        TechValueTextBlock.Text = T("TechValue");

        BackButton.Content = T("Back");
        NextButton.Content = T("Next");

        // While installing, the status line shows progress messages and is left untouched;
        // otherwise completed wins over failed, and failed wins over ready.
        if (!_isInstalling)
        {
            StatusTextBlock.Text = _installationCompleted
                ? T("InstallCompleted")
                : _installationFailed ? T("InstallFailed") : T("ReadyInstall");
        }

        UpdateLanguageButtonState();
        UpdateNavigationState();
    }

    private void UpdateLanguageButtonState()
    {
        // The selected language button gets the highlight border, full opacity and semibold text;
        // the other is dimmed to 0.72.
        var active = new SolidColorBrush(Color.FromRgb(16, 215, 255));
        var inactive = new SolidColorBrush(Color.FromRgb(40, 75, 115));
        GermanLanguageButton.BorderBrush = _language == InstallerLanguage.German ? active : inactive;
        EnglishLanguageButton.BorderBrush = _language == InstallerLanguage.English ? active : inactive;
        GermanLanguageButton.Opacity = _language == InstallerLanguage.German ? 1.0 : 0.72;
        EnglishLanguageButton.Opacity = _language == InstallerLanguage.English ? 1.0 : 0.72;
        GermanLanguageButton.FontWeight = _language == InstallerLanguage.German ? FontWeights.SemiBold : FontWeights.Normal;
        EnglishLanguageButton.FontWeight = _language == InstallerLanguage.English ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void CloseInstaller()
    {
        // Closing is refused mid-install; SetInstallingState also disables the close button during
        // that time.
        if (_isInstalling)
        {
            return;
        }

        // Launches only after a successful install the user asked to launch, if it has not
        // launched yet, and only if the executable still exists.
        if (_installationCompleted
            && _shouldLaunchAfterClose
            && !_hasLaunchedAfterClose
            && !string.IsNullOrWhiteSpace(_installedExecutablePath)
            && File.Exists(_installedExecutablePath))
        {
            // Flag set before starting, so a second close attempt cannot launch again.
            _hasLaunchedAfterClose = true;
            InstallerService.StartInstalledApplication(_installedExecutablePath);
        }

        Close();
    }

    private void ShowStep(SetupStep step)
    {
        // During installation only a redraw of the current step is allowed; requests for any other
        // step are dropped.
        if (_isInstalling && step != _currentStep)
        {
            return;
        }

        _currentStep = step;
        WelcomePage.Visibility = step == SetupStep.Welcome ? Visibility.Visible : Visibility.Collapsed;
        LegalPage.Visibility = step == SetupStep.Legal ? Visibility.Visible : Visibility.Collapsed;
        OptionsPage.Visibility = step == SetupStep.Options ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the Legal page clears the warning, so it does not reappear when the user
        // returns.
        if (step != SetupStep.Legal)
        {
            _showLegalRequirement = false;
        }
        UpdateStepVisuals();
        UpdateNavigationState();
    }

    private void UpdateNavigationState()
    {
        // Back is available only on Legal and Options, and never during or after installation.
        BackButton.IsEnabled = !_isInstalling && !_installationCompleted && _currentStep != SetupStep.Welcome;
        // On Options, or once the install is complete, Next is swapped for the install button,
        // which then doubles as Close.
        NextButton.Visibility = _currentStep == SetupStep.Options || _installationCompleted
            ? Visibility.Collapsed
            : Visibility.Visible;
        InstallButton.Visibility = _currentStep == SetupStep.Options || _installationCompleted
            ? Visibility.Visible
            : Visibility.Collapsed;
        NextButton.IsEnabled = !_isInstalling;
        // Example: on Options with the box ticked and nothing running, the button is enabled;
        // after completion it stays enabled for closing whatever the step.
        InstallButton.IsEnabled = !_isInstalling && (_installationCompleted || (_currentStep == SetupStep.Options && AcceptLegalCheckBox.IsChecked == true));
        LegalValidationTextBlock.Text = _showLegalRequirement && AcceptLegalCheckBox.IsChecked != true
            ? T("LegalRequiredForNext")
            : string.Empty;
        // Label priority: Installing, then Close after success, then Retry after a failure,
        // otherwise Install.
        InstallButton.Content = _isInstalling
            ? T("Installing")
            : _installationCompleted
                ? T("Close")
                : _installationFailed ? T("Retry") : T("Install");
    }

    private void UpdateStepVisuals()
    {
        // Welcome counts as complete once the user has moved past it, Legal once it is accepted,
        // and Options only after the install finishes.
        SetStepVisual(StepWelcomeCard, StepWelcomeNumber, StepWelcomeTitleTextBlock, StepWelcomeHintTextBlock, _currentStep == SetupStep.Welcome, _currentStep != SetupStep.Welcome || _installationCompleted);
        SetStepVisual(StepLegalCard, StepLegalNumber, StepLegalTitleTextBlock, StepLegalHintTextBlock, _currentStep == SetupStep.Legal, AcceptLegalCheckBox.IsChecked == true || _installationCompleted);
        SetStepVisual(StepOptionsCard, StepOptionsNumber, StepOptionsTitleTextBlock, StepOptionsHintTextBlock, _currentStep == SetupStep.Options, _installationCompleted);
    }

    /// <summary>
    /// Builds fresh brushes on each call and styles one step card from two flags; cards that are
    /// neither active nor complete are dimmed to 0.72.
    /// </summary>
    private static void SetStepVisual(Border card, Border number, TextBlock title, TextBlock hint, bool isActive, bool isComplete)
    {
        var activeBrush = new SolidColorBrush(Color.FromRgb(16, 215, 255));
        var activeFill = new SolidColorBrush(Color.FromRgb(14, 42, 70));
        var completeBrush = new SolidColorBrush(Color.FromRgb(53, 255, 181));
        var inactiveBrush = new SolidColorBrush(Color.FromRgb(36, 84, 126));
        var inactiveCardFill = new SolidColorBrush(Color.FromRgb(14, 27, 48));
        var inactiveNumberFill = new SolidColorBrush(Color.FromRgb(7, 20, 38));

        // On the card border, active takes precedence over complete.
        card.BorderBrush = isActive ? activeBrush : isComplete ? completeBrush : inactiveBrush;
        card.Background = isActive ? activeFill : inactiveCardFill;
        card.Opacity = isActive || isComplete ? 1.0 : 0.72;

        // The number badge uses the reverse order, so completion shows even on the active step.
        number.BorderBrush = isComplete ? completeBrush : isActive ? activeBrush : inactiveBrush;
        number.Background = isComplete ? new SolidColorBrush(Color.FromRgb(7, 61, 66)) : inactiveNumberFill;
        title.Foreground = isActive ? Brushes.White : new SolidColorBrush(Color.FromRgb(216, 230, 255));
        hint.Foreground = new SolidColorBrush(Color.FromRgb(168, 189, 224));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Steps back one page; on Welcome nothing happens.
        if (_isInstalling || _installationCompleted)
        {
            return;
        }

        if (_currentStep == SetupStep.Options)
        {
            ShowStep(SetupStep.Legal);
            return;
        }

        if (_currentStep == SetupStep.Legal)
        {
            ShowStep(SetupStep.Welcome);
        }
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isInstalling)
        {
            return;
        }

        // Welcome always advances; Legal advances only when the box is ticked.
        if (_currentStep == SetupStep.Welcome)
        {
            ShowStep(SetupStep.Legal);
            return;
        }

        if (_currentStep == SetupStep.Legal)
        {
            if (AcceptLegalCheckBox.IsChecked != true)
            {
                // Without acceptance the page stays put, and only navigation is redrawn to show
                // the warning.
                _showLegalRequirement = true;
                UpdateNavigationState();
                return;
            }

            ShowStep(SetupStep.Options);
        }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens in the typed folder if it exists, otherwise in the local application data folder.
        var dialog = new OpenFolderDialog
        {
            Title = T("BrowseTitle"),
            InitialDirectory = Directory.Exists(InstallPathTextBox.Text)
                ? InstallPathTextBox.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };

        // ShowDialog returns a nullable bool; only an explicit true replaces the path, so
        // cancelling leaves it unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            InstallPathTextBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// The guards run in this order: a click after success closes the window, a click off the
    /// Options page navigates there, and a missing acceptance sends the user back to Legal with the
    /// warning shown.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isInstalling)
        {
            return;
        }

        if (_installationCompleted)
        {
            CloseInstaller();
            return;
        }

        if (_currentStep != SetupStep.Options)
        {
            ShowStep(SetupStep.Options);
            return;
        }

        if (AcceptLegalCheckBox.IsChecked != true)
        {
            _showLegalRequirement = true;
            ShowStep(SetupStep.Legal);
            return;
        }

        // The path is trimmed before use; the shortcut flags come from the checkboxes, and the
        // last three arguments are fixed values passed as they stand.
        var options = new InstallOptions(
            InstallPathTextBox.Text.Trim(),
            DesktopShortcutCheckBox.IsChecked == true,
            StartMenuShortcutCheckBox.IsChecked == true,
            QuickLaunchShortcutCheckBox.IsChecked == true,
            LanguageCode,
            true,
            "SWX-QSYS-LEGAL-2026-05-11",
            false);
        // Taken from the same trimmed path that is handed to Install.
        _installedExecutablePath = _installerService.GetExecutablePath(options.InstallPath);
        // Clearing these flags lets a retry after a failure start again from a clean state.
        _shouldLaunchAfterClose = false;
        _hasLaunchedAfterClose = false;
        _installationFailed = false;

        // Locks the inputs and shows the installing status before the worker starts.
        SetInstallingState(true);
        InstallProgressBar.Value = 0;
        LogTextBlock.Text = string.Empty;
        _installationCompleted = false;

        // Progress<T> captures the UI synchronization context here, so ReportProgress runs on the
        // UI thread even though Install runs on a pool thread.
        var progress = new Progress<InstallProgress>(ReportProgress);
        try
        {
            // Runs off the UI thread so the window keeps repainting; after the await, execution
            // resumes on the UI thread for the updates below.
            await Task.Run(() => _installerService.Install(options, progress));
            StatusTextBlock.Text = T("InstallCompleted");
            _installationCompleted = true;
            _installationFailed = false;
            // Launch is deferred until close and needs both the checkbox and an existing
            // executable.
            _shouldLaunchAfterClose = LaunchAfterInstallCheckBox.IsChecked == true
                && File.Exists(_installedExecutablePath);
            if (_shouldLaunchAfterClose)
            {
                AppendLog(T("LaunchOnCloseLog"));
            }
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the log; the Retry label and failure status
            // follow from the flags set here.
            StatusTextBlock.Text = T("InstallFailed");
            AppendLog(ex.Message);
            _installationCompleted = false;
            _installationFailed = true;
            _shouldLaunchAfterClose = false;
        }
        finally
        {
            // Always unlocks; SetInstallingState then keeps inputs locked after success and
            // re-enables them after a failure so a retry is possible.
            SetInstallingState(false);
        }
    }

    private void SetInstallingState(bool isInstalling)
    {
        _isInstalling = isInstalling;
        // Inputs are editable only when idle and before a successful install.
        var isInteractive = !isInstalling && !_installationCompleted;
        InstallPathTextBox.IsEnabled = isInteractive;
        BrowseButton.IsEnabled = isInteractive;
        DesktopShortcutCheckBox.IsEnabled = isInteractive;
        StartMenuShortcutCheckBox.IsEnabled = isInteractive;
        QuickLaunchShortcutCheckBox.IsEnabled = isInteractive;
        LaunchAfterInstallCheckBox.IsEnabled = isInteractive;
        AcceptLegalCheckBox.IsEnabled = isInteractive;
        GermanLanguageButton.IsEnabled = isInteractive;
        EnglishLanguageButton.IsEnabled = isInteractive;
        // Unlike the other inputs, Close becomes usable again once installation finishes.
        CloseButton.IsEnabled = !isInstalling;
        if (isInstalling)
        {
            StatusTextBlock.Text = T("Installing");
        }

        UpdateStepVisuals();
        UpdateNavigationState();
    }

    private void AcceptLegalCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ticking hides the warning; unticking leaves the flag as it was, so the warning returns
        // only if it had already been requested.
        if (AcceptLegalCheckBox.IsChecked == true)
        {
            _showLegalRequirement = false;
        }

        UpdateStepVisuals();
        UpdateNavigationState();
        // Status switches to ready only before installation and only on ticking; unticking leaves
        // the previous text.
        if (!_isInstalling && !_installationCompleted)
        {
            if (AcceptLegalCheckBox.IsChecked == true)
            {
                StatusTextBlock.Text = T("ReadyInstall");
            }
        }
    }

    private void ReportProgress(InstallProgress progress)
    {
        // Each report updates the bar, the status line and the log together.
        InstallProgressBar.Value = progress.Percent;
        StatusTextBlock.Text = progress.Message;
        AppendLog(progress.Message);
    }

    private void AppendLog(string message)
    {
        // Each entry gets a 24-hour local-time prefix and two spaces, for example "14:05:09
        // Copying"; the first entry has no leading newline.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        LogTextBlock.Text = string.IsNullOrWhiteSpace(LogTextBlock.Text)
            ? $"{timestamp}  {message}"
            : $"{LogTextBlock.Text}{Environment.NewLine}{timestamp}  {message}";
    }

    /// <summary>
    /// Pages in wizard order; Back and Next move between neighbours by explicit checks, not by
    /// arithmetic on these values.
    /// </summary>
    private enum SetupStep
    {
        Welcome,
        Legal,
        Options
    }
}
