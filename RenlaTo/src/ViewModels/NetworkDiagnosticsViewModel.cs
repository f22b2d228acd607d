/*
 * Drives a network diagnostics screen: it lists the adapters that are up, keeps a once-per-second
 * live view of the selected adapter's latency, loss, jitter, throughput and DNS time, and runs
 * full diagnostics on one adapter or all of them through NetworkDiagnosticService. A
 * DispatcherTimer calls OnLiveTimerTick, which reads interface byte counters, sends a ping and
 * makes a periodic DNS lookup, and writes into the same text properties and six rolling chart
 * series that a running test fills from its progress reports. While IsNetworkTestRunning is true,
 * no new live tick starts. Both test commands share one CancellationTokenSource, which the stop
 * command and Dispose cancel. Final results are copied into bindable collections and raised
 * through NetworkDiagnosticCompleted, and a multi-adapter run first merges its per-adapter results
 * into one.
 */
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics.Network;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Input;
using System.Windows.Threading;

namespace RenlaTo.ViewModels
{
    public sealed class NetworkDiagnosticsViewModel : BaseViewModel
    {
        /// <summary>
        /// Caps both the rolling latency window and every chart series at 28 entries, so at the
        /// one-second timer interval a live series covers about the last 28 ticks and packet loss
        /// is computed over at most 28 pings.
        /// </summary>
        private const int MaximumLiveSamples = 28;

        /// <summary>
        /// Runs the adapter scans and full diagnostics; the live probe uses only its static ping
        /// target and DNS name.
        /// </summary>
        private readonly NetworkDiagnosticService _networkDiagnosticService = new();
        private readonly AsyncRelayCommand _refreshAdaptersCommand;
        private readonly AsyncRelayCommand _startNetworkTestCommand;
        private readonly AsyncRelayCommand _startAllNetworkTestsCommand;
        private readonly RelayCommand _stopNetworkTestCommand;
        private readonly DispatcherTimer _liveTimer;
        /// <summary>
        /// Rolling window of live ping results, where null marks a ping that failed or timed out;
        /// CalculateLivePacketLoss counts nulls as lost and CalculateLiveJitter skips them.
        /// </summary>
        private readonly Queue<double?> _liveLatencySamples = new();

        /// <summary>
        /// Shared by the single-adapter and all-adapter runs, so starting either one cancels and
        /// replaces any source still held; each run sets it back to null in its finally block.
        /// </summary>
        private CancellationTokenSource? _testCancellation;
        private NetworkAdapterInfo? _selectedAdapter;
        private NetworkTestMode _selectedTestMode = NetworkTestMode.Standardtest;
        private ICommand? _backCommand;
        /// <summary>
        /// Byte counters from the previous live tick; they are null until the first tick for the
        /// current adapter, which only records a baseline and shows no rate.
        /// </summary>
        private long? _lastLiveBytesSent;
        private long? _lastLiveBytesReceived;
        /// <summary>
        /// DateTime.MinValue means no previous sample for the rate calculation, and in
        /// _nextDnsProbeAt it makes the first tick after a reset run a DNS lookup at once.
        /// </summary>
        private DateTime _lastLiveSampleAt = DateTime.MinValue;
        private DateTime _nextDnsProbeAt = DateTime.MinValue;
        /// <summary>
        /// True only while a live probe is awaiting, so OnLiveTimerTick can drop ticks that arrive
        /// before the previous one has finished.
        /// </summary>
        private bool _isLiveProbeRunning;
        private bool _isNetworkTestRunning;
        private double _testProgressPercent;
        private string _detectedSummaryText = "Adapter werden eingelesen.";
        private string _currentPhaseText = "Bereit";
        private string _currentDetailText = "Noch kein Netzwerktest gestartet.";
        private string _currentLatencyText = "n. v.";
        private string _packetLossText = "0 %";
        private string _jitterText = "0 ms";
        private string _downloadText = "n. v.";
        private string _uploadText = "Upload-Test nicht konfiguriert";
        private string _dnsTimeText = "n. v.";
        private string _elapsedText = "00:00:00";
        private string _lastUpdatedText = "Letzte Aktualisierung: --";
        private string _uploadTestStateText = "Nicht konfiguriert";
        private string _resultStatusText = "Noch kein Test";
        /// <summary>
        /// Colour string for the status indicator; ApplyResult replaces it with the result's brush,
        /// and the all-adapter cancel path sets a fixed value.
        /// </summary>
        private string _resultStatusBrush = "#A8B9D8";
        private string _resultSummaryText = "Wähle einen Adapter und starte einen sicheren Netzwerktest.";
        private string _resultWarningReasonsText = string.Empty;
        private string _adapterNoticeText = string.Empty;

        /// <summary>
        /// The command predicates read IsNetworkTestRunning, SelectedAdapter and Adapters, so
        /// RaiseCommandStates has to run whenever any of them changes. The series are seeded before
        /// the timer starts, so the first tick appends to filled series, and the timer runs from
        /// construction until Dispose regardless of InitializeAsync.
        /// </summary>
        public NetworkDiagnosticsViewModel()
        {
            DisplayName = "Netzwerk";
            _refreshAdaptersCommand = new AsyncRelayCommand(RefreshAdaptersAsync, () => !IsNetworkTestRunning);
            _startNetworkTestCommand = new AsyncRelayCommand(StartNetworkTestAsync, CanStartNetworkTest);
            _startAllNetworkTestsCommand = new AsyncRelayCommand(StartAllNetworkTestsAsync, CanStartAllNetworkTests);
            _stopNetworkTestCommand = new RelayCommand(CancelActiveTest, () => IsNetworkTestRunning);

            SeedLiveSeries();

            _liveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _liveTimer.Tick += OnLiveTimerTick;
            _liveTimer.Start();
        }

        /// <summary>
        /// Raised with the result of a single-adapter run, or with the merged result of an
        /// all-adapter run that completed; an all-adapter run cancelled by its token does not raise
        /// it.
        /// </summary>
        public event EventHandler<NetworkDiagnosticResult>? NetworkDiagnosticCompleted;

        public ObservableCollection<NetworkAdapterInfo> Adapters { get; } = new();

        public ObservableCollection<NetworkMetricValue> SelectedAdapterDetails { get; } = new();

        public ObservableCollection<NetworkMetricValue> ResultMetrics { get; } = new();

        public ObservableCollection<NetworkDiagnosticLogEntry> NetworkLogEntries { get; } = new();

        /// <summary>
        /// Each series starts with 10 zeros and grows to at most MaximumLiveSamples points; live
        /// ticks and test progress both append to the same collections.
        /// </summary>
        public ObservableCollection<double> LatencySeries { get; } = new();

        public ObservableCollection<double> PacketLossSeries { get; } = new();

        public ObservableCollection<double> JitterSeries { get; } = new();

        public ObservableCollection<double> DownloadSeries { get; } = new();

        public ObservableCollection<double> UploadSeries { get; } = new();

        public ObservableCollection<double> DnsSeries { get; } = new();

        /// <summary>
        /// Holds every member of NetworkTestMode in declaration order, for the mode picker.
        /// </summary>
        public IReadOnlyList<NetworkTestMode> NetworkTestModes { get; } = Enum.GetValues<NetworkTestMode>();

        public AsyncRelayCommand RefreshAdaptersCommand => _refreshAdaptersCommand;

        public AsyncRelayCommand StartNetworkTestCommand => _startNetworkTestCommand;

        public AsyncRelayCommand StartAllNetworkTestsCommand => _startAllNetworkTestsCommand;

        public RelayCommand StopNetworkTestCommand => _stopNetworkTestCommand;

        public ICommand? BackCommand
        {
            get => _backCommand;
            set => SetProperty(ref _backCommand, value);
        }

        /// <summary>
        /// A new adapter restarts live sampling, so byte counters and ping history from the old
        /// adapter are not compared with the new one. The setter also refreshes the details list,
        /// the derived titles and the idle status text, and re-queries the commands, because
        /// starting a test depends on whether this adapter is up.
        /// </summary>
        public NetworkAdapterInfo? SelectedAdapter
        {
            get => _selectedAdapter;
            set
            {
                if (SetProperty(ref _selectedAdapter, value))
                {
                    ResetLiveSampling();
                    UpdateSelectedAdapterDetails();
                    OnPropertyChanged(nameof(SelectedAdapterDescription));
                    OnPropertyChanged(nameof(SelectedAdapterDetailsTitle));
                    UpdateIdleLiveStatus();
                    RaiseCommandStates();
                }
            }
        }

        public NetworkTestMode SelectedTestMode
        {
            get => _selectedTestMode;
            set => SetProperty(ref _selectedTestMode, value);
        }

        /// <summary>
        /// Every change re-queries all four commands, so refresh, start and stop switch on and off
        /// together.
        /// </summary>
        public bool IsNetworkTestRunning
        {
            get => _isNetworkTestRunning;
            private set
            {
                if (SetProperty(ref _isNetworkTestRunning, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        /// <summary>
        /// Values are clamped before they are stored, so a report of 120 shows as 100 and one of -5
        /// shows as 0.
        /// </summary>
        public double TestProgressPercent
        {
            get => _testProgressPercent;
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

        public string CurrentDetailText
        {
            get => _currentDetailText;
            private set => SetProperty(ref _currentDetailText, value);
        }

        public string CurrentLatencyText
        {
            get => _currentLatencyText;
            private set => SetProperty(ref _currentLatencyText, value);
        }

        public string PacketLossText
        {
            get => _packetLossText;
            private set => SetProperty(ref _packetLossText, value);
        }

        public string JitterText
        {
            get => _jitterText;
            private set => SetProperty(ref _jitterText, value);
        }

        public string DownloadText
        {
            get => _downloadText;
            private set => SetProperty(ref _downloadText, value);
        }

        public string UploadText
        {
            get => _uploadText;
            private set => SetProperty(ref _uploadText, value);
        }

        public string DnsTimeText
        {
            get => _dnsTimeText;
            private set => SetProperty(ref _dnsTimeText, value);
        }

        public string ElapsedText
        {
            get => _elapsedText;
            private set => SetProperty(ref _elapsedText, value);
        }

        public string LastUpdatedText
        {
            get => _lastUpdatedText;
            private set => SetProperty(ref _lastUpdatedText, value);
        }

        public string UploadTestStateText
        {
            get => _uploadTestStateText;
            private set => SetProperty(ref _uploadTestStateText, value);
        }

        public string ResultStatusText
        {
            get => _resultStatusText;
            private set => SetProperty(ref _resultStatusText, value);
        }

        public string ResultStatusBrush
        {
            get => _resultStatusBrush;
            private set => SetProperty(ref _resultStatusBrush, value);
        }

        public string ResultSummaryText
        {
            get => _resultSummaryText;
            private set => SetProperty(ref _resultSummaryText, value);
        }

        /// <summary>
        /// HasResultWarningReasons is computed from this text, so its change notification is raised
        /// here whenever the text actually changes.
        /// </summary>
        public string ResultWarningReasonsText
        {
            get => _resultWarningReasonsText;
            private set
            {
                if (SetProperty(ref _resultWarningReasonsText, value))
                {
                    OnPropertyChanged(nameof(HasResultWarningReasons));
                }
            }
        }

        public bool HasResultWarningReasons => !string.IsNullOrWhiteSpace(ResultWarningReasonsText);

        public string AdapterNoticeText
        {
            get => _adapterNoticeText;
            private set
            {
                if (SetProperty(ref _adapterNoticeText, value))
                {
                    OnPropertyChanged(nameof(HasAdapterNotice));
                }
            }
        }

        public bool HasAdapterNotice => !string.IsNullOrWhiteSpace(AdapterNoticeText);

        /// <summary>
        /// Adapters raises no notification for this title, so RefreshAdaptersAsync raises it by
        /// hand after refilling the list.
        /// </summary>
        public string FoundAdaptersTitle => $"Gefundene Netzwerkadapter ({Adapters.Count})";

        public string SelectedAdapterDetailsTitle => SelectedAdapter is null ? "Adapterdetails" : $"Adapterdetails - {SelectedAdapter.Name}";

        /// <summary>
        /// Both flags derive from ResultMetrics.Count and are refreshed only through
        /// UpdateResultMetricVisibility, which has to follow each change to ResultMetrics.
        /// </summary>
        public bool HasResultMetrics => ResultMetrics.Count > 0;

        public bool HasNoResultMetrics => !HasResultMetrics;

        public string SelectedAdapterDescription
        {
            get
            {
                if (SelectedAdapter is null)
                {
                    return "Wähle einen Netzwerkadapter für die Diagnose.";
                }

                return $"{SelectedAdapter.Name} | {SelectedAdapter.KindText} | {SelectedAdapter.LinkSpeedText} | {SelectedAdapter.Ipv4Text}";
            }
        }

        /// <summary>
        /// Initialization consists of one adapter scan; the returned task completes once Adapters
        /// is filled and a selection is made.
        /// </summary>
        public override Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            return RefreshAdaptersAsync();
        }

        /// <summary>
        /// The timer is stopped and unhooked first so no further tick starts, and then any running
        /// test's token source is cancelled and disposed before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _liveTimer.Stop();
            _liveTimer.Tick -= OnLiveTimerTick;
            _testCancellation?.Cancel();
            _testCancellation?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Only signals the token; the running test method resets IsNetworkTestRunning and disposes
        /// the source in its own finally block.
        /// </summary>
        public void CancelActiveTest()
        {
            _testCancellation?.Cancel();
        }

        /// <summary>
        /// Returns at once while a test runs, matching the command predicate. ConfigureAwait(true)
        /// resumes on the UI thread, which the collection and text updates below need.
        /// </summary>
        private async Task RefreshAdaptersAsync()
        {
            if (IsNetworkTestRunning)
            {
                return;
            }

            try
            {
                IsBusy = true;
                RaiseCommandStates();
                StatusMessage = "Netzwerkadapter werden eingelesen.";

                // The Id of the current selection is kept so the same adapter can be chosen again
                // after the list is rebuilt from the new scan.
                string? previousId = SelectedAdapter?.Id;
                IReadOnlyList<NetworkAdapterInfo> adapters = await _networkDiagnosticService.ScanAdaptersAsync().ConfigureAwait(true);
                // Only adapters that are up are listed, so the hidden count below is exactly the
                // number dropped; with three adapters of which one is down, two are listed and the
                // notice reports one.
                List<NetworkAdapterInfo> visibleAdapters = adapters.Where(IsVisibleAdapter).ToList();
                int hiddenInactiveAdapterCount = adapters.Count(adapter => !adapter.IsUp);

                Adapters.Clear();
                foreach (NetworkAdapterInfo adapter in visibleAdapters)
                {
                    Adapters.Add(adapter);
                }

                OnPropertyChanged(nameof(FoundAdaptersTitle));

                // The selection falls back in this order: the adapter with the previous Id, the
                // primary adapter, the first one that is up, the first in the list, and null when
                // the list is empty.
                SelectedAdapter = Adapters.FirstOrDefault(adapter => adapter.Id == previousId)
                    ?? Adapters.FirstOrDefault(adapter => adapter.IsPrimary)
                    ?? Adapters.FirstOrDefault(adapter => adapter.IsUp)
                    ?? Adapters.FirstOrDefault();

                int activeCount = visibleAdapters.Count(adapter => adapter.IsUp);
                int wirelessCount = visibleAdapters.Count(adapter => adapter.IsWireless);
                int vpnCount = visibleAdapters.Count(adapter => adapter.IsVpn);
                int virtualCount = visibleAdapters.Count(adapter => adapter.IsVirtual);

                // The first count covers every scanned adapter, hidden ones included, while the
                // other counts cover only the listed adapters.
                DetectedSummaryText = $"{adapters.Count:N0} Adapter erkannt | Testbar {activeCount:N0} | WLAN {wirelessCount:N0} | VPN {vpnCount:N0} | Virtuell {virtualCount:N0}";
                AdapterNoticeText = hiddenInactiveAdapterCount > 0
                    ? $"{hiddenInactiveAdapterCount:N0} deaktivierte oder getrennte Netzwerkadapter werden ausgeblendet und können nicht getestet werden."
                    : string.Empty;
                UpdateIdleLiveStatus();
                StatusMessage = "Netzwerkadapter wurden eingelesen.";
            }
            finally
            {
                // Runs even when the scan throws, so the busy state does not stay set.
                IsBusy = false;
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// A test needs a selected adapter that is up and no run already in progress.
        /// </summary>
        private bool CanStartNetworkTest()
        {
            return !IsNetworkTestRunning && SelectedAdapter is not null && SelectedAdapter.IsUp;
        }

        private bool CanStartAllNetworkTests()
        {
            return !IsNetworkTestRunning && Adapters.Any(adapter => adapter.IsUp);
        }

        /// <summary>
        /// Any leftover token source is cancelled before a new one is made, and the adapter is
        /// captured so a later change of selection does not switch the target mid-run. All display
        /// texts and result lists are reset before IsNetworkTestRunning turns true. There is no
        /// catch, so an exception from the service reaches the command after the finally block has
        /// reset the running flag and the token.
        /// </summary>
        private async Task StartNetworkTestAsync()
        {
            if (SelectedAdapter is null)
            {
                return;
            }

            _testCancellation?.Cancel();
            _testCancellation?.Dispose();
            _testCancellation = new CancellationTokenSource();
            CancellationToken token = _testCancellation.Token;
            NetworkAdapterInfo adapter = SelectedAdapter;

            TestProgressPercent = 0;
            CurrentPhaseText = "Start";
            CurrentDetailText = "Netzwerkdiagnose wird vorbereitet.";
            CurrentLatencyText = "n. v.";
            PacketLossText = "0 %";
            JitterText = "0 ms";
            DownloadText = "n. v.";
            UploadText = "Upload-Test nicht konfiguriert";
            DnsTimeText = "n. v.";
            ElapsedText = "00:00:00";
            UploadTestStateText = "Nicht konfiguriert";
            ResultWarningReasonsText = string.Empty;
            NetworkLogEntries.Clear();
            ResultMetrics.Clear();
            UpdateResultMetricVisibility();
            // The activity text is set on the adapter object itself, so its entry in the list
            // shows the run and, afterwards, the result status.
            adapter.ActivityText = "Läuft";
            IsNetworkTestRunning = true;
            StatusMessage = "Netzwerkdiagnose läuft.";

            // Progress<T> captures the synchronization context of the thread that creates it, here
            // the UI thread, so ApplyProgress runs there even when the service reports from
            // another thread.
            Progress<NetworkTestProgress> progress = new(ApplyProgress);

            try
            {
                NetworkDiagnosticResult result = await _networkDiagnosticService
                    .RunDiagnosticAsync(adapter, SelectedTestMode, progress, token)
                    .ConfigureAwait(true);

                ApplyResult(result);
                adapter.ActivityText = result.StatusText;
                StatusMessage = $"Netzwerkdiagnose beendet: {result.StatusText}.";
                NetworkDiagnosticCompleted?.Invoke(this, result);
            }
            finally
            {
                IsNetworkTestRunning = false;
                _testCancellation?.Dispose();
                _testCancellation = null;
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Tests each adapter that is up, one after another, with one token; every pass selects the
        /// adapter, resets progress to 0 and applies its result before going on. A 250 ms pause
        /// separates adapters and is skipped after the last one. A cancellation by this token,
        /// during an adapter or between two, ends in the catch, which marks the run as cancelled
        /// and raises no event.
        /// </summary>
        private async Task StartAllNetworkTestsAsync()
        {
            // The adapters are copied to an array first, so the set to test is fixed when the run
            // starts even though the loop changes SelectedAdapter.
            NetworkAdapterInfo[] adapters = Adapters.Where(adapter => adapter.IsUp).ToArray();
            if (adapters.Length == 0)
            {
                return;
            }

            _testCancellation?.Cancel();
            _testCancellation?.Dispose();
            _testCancellation = new CancellationTokenSource();
            CancellationToken token = _testCancellation.Token;

            TestProgressPercent = 0;
            CurrentPhaseText = "Start";
            CurrentDetailText = "Alle testbaren Netzwerkadapter werden nacheinander geprüft.";
            CurrentLatencyText = "n. v.";
            PacketLossText = "0 %";
            JitterText = "0 ms";
            DownloadText = "n. v.";
            UploadText = "Upload-Test nicht konfiguriert";
            DnsTimeText = "n. v.";
            ElapsedText = "00:00:00";
            UploadTestStateText = "Nicht konfiguriert";
            ResultWarningReasonsText = string.Empty;
            NetworkLogEntries.Clear();
            ResultMetrics.Clear();
            UpdateResultMetricVisibility();
            IsNetworkTestRunning = true;
            StatusMessage = "Alle testbaren Netzwerkadapter werden geprüft.";

            List<NetworkDiagnosticResult> results = new();

            try
            {
                for (int index = 0; index < adapters.Length; index++)
                {
                    // The token is checked before each adapter, so a cancel during the pause or
                    // right after a result stops before the next adapter is selected.
                    token.ThrowIfCancellationRequested();

                    NetworkAdapterInfo adapter = adapters[index];
                    // Selecting the adapter also restarts live sampling; UpdateIdleLiveStatus
                    // returns early here because a test is running.
                    SelectedAdapter = adapter;
                    TestProgressPercent = 0;
                    CurrentPhaseText = $"Adapter {index + 1}/{adapters.Length}";
                    CurrentDetailText = $"{adapter.Name} wird geprüft.";
                    adapter.ActivityText = "Läuft";

                    Progress<NetworkTestProgress> progress = new(ApplyProgress);
                    NetworkDiagnosticResult result = await _networkDiagnosticService
                        .RunDiagnosticAsync(adapter, SelectedTestMode, progress, token)
                        .ConfigureAwait(true);

                    ApplyResult(result);
                    adapter.ActivityText = result.StatusText;
                    results.Add(result);

                    if (index < adapters.Length - 1)
                    {
                        // Task.Delay throws when the token is cancelled, which leads to the catch
                        // below.
                        await Task.Delay(250, token).ConfigureAwait(true);
                    }
                }

                StatusMessage = $"Netzwerkdiagnose für {adapters.Length:N0} Adapter beendet.";
                // Each pass either adds a result or throws, so results always holds one entry per
                // adapter here; BuildAggregateResult needs that, because Max throws on an empty
                // sequence.
                if (results.Count > 0)
                {
                    NetworkDiagnosticCompleted?.Invoke(this, BuildAggregateResult(results, adapters.Length));
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The filter catches only a cancellation of this run's token, and other exceptions
                // pass on after the finally. Results already applied for earlier adapters stay on
                // screen.
                CurrentPhaseText = "Abgebrochen";
                CurrentDetailText = "Netzwerkdiagnose wurde abgebrochen.";
                ResultStatusText = "Abgebrochen";
                ResultStatusBrush = "#FFBD45";
                StatusMessage = "Netzwerkdiagnose wurde abgebrochen.";
            }
            finally
            {
                IsNetworkTestRunning = false;
                _testCancellation?.Dispose();
                _testCancellation = null;
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Status comes from DetermineAggregateStatus and the durations are summed, so runs of 10 s
        /// and 15 s give 25 s. Warning reasons are deduplicated ignoring case, and log entries from
        /// all adapters are merged in timestamp order. Loss, jitter and both speeds take the
        /// highest value across adapters, and the average internet latency appears only in the
        /// metrics. The mode is whatever SelectedTestMode holds when this runs.
        /// </summary>
        private NetworkDiagnosticResult BuildAggregateResult(IReadOnlyList<NetworkDiagnosticResult> results, int adapterCount)
        {
            NetworkDiagnosticStatus status = DetermineAggregateStatus(results);
            TimeSpan duration = results.Aggregate(TimeSpan.Zero, (sum, result) => sum + result.Duration);
            List<string> warningReasons = results
                .SelectMany(result => result.WarningReasons)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            NetworkDiagnosticLogEntry[] logEntries = results
                .SelectMany(result => result.LogEntries)
                .OrderBy(entry => entry.Timestamp)
                .ToArray();

            // The adapter-count metric is rated as passed only when every testable adapter
            // produced a result, and the name list drops blank names and duplicates that differ
            // only in case.
            List<NetworkMetricValue> metrics = new()
            {
                new NetworkMetricValue("Geprüfte Adapter", $"{results.Count:N0} / {adapterCount:N0}", results.Count == adapterCount ? "Bestanden" : "Nicht vollständig bewertbar", "#17D8FF"),
                new NetworkMetricValue("Modus", SelectedTestMode.ToString(), "Info", "#17D8FF"),
                new NetworkMetricValue("Adapter", string.Join(", ", results.Select(result => result.AdapterName).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase)), "Info", "#17D8FF"),
                new NetworkMetricValue("Durchschnitt Internet-Latenz", FormatNullableAverage(results.Select(result => result.InternetAverageMs), "ms"), "Info", "#17D8FF"),
                new NetworkMetricValue("Max. Paketverlust", $"{results.Max(result => result.PacketLossPercent):0.#} %", "Info", "#17D8FF"),
                new NetworkMetricValue("Max. Jitter", $"{results.Max(result => result.JitterMs):0.#} ms", "Info", "#17D8FF"),
                new NetworkMetricValue("Download max.", FormatSpeed(results.Max(result => result.DownloadMbPerSecond)), "Info", "#17D8FF"),
                new NetworkMetricValue("Upload max.", FormatSpeed(results.Max(result => result.UploadMbPerSecond)), "Info", "#17D8FF")
            };

            return new NetworkDiagnosticResult
            {
                Status = status,
                Summary = $"Netzwerkdiagnose für {results.Count:N0} von {adapterCount:N0} testbaren Adaptern abgeschlossen.",
                AdapterName = $"{results.Count:N0} Adapter",
                AdapterType = "Mehrfachprüfung",
                Mode = SelectedTestMode,
                PacketLossPercent = results.Max(result => result.PacketLossPercent),
                JitterMs = results.Max(result => result.JitterMs),
                DownloadMbPerSecond = results.Max(result => result.DownloadMbPerSecond),
                UploadMbPerSecond = results.Max(result => result.UploadMbPerSecond),
                Duration = duration,
                WarningReasons = warningReasons,
                Metrics = metrics,
                LogEntries = logEntries
            };
        }

        /// <summary>
        /// Priority order: any critical result wins, then any cancelled one, then any warning or
        /// not-rateable one, which becomes a warning; only a set where every result passed gives
        /// Bestanden. For example, passed, not rateable and cancelled together give Abgebrochen. An
        /// empty input gives Bestanden.
        /// </summary>
        private static NetworkDiagnosticStatus DetermineAggregateStatus(IEnumerable<NetworkDiagnosticResult> results)
        {
            NetworkDiagnosticResult[] values = results.ToArray();

            if (values.Any(result => result.Status == NetworkDiagnosticStatus.Kritisch))
            {
                return NetworkDiagnosticStatus.Kritisch;
            }

            if (values.Any(result => result.Status == NetworkDiagnosticStatus.Abgebrochen))
            {
                return NetworkDiagnosticStatus.Abgebrochen;
            }

            if (values.Any(result => result.Status is NetworkDiagnosticStatus.Warnung or NetworkDiagnosticStatus.NichtBewertbar))
            {
                return NetworkDiagnosticStatus.Warnung;
            }

            return NetworkDiagnosticStatus.Bestanden;
        }

        /// <summary>
        /// Only the values that are present are averaged, so 20, null and 30 give 25 ms, and an
        /// all-null or empty input gives the "n. v." text.
        /// </summary>
        private static string FormatNullableAverage(IEnumerable<double?> values, string unit)
        {
            double[] concreteValues = values.Where(value => value.HasValue).Select(value => value!.Value).ToArray();
            return concreteValues.Length == 0 ? "n. v." : $"{concreteValues.Average():0.#} {unit}";
        }

        /// <summary>
        /// Maps one progress report onto the live texts and appends one point to each series. The
        /// download, upload and DNS texts keep their previous value when the report has no positive
        /// speed or no DNS time, so a phase that does not measure them does not blank them, while
        /// the charts still get a 0 point for those gaps.
        /// </summary>
        private void ApplyProgress(NetworkTestProgress progress)
        {
            CurrentPhaseText = progress.Phase;
            CurrentDetailText = progress.Detail;
            TestProgressPercent = progress.ProgressPercent;
            CurrentLatencyText = progress.CurrentLatencyMs.HasValue ? $"{progress.CurrentLatencyMs.Value:0.#} ms" : "n. v.";
            PacketLossText = $"{progress.PacketLossPercent:0.#} %";
            JitterText = $"{progress.JitterMs:0.#} ms";
            DownloadText = progress.DownloadMbPerSecond > 0 ? FormatSpeed(progress.DownloadMbPerSecond) : DownloadText;
            UploadText = progress.UploadMbPerSecond > 0 ? FormatSpeed(progress.UploadMbPerSecond) : UploadText;
            DnsTimeText = progress.DnsTimeMs.HasValue ? $"{progress.DnsTimeMs.Value:0.#} ms" : DnsTimeText;
            ElapsedText = progress.Elapsed.ToString(@"hh\:mm\:ss");

            AppendSample(LatencySeries, progress.CurrentLatencyMs ?? 0);
            AppendSample(PacketLossSeries, progress.PacketLossPercent);
            AppendSample(JitterSeries, progress.JitterMs);
            AppendSample(DownloadSeries, progress.DownloadMbPerSecond);
            AppendSample(UploadSeries, progress.UploadMbPerSecond);
            AppendSample(DnsSeries, progress.DnsTimeMs ?? 0);
        }

        /// <summary>
        /// Copies a final result into every display property and replaces the metric and log lists.
        /// A cancelled result leaves the progress bar where it stopped instead of filling it. When
        /// no upload speed was measured, the upload text falls back to the result's
        /// UploadStatusText, and each warning reason becomes its own line with a dash.
        /// </summary>
        private void ApplyResult(NetworkDiagnosticResult result)
        {
            ResultStatusText = result.StatusText;
            ResultStatusBrush = result.StatusBrush;
            ResultSummaryText = result.Summary;
            CurrentPhaseText = result.Status == NetworkDiagnosticStatus.Abgebrochen ? "Abgebrochen" : "Fertig";
            CurrentDetailText = result.Summary;
            TestProgressPercent = result.Status == NetworkDiagnosticStatus.Abgebrochen ? TestProgressPercent : 100;
            CurrentLatencyText = result.InternetAverageMs.HasValue ? $"{result.InternetAverageMs.Value:0.#} ms" : "n. v.";
            PacketLossText = $"{result.PacketLossPercent:0.#} %";
            JitterText = $"{result.JitterMs:0.#} ms";
            DownloadText = FormatSpeed(result.DownloadMbPerSecond);
            UploadText = result.UploadMbPerSecond > 0 ? FormatSpeed(result.UploadMbPerSecond) : result.UploadStatusText;
            UploadTestStateText = result.UploadMbPerSecond > 0 ? "Konfiguriert" : "Nicht konfiguriert";
            DnsTimeText = result.DnsAverageMs.HasValue ? $"{result.DnsAverageMs.Value:0.#} ms" : "n. v.";
            ElapsedText = result.Duration.ToString(@"hh\:mm\:ss");
            ResultWarningReasonsText = result.WarningReasons.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, result.WarningReasons.Select(reason => "- " + reason));

            ResultMetrics.Clear();
            foreach (NetworkMetricValue metric in result.Metrics)
            {
                ResultMetrics.Add(metric);
            }

            UpdateResultMetricVisibility();

            NetworkLogEntries.Clear();
            foreach (NetworkDiagnosticLogEntry entry in result.LogEntries)
            {
                NetworkLogEntries.Add(entry);
            }
        }

        /// <summary>
        /// Rebuilds the details list from the selected adapter's Details, and leaves it empty when
        /// nothing is selected.
        /// </summary>
        private void UpdateSelectedAdapterDetails()
        {
            SelectedAdapterDetails.Clear();
            if (SelectedAdapter is null)
            {
                return;
            }

            foreach (NetworkMetricValue metric in SelectedAdapter.Details)
            {
                SelectedAdapterDetails.Add(metric);
            }
        }

        /// <summary>
        /// The finally block clears the flag even when UpdateLiveMetricsAsync throws, so one failed
        /// tick does not block all later ones.
        /// </summary>
        private async void OnLiveTimerTick(object? sender, EventArgs e)
        {
            // DispatcherTimer keeps ticking while an earlier async tick is still awaiting a ping
            // or DNS lookup; this flag drops overlapping ticks so samples are not enqueued twice
            // and the byte counters are not read concurrently. While a network test runs, the
            // texts and series belong to the test, so the live probe pauses until it ends.
            if (_isLiveProbeRunning || IsNetworkTestRunning)
            {
                return;
            }

            _isLiveProbeRunning = true;
            try
            {
                await UpdateLiveMetricsAsync().ConfigureAwait(true);
            }
            finally
            {
                _isLiveProbeRunning = false;
            }
        }

        /// <summary>
        /// Throughput and latency are sampled on every tick, DNS at most every 12 seconds. The
        /// value of now is taken before the awaits, so the next lookup falls due 12 seconds after
        /// the start of the tick that made the last one. With no adapter selected, only the
        /// timestamp text is reset.
        /// </summary>
        private async Task UpdateLiveMetricsAsync()
        {
            NetworkAdapterInfo? adapter = SelectedAdapter;
            if (adapter is null)
            {
                LastUpdatedText = "Letzte Aktualisierung: --";
                return;
            }

            DateTime now = DateTime.Now;
            UpdateLiveThroughput(adapter, now);

            await ProbeLatencyAsync(adapter).ConfigureAwait(true);

            if (now >= _nextDnsProbeAt)
            {
                await ProbeDnsAsync().ConfigureAwait(true);
                _nextDnsProbeAt = now.AddSeconds(12);
            }

            UpdateIdleLiveStatus();
            LastUpdatedText = $"Letzte Aktualisierung: {DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// The adapter is looked up by Id among the system interfaces on each tick. If it is gone
        /// or its statistics cannot be read, the tick returns and keeps the old baseline and texts.
        /// Rates are the counter difference divided by the seconds since the last sample, with a
        /// floor of 0.1 s, and a counter that went down counts as 0. Example: 1,000,000 and then
        /// 2,250,000 bytes received one second apart give 1,250,000 B/s, shown as 10 Mbit/s and
        /// charted as 10.
        /// </summary>
        private void UpdateLiveThroughput(NetworkAdapterInfo adapter, DateTime now)
        {
            NetworkInterface? nativeInterface = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(item => string.Equals(item.Id, adapter.Id, StringComparison.OrdinalIgnoreCase));
            if (nativeInterface is null)
            {
                return;
            }

            IPInterfaceStatistics statistics;
            try
            {
                statistics = nativeInterface.GetIPStatistics();
            }
            catch
            {
                return;
            }

            if (_lastLiveBytesReceived.HasValue && _lastLiveBytesSent.HasValue && _lastLiveSampleAt != DateTime.MinValue)
            {
                double elapsedSeconds = Math.Max(0.1, (now - _lastLiveSampleAt).TotalSeconds);
                double downloadBytesPerSecond = Math.Max(0, statistics.BytesReceived - _lastLiveBytesReceived.Value) / elapsedSeconds;
                double uploadBytesPerSecond = Math.Max(0, statistics.BytesSent - _lastLiveBytesSent.Value) / elapsedSeconds;

                DownloadText = FormatLiveThroughput(downloadBytesPerSecond);
                UploadText = FormatLiveThroughput(uploadBytesPerSecond);
                // Chart values are decimal megabits per second, matching FormatLiveThroughput
                // rather than the megabytes that FormatSpeed expects.
                AppendSample(DownloadSeries, downloadBytesPerSecond * 8d / 1_000_000d);
                AppendSample(UploadSeries, uploadBytesPerSecond * 8d / 1_000_000d);
            }

            // The baseline is updated on every successful read, including the first, which only
            // sets it.
            _lastLiveBytesReceived = statistics.BytesReceived;
            _lastLiveBytesSent = statistics.BytesSent;
            _lastLiveSampleAt = now;
        }

        /// <summary>
        /// Sends one ping per tick and refreshes the latency, loss and jitter texts and series from
        /// the rolling window.
        /// </summary>
        private async Task ProbeLatencyAsync(NetworkAdapterInfo adapter)
        {
            // The probe pings the adapter's gateway when one is known, otherwise the network test's
            // first ping target.
            string target = string.IsNullOrWhiteSpace(adapter.PrimaryGateway) ? NetworkDiagnosticService.LivePingTarget : adapter.PrimaryGateway;
            double? sample = null;

            try
            {
                using Ping ping = new();
                // The ping itself has an 850 ms timeout, and WaitAsync caps the whole call at 1100
                // ms; a timeout, any status other than success, or an exception all record a null
                // sample.
                PingReply reply = await ping.SendPingAsync(target, 850)
                    .WaitAsync(TimeSpan.FromMilliseconds(1100))
                    .ConfigureAwait(true);

                if (reply.Status == IPStatus.Success)
                {
                    sample = reply.RoundtripTime;
                }
            }
            catch
            {
                sample = null;
            }

            // The sample enters the window before loss and jitter are computed, so both figures
            // include this tick.
            EnqueueLatencySample(sample);

            double packetLoss = CalculateLivePacketLoss();
            double jitter = CalculateLiveJitter();
            CurrentLatencyText = sample.HasValue ? $"{sample.Value:0.#} ms" : "n. v.";
            PacketLossText = $"{packetLoss:0.#} %";
            JitterText = $"{jitter:0.#} ms";
            AppendSample(LatencySeries, sample ?? 0);
            AppendSample(PacketLossSeries, packetLoss);
            AppendSample(JitterSeries, jitter);
        }

        /// <summary>
        /// The stopwatch starts before the lookup, so the figure covers the whole await; only a
        /// non-empty answer counts as a measurement.
        /// </summary>
        private async Task ProbeDnsAsync()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // The lookup is capped at 1500 ms; a timeout, an exception or an empty address
                // list all show "n. v." and add a 0 sample, and so does a test target that is an
                // IP address, which leaves no name to look up.
                IPAddress[] addresses = NetworkDiagnosticService.LiveDnsName is { } name
                    ? await Dns.GetHostAddressesAsync(name).WaitAsync(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(true)
                    : [];
                stopwatch.Stop();
                if (addresses.Length != 0)
                {
                    DnsTimeText = $"{stopwatch.Elapsed.TotalMilliseconds:0.#} ms";
                    AppendSample(DnsSeries, stopwatch.Elapsed.TotalMilliseconds);
                    return;
                }
            }
            catch
            {
                stopwatch.Stop();
            }

            DnsTimeText = "n. v.";
            AppendSample(DnsSeries, 0);
        }

        /// <summary>
        /// Returns without a change during a test or with no selection, so the phase texts of a
        /// test are not overwritten. A connected adapter shows the stable-connection text only when
        /// its HealthStatusText is exactly "OK"; any other value is shown as it stands.
        /// </summary>
        private void UpdateIdleLiveStatus()
        {
            if (IsNetworkTestRunning || SelectedAdapter is null)
            {
                return;
            }

            CurrentPhaseText = SelectedAdapter.IsUp ? "Bereit" : "Getrennt";
            CurrentDetailText = SelectedAdapter.IsUp
                ? SelectedAdapter.HealthStatusText == "OK"
                    ? "Netzwerkverbindung ist stabil."
                    : $"Adapterstatus: {SelectedAdapter.HealthStatusText}."
                : "Netzwerkadapter ist derzeit nicht verbunden.";
        }

        /// <summary>
        /// With the counters and timestamps cleared, the next tick only takes a new byte baseline
        /// and runs DNS at once, and the latency window and all six series start again from 10
        /// zeros.
        /// </summary>
        private void ResetLiveSampling()
        {
            _lastLiveBytesReceived = null;
            _lastLiveBytesSent = null;
            _lastLiveSampleAt = DateTime.MinValue;
            _nextDnsProbeAt = DateTime.MinValue;
            _liveLatencySamples.Clear();
            SeedLiveSeries();
        }

        private void SeedLiveSeries()
        {
            ResetSeries(LatencySeries);
            ResetSeries(PacketLossSeries);
            ResetSeries(JitterSeries);
            ResetSeries(DownloadSeries);
            ResetSeries(UploadSeries);
            ResetSeries(DnsSeries);
        }

        /// <summary>
        /// Refills a series with 10 zero points, so every chart starts with 10 points; AppendSample
        /// then grows it up to MaximumLiveSamples.
        /// </summary>
        private static void ResetSeries(ObservableCollection<double> series)
        {
            series.Clear();
            for (int index = 0; index < 10; index++)
            {
                series.Add(0);
            }
        }

        /// <summary>
        /// Drops the oldest entries once the window exceeds MaximumLiveSamples, so it never holds
        /// more than 28.
        /// </summary>
        private void EnqueueLatencySample(double? value)
        {
            _liveLatencySamples.Enqueue(value);
            while (_liveLatencySamples.Count > MaximumLiveSamples)
            {
                _liveLatencySamples.Dequeue();
            }
        }

        /// <summary>
        /// Returns the share of failed pings in the window as a percentage: 7 nulls among 28
        /// samples give 25, and an empty window gives 0.
        /// </summary>
        private double CalculateLivePacketLoss()
        {
            if (_liveLatencySamples.Count == 0)
            {
                return 0;
            }

            return (double)_liveLatencySamples.Count(sample => !sample.HasValue) / _liveLatencySamples.Count * 100;
        }

        /// <summary>
        /// Returns the mean absolute difference between consecutive successful pings. Failures are
        /// removed first, so the values on either side of a gap are compared directly. Samples 20,
        /// 30 and 25 give (10 + 5) / 2 = 7.5, and fewer than two successes give 0.
        /// </summary>
        private double CalculateLiveJitter()
        {
            double[] values = _liveLatencySamples.Where(sample => sample.HasValue).Select(sample => sample!.Value).ToArray();
            if (values.Length < 2)
            {
                return 0;
            }

            double sum = 0;
            for (int index = 1; index < values.Length; index++)
            {
                sum += Math.Abs(values[index] - values[index - 1]);
            }

            return sum / (values.Length - 1);
        }

        private static void AppendSample(ObservableCollection<double> series, double value)
        {
            // NaN, infinities and negative values are stored as 0. Points are removed from the
            // front, so the series keeps its newest MaximumLiveSamples entries in time order.
            series.Add(double.IsFinite(value) ? Math.Max(0, value) : 0);
            while (series.Count > MaximumLiveSamples)
            {
                series.RemoveAt(0);
            }
        }

        private void UpdateResultMetricVisibility()
        {
            OnPropertyChanged(nameof(HasResultMetrics));
            OnPropertyChanged(nameof(HasNoResultMetrics));
        }

        /// <summary>
        /// Re-queries all four commands together, because their predicates share
        /// IsNetworkTestRunning.
        /// </summary>
        private void RaiseCommandStates()
        {
            _refreshAdaptersCommand.RaiseCanExecuteChanged();
            _startNetworkTestCommand.RaiseCanExecuteChanged();
            _startAllNetworkTestsCommand.RaiseCanExecuteChanged();
            _stopNetworkTestCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// An adapter is listed only when it is up; RefreshAdaptersAsync counts the rest as hidden.
        /// </summary>
        private static bool IsVisibleAdapter(NetworkAdapterInfo adapter)
        {
            return adapter.IsUp;
        }

        /// <summary>
        /// Takes megabytes per second. Values of 1024 and above are divided by 1024 and shown as
        /// GB/s with two decimals, so 2048 becomes 2 with two decimal places, while 300 shows as
        /// 300 MB/s. Zero, negative and non-finite values show "n. v.".
        /// </summary>
        private static string FormatSpeed(double value)
        {
            if (!double.IsFinite(value) || value <= 0)
            {
                return "n. v.";
            }

            return value >= 1024
                ? $"{value / 1024:0.00} GB/s"
                : $"{value:0.#} MB/s";
        }

        /// <summary>
        /// Converts bytes to bits and scales by decimal thresholds: 125,000,000 B/s is
        /// 1,000,000,000 bit/s and shows as 1 Gbit/s, while 50,000 B/s is 400,000 bit/s and shows
        /// as 400 Kbit/s. Zero or invalid input shows 0 Mbit/s.
        /// </summary>
        private static string FormatLiveThroughput(double bytesPerSecond)
        {
            if (!double.IsFinite(bytesPerSecond) || bytesPerSecond <= 0)
            {
                return "0 Mbit/s";
            }

            double bitsPerSecond = bytesPerSecond * 8;
            if (bitsPerSecond >= 1_000_000_000)
            {
                return $"{bitsPerSecond / 1_000_000_000:0.##} Gbit/s";
            }

            if (bitsPerSecond >= 1_000_000)
            {
                return $"{bitsPerSecond / 1_000_000:0.#} Mbit/s";
            }

            return $"{bitsPerSecond / 1_000:0.#} Kbit/s";
        }
    }
}
