/*
 * Drives StressTestManager with each built-in IStressTest and with two private test doubles. Each
 * test starts a run without awaiting it, polls the manager with WaitUntil, and ends with
 * StopAsync. ErrorReported feeds a ConcurrentQueue so reports from any thread can be collected.
 * FlakyTest checks how a wrong result is reported, and ProbeTest records each worker's
 * StressTestContext so thread count and load clamping can be checked.
 */
using System.Collections.Concurrent;
using RenlaTo.Services.Diagnostics;

public class StressTestTests
{
    /// <summary>
    /// Provides one theory case for each built-in stress test.
    /// </summary>
    public static TheoryData<IStressTest> AllTests() =>
    [
        new FloatingPointStressTest(), new IntegerStressTest(), new MatrixStressTest(),
        new MemoryCacheStressTest(), new MandelbrotStressTest(), new MixedStressTest()
    ];

    [Theory]
    [MemberData(nameof(AllTests))]
    public async Task EachTestRunsCountsAndStopsWithoutErrors(IStressTest test)
    {
        using var manager = new StressTestManager();
        var errors = new ConcurrentQueue<Exception>();
        manager.ErrorReported += errors.Enqueue;

        // Starts two threads at 100 % load, then waits until at least four iterations have been
        // counted in total.
        _ = manager.StartAsync(test, 2, 100);
        await WaitUntil(() => manager.TotalIterations >= 4);
        Assert.True(manager.IsRunning);
        await manager.StopAsync();

        Assert.False(manager.IsRunning);
        Assert.Empty(errors);
    }

    [Fact]
    public async Task AWrongResultIsReportedAsCalculationError()
    {
        using var manager = new StressTestManager();
        var errors = new ConcurrentQueue<Exception>();
        manager.ErrorReported += errors.Enqueue;

        _ = manager.StartAsync(new FlakyTest(), 1, 100);
        await WaitUntil(() => !errors.IsEmpty);
        await manager.StopAsync();

        // The first reported error must carry the calculation-error wording.
        Assert.Contains("Rechenfehler", errors.First().Message);
    }

    [Fact]
    public async Task ThreadAndLoadLimits()
    {
        using var manager = new StressTestManager();
        var probe = new ProbeTest();
        // Zero threads and 150 %: Single below proves exactly one worker ran, and the load is
        // clamped down to 100.
        var run = manager.StartAsync(probe, 0, 150);
        // A second StartAsync while a run is active must throw at once, before any task is
        // returned.
        Assert.Throws<InvalidOperationException>(() => { _ = manager.StartAsync(new IntegerStressTest(), 1, 50); });
        await WaitUntil(() => !probe.Contexts.IsEmpty);
        await manager.StopAsync();
        await run;

        var context = Assert.Single(probe.Contexts);
        Assert.Equal(100, context.TargetLoadPercent);

        probe = new ProbeTest();
        // A negative load is clamped to 0, and three workers receive indices 0, 1 and 2.
        _ = manager.StartAsync(probe, 3, -5);
        await WaitUntil(() => probe.Contexts.Count == 3);
        await manager.StopAsync();
        Assert.All(probe.Contexts, item => Assert.Equal(0, item.TargetLoadPercent));
        Assert.Equal([0, 1, 2], probe.Contexts.Select(item => item.WorkerIndex).Order());
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms for up to 20 seconds. The final Assert fails the test if the condition
        // never became true.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// Returns 0 on every call except the third, which returns 1. The manager is expected to report
    /// that differing result as an error.
    /// </summary>
    private sealed class FlakyTest : VerifiedStressTest
    {
        private int _calls;

        public override string Name => "Flaky";

        protected override ulong RunIteration(int seed)
        {
            Thread.Sleep(1);
            return ++_calls == 3 ? 1UL : 0UL;
        }
    }

    private sealed class ProbeTest : IStressTest
    {
        public ConcurrentBag<StressTestContext> Contexts { get; } = [];

        public string Name => "Probe";

        /// <summary>
        /// Records the context, then waits until the token is cancelled, so each worker stays busy
        /// until StopAsync.
        /// </summary>
        public async Task RunAsync(StressTestContext context, CancellationToken token)
        {
            Contexts.Add(context);
            await Task.Delay(Timeout.Infinite, token);
        }
    }
}
