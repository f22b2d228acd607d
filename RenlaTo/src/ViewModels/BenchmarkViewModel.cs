/*
 * Runs the PC benchmark and exposes its stage, detail text, progress, live measurements and final
 * scores for binding. StartAsync resets the state, then passes a Progress callback to the service.
 * That callback updates a rolling list of live samples and a rescaled copy for the chart. After a
 * local run, a modal dialog decides whether the result is uploaded. An upload replaces the overall
 * score with the returned one and sets the ranking link. The busy flag and the cancellation source
 * exist only during a run and drive the can-execute state of the three commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RenlaTo.Helpers;
using RenlaTo.Services.Benchmark;
using RenlaTo.Views;

namespace RenlaTo.ViewModels;

public sealed class BenchmarkViewModel : BaseViewModel
{
    private readonly PcBenchmarkService _service;
    /// <summary>
    /// Non-null only while StartAsync runs. The cancel command's null-conditional call makes it
    /// harmless outside a run.
    /// </summary>
    private CancellationTokenSource? _cts;
    private BenchmarkResult? _result;
    private double _progress;
    private string? _rankingUrl;
    private string _stage = "Bereit";
    private string _detail = "Der PC-Benchmark misst CPU, Mainboard-Plattform, Grafikkarte, RAM und alle eindeutig erkannten internen Laufwerke.";
    private string _liveMetric = "Noch keine Messwerte";
    private string _liveUnit = "";

    /// <summary>
    /// LiveSamples keeps up to the 42 newest raw values. LiveChartSamples holds the same values
    /// mapped to chart heights between 24 and 96.
    /// </summary>
    public ObservableCollection<double> LiveSamples { get; } = [];
    public ObservableCollection<double> LiveChartSamples { get; } = [];

    public BenchmarkViewModel(PcBenchmarkService service)
    {
        _service = service;
        DisplayName = "Zalberio Benchmark";
        // These predicates are re-checked only when RaiseCommands is called, so it must run after
        // IsBusy or the run state changes.
        StartCommand = new AsyncRelayCommand(StartAsync, () => !IsBusy);
        CancelCommand = new RelayCommand(_ => _cts?.Cancel(), _ => IsBusy);
        OpenRankingCommand = new RelayCommand(_ => OpenRanking(), _ => !string.IsNullOrWhiteSpace(RankingUrl));
    }

    public ICommand StartCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenRankingCommand { get; }

    public string Stage { get => _stage; private set => SetProperty(ref _stage, value); }

    public string Detail { get => _detail; private set => SetProperty(ref _detail, value); }

    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }

    public string? RankingUrl
    {
        get => _rankingUrl;
        private set
        {
            // HasRankingUrl is computed from RankingUrl, so its notification is raised only when
            // the URL actually changes.
            if (SetProperty(ref _rankingUrl, value))
            {
                OnPropertyChanged(nameof(HasRankingUrl));
            }
        }
    }

    public bool HasRankingUrl => !string.IsNullOrWhiteSpace(RankingUrl);
    public bool HasResult => _result is not null;

    public string LiveMetric { get => _liveMetric; private set => SetProperty(ref _liveMetric, value); }
    public string LiveUnit { get => _liveUnit; private set => SetProperty(ref _liveUnit, value); }

    /// <summary>
    /// Empty sample lists show a dash instead of calling Min, Average or Max, which would throw on
    /// an empty sequence.
    /// </summary>
    public string LiveMinimum => LiveSamples.Count == 0 ? "–" : $"{LiveSamples.Min():N1}";
    public string LiveAverage => LiveSamples.Count == 0 ? "–" : $"{LiveSamples.Average():N1}";
    public string LiveMaximum => LiveSamples.Count == 0 ? "–" : $"{LiveSamples.Max():N1}";
    public int LiveSampleCount => LiveSamples.Count;

    /// <summary>
    /// Every score reads 0 while no result exists, for example during a run or after a failure
    /// before completion.
    /// </summary>
    public int OverallScore => _result?.OverallScore ?? 0;
    public int CpuScore => _result?.CpuScore ?? 0;
    public int GpuScore => _result?.GpuScore ?? 0;
    public int RamScore => _result?.RamScore ?? 0;
    public int StorageScore => _result?.StorageScore ?? 0;
    public int MainboardScore => _result?.MainboardScore ?? 0;
    public int StabilityScore => _result?.StabilityScore ?? 0;

    private async Task StartAsync()
    {
        // IsBusy is set before RaiseCommands so that Start disables and Cancel enables. The
        // previous result and link are cleared and announced first.
        IsBusy = true;
        RankingUrl = null;
        _result = null;
        NotifyResult();
        _cts = new CancellationTokenSource();
        RaiseCommands();
        LiveSamples.Clear();
        LiveChartSamples.Clear();
        LiveMetric = "Initialisierung …";
        LiveUnit = "";
        NotifyLiveStats();

        // Captured by the progress callback to notice when the reported stage changes.
        string currentStage = "";
        // Progress invokes this callback on the synchronization context captured at construction,
        // here the one StartAsync runs on.
        var progress = new Progress<BenchmarkProgress>(p =>
        {
            Stage = p.Stage;
            Detail = p.Detail;
            Progress = p.Fraction * 100d;

            // Samples reset only when a new measurement stage begins. For example, CPU to RAM
            // clears them, a repeated CPU report does not, and non-measurement stages keep the
            // last samples.
            bool isMeasurementStage = p.Stage is "CPU" or "RAM" or "Mainboard" or "SSD / HDD" or "Grafikkarte";
            if (!string.Equals(currentStage, p.Stage, StringComparison.Ordinal) && isMeasurementStage)
            {
                currentStage = p.Stage;
                LiveSamples.Clear();
                LiveChartSamples.Clear();
                LiveMetric = "Messung wird vorbereitet …";
                LiveUnit = "";
                NotifyLiveStats();
            }

            // Only positive live values are recorded. A zero, negative or missing value updates
            // just the stage, detail and progress.
            if (p.LiveValue is > 0d and var value)
            {
                LiveMetric = $"{value:N1} {p.Unit}";
                LiveUnit = p.Unit;
                LiveSamples.Add(value);
                // Rolling window: adding a 43rd value drops the oldest, so the count stays at 42.
                while (LiveSamples.Count > 42)
                {
                    LiveSamples.RemoveAt(0);
                }
                RebuildChartSamples();
                NotifyLiveStats();
            }
        });

        try
        {
            _result = await _service.RunAsync(progress, _cts.Token);
            NotifyResult();
            Stage = "Fertig";
            Progress = 100;
            LiveMetric = $"{_result.OverallScore:N0} Punkte";
            LiveUnit = "Gesamtwertung";
            Detail = "Benchmark lokal abgeschlossen. Du entscheidest jetzt, ob das Ergebnis veröffentlicht wird.";

            // ShowDialog returns true only on confirmation. False or null skips the upload.
            var dialog = new BenchmarkPublishWindow(_service, _result.OverallScore)
            {
                Owner = Application.Current.MainWindow
            };
            if (dialog.ShowDialog() == true)
            {
                Stage = "Ranking-Upload";
                Detail = "Das Ergebnis wird an ZalbeDex übertragen.";
                // The same token is used, so Cancel also stops the upload.
                var uploaded = await _service.UploadAsync(_result, dialog.PublicName, _cts.Token);
                // The with-expression keeps the local sub-scores and takes only the overall score
                // returned by the upload.
                _result = _result with { OverallScore = uploaded.OverallScore };
                NotifyResult();
                RankingUrl = uploaded.RankingUrl;
                Detail = "Benchmark abgeschlossen und im Zalberio Ranking veröffentlicht.";
            }
            else
            {
                Detail = "Benchmark lokal abgeschlossen. Es wurden keine Daten übertragen.";
            }

            // Repeated after the dialog so the display reflects the overall score, which the
            // upload may have changed.
            Stage = "Fertig";
            Progress = 100;
            LiveMetric = $"{_result.OverallScore:N0} Punkte";
            LiveUnit = "Gesamtwertung";
        }
        catch (OperationCanceledException)
        {
            Stage = "Abgebrochen";
            Detail = "Der Benchmark wurde abgebrochen.";
            LiveMetric = "Abgebrochen";
            LiveUnit = "";
        }
        catch (Exception exception)
        {
            Stage = "Fehler";
            Detail = exception.Message;
            LiveMetric = "Fehler";
            LiveUnit = "";
        }
        finally
        {
            // Runs in every case: it clears the busy state, disposes the token source and
            // re-evaluates all three commands.
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
            RaiseCommands();
        }
    }

    private void OpenRanking()
    {
        if (RankingUrl is not null)
        {
            ExternalUriLauncher.Open(RankingUrl);
        }
    }

    /// <summary>
    /// Every score property is computed from _result, so each one is raised whenever _result is
    /// replaced.
    /// </summary>
    private void NotifyResult()
    {
        foreach (var property in new[]
                 {
                     nameof(HasResult), nameof(OverallScore), nameof(CpuScore), nameof(MainboardScore), nameof(GpuScore),
                     nameof(RamScore), nameof(StorageScore), nameof(StabilityScore)
                 })
        {
            OnPropertyChanged(property);
        }
    }

    private void NotifyLiveStats()
    {
        OnPropertyChanged(nameof(LiveMinimum));
        OnPropertyChanged(nameof(LiveAverage));
        OnPropertyChanged(nameof(LiveMaximum));
        OnPropertyChanged(nameof(LiveSampleCount));
    }

    private void RebuildChartSamples()
    {
        LiveChartSamples.Clear();
        if (LiveSamples.Count == 0)
        {
            return;
        }

        double min = LiveSamples.Min();
        double max = LiveSamples.Max();
        // The span is at least 4% of the maximum and never below 1. For samples 100 and 101 the
        // span is max(1, 4.04) = 4.04, so the points map to 24 and about 41.8. A single sample of
        // 50 gives span 2 and maps to 24.
        double span = Math.Max(max - min, Math.Max(max * 0.04, 1d));
        foreach (double value in LiveSamples)
        {
            // Clamping keeps every chart height within 24 to 96.
            LiveChartSamples.Add(24 + (Math.Clamp((value - min) / span, 0d, 1d) * 72d));
        }
    }

    private void RaiseCommands()
    {
        (StartCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenRankingCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
