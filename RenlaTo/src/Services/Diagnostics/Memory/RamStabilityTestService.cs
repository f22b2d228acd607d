/*
 * Runs a memory test from user mode. It reserves part of the currently available physical memory
 * as 64 MiB managed byte arrays, writes patterns into them that it can recompute, reads them back,
 * counts every byte that differs and keeps details for up to 1000 of them. RunAsync moves the work
 * to a background thread, where RunCore sizes the reservation from GlobalMemoryStatusEx figures,
 * allocates the chunks and builds a mode-specific plan of passes and phases. ExecutePhase then
 * sends each phase to its fill-and-verify routine. All routines share one progress counter and one
 * error count, both passed by reference. The arrays are zeroed on every exit from RunCore.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RenlaTo.Services.Diagnostics.Memory;

public sealed class RamStabilityTestService
{
    /// <summary>
    /// Size of each reserved array, 64 MiB (67,108,864 bytes), which fits in an int. A 200 MiB
    /// target becomes chunks of 64, 64, 64 and 8 MiB.
    /// </summary>
    private const int ChunkSize = 64 * 1024 * 1024;
    /// <summary>
    /// Caps only the stored error details. The error count keeps growing past this limit in
    /// RecordError.
    /// </summary>
    private const int MaximumStoredErrors = 1000;
    private const long OneGigabyte = 1024L * 1024L * 1024L;
    private const long OneMegabyte = 1024L * 1024L;
    /// <summary>
    /// Default seed for random phases. The other factory methods also store it, but only the random
    /// fill and verify read it.
    /// </summary>
    private const uint RandomSeed = 85622509u;
    /// <summary>
    /// Added to the seed once per pass after the first in the Extreme random phases, so the second
    /// pass writes a different random pattern.
    /// </summary>
    private const uint ExtremeRandomSeedStep = 0x9E3779B9;
    /// <summary>
    /// Guards reads and writes of _activeCancellation, which RunAsync, Stop and the run's finally
    /// block touch from different threads.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Lets only one RunCore execute at a time, so two runs never hold reserved chunks together.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    /// <summary>
    /// Source for the run that most recently started. Stop cancels it, and a newer RunAsync
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;

    /// <summary>
    /// Mirrors the native memory status structure field for field. Sequential layout keeps the
    /// marshalled field order, and Length must hold the structure size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    /// <summary>
    /// Fills MemoryStatus with the system's physical, page-file and virtual memory figures. It
    /// returns false on failure, and the callers then treat the value as 0.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memoryStatus);

    /// <summary>
    /// Starts a test run and returns its result, never a faulted task, because RunCore turns every
    /// exception into a RamTestResult. Cancellation through the token or through Stop yields a
    /// result with Cancelled set.
    /// </summary>
    public Task<RamTestResult> RunAsync(
        RamTestMode mode,
        CancellationToken token,
        IProgress<RamTestProgress> progress)
    {
        // Linked so that both the caller's token and Stop, which cancels this source, stop the
        // run.
        var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);

        lock (_stateLock)
        {
            // Starting a new run cancels any run still active; the new run waits below until that
            // run has released its reserved memory, so at most one test holds it at a time.
            _activeCancellation?.Cancel();
            _activeCancellation?.Dispose();
            _activeCancellation = linkedCancellation;
        }

        // CancellationToken.None makes the delegate always start, even with a token that is
        // already cancelled. The gate and the state are then always released in finally, and a
        // cancelled run returns a Cancelled result instead of a cancelled task.
        return Task.Run(() =>
        {
            // Blocks this pool thread until an earlier run has left RunCore and its finally block
            // has zeroed its chunks.
            _runGate.Wait();
            try
            {
                return RunCore(mode, linkedCancellation.Token, progress);
            }
            finally
            {
                lock (_stateLock)
                {
                    // A newer RunAsync may already have installed its own source here. Only the
                    // run that still owns the field clears it, so the newer run stays stoppable.
                    if (ReferenceEquals(_activeCancellation, linkedCancellation))
                    {
                        _activeCancellation = null;
                    }
                }

                linkedCancellation.Dispose();
                _runGate.Release();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancels whichever run is active. The source is neither cleared nor disposed here; the run's
    /// own finally block in RunAsync does that.
    /// </summary>
    public void Stop()
    {
        lock (_stateLock)
        {
            _activeCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Returns the number of bytes a run in this mode would try to reserve right now. Available
    /// memory changes over time, so RunCore computes its own figure again when it starts.
    /// </summary>
    public long EstimateTestSizeBytes(RamTestMode mode)
    {
        var availableBytes = GetAvailablePhysicalMemoryBytes();
        var totalPhysicalBytes = GetTotalPhysicalMemoryBytes();
        return CalculateSafeTestSize(mode, availableBytes, totalPhysicalBytes);
    }

    /// <summary>
    /// Returns 0 when the native call fails. The unsigned figure is clamped to long.MaxValue before
    /// the cast, so it can never turn negative.
    /// </summary>
    public long GetAvailablePhysicalMemoryBytes()
    {
        var status = new MemoryStatus
        {
            Length = (uint)Marshal.SizeOf<MemoryStatus>()
        };

        return GlobalMemoryStatusEx(ref status)
            ? (long)Math.Min(status.AvailablePhysical, long.MaxValue)
            : 0L;
    }

    public long GetTotalPhysicalMemoryBytes()
    {
        var status = new MemoryStatus
        {
            Length = (uint)Marshal.SizeOf<MemoryStatus>()
        };

        return GlobalMemoryStatusEx(ref status)
            ? (long)Math.Min(status.TotalPhysical, long.MaxValue)
            : 0L;
    }

    /// <summary>
    /// Performs one complete run on the calling thread. It sizes and allocates the chunks, runs
    /// every phase of every pass and builds the result. Each catch branch stops the clock and
    /// returns a result carrying whatever figures were reached. The finally block then zeroes and
    /// releases the chunks, including after the early returns.
    /// </summary>
    private static RamTestResult RunCore(
        RamTestMode mode,
        CancellationToken token,
        IProgress<RamTestProgress> progress)
    {
        var stopwatch = Stopwatch.StartNew();
        // Holds at most MaximumStoredErrors entries, while errorCount counts every mismatch.
        var errors = new List<RamTestError>();
        long errorCount = 0L;
        long testedBytes = 0L;
        // Starts as an empty list, so the finally block has nothing to clear when the run returns
        // or throws before allocation finishes.
        var chunks = new List<byte[]>();
        long totalWorkBytes = 0L;
        long completedWorkBytes = 0L;

        try
        {
            var availableBytes = GetAvailablePhysicalMemoryBytesStatic();
            var totalPhysicalBytes = GetTotalPhysicalMemoryBytesStatic();
            var targetBytes = CalculateSafeTestSize(mode, availableBytes, totalPhysicalBytes);

            // A zero target means available memory could not be read, or the mode's share rounded
            // down to under 1 MiB. The run ends as InsufficientMemory without allocating anything.
            if (targetBytes <= 0L)
            {
                return new RamTestResult
                {
                    Passed = false,
                    InsufficientMemory = true,
                    Duration = stopwatch.Elapsed,
                    Summary = "Der RAM-Test wurde nicht gestartet, weil nicht genügend sicher reservierbarer Arbeitsspeicher verfügbar ist."
                };
            }

            // This first report measures progress in reserved bytes against targetBytes. Later
            // reports switch to totalWorkBytes.
            progress.Report(CreateProgress(
                phase: "Reserviere Arbeitsspeicher",
                percent: 0d,
                testedBytes: 0L,
                totalBytes: targetBytes,
                pass: 0,
                totalPasses: 1,
                errorCount: 0L,
                statusText: "Speicherreservierung läuft"));

            // A cancellation or OutOfMemoryException during allocation leaves this local list
            // empty; AllocateChunks has already zeroed what it reserved. Such a run reports 0
            // tested bytes.
            chunks = AllocateChunks(targetBytes, token);
            testedBytes = chunks.Sum(static chunk => (long)chunk.Length);

            if (testedBytes <= 0L)
            {
                return new RamTestResult
                {
                    Passed = false,
                    Duration = stopwatch.Elapsed,
                    Summary = "Der RAM-Test konnte keinen Speicherblock sicher reservieren."
                };
            }

            var plan = BuildPlan(mode);
            // Total work is the sum of all phase multipliers times tested bytes times passes,
            // which is how many bytes ReportChunkProgress will add up. For 1 GiB in Standard that
            // is 48 GiB: six fixed phases at 2 each, address 2, walking bits 32 and random 2.
            // Math.Max keeps the later division away from zero.
            totalWorkBytes = Math.Max(
                1L,
                plan.TotalPasses * plan.Phases.Sum(static phase => phase.WorkMultiplier) * testedBytes);

            progress.Report(CreateProgress(
                phase: "Reservierung abgeschlossen",
                percent: 0d,
                testedBytes: 0L,
                totalBytes: totalWorkBytes,
                pass: 0,
                totalPasses: plan.TotalPasses,
                errorCount: 0L,
                statusText: FormatBytes(testedBytes)));

            for (var pass = 1; pass <= plan.TotalPasses; pass++)
            {
                foreach (var phase in plan.Phases)
                {
                    // Checked between phases. The routines also check per chunk and every 1 MiB
                    // inside a chunk.
                    token.ThrowIfCancellationRequested();
                    ExecutePhase(
                        chunks,
                        phase,
                        pass,
                        plan.TotalPasses,
                        totalWorkBytes,
                        progress,
                        token,
                        errors,
                        ref errorCount,
                        ref completedWorkBytes);
                }
            }

            stopwatch.Stop();

            // Pass and fail depend only on the mismatch count, not on how many error details were
            // stored.
            var passed = errorCount == 0L;
            progress.Report(CreateProgress(
                phase: passed ? "Abgeschlossen" : "Fehler gefunden",
                percent: 100d,
                testedBytes: totalWorkBytes,
                totalBytes: totalWorkBytes,
                pass: plan.TotalPasses,
                totalPasses: plan.TotalPasses,
                errorCount: errorCount,
                statusText: passed ? "RAM-Stabilitätstest bestanden" : "RAM-Stabilitätstest mit Fehlern beendet"));

            return new RamTestResult
            {
                Passed = passed,
                TestedBytes = testedBytes,
                TotalWorkBytes = totalWorkBytes,
                Duration = stopwatch.Elapsed,
                ErrorCount = errorCount,
                Errors = errors,
                Summary = passed
                    ? $"Bestanden. {FormatBytes(testedBytes)} wurden innerhalb von Windows geprüft."
                    : $"Fehler gefunden. {errorCount:N0} Abweichungen in {FormatBytes(testedBytes)}."
            };
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            return new RamTestResult
            {
                Passed = false,
                Cancelled = true,
                TestedBytes = testedBytes,
                TotalWorkBytes = totalWorkBytes,
                Duration = stopwatch.Elapsed,
                ErrorCount = errorCount,
                Errors = errors,
                Summary = $"Abgebrochen. Bis zum Stopp wurden {FormatBytes(testedBytes)} reserviert und teilweise geprüft."
            };
        }
        catch (OutOfMemoryException outOfMemoryException)
        {
            stopwatch.Stop();
            return new RamTestResult
            {
                Passed = false,
                TestedBytes = testedBytes,
                TotalWorkBytes = totalWorkBytes,
                Duration = stopwatch.Elapsed,
                ErrorCount = errorCount + 1L,
                InsufficientMemory = true,
                Errors = errors,
                Summary = $"Nicht genügend reservierbarer Arbeitsspeicher. {outOfMemoryException.Message}"
            };
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            return new RamTestResult
            {
                Passed = false,
                TestedBytes = testedBytes,
                TotalWorkBytes = totalWorkBytes,
                Duration = stopwatch.Elapsed,
                ErrorCount = errorCount + 1L,
                Errors = errors,
                Summary = $"RAM-Test fehlgeschlagen: {exception.Message}"
            };
        }
        finally
        {
            // Zeroing each array before dropping the references removes the test patterns. The
            // forced collection then frees the reserved memory before the next run passes the
            // gate.
            foreach (var chunk in chunks)
            {
                Array.Clear(chunk);
            }

            chunks.Clear();
            GC.Collect();
        }
    }

    /// <summary>
    /// Allocates targetBytes as chunks of at most ChunkSize bytes. The arrays are uninitialized,
    /// which is fine because every phase fills its chunks before it reads them.
    /// </summary>
    private static List<byte[]> AllocateChunks(long targetBytes, CancellationToken token)
    {
        var chunks = new List<byte[]>();
        long remainingBytes = targetBytes;

        try
        {
            while (remainingBytes > 0L)
            {
                token.ThrowIfCancellationRequested();

                // The cast cannot overflow, because the value is never above ChunkSize.
                var chunkLength = (int)Math.Min(ChunkSize, remainingBytes);
                chunks.Add(GC.AllocateUninitializedArray<byte>(chunkLength, pinned: false));
                remainingBytes -= chunkLength;
            }

            return chunks;
        }
        catch
        {
            foreach (var chunk in chunks)
            {
                Array.Clear(chunk);
            }

            chunks.Clear();
            throw;
        }
    }

    /// <summary>
    /// A plan repeats its full list of phases TotalPasses times, in list order.
    /// </summary>
    private sealed record RamTestPlan(int TotalPasses, IReadOnlyList<RamTestPhase> Phases);

    /// <summary>
    /// Describes one phase. WorkMultiplier must equal the number of times the phase's routine
    /// reports progress for each chunk, or the percentage will not end at exactly 100.
    /// PatternValueB is used only by moving inversions, and ReverseOrder only by the address
    /// phases.
    /// </summary>
    private sealed record RamTestPhase(
        string Name,
        RamTestPattern Pattern,
        byte PatternValueA,
        byte PatternValueB,
        int WorkMultiplier,
        bool ReverseOrder,
        uint RandomSeed,
        uint RandomSeedStep)
    {
        /// <summary>
        /// Multiplier 2: one fill pass and one verify pass over all chunks.
        /// </summary>
        public static RamTestPhase Fixed(string name, byte pattern)
        {
            return new RamTestPhase(
                name,
                RamTestPattern.Fixed,
                PatternValueA: pattern,
                PatternValueB: 0,
                WorkMultiplier: 2,
                ReverseOrder: false,
                RandomSeed: RamStabilityTestService.RandomSeed,
                RandomSeedStep: 0);
        }

        public static RamTestPhase Address(string name, bool inverted, bool reverseOrder = false)
        {
            return new RamTestPhase(
                name,
                inverted ? RamTestPattern.AddressInverted : RamTestPattern.Address,
                PatternValueA: 0,
                PatternValueB: 0,
                WorkMultiplier: 2,
                ReverseOrder: reverseOrder,
                RandomSeed: RamStabilityTestService.RandomSeed,
                RandomSeedStep: 0);
        }

        /// <summary>
        /// Multiplier 32: ExecuteWalkingBitsPhase runs 16 fixed sub-phases of 2 reports each.
        /// </summary>
        public static RamTestPhase WalkingBits(string name)
        {
            return new RamTestPhase(
                name,
                RamTestPattern.WalkingBits,
                PatternValueA: 0,
                PatternValueB: 0,
                WorkMultiplier: 32,
                ReverseOrder: false,
                RandomSeed: RamStabilityTestService.RandomSeed,
                RandomSeedStep: 0);
        }

        public static RamTestPhase Random(string name, bool inverted)
        {
            // A step of 0 gives every pass the same seed, and the phase name then carries no seed.
            return Random(name, inverted, RamStabilityTestService.RandomSeed, randomSeedStep: 0);
        }

        public static RamTestPhase Random(string name, bool inverted, uint randomSeed, uint randomSeedStep)
        {
            return new RamTestPhase(
                name,
                inverted ? RamTestPattern.RandomInverted : RamTestPattern.Random,
                PatternValueA: 0,
                PatternValueB: 0,
                WorkMultiplier: 2,
                ReverseOrder: false,
                RandomSeed: randomSeed,
                RandomSeedStep: randomSeedStep);
        }

        /// <summary>
        /// Multiplier 3: one fill pass, one forward verify-and-rewrite pass and one backward
        /// verify-and-rewrite pass.
        /// </summary>
        public static RamTestPhase MovingInversions(string name, byte patternA, byte patternB)
        {
            return new RamTestPhase(
                name,
                RamTestPattern.MovingInversions,
                patternA,
                patternB,
                WorkMultiplier: 3,
                ReverseOrder: false,
                RandomSeed: RamStabilityTestService.RandomSeed,
                RandomSeedStep: 0);
        }
    }

    /// <summary>
    /// Maps each mode to a fixed plan. Per tested byte, the work factors are 8 for Quick, 48 for
    /// Standard, 90 for Intensive (45 × 2 passes) and 86 for Extreme (43 × 2). An undefined enum
    /// value throws, and RunCore's general handler catches it.
    /// </summary>
    private static RamTestPlan BuildPlan(RamTestMode mode)
    {
        return mode switch
        {
            RamTestMode.Quick =>
                new RamTestPlan(
                    TotalPasses: 1,
                    Phases:
                    [
                        RamTestPhase.Fixed("Fixed 0x00", 0x00),
                        RamTestPhase.Fixed("Fixed 0xFF", 0xFF),
                        RamTestPhase.Fixed("Fixed 0xAA", 0xAA),
                        RamTestPhase.Fixed("Fixed 0x55", 0x55)
                    ]),

            RamTestMode.Standard =>
                new RamTestPlan(
                    TotalPasses: 1,
                    Phases:
                    [
                        RamTestPhase.Fixed("Fixed 0x00", 0x00),
                        RamTestPhase.Fixed("Fixed 0xFF", 0xFF),
                        RamTestPhase.Fixed("Fixed 0xAA", 0xAA),
                        RamTestPhase.Fixed("Fixed 0x55", 0x55),
                        RamTestPhase.Fixed("Fixed 0x33", 0x33),
                        RamTestPhase.Fixed("Fixed 0xCC", 0xCC),
                        RamTestPhase.Address("Address Pattern", inverted: false),
                        RamTestPhase.WalkingBits("Walking Bits"),
                        RamTestPhase.Random("Random Pattern", inverted: false)
                    ]),

            RamTestMode.Intensive =>
                new RamTestPlan(
                    TotalPasses: 2,
                    Phases:
                    [
                        RamTestPhase.MovingInversions("Moving Inversions 0xAA/0x55", 0xAA, 0x55),
                        RamTestPhase.WalkingBits("Walking Bits"),
                        RamTestPhase.Random("Random Pattern", inverted: false),
                        RamTestPhase.Random("Random Pattern invertiert", inverted: true),
                        RamTestPhase.Address("Address Pattern vorwärts", inverted: false),
                        RamTestPhase.Address("Address Pattern rückwärts", inverted: false, reverseOrder: true),
                        RamTestPhase.Address("Address Pattern invertiert", inverted: true)
                    ]),

            RamTestMode.Extreme =>
                new RamTestPlan(
                    TotalPasses: 2,
                    Phases:
                    [
                        RamTestPhase.Address("Address Pattern vorwärts", inverted: false),
                        RamTestPhase.Address("Address Pattern rückwärts", inverted: false, reverseOrder: true),
                        RamTestPhase.WalkingBits("Walking Bits"),
                        RamTestPhase.Random("Random Pattern", inverted: false, RandomSeed, ExtremeRandomSeedStep),
                        RamTestPhase.Random("Random Pattern invertiert", inverted: true, 2696928072u, ExtremeRandomSeedStep),
                        RamTestPhase.MovingInversions("Moving Inversions 0xAA/0x55", 0xAA, 0x55)
                    ]),

            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unbekannter RAM-Testmodus.")
        };
    }

    /// <summary>
    /// Sends the phase to the routine for its pattern. Every routine receives the shared errors
    /// list and both running totals by reference, so the counts carry on across phases and passes.
    /// </summary>
    private static void ExecutePhase(
        IReadOnlyList<byte[]> chunks,
        RamTestPhase phase,
        int pass,
        int totalPasses,
        long totalWorkBytes,
        IProgress<RamTestProgress> progress,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount,
        ref long completedWorkBytes)
    {
        switch (phase.Pattern)
        {
            case RamTestPattern.Fixed:
                ExecuteFixedPhase(chunks, phase, pass, totalPasses, totalWorkBytes, progress, token, errors, ref errorCount, ref completedWorkBytes);
                break;

            case RamTestPattern.Address:
            case RamTestPattern.AddressInverted:
                ExecuteAddressPhase(chunks, phase, pass, totalPasses, totalWorkBytes, progress, token, errors, ref errorCount, ref completedWorkBytes);
                break;

            case RamTestPattern.WalkingBits:
                ExecuteWalkingBitsPhase(chunks, phase, pass, totalPasses, totalWorkBytes, progress, token, errors, ref errorCount, ref completedWorkBytes);
                break;

            case RamTestPattern.Random:
            case RamTestPattern.RandomInverted:
                ExecuteRandomPhase(chunks, phase, pass, totalPasses, totalWorkBytes, progress, token, errors, ref errorCount, ref completedWorkBytes);
                break;

            case RamTestPattern.MovingInversions:
                ExecuteMovingInversionsPhase(chunks, phase, pass, totalPasses, totalWorkBytes, progress, token, errors, ref errorCount, ref completedWorkBytes);
                break;
        }
    }

    /// <summary>
    /// Fills every chunk with one byte value and then checks every byte. All chunks are written
    /// before any is read back, so a check covers the whole reserved range after it has all been
    /// written.
    /// </summary>
    private static void ExecuteFixedPhase(
        IReadOnlyList<byte[]> chunks,
        RamTestPhase phase,
        int pass,
        int totalPasses,
        long totalWorkBytes,
        IProgress<RamTestProgress> progress,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount,
        ref long completedWorkBytes)
    {
        var expected = phase.PatternValueA;

        foreach (var chunk in chunks)
        {
            token.ThrowIfCancellationRequested();
            Array.Fill(chunk, expected);
            ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }

        // The global offset of a chunk is the sum of the lengths of the chunks before it, so a
        // recorded error points to a position within the whole reserved range.
        long offset = 0L;

        foreach (var chunk in chunks)
        {
            VerifyChunk(chunk, offset, expected, phase.Name, token, errors, ref errorCount);
            offset += chunk.Length;
            ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }
    }

    /// <summary>
    /// Writes the low byte of each byte's global offset, or its complement, and then verifies in
    /// forward order. ReverseOrder changes only the order in which chunks are filled.
    /// </summary>
    private static void ExecuteAddressPhase(
        IReadOnlyList<byte[]> chunks,
        RamTestPhase phase,
        int pass,
        int totalPasses,
        long totalWorkBytes,
        IProgress<RamTestProgress> progress,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount,
        ref long completedWorkBytes)
    {
        var inverted = phase.Pattern == RamTestPattern.AddressInverted;
        // Precomputed start offsets give the reverse fill the same global offsets as the forward
        // fill, so the verify step expects the same values either way.
        var offsets = BuildChunkOffsets(chunks);

        if (phase.ReverseOrder)
        {
            for (var chunkIndex = chunks.Count - 1; chunkIndex >= 0; chunkIndex--)
            {
                token.ThrowIfCancellationRequested();

                var chunk = chunks[chunkIndex];
                FillAddressPattern(chunk, offsets[chunkIndex], inverted, token);
                ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
            }
        }
        else
        {
            for (var chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
            {
                token.ThrowIfCancellationRequested();

                var chunk = chunks[chunkIndex];
                FillAddressPattern(chunk, offsets[chunkIndex], inverted, token);
                ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
            }
        }

        long verificationOffset = 0L;

        foreach (var chunk in chunks)
        {
            VerifyAddressPattern(chunk, verificationOffset, inverted, phase.Name, token, errors, ref errorCount);
            verificationOffset += chunk.Length;
            ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }
    }

    /// <summary>
    /// Runs the fixed routine once for each of 16 values: a single set bit moving from bit 0 to bit
    /// 7, then a single clear bit moving the same way. Each value gets a full fill and a full
    /// verify.
    /// </summary>
    private static void ExecuteWalkingBitsPhase(
        IReadOnlyList<byte[]> chunks,
        RamTestPhase phase,
        int pass,
        int totalPasses,
        long totalWorkBytes,
        IProgress<RamTestProgress> progress,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount,
        ref long completedWorkBytes)
    {
        var sequence = new byte[]
        {
            0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80,
            0xFE, 0xFD, 0xFB, 0xF7, 0xEF, 0xDF, 0xBF, 0x7F
        };

        foreach (var expected in sequence)
        {
            // Copies the record with a new name and value and leaves the rest unchanged. Errors
            // then name the exact value, for example "Walking Bits 0x04".
            var fixedPhase = phase with
            {
                Name = $"{phase.Name} 0x{expected:X2}",
                PatternValueA = expected
            };

            ExecuteFixedPhase(chunks, fixedPhase, pass, totalPasses, totalWorkBytes, progress, token, errors, ref errorCount, ref completedWorkBytes);
        }
    }

    private static void ExecuteRandomPhase(
        IReadOnlyList<byte[]> chunks,
        RamTestPhase phase,
        int pass,
        int totalPasses,
        long totalWorkBytes,
        IProgress<RamTestProgress> progress,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount,
        ref long completedWorkBytes)
    {
        var inverted = phase.Pattern == RamTestPattern.RandomInverted;
        // The seed moves on once per pass with unsigned wraparound. Pass 1 uses RandomSeed
        // unchanged, and pass 2 in Extreme uses RandomSeed plus ExtremeRandomSeedStep.
        var seed = phase.RandomSeed + ((uint)(pass - 1) * phase.RandomSeedStep);
        var phaseName = phase.RandomSeedStep == 0
            ? phase.Name
            : $"{phase.Name} Seed 0x{seed:X8}";
        // Expected bytes depend only on global offset and seed, so the verify loop recomputes them
        // and never keeps a copy of what was written.
        long offset = 0L;

        foreach (var chunk in chunks)
        {
            FillRandomPattern(chunk, offset, inverted, seed, token);
            offset += chunk.Length;
            ReportChunkProgress(phaseName, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }

        offset = 0L;

        foreach (var chunk in chunks)
        {
            VerifyRandomPattern(chunk, offset, inverted, seed, phaseName, token, errors, ref errorCount);
            offset += chunk.Length;
            ReportChunkProgress(phaseName, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }
    }

    /// <summary>
    /// Fills with A, then walks forward checking for A and writing B, then walks backward checking
    /// for B and writing A. Each byte is read right after its neighbours were rewritten, and the
    /// memory ends holding A again.
    /// </summary>
    private static void ExecuteMovingInversionsPhase(
        IReadOnlyList<byte[]> chunks,
        RamTestPhase phase,
        int pass,
        int totalPasses,
        long totalWorkBytes,
        IProgress<RamTestProgress> progress,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount,
        ref long completedWorkBytes)
    {
        foreach (var chunk in chunks)
        {
            token.ThrowIfCancellationRequested();
            Array.Fill(chunk, phase.PatternValueA);
            ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }

        long offset = 0L;

        foreach (var chunk in chunks)
        {
            // The error name gets a direction suffix, but progress reports keep the plain phase
            // name.
            VerifyAndRewrite(chunk, offset, phase.PatternValueA, phase.PatternValueB, phase.Name + " vorwärts", token, errors, ref errorCount);
            offset += chunk.Length;
            ReportChunkProgress(phase.Name, chunk.Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }

        var reverseOffsets = BuildChunkOffsets(chunks);

        for (var chunkIndex = chunks.Count - 1; chunkIndex >= 0; chunkIndex--)
        {
            VerifyAndRewrite(
                chunks[chunkIndex],
                reverseOffsets[chunkIndex],
                phase.PatternValueB,
                phase.PatternValueA,
                phase.Name + " rückwärts",
                token,
                errors,
                ref errorCount);

            ReportChunkProgress(phase.Name, chunks[chunkIndex].Length, totalWorkBytes, pass, totalPasses, progress, errorCount, ref completedWorkBytes);
        }
    }

    /// <summary>
    /// Compares every byte with one expected value and records each difference at globalOffset +
    /// index.
    /// </summary>
    private static void VerifyChunk(
        byte[] chunk,
        long globalOffset,
        byte expected,
        string patternName,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount)
    {
        for (var index = 0; index < chunk.Length; index++)
        {
            // True when index is a multiple of 1,048,576, so cancellation is checked at the start
            // of the chunk and then once per MiB, 64 times for a full chunk.
            if ((index & 0xFFFFF) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            var actual = chunk[index];

            if (actual != expected)
            {
                RecordError(globalOffset + index, expected, actual, patternName, errors, ref errorCount);
            }
        }
    }

    private static void FillAddressPattern(byte[] chunk, long globalOffset, bool inverted, CancellationToken token)
    {
        for (var index = 0; index < chunk.Length; index++)
        {
            if ((index & 0xFFFFF) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            // Uses the low 8 bits of the global offset. Offset 0x40000FF gives 0xFF, or 0x00 when
            // inverted.
            var value = (byte)((globalOffset + index) & 0xFF);
            chunk[index] = inverted ? (byte)~value : value;
        }
    }

    private static void VerifyAddressPattern(
        byte[] chunk,
        long globalOffset,
        bool inverted,
        string patternName,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount)
    {
        for (var index = 0; index < chunk.Length; index++)
        {
            if ((index & 0xFFFFF) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            var baseValue = (byte)((globalOffset + index) & 0xFF);
            var expected = inverted ? (byte)~baseValue : baseValue;
            var actual = chunk[index];

            if (actual != expected)
            {
                RecordError(globalOffset + index, expected, actual, patternName, errors, ref errorCount);
            }
        }
    }

    /// <summary>
    /// The same offset and seed always give the same bytes. VerifyRandomPattern depends on that to
    /// recompute its expected values.
    /// </summary>
    private static void FillRandomPattern(byte[] chunk, long globalOffset, bool inverted, uint seed, CancellationToken token)
    {
        for (var index = 0; index < chunk.Length; index++)
        {
            if ((index & 0xFFFFF) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            var baseValue = CalculateRandomByte(globalOffset + index, seed);
            chunk[index] = inverted ? (byte)~baseValue : baseValue;
        }
    }

    private static void VerifyRandomPattern(
        byte[] chunk,
        long globalOffset,
        bool inverted,
        uint seed,
        string patternName,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount)
    {
        for (var index = 0; index < chunk.Length; index++)
        {
            if ((index & 0xFFFFF) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            var baseValue = CalculateRandomByte(globalOffset + index, seed);
            var expected = inverted ? (byte)~baseValue : baseValue;
            var actual = chunk[index];

            if (actual != expected)
            {
                RecordError(globalOffset + index, expected, actual, patternName, errors, ref errorCount);
            }
        }
    }

    /// <summary>
    /// Checks each byte and then overwrites it, so the value written always comes right after that
    /// byte's read. A mismatch is recorded but still overwritten with the replacement.
    /// </summary>
    private static void VerifyAndRewrite(
        byte[] chunk,
        long globalOffset,
        byte expected,
        byte replacement,
        string patternName,
        CancellationToken token,
        List<RamTestError> errors,
        ref long errorCount)
    {
        for (var index = 0; index < chunk.Length; index++)
        {
            if ((index & 0xFFFFF) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            var actual = chunk[index];

            if (actual != expected)
            {
                RecordError(globalOffset + index, expected, actual, patternName, errors, ref errorCount);
            }

            chunk[index] = replacement;
        }
    }

    /// <summary>
    /// Adds the seed to the offset and scrambles the sum with two rounds of xor-shift and multiply,
    /// plus a final shift. It returns the lowest byte, so nearby offsets get unrelated-looking
    /// bytes. unchecked lets the multiplications wrap modulo 2^64.
    /// </summary>
    private static byte CalculateRandomByte(long globalOffset, uint seed)
    {
        unchecked
        {
            ulong value = (ulong)(globalOffset + seed);
            value = (value ^ (value >> 33)) * 0xff51afd7ed558ccdUL;
            value = (value ^ (value >> 33)) * 0xc4ceb9fe1a85ec53UL;
            value ^= value >> 33;
            return (byte)value;
        }
    }

    private static void RecordError(
        long offset,
        byte expected,
        byte actual,
        string patternName,
        List<RamTestError> errors,
        ref long errorCount)
    {
        // Counted before the cap check, so the count stays exact after the stored list is full.
        errorCount++;

        if (errors.Count >= MaximumStoredErrors)
        {
            return;
        }

        errors.Add(new RamTestError
        {
            Offset = offset,
            Expected = expected,
            Actual = actual,
            PatternName = patternName,
            Timestamp = DateTime.Now
        });
    }

    /// <summary>
    /// Adds one chunk's bytes to the shared work counter and reports the new percentage. Quick with
    /// 512 MiB has 4 GiB of work, so after the first fill pass over all chunks it reports 12.5%.
    /// The clamp keeps the value within 0–100.
    /// </summary>
    private static void ReportChunkProgress(
        string phase,
        long chunkBytes,
        long totalWorkBytes,
        int pass,
        int totalPasses,
        IProgress<RamTestProgress> progress,
        long errorCount,
        ref long completedWorkBytes)
    {
        completedWorkBytes += chunkBytes;
        var percent = Math.Clamp((double)completedWorkBytes / Math.Max(1L, totalWorkBytes) * 100d, 0d, 100d);
        progress.Report(CreateProgress(
            phase,
            percent,
            completedWorkBytes,
            totalWorkBytes,
            pass,
            totalPasses,
            errorCount,
            $"{percent:0.0}% abgeschlossen"));
    }

    private static RamTestProgress CreateProgress(
        string phase,
        double percent,
        long testedBytes,
        long totalBytes,
        int pass,
        int totalPasses,
        long errorCount,
        string statusText)
    {
        return new RamTestProgress
        {
            CurrentPhase = phase,
            ProgressPercent = percent,
            TestedBytes = testedBytes,
            TotalBytes = totalBytes,
            Pass = pass,
            TotalPasses = totalPasses,
            ErrorCount = errorCount,
            StatusText = statusText
        };
    }

    /// <summary>
    /// Returns the start offset of each chunk as a running sum of lengths. Chunks of 64, 64 and 8
    /// MiB give 0, 67,108,864 and 134,217,728.
    /// </summary>
    private static long[] BuildChunkOffsets(IReadOnlyList<byte[]> chunks)
    {
        var offsets = new long[chunks.Count];
        long offset = 0L;

        for (var index = 0; index < chunks.Count; index++)
        {
            offsets[index] = offset;
            offset += chunks[index].Length;
        }

        return offsets;
    }

    /// <summary>
    /// Picks the mode's share of available memory and rounds it down to whole MiB. Quick with 4 GiB
    /// available gives min(512 MiB, 819.2 MiB) = 512 MiB. Standard with 10 GiB gives min(3.5, 8) =
    /// 3.5 GiB. Intensive with 6 GiB gives min(3.6, 2) = 2 GiB. A failed memory query, which reads
    /// as 0, returns 0.
    /// </summary>
    private static long CalculateSafeTestSize(
        RamTestMode mode,
        long availableBytes,
        long totalPhysicalBytes)
    {
        if (availableBytes <= 0L)
        {
            return 0L;
        }

        long candidate = mode switch
        {
            RamTestMode.Quick =>
                Math.Min(OneGigabyte / 2L, (long)(availableBytes * 0.20d)),

            RamTestMode.Standard =>
                Math.Min((long)(availableBytes * 0.35d), Math.Max(0L, availableBytes - (2L * OneGigabyte))),

            RamTestMode.Intensive =>
                Math.Min((long)(availableBytes * 0.60d), Math.Max(0L, availableBytes - (4L * OneGigabyte))),

            RamTestMode.Extreme =>
                CalculateExtremeTestSize(availableBytes, totalPhysicalBytes),

            _ => 0L
        };

        var roundedBytes = candidate / OneMegabyte * OneMegabyte;
        // Catches a negative candidate from the Extreme calculation; its rounded value is never
        // below 0.
        return Math.Max(0L, roundedBytes);
    }

    /// <summary>
    /// Takes the smaller of available memory minus a reserve based on total memory, and 90% of
    /// available memory. Below 512 MiB it returns 0. With 16 GiB total and 10 GiB available the
    /// reserve is 3 GiB, so min(7, 9) = 7 GiB. With 2.4 GiB available on an 8 GiB machine, 0.4 GiB
    /// is too small and it returns 0.
    /// </summary>
    private static long CalculateExtremeTestSize(long availableBytes, long totalPhysicalBytes)
    {
        var reserveBytes = CalculateAdaptiveReserveBytes(totalPhysicalBytes);
        var availableAfterReserve = availableBytes - reserveBytes;
        var maximumShareBytes = (long)(availableBytes * 0.90d);
        var candidate = Math.Min(availableAfterReserve, maximumShareBytes);

        return candidate >= OneGigabyte / 2L
            ? candidate
            : 0L;
    }

    /// <summary>
    /// The reserve grows in steps with installed memory. A failed total-memory query reads as 0 and
    /// falls into the smallest tier.
    /// </summary>
    private static long CalculateAdaptiveReserveBytes(long totalPhysicalBytes)
    {
        if (totalPhysicalBytes <= 8L * OneGigabyte) return 2L * OneGigabyte;   // <= 8 GB
        if (totalPhysicalBytes <= 16L * OneGigabyte) return 3L * OneGigabyte;  // <= 16 GB
        if (totalPhysicalBytes <= 32L * OneGigabyte) return 6L * OneGigabyte;  // <= 32 GB
        if (totalPhysicalBytes <= 64L * OneGigabyte) return 8L * OneGigabyte;  // <= 64 GB

        return 12L * OneGigabyte;                                               // > 64 GB
    }

    /// <summary>
    /// Static copy of the available-memory query, which RunCore can call because it is static and
    /// has no instance.
    /// </summary>
    private static long GetAvailablePhysicalMemoryBytesStatic()
    {
        var status = new MemoryStatus
        {
            Length = (uint)Marshal.SizeOf<MemoryStatus>()
        };

        return GlobalMemoryStatusEx(ref status)
            ? (long)Math.Min(status.AvailablePhysical, long.MaxValue)
            : 0L;
    }

    private static long GetTotalPhysicalMemoryBytesStatic()
    {
        var status = new MemoryStatus
        {
            Length = (uint)Marshal.SizeOf<MemoryStatus>()
        };

        return GlobalMemoryStatusEx(ref status)
            ? (long)Math.Min(status.TotalPhysical, long.MaxValue)
            : 0L;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB, and prints at most one
    /// decimal. 1,610,612,736 bytes gives "1.5 GB". Zero or negative input gives "0 MB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes <= 0L)
        {
            return "0 MB";
        }

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;

        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        return $"{value:0.#} {units[unitIndex]}";
    }
}
