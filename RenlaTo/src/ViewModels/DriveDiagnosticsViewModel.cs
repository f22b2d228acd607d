/*
 * Keeps the drive list and one drive test for a page. RefreshDrivesAsync fills Drives from the
 * hardware scan and picks a selection. StartDriveTestAsync runs the diagnostic service on the
 * selected drive under a fresh cancellation source, turns progress reports into the percent, phase
 * text and log, saves a snapshot and raises DriveDiagnosticCompleted. IsBusy and
 * IsDriveTestRunning gate the three commands, so each setter that moves one of those gates calls
 * RaiseCommandStates. Surface-scan reports go out through two events for a separate window, and
 * Dispose removes the constructor's subscriptions and cancels a running test.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Diagnostics.Drives;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels
{
    public sealed class DriveDiagnosticsViewModel : BaseViewModel
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Each instance makes its own services: RefreshDrivesAsync uses the hardware service,
        /// StartDriveTestAsync the diagnostic and snapshot services.
        /// </summary>
        private readonly DriveHardwareDiagnosticsService _hardwareService = new();
        private readonly DriveDiagnosticService _driveDiagnosticService = new();
        private readonly DriveDiagnosticSnapshotService _snapshotService = new();
        private readonly AsyncRelayCommand _refreshDrivesCommand;
        private readonly AsyncRelayCommand _startDriveTestCommand;
        private readonly RelayCommand _stopDriveTestCommand;

        /// <summary>
        /// Non-null only while a test runs: it is created in StartDriveTestAsync, cancelled by
        /// CancelActiveTest or Dispose, and disposed and cleared in StartDriveTestAsync's finally
        /// block.
        /// </summary>
        private CancellationTokenSource? _testCancellation;
        private DriveDeviceInfo? _selectedDrive;
        private DriveTestModeOption _selectedDriveTestMode;
        private bool _isDriveTestRunning;
        private bool _fullSurfaceScanEnabled;
        private bool _sectorRegenerationEnabled;
        private double _testProgressPercent;
        /// <summary>
        /// Start texts, shown until the first scan or test replaces them.
        /// </summary>
        private string _detectedSummaryText = "Laufwerke werden eingelesen.";
        private string _currentPhaseText = "Bereit";
        private DriveDiagnosticResult? _lastResult;

        public DriveDiagnosticsViewModel(AppSettings settings)
        {
            _settings = settings;
            DisplayName = "Laufwerke";
            DriveTestModes =
            [
                new DriveTestModeOption(DriveTestMode.Schnelltest, "Schnelltest – Testdatei schreiben, lesen und prüfen"),
                new DriveTestModeOption(DriveTestMode.Standardtest, "Standardtest – Dateitest und lesende Rohprüfung"),
                new DriveTestModeOption(DriveTestMode.Intensivtest, "Intensivtest – große Testdatei und dichte Rohprüfung")
            ];
            // Index 1 makes the Standardtest the default choice.
            _selectedDriveTestMode = DriveTestModes[1];
            // Refresh is refused during a test, because it clears the list that holds the tested
            // drive, and while a refresh is already busy.
            _refreshDrivesCommand = new AsyncRelayCommand(RefreshDrivesAsync, () => !IsDriveTestRunning && !IsBusy);
            _startDriveTestCommand = new AsyncRelayCommand(StartDriveTestAsync, CanStartDriveTest);
            // Stopping is only offered while a test runs.
            _stopDriveTestCommand = new RelayCommand(CancelActiveTest, () => IsDriveTestRunning);
            // IsUltimateUnlocked follows the licence state in the settings; the texts of the listed
            // drives follow the language.
            _settings.PropertyChanged += OnSettingsChanged;
            LocalizationManager.LanguageChanged += OnLanguageChanged;
        }

        public event EventHandler<DriveDiagnosticResult>? DriveDiagnosticCompleted;

        public event EventHandler<SurfaceScanSessionInfo>? SurfaceScanStarted;

        public event EventHandler<SurfaceScanProgress>? SurfaceScanProgressChanged;

        public ObservableCollection<DriveDeviceInfo> Drives { get; } = new();

        public ObservableCollection<DriveDiagnosticLogEntry> DriveLogEntries { get; } = new();

        public IReadOnlyList<DriveTestModeOption> DriveTestModes { get; }

        public AsyncRelayCommand RefreshDrivesCommand => _refreshDrivesCommand;

        public AsyncRelayCommand StartDriveTestCommand => _startDriveTestCommand;

        public RelayCommand StopDriveTestCommand => _stopDriveTestCommand;

        public bool IsUltimateUnlocked => _settings.IsUltimateUnlocked;

        public DriveDeviceInfo? SelectedDrive
        {
            get => _selectedDrive;
            set
            {
                // HasSelectedDrive is computed, so its change is raised by hand; the start check
                // reads the selection, so the commands are re-evaluated.
                if (SetProperty(ref _selectedDrive, value))
                {
                    OnPropertyChanged(nameof(HasSelectedDrive));
                    RaiseCommandStates();
                }
            }
        }

        public bool HasSelectedDrive => SelectedDrive is not null;

        public DriveTestModeOption SelectedDriveTestMode
        {
            get => _selectedDriveTestMode;
            set
            {
                // CanStartDriveTest treats the Schnelltest differently, so a mode change can
                // enable or disable the start command.
                if (SetProperty(ref _selectedDriveTestMode, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public bool FullSurfaceScanEnabled
        {
            get => _fullSurfaceScanEnabled;
            set
            {
                // With the surface scan on, a Schnelltest may start on a drive without file tests,
                // so the start command is re-evaluated.
                if (SetProperty(ref _fullSurfaceScanEnabled, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        /// <summary>
        /// The user's choice; a run regenerates only with a full surface scan and while Ultimate is
        /// unlocked.
        /// </summary>
        public bool SectorRegenerationEnabled
        {
            get => _sectorRegenerationEnabled;
            // No command check reads this value, so only the property change is raised.
            set => SetProperty(ref _sectorRegenerationEnabled, value);
        }

        public bool IsDriveTestRunning
        {
            get => _isDriveTestRunning;
            private set
            {
                // All three command checks read this flag.
                if (SetProperty(ref _isDriveTestRunning, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public double TestProgressPercent
        {
            get => _testProgressPercent;
            // Reports are clamped, so 120 shows as 100 and −5 as 0.
            private set => SetProperty(ref _testProgressPercent, Math.Clamp(value, 0, 100));
        }

        public string DetectedSummaryText
        {
            get => _detectedSummaryText;
            private set => SetProperty(ref _detectedSummaryText, value);
        }

        public string CurrentPhaseText
        {
            get => _currentPhaseText;
            private set => SetProperty(ref _currentPhaseText, value);
        }

        public DriveDiagnosticResult? LastResult
        {
            get => _lastResult;
            private set
            {
                if (SetProperty(ref _lastResult, value))
                {
                    // HasLastResult is computed and gets its change raised here.
                    OnPropertyChanged(nameof(HasLastResult));
                }
            }
        }

        public bool HasLastResult => LastResult is not null;

        public override Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Opening the page starts with a drive scan; the token is not passed on.
            return RefreshDrivesAsync();
        }

        public override void Dispose()
        {
            _settings.PropertyChanged -= OnSettingsChanged;
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
            // A running test is cancelled before its source is disposed; StartDriveTestAsync's
            // finally block then finds the field null and skips its own clean-up.
            _testCancellation?.Cancel();
            _testCancellation?.Dispose();
            _testCancellation = null;
            base.Dispose();
        }

        public void CancelActiveTest()
        {
            // Only signals the token given to RunDiagnosticAsync; does nothing when no test runs,
            // and the clean-up stays with StartDriveTestAsync's finally block.
            _testCancellation?.Cancel();
        }

        private async Task RefreshDrivesAsync()
        {
            if (IsDriveTestRunning)
            {
                return;
            }

            try
            {
                // The command checks read IsBusy, so their state is raised right after it is set.
                IsBusy = true;
                RaiseCommandStates();
                StatusMessage = "Laufwerke werden eingelesen.";

                // Taken before the list is replaced, because the new drive objects are matched by
                // Id, not by reference.
                string? previousId = SelectedDrive?.Id;
                // Resumes on the UI thread, since Drives is an ObservableCollection the page is
                // bound to.
                IReadOnlyList<DriveDeviceInfo> drives = await _hardwareService.ScanDrivesAsync().ConfigureAwait(true);
                Drives.Clear();
                foreach (DriveDeviceInfo drive in drives)
                {
                    Drives.Add(drive);
                }

                // The previous drive stays selected if it is still there, otherwise the system drive.
                SelectedDrive = Drives.FirstOrDefault(drive => drive.Id == previousId)
                    ?? Drives.FirstOrDefault(drive => drive.IsSystemDrive)
                    ?? Drives.FirstOrDefault();
                // SSD counts every type text that contains "SSD" in any case, HDD needs the exact
                // text, and USB comes from the flag, so one drive can count as both USB and a
                // type. Example: three drives, one of them an SSD on USB, give "3 Laufwerke
                // erkannt | SSD/NVMe 1 | … | USB 1". An empty scan leaves the selection null, and
                // the start command stays off.
                DetectedSummaryText = $"{Drives.Count:N0} Laufwerke erkannt | SSD/NVMe {Drives.Count(drive => drive.DriveTypeText.Contains("SSD", StringComparison.OrdinalIgnoreCase)):N0} | HDD {Drives.Count(drive => drive.DriveTypeText == "HDD"):N0} | USB {Drives.Count(drive => drive.IsUsb):N0}";
                StatusMessage = "Laufwerke wurden eingelesen.";
            }
            finally
            {
                // Runs also when the scan throws, so the commands are not left disabled; the
                // exception still reaches the caller.
                IsBusy = false;
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// The Schnelltest needs a volume for its test file; the other modes and the surface scan
        /// can work on the raw drive alone.
        /// </summary>
        private bool CanStartDriveTest()
        {
            // For a drive whose CanRunFileTests is false, a Schnelltest alone is refused, while a
            // Schnelltest with the surface scan or any other mode is allowed. An offline drive or
            // an empty selection refuses every mode.
            return !IsDriveTestRunning
                && !IsBusy
                && SelectedDrive is { IsOffline: false } drive
                && (drive.CanRunFileTests || SelectedDriveTestMode.Mode != DriveTestMode.Schnelltest || FullSurfaceScanEnabled);
        }

        private async Task StartDriveTestAsync()
        {
            // The drive is captured once, so a selection change during the run does not change
            // which drive object is updated afterwards.
            if (SelectedDrive is not DriveDeviceInfo drive)
            {
                return;
            }

            // Any leftover source is cancelled and disposed before the new one is made; after a
            // normal run the field is already null here.
            _testCancellation?.Cancel();
            _testCancellation?.Dispose();
            _testCancellation = new CancellationTokenSource();
            CancellationToken token = _testCancellation.Token;
            // Options are read once at the start, so toggling them during the run has no effect on
            // it.
            DriveTestMode mode = SelectedDriveTestMode.Mode;
            bool fullSurfaceScan = FullSurfaceScanEnabled;
            // Example: regeneration on with the surface scan off gives false, and so does a locked
            // Ultimate.
            bool regenerate = fullSurfaceScan && SectorRegenerationEnabled && IsUltimateUnlocked;

            DriveLogEntries.Clear();
            TestProgressPercent = 0;
            CurrentPhaseText = "Start";
            // The activity text lives on the drive object, so the drive list shows the running
            // test.
            drive.ActivityText = "Test läuft";
            IsDriveTestRunning = true;
            StatusMessage = $"{mode} für {drive.Model} läuft.";

            // Progress<T> made on the UI thread posts back to it. The first surface report opens
            // the scan window; every report then goes to it.
            Progress<DriveTestProgress> progress = new(ApplyProgress);
            // Lives in the closure and is only touched by the callback, which Progress posts to
            // the UI thread one call after another, so it needs no lock.
            bool surfaceScanStarted = false;
            Progress<SurfaceScanProgress> surfaceProgress = new(update =>
            {
                if (!surfaceScanStarted)
                {
                    surfaceScanStarted = true;
                    // Raised at most once per run; the first report's TotalBytes sizes the
                    // session.
                    SurfaceScanStarted?.Invoke(this, new SurfaceScanSessionInfo(drive, update.TotalBytes));
                }

                SurfaceScanProgressChanged?.Invoke(this, update);
            });

            try
            {
                // Resumes on the UI thread, where the bound properties below are set.
                DriveDiagnosticResult result = await _driveDiagnosticService
                    .RunDiagnosticAsync(drive, mode, fullSurfaceScan, regenerate, progress, surfaceProgress, token)
                    .ConfigureAwait(true);

                LastResult = result;
                CurrentPhaseText = result.Status == DriveDiagnosticStatus.Abgebrochen ? "Abgebrochen" : "Fertig";
                // An aborted run keeps the percent it reached, and every other status jumps to
                // 100.
                TestProgressPercent = result.Status == DriveDiagnosticStatus.Abgebrochen ? TestProgressPercent : 100;
                drive.ApplyDiagnosticAssessment(result.Status);
                drive.ActivityText = result.StatusText;
                // The saved flag only chooses the message; when it is false the run still ends
                // normally.
                StatusMessage = await _snapshotService.SaveAsync(result).ConfigureAwait(true)
                    ? $"Laufwerkstest beendet: {result.StatusText}. Der Prüfbericht wurde gespeichert."
                    : $"Laufwerkstest beendet: {result.StatusText}.";
                // Raised after the snapshot save, so listeners see the final status message.
                DriveDiagnosticCompleted?.Invoke(this, result);
            }
            finally
            {
                // Runs also when the diagnostic or the save throws, so the commands come back; the
                // exception still reaches the command.
                IsDriveTestRunning = false;
                // After this, CancelActiveTest and Dispose find null and do nothing.
                _testCancellation?.Dispose();
                _testCancellation = null;
                RaiseCommandStates();
            }
        }

        private void ApplyProgress(DriveTestProgress update)
        {
            // The setter clamps the value to 0–100.
            TestProgressPercent = update.ProgressPercent;
            CurrentPhaseText = update.Phase;
            if (update.LogEntry is DriveDiagnosticLogEntry entry)
            {
                // Newest first, as the page shows the log.
                DriveLogEntries.Insert(0, entry);
            }
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the unlock flag is passed on; other settings changes are ignored here.
            if (e.PropertyName == nameof(AppSettings.IsUltimateUnlocked))
            {
                OnPropertyChanged(nameof(IsUltimateUnlocked));
            }
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            foreach (DriveDeviceInfo drive in Drives)
            {
                // Each drive object rebuilds its own texts, and the list is not rescanned.
                drive.RefreshLocalizedTexts();
            }
        }

        private void RaiseCommandStates()
        {
            _refreshDrivesCommand.RaiseCanExecuteChanged();
            _startDriveTestCommand.RaiseCanExecuteChanged();
            _stopDriveTestCommand.RaiseCanExecuteChanged();
        }
    }
}
