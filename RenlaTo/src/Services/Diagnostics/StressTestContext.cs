using System.Diagnostics;

namespace RenlaTo.Services.Diagnostics;

/// <summary>
/// Handed by StressTestManager to each worker: counts iterations, reports wrong results and keeps
/// the worker's busy share near the target load.
/// </summary>
public sealed class StressTestContext
{
    private readonly Action _iterationCompleted;
    private readonly Action<Exception> _errorReported;
    private readonly CancellationToken _token;
    private readonly Stopwatch _busy = Stopwatch.StartNew();

    internal StressTestContext(int workerIndex, int targetLoadPercent, Action iterationCompleted, Action<Exception> errorReported, CancellationToken token)
    {
        WorkerIndex = workerIndex;
        TargetLoadPercent = targetLoadPercent;
        _iterationCompleted = iterationCompleted;
        _errorReported = errorReported;
        _token = token;
    }

    public int WorkerIndex { get; }

    public int TargetLoadPercent { get; }

    /// <summary>
    /// Counts one verified iteration. Below 100 % target load the worker then pauses in proportion
    /// to the time it was busy: at 70 % every 70 ms of work are followed by 30 ms of rest.
    /// </summary>
    public void CompleteIteration()
    {
        _iterationCompleted();
        if (TargetLoadPercent >= 100 || _busy.ElapsedMilliseconds < 20)
            return;

        var pause = _busy.Elapsed * (100 - TargetLoadPercent) / Math.Max(1, TargetLoadPercent);
        _token.WaitHandle.WaitOne(pause);
        _busy.Restart();
    }

    public void ReportError(string message) => _errorReported(new InvalidDataException(message));
}
