using System.Diagnostics;

namespace RenlaTo.Services.Diagnostics;

/// <summary>
/// Runs one stress test on several worker threads until stopped, and measures iterations and the
/// process's CPU usage.
/// </summary>
public sealed class StressTestManager : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource? _cancellation;
    private Task _workers = Task.CompletedTask;
    private long _totalIterations;
    private TimeSpan _lastProcessorTime;
    private long _lastSampleTimestamp;
    private double _cpuUsagePercent;

    public event Action<Exception>? ErrorReported;

    /// <summary>True while at least one worker runs; false once all have ended, also on their own.</summary>
    public bool IsRunning => !_workers.IsCompleted;

    public long TotalIterations => Interlocked.Read(ref _totalIterations);

    /// <summary>
    /// The process's CPU usage over all logical processors since the previous read, 0 to 100.
    /// </summary>
    public double CpuUsagePercent
    {
        get
        {
            lock (_sync)
            {
                var now = Stopwatch.GetTimestamp();
                var processorTime = Process.GetCurrentProcess().TotalProcessorTime;
                var wall = Stopwatch.GetElapsedTime(_lastSampleTimestamp, now);
                if (_lastSampleTimestamp != 0 && wall > TimeSpan.FromMilliseconds(50))
                {
                    var used = (processorTime - _lastProcessorTime) / (wall * Environment.ProcessorCount);
                    _cpuUsagePercent = Math.Clamp(used * 100, 0, 100);
                }

                if (_lastSampleTimestamp == 0 || wall > TimeSpan.FromMilliseconds(50))
                {
                    _lastSampleTimestamp = now;
                    _lastProcessorTime = processorTime;
                }

                return _cpuUsagePercent;
            }
        }
    }

    /// <summary>
    /// Starts threadCount workers (at least one) that each run the test at targetLoadPercent
    /// (clamped to 0–100). Throws at once if a run is still active; the returned task ends when
    /// all workers have stopped.
    /// </summary>
    public Task StartAsync(IStressTest test, int threadCount, int targetLoadPercent)
    {
        ArgumentNullException.ThrowIfNull(test);
        lock (_sync)
        {
            if (IsRunning)
                throw new InvalidOperationException("Es läuft bereits ein Belastungstest.");

            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            var load = Math.Clamp(targetLoadPercent, 0, 100);
            Interlocked.Exchange(ref _totalIterations, 0);
            _ = CpuUsagePercent;

            var workers = Enumerable.Range(0, Math.Max(1, threadCount))
                .Select(index => Task.Factory.StartNew(
                    () => RunWorkerAsync(test, new StressTestContext(index, load, () => Interlocked.Increment(ref _totalIterations), RaiseError, token), token),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default).Unwrap())
                .ToArray();
            _workers = Task.WhenAll(workers);
            return _workers;
        }
    }

    public async Task StopAsync()
    {
        Task workers;
        lock (_sync)
        {
            _cancellation?.Cancel();
            workers = _workers;
        }

        await workers.ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _cancellation?.Cancel();
        }
    }

    private async Task RunWorkerAsync(IStressTest test, StressTestContext context, CancellationToken token)
    {
        try
        {
            await test.RunAsync(context, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RaiseError(exception);
        }
    }

    private void RaiseError(Exception exception) => ErrorReported?.Invoke(exception);
}
