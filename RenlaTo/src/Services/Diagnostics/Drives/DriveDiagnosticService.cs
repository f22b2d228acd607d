/*
 * Tests one drive in a DriveTestRun that is created per call and runs on a thread-pool thread.
 * Execute first writes, reads back and compares a test file on the volume and measures 4 KiB
 * random access in it. It then either reads spread samples of a raw target or, for a full surface
 * scan, reads every block, optionally rewriting weak areas. Every check adds log entries, and
 * findings also add reasons; BuildResult derives the overall status from those reasons, the SMART
 * values, the measured temperatures, the incomplete flag and cancellation. Overall progress is
 * reported as a percent inside the current phase's window, and the surface scan also reports
 * per-block snapshots for its map.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RenlaTo.Services.Benchmark;
using RenlaTo.Services.Diagnostics.Memory;

namespace RenlaTo.Services.Diagnostics.Drives;

/// <summary>
/// Modes scale the file test. Schnelltest writes up to 256 MiB and measures random access for 2 s
/// without a raw check; Standardtest uses 1 GiB, 5 s and up to 256 raw samples; Intensivtest uses
/// just under 4 GiB, 15 s and up to 2048 samples.
/// </summary>
public enum DriveTestMode
{
    Schnelltest,
    Standardtest,
    Intensivtest
}

/// <summary>
/// The order matters: BuildResult takes the Max of the rated SMART statuses, so Kritisch outranks
/// Warnung and Warnung outranks Bestanden.
/// </summary>
public enum DriveDiagnosticStatus
{
    Info,
    Bestanden,
    Warnung,
    Kritisch,
    NichtBewertbar,
    Abgebrochen
}

/// <summary>
/// Pending is 0, so newly allocated block status arrays start out as Pending.
/// </summary>
public enum SurfaceScanBlockStatus
{
    Pending,
    Scanning,
    /// <summary>
    /// From Good on, the order ranks severity, and a block keeps its worst chunk status. A block
    /// with one slow and one regenerated chunk therefore shows Regenerated, and any read error that
    /// was not repaired outranks both.
    /// </summary>
    Good,
    Slow,
    Regenerated,
    ReadError,
    Skipped,
    Cancelled
}

/// <summary>
/// Progress of a running drive test: overall percent, the current phase and the log line that
/// came with it, if any.
/// </summary>
public sealed record DriveTestProgress(double ProgressPercent, string Phase, DriveDiagnosticLogEntry? LogEntry);

/// <summary>
/// Runs the drive tests. Every mode writes, reads back and checks a temporary test file on the
/// drive's volume (sequential and random, unbuffered); Standardtest and Intensivtest add a
/// read-only raw check of spread samples of the physical drive, and a full surface scan reads
/// every block of it (with sector regeneration for Ultimate users who enable it). Raw access
/// needs administrator rights; when it is refused the result says so and no file scan replaces it.
/// </summary>
public sealed class DriveDiagnosticService
{
    /// <summary>
    /// Unit of the sequential file I/O and of the surface scan reads. It is a multiple of PageSize,
    /// so offsets stepped by it stay aligned for unbuffered access.
    /// </summary>
    private const int ChunkSize = 4 * 1024 * 1024;
    /// <summary>
    /// Alignment of every I/O buffer, size of each random access, and the spacing of the offset
    /// stamps written by FillPattern.
    /// </summary>
    private const int PageSize = 4096;
    /// <summary>
    /// Caps the surface map at 1024 blocks; larger drives get larger blocks instead of more of
    /// them.
    /// </summary>
    private const int MaximumSurfaceBlocks = 1024;
    /// <summary>
    /// Source of the live drive temperatures read at the start and at the end of a run.
    /// </summary>
    private readonly DriveHardwareDiagnosticsService _hardwareService = new();

    public Task<DriveDiagnosticResult> RunDiagnosticAsync(
        DriveDeviceInfo drive,
        DriveTestMode mode,
        bool fullSurfaceScan,
        bool regenerate,
        IProgress<DriveTestProgress>? progress,
        IProgress<SurfaceScanProgress>? surfaceProgress,
        CancellationToken cancellationToken)
    {
        // The physical drive comes first; its volume is the fallback raw target.
        var rawTargets = new List<string>();
        // A negative disk number means the physical disk is unknown, so only the volume can serve
        // as raw target.
        if (drive.DiskNumber >= 0)
        {
            // For disk 2 this gives \\.\PhysicalDrive2.
            rawTargets.Add($@"\\.\PhysicalDrive{drive.DiskNumber}");
        }

        // A root path such as D:\ gives the volume device \\.\D: as a further raw target; a root
        // that does not start with a letter and a colon gives none.
        if (drive.PrimaryRootPath is [_, ':', ..])
        {
            rawTargets.Add($@"\\.\{drive.PrimaryRootPath[..2]}");
        }

        // The file test runs only when the drive allows it; otherwise Execute skips it. The token
        // is not given to Task.Run, because the run watches it itself inside its loops.
        return Task.Run(() => new DriveTestRun(this, drive, mode, progress, surfaceProgress, cancellationToken)
            .Execute(drive.CanRunFileTests ? drive.PrimaryRootPath : null, rawTargets, fullSurfaceScan, regenerate));
    }

    /// <summary>
    /// Runs a test on a folder for the test file and a raw target path (a device or a file
    /// standing in for one), without a scanned drive and so without SMART figures.
    /// </summary>
    public Task<DriveDiagnosticResult> RunDiagnosticAsync(
        string? testDirectory,
        string? rawTargetPath,
        DriveTestMode mode,
        bool fullSurfaceScan,
        bool regenerate,
        IProgress<DriveTestProgress>? progress,
        IProgress<SurfaceScanProgress>? surfaceProgress,
        CancellationToken cancellationToken) =>
        Task.Run(() => new DriveTestRun(this, null, mode, progress, surfaceProgress, cancellationToken)
            .Execute(testDirectory, rawTargetPath is null ? [] : [rawTargetPath], fullSurfaceScan, regenerate));

    /// <summary>
    /// Opens a file or raw device. On Windows this is NativeStorageBenchmark's CreateFile with
    /// FILE_FLAG_NO_BUFFERING (and write-through for writes), so reads reach the device, not the
    /// cache; elsewhere a plain handle (write-through for writes).
    /// </summary>
    private static SafeFileHandle Open(string path, bool write, bool create)
    {
        // On Windows, share mode 3 is the same value as the FileShare.ReadWrite used below, so
        // other processes may keep the target open for reading and writing during the test.
        if (OperatingSystem.IsWindows())
        {
            return NativeStorageBenchmark.Open(
                path,
                write ? NativeStorageBenchmark.GenericRead | NativeStorageBenchmark.GenericWrite : NativeStorageBenchmark.GenericRead,
                3,
                create ? NativeStorageBenchmark.CreateNew : NativeStorageBenchmark.OpenExisting,
                NativeStorageBenchmark.FlagNoBuffering | (write ? NativeStorageBenchmark.FlagWriteThrough : 0));
        }

        // CreateNew fails when the file already exists, so a test never writes into an existing
        // file.
        return File.OpenHandle(path, create ? FileMode.CreateNew : FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite, write ? FileOptions.WriteThrough : FileOptions.None);
    }

    /// <summary>
    /// Only used to word the reason when raw access is refused. Outside Windows it answers true, so
    /// the reason does not blame missing rights.
    /// </summary>
    private static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static string FormatBytes(long bytes) => RamStabilityTestService.FormatBytes(bytes);

    /// <summary>
    /// Sector-aligned native memory, as unbuffered I/O requires.
    /// </summary>
    private sealed unsafe class AlignedBuffer(int length) : IDisposable
    {
        /// <summary>
        /// The memory is neither zeroed nor tracked by the garbage collector; it must be disposed,
        /// and Span must not be used after that.
        /// </summary>
        private readonly void* _memory = NativeMemory.AlignedAlloc((nuint)length, PageSize);

        public Span<byte> Span => new(_memory, length);

        public void Dispose() => NativeMemory.AlignedFree(_memory);
    }

    /// <summary>
    /// State of one test run: log, measurements, reasons, and the percent window of the current
    /// phase.
    /// </summary>
    private sealed class DriveTestRun(
        DriveDiagnosticService service,
        DriveDeviceInfo? drive,
        DriveTestMode mode,
        IProgress<DriveTestProgress>? progress,
        IProgress<SurfaceScanProgress>? surfaceProgress,
        CancellationToken token)
    {
        /// <summary>
        /// Every entry is also reported through progress as it is added.
        /// </summary>
        private readonly List<DriveDiagnosticLogEntry> _log = [];
        /// <summary>
        /// These findings decide the overall status; the log alone does not.
        /// </summary>
        private readonly List<(string Text, DriveDiagnosticStatus Status)> _reasons = [];
        /// <summary>
        /// These sentences are joined with spaces into the result's summary, one per completed test
        /// part.
        /// </summary>
        private readonly List<string> _summary = [];
        private readonly List<double> _temperatures = [];
        /// <summary>
        /// Runs from construction, so Duration covers the whole run; the surface scan also times
        /// its speed intervals with it.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Filled once from a fixed seed, so every run writes the same bytes; FillPattern copies
        /// from it.
        /// </summary>
        private readonly byte[] _pattern = new byte[ChunkSize];
        /// <summary>
        /// The current phase's share of the progress bar, as start and width in percent.
        /// </summary>
        private double _phaseStart;
        private double _phaseWidth;
        private double _percent;
        private string _phase = "Start";
        /// <summary>
        /// Set when a test part could not run; it only lowers a run without findings to
        /// NichtBewertbar.
        /// </summary>
        private bool _incomplete;
        /// <summary>
        /// The file test and the raw reads share the read totals. The averages in the result
        /// therefore mix both, and ReadChunk's slow-read mean already includes the file test's
        /// reads.
        /// </summary>
        private double _readSeconds, _writeSeconds, _accessMsTotal;
        private long _readBytes, _writeBytes, _accessCount, _testedBytes;
        /// <summary>
        /// The minimum starts at double.MaxValue and is reported as 0 when no speed was ever
        /// recorded.
        /// </summary>
        private double _minimumSpeed = double.MaxValue, _maximumSpeed;
        private double _randomReadIops, _randomWriteIops;
        private int _surfaceErrors, _slowBlocks, _regenerationAttempts, _regenerated, _regenerationFailures;
        /// <summary>
        /// Set only once a full surface scan has opened its target.
        /// </summary>
        private bool _surfaceUsed;
        /// <summary>
        /// These defaults describe a run without a raw part; Execute and the raw checks replace
        /// them.
        /// </summary>
        private string _surfaceText = "Nicht angefordert";
        private DriveDiagnosticStatus _surfaceStatus = DriveDiagnosticStatus.NichtBewertbar;
        private string _surfaceMessage = "Keine Rohprüfung im Schnelltest.";

        public DriveDiagnosticResult Execute(string? testDirectory, IReadOnlyList<string> rawTargets, bool fullSurfaceScan, bool regenerate)
        {
            // Same seeded data as the storage benchmark; each 4 KiB page is stamped with its file
            // offset before writing, so misplaced or stale pages fail the pattern check too.
            new Random(0x51554E54).NextBytes(_pattern);
            // The log names the drive model, else the folder, else the first raw target.
            var name = drive?.Model ?? testDirectory ?? rawTargets.FirstOrDefault() ?? "n. v.";
            Log("Start", $"{mode} für {name} gestartet.", DriveDiagnosticStatus.Info);
            // Read before and after the test, so the result's minimum and maximum temperatures
            // span the run.
            ReadTemperature();
            var cancelled = false;
            // The file test takes one share of the progress bar, the raw check one more, the full
            // surface scan four.
            var rawWeight = fullSurfaceScan ? 4 : mode == DriveTestMode.Schnelltest ? 0 : 1;
            // Worked example: Standardtest without a full scan has weight 1, so the file test
            // covers 0–50 % and the raw check 50–100 %. With a full scan the file test gets 20 %
            // and the surface scan 80 %, and in Schnelltest the file test takes the whole bar.
            // Without a test folder the raw part takes 0–100 %.
            var fileShare = testDirectory is null ? 0 : 100d / (1 + rawWeight);
            try
            {
                BeginPhase("Dateitest", 0, fileShare);
                if (testDirectory is not null)
                {
                    RunFileTests(testDirectory);
                }
                else
                {
                    // Only in Schnelltest is the file test the whole run, so only there does its
                    // absence make the run not assessable.
                    Log("Dateitest", "Kein lokales Volume mit Laufwerksbuchstaben: Dateitests entfallen.", mode == DriveTestMode.Schnelltest ? DriveDiagnosticStatus.NichtBewertbar : DriveDiagnosticStatus.Info);
                    _incomplete |= mode == DriveTestMode.Schnelltest;
                }

                // In Schnelltest without a full scan this phase has width 0 and nothing is read.
                BeginPhase(fullSurfaceScan ? "Oberflächenprüfung" : "Rohprüfung", fileShare, 100 - fileShare);
                if (fullSurfaceScan || mode != DriveTestMode.Schnelltest)
                {
                    // Stays so when the run is cancelled before the raw part finishes.
                    _surfaceStatus = DriveDiagnosticStatus.Abgebrochen;
                    _surfaceMessage = "Die Rohprüfung wurde nicht abgeschlossen.";
                    // This text survives a refused raw access, because OpenRawTarget replaces the
                    // status and the message but not this text.
                    _surfaceText = fullSurfaceScan ? "Vollständige Oberflächenprüfung: kein Rohzugriff" : "Stichproben-Rohprüfung: kein Rohzugriff";
                }

                // A requested full scan replaces the sample check in any mode, Schnelltest
                // included.
                if (fullSurfaceScan)
                {
                    RunSurfaceScan(rawTargets, regenerate);
                }
                else if (mode != DriveTestMode.Schnelltest)
                {
                    RunRawCheck(rawTargets);
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught here; the partial measurements still go into the
                // result.
                cancelled = true;
                Log("Abbruch", "Der Test wurde abgebrochen.", DriveDiagnosticStatus.Abgebrochen);
            }

            // Also runs after a cancellation.
            ReadTemperature();
            // The result is built from whatever the run collected, whether it was cancelled or
            // not.
            return BuildResult(cancelled, fullSurfaceScan);
        }

        private void RunFileTests(string directory)
        {
            // Planned sizes before the free-space cap are 256 MiB for Schnelltest and 1 GiB for
            // Standardtest.
            long size = mode switch
            {
                DriveTestMode.Schnelltest => 256L << 20,
                DriveTestMode.Standardtest => 1L << 30,
                // One chunk under 4 GiB: FAT32's largest file is 4 GiB less one byte.
                _ => (4L << 30) - ChunkSize
            };
            // Each random access test runs for this long, once for writes and once for reads.
            var randomDuration = TimeSpan.FromSeconds(mode switch { DriveTestMode.Schnelltest => 2, DriveTestMode.Standardtest => 5, _ => 15 });
            // All test files go into one subfolder of the tested directory, which is removed again
            // when empty.
            var folder = Path.Combine(directory, "RenlaToDriveTest");
            try
            {
                // The test file takes at most a quarter of the free space, in whole chunks.
                size = Math.Min(size, new DriveInfo(directory).AvailableFreeSpace / 4) / ChunkSize * ChunkSize;
                // Worked example: a 1 GiB plan with 2 GiB free becomes 512 MiB, or 128 chunks.
                // With 60 MiB free the cap is 15 MiB, rounded down to 12 MiB, which is below the
                // 16 MiB minimum, so the file test is skipped.
                if (size < 4L * ChunkSize)
                {
                    Warn("Dateitest", "Zu wenig freier Speicher für die Testdatei: Dateitests entfallen.", DriveDiagnosticStatus.NichtBewertbar);
                    _incomplete = true;
                    return;
                }

                Directory.CreateDirectory(folder);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Warn("Dateitest", $"Der Testordner konnte nicht angelegt werden: {exception.Message}", DriveDiagnosticStatus.NichtBewertbar);
                _incomplete = true;
                return;
            }

            // Each run uses a fresh random file name, so CreateNew in Open does not collide with a
            // leftover file.
            var path = Path.Combine(folder, $"drive-test-{Guid.NewGuid():N}.bin");
            // The I/O buffer must be sector-aligned. The expected data only serves the comparison,
            // so a managed array is enough for it.
            using var buffer = new AlignedBuffer(ChunkSize);
            var expected = new byte[ChunkSize];
            try
            {
                Log("Dateitest", $"Testdatei mit {FormatBytes(size)} wird sequenziell geschrieben.", DriveDiagnosticStatus.Info);
                // Opened unbuffered and write-through, so the timing measures the device rather
                // than the cache.
                using (var file = Open(path, write: true, create: true))
                {
                    var started = _clock.Elapsed;
                    for (long offset = 0; offset < size; offset += ChunkSize)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each page of the chunk carries its own file offset; for example, the
                        // second page of the chunk at 8 MiB is stamped 8 MiB + 4096.
                        FillPattern(buffer.Span, offset);
                        var watch = Stopwatch.StartNew();
                        RandomAccess.Write(file, buffer.Span, offset);
                        // The per-chunk speeds feed the minimum and maximum speed in the result.
                        RecordSpeed(ChunkSize, watch.Elapsed.TotalSeconds);
                        // Writing fills the first 40 % of the phase.
                        Report(0.4 * (offset + ChunkSize) / size);
                    }

                    // The phase time also includes building the pattern between writes.
                    _writeSeconds += (_clock.Elapsed - started).TotalSeconds;
                    _writeBytes += size;
                }

                var mismatches = 0;
                // Reopened read-only and unbuffered, so the data comes back from the device, not
                // from the cache.
                using (var file = Open(path, write: false, create: false))
                {
                    var started = _clock.Elapsed;
                    for (long offset = 0; offset < size; offset += ChunkSize)
                    {
                        token.ThrowIfCancellationRequested();
                        var watch = Stopwatch.StartNew();
                        // A read may return fewer bytes than asked; that alone counts as a
                        // mismatch below.
                        var read = RandomAccess.Read(file, buffer.Span, offset);
                        RecordSpeed(read, watch.Elapsed.TotalSeconds);
                        // The expected chunk is rebuilt with the same offset stamps for the
                        // comparison.
                        FillPattern(expected, offset);
                        // A whole 4 MiB chunk counts as one mismatch, however many bytes differ.
                        if (read != ChunkSize || !buffer.Span.SequenceEqual(expected))
                        {
                            mismatches++;
                        }

                        // Reading back fills 40 to 80 % of the phase.
                        Report(0.4 + 0.4 * (offset + ChunkSize) / size);
                    }

                    _readSeconds += (_clock.Elapsed - started).TotalSeconds;
                    _readBytes += size;
                }

                // Both passes count, so a 512 MiB file adds 1 GiB of tested bytes.
                _testedBytes += 2 * size;
                if (mismatches > 0)
                {
                    // Any pattern mismatch is a Kritisch reason, because the data came back
                    // different from what was written.
                    Warn("Musterprüfung", $"{mismatches:N0} von {size / ChunkSize:N0} Blöcken der Testdatei wichen vom geschriebenen Muster ab.", DriveDiagnosticStatus.Kritisch);
                }
                else
                {
                    Log("Musterprüfung", $"{FormatBytes(size)} geschrieben, gelesen und fehlerfrei verglichen.", DriveDiagnosticStatus.Bestanden);
                }

                // Random writes fill 80–90 % of the phase and random reads 90–100 %.
                _randomWriteIops = RandomAccessTest(path, size, write: true, randomDuration, 0.8);
                _randomReadIops = RandomAccessTest(path, size, write: false, randomDuration, 0.9);
                Log("Zufallszugriff", $"4K zufällig: Lesen {_randomReadIops:N0} IOPS, Schreiben {_randomWriteIops:N0} IOPS.", DriveDiagnosticStatus.Info);
                // The 1e-6 s floor only guards against division by zero; this sentence becomes
                // part of the result summary.
                _summary.Add($"Testdatei {FormatBytes(size)}: Schreiben {_writeBytes / 1048576d / Math.Max(_writeSeconds, 1e-6):N1} MB/s, Lesen {_readBytes / 1048576d / Math.Max(_readSeconds, 1e-6):N1} MB/s, Muster {(mismatches == 0 ? "fehlerfrei" : $"{mismatches:N0} Abweichungen")}.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // An I/O failure during the test file passes is a Kritisch finding; the cleanup
                // below still runs.
                Warn("Dateitest", $"Die Testdatei konnte nicht geschrieben oder gelesen werden: {exception.Message}", DriveDiagnosticStatus.Kritisch);
            }
            finally
            {
                try
                {
                    // The folder is removed only when nothing else is left in it.
                    File.Delete(path);
                    if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    {
                        Directory.Delete(folder);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A leftover test file must not turn a finished test into a failure.
                }
            }
        }

        /// <summary>
        /// 4 KiB reads or writes at random page offsets of the test file for a fixed time; returns
        /// the operations per second. Read latency is the access time.
        /// </summary>
        private double RandomAccessTest(string path, long size, bool write, TimeSpan duration, double progressStart)
        {
            // Opens the existing test file again, read-only for the read pass.
            using var file = Open(path, write, create: false);
            using var buffer = new AlignedBuffer(PageSize);
            // Both passes use the same seed, so the write and read tests visit the same sequence
            // of pages.
            var random = new Random(0x51554E54);
            var watch = Stopwatch.StartNew();
            long operations = 0;
            while (watch.Elapsed < duration)
            {
                token.ThrowIfCancellationRequested();
                // A random page index below the file's page count, times 4096; for example, a 512
                // MiB file has 131,072 pages.
                var offset = random.NextInt64(size / PageSize) * PageSize;
                var started = watch.Elapsed;
                if (write)
                {
                    // Each written page is stamped with its own offset, as in the sequential pass.
                    FillPattern(buffer.Span, offset);
                    RandomAccess.Write(file, buffer.Span, offset);
                }
                else
                {
                    RandomAccess.Read(file, buffer.Span, offset);
                    // Only read latency counts toward the access time in the result.
                    _accessMsTotal += (watch.Elapsed - started).TotalMilliseconds;
                    _accessCount++;
                }

                operations++;
                // Progress is reported once every 256 operations instead of after each one.
                if (operations % 256 == 0)
                {
                    // Each pass fills a tenth of the phase, starting at progressStart.
                    Report(progressStart + 0.1 * Math.Min(1, watch.Elapsed / duration));
                }
            }

            _testedBytes += operations * PageSize;
            // Operations per second over the measured time; for example, 20,000 reads in 5 s give
            // 4,000 IOPS.
            return operations / watch.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Read-only check of evenly spread 1 MiB samples across the raw target.
        /// </summary>
        private void RunRawCheck(IReadOnlyList<string> rawTargets)
        {
            // When no target opens, OpenRawTarget has already logged why and marked the run
            // incomplete.
            using var target = OpenRawTarget(rawTargets, write: false);
            if (target is null)
            {
                return;
            }

            const int sampleSize = 1 << 20;
            // One sample per MiB of target, capped at 256, or at 2048 in Intensivtest; for
            // example, a 500 GB disk gets 256 samples and a 100 MiB target gets 100.
            var samples = (int)Math.Clamp(target.Length / sampleSize, 1, mode == DriveTestMode.Intensivtest ? 2048 : 256);
            using var buffer = new AlignedBuffer(sampleSize);
            int errors = 0, slow = 0;
            for (var i = 0; i < samples; i++)
            {
                token.ThrowIfCancellationRequested();
                // Samples are spread from offset 0 to the last full MiB and rounded down to a page
                // boundary; a single sample reads from 0.
                var offset = samples == 1 ? 0 : (target.Length - sampleSize) * i / (samples - 1) / PageSize * PageSize;
                // Only a target smaller than 1 MiB shortens the read.
                var length = (int)Math.Min(sampleSize, target.Length - offset);
                var result = ReadChunk(target.Handle, buffer.Span[..length], offset);
                // The raw sample latency also counts toward the result's average access time.
                _accessMsTotal += result.Milliseconds;
                _accessCount++;
                errors += result.Failed ? 1 : 0;
                slow += result.Slow ? 1 : 0;
                Report((i + 1) / (double)samples);
            }

            _surfaceErrors += errors;
            _slowBlocks += slow;
            // Any read error rates Kritisch; otherwise any slow read rates Warnung.
            _surfaceStatus = errors > 0 ? DriveDiagnosticStatus.Kritisch : slow > 0 ? DriveDiagnosticStatus.Warnung : DriveDiagnosticStatus.Bestanden;
            _surfaceMessage = $"{samples:N0} Stichproben aus {target.Kind}: {errors:N0} Lesefehler, {slow:N0} langsam.";
            _surfaceText = "Stichproben-Rohprüfung: " + _surfaceMessage;
            // Turns the counts into reasons, or into a passing log line when both are zero.
            ReportSurfaceFindings(errors, slow, "Rohprüfung");
            _summary.Add("Lesende Rohprüfung: " + _surfaceMessage);
        }

        /// <summary>
        /// Reads every block of the raw target, reporting each block to the surface map. With
        /// regeneration, a chunk that failed or was slow is read again page by page and each
        /// readable page is written back and verified; unreadable pages are not overwritten.
        /// </summary>
        private void RunSurfaceScan(IReadOnlyList<string> rawTargets, bool regenerate)
        {
            // Write access is requested only for regeneration, so a plain scan needs only read
            // rights.
            using var target = OpenRawTarget(rawTargets, write: regenerate);
            if (target is null)
            {
                return;
            }

            _surfaceUsed = true;
            var total = target.Length;
            // Whole MiB per block, so every read stays sector-aligned.
            const long mebibyte = 1L << 20;
            // The block size is the target size divided by 1024, rounded up to whole MiB and at
            // least 1 MiB. An 8 GiB target gets 1024 blocks of 8 MiB, and a 100 MiB target gets
            // 100 blocks of 1 MiB.
            var blockSize = Math.Max(mebibyte, ((total + MaximumSurfaceBlocks - 1) / MaximumSurfaceBlocks + mebibyte - 1) / mebibyte * mebibyte);
            // Rounds up, so a short last block still gets its own map cell.
            var blockCount = (int)((total + blockSize - 1) / blockSize);
            var modeText = regenerate ? "Scan mit direkter Regeneration (betroffene Bereiche werden neu geschrieben)" : "Lesender Scan, nicht destruktiv";
            int checkedBlocks = 0, slowBlocks = 0, readErrors = 0, skippedBlocks = 0;
            // scanned drives the progress and the time estimate; intervalBytes measures the speed
            // over the last interval.
            long scanned = 0, intervalBytes = 0;
            var intervalStart = _clock.Elapsed;
            var scanStart = _clock.Elapsed;
            var speed = 0d;

            // Builds a map snapshot from the current counters. Index -1 means no single block, and
            // the position then falls back to the scanned byte count. The remaining time is
            // extrapolated from the pace so far: 25 % scanned after 10 minutes gives an estimate
            // of 30 minutes left.
            SurfaceScanProgress Snapshot(int index, SurfaceScanBlockStatus status, string message) => new()
            {
                BlockCount = blockCount,
                BlockIndex = index,
                BlockStatus = status,
                TotalBytes = total,
                ScannedBytes = scanned,
                CurrentPositionBytes = index < 0 ? scanned : Math.Min(total, index * blockSize),
                ProgressPercent = total == 0 ? 100 : 100d * scanned / total,
                CurrentSpeedMbPerSecond = speed,
                CheckedBlocks = checkedBlocks,
                SlowBlocks = slowBlocks,
                ReadErrors = readErrors,
                SkippedBlocks = skippedBlocks,
                RegenerationActive = regenerate,
                RegenerationAttempts = _regenerationAttempts,
                RegeneratedBlocks = _regenerated,
                RegenerationFailures = _regenerationFailures,
                Elapsed = _clock.Elapsed - scanStart,
                EstimatedRemaining = scanned > 0 ? (_clock.Elapsed - scanStart) * ((total - scanned) / (double)scanned) : null,
                IsInitialized = true,
                ModeText = modeText,
                RawTargetPath = target.Path,
                RawTargetKind = target.Kind,
                Message = message
            };

            Log("Oberflächenprüfung", $"{target.Kind} {target.Path}: {FormatBytes(total)} in {blockCount:N0} Blöcken zu {FormatBytes(blockSize)}. {modeText}.", DriveDiagnosticStatus.Info);
            // The first snapshot carries the block count, so the map can be laid out before any
            // block is read.
            surfaceProgress?.Report(Snapshot(-1, SurfaceScanBlockStatus.Pending, "Oberflächenprüfung gestartet."));
            using var buffer = new AlignedBuffer(ChunkSize);
            // Declared outside the try so the cancel handler can report the block that was being
            // read.
            var block = 0;
            try
            {
                for (; block < blockCount; block++)
                {
                    token.ThrowIfCancellationRequested();
                    surfaceProgress?.Report(Snapshot(block, SurfaceScanBlockStatus.Scanning, $"Block {block + 1:N0} von {blockCount:N0} wird gelesen."));
                    var blockStatus = SurfaceScanBlockStatus.Good;
                    // The last block ends at the target's end, not at a full block size.
                    var end = Math.Min(total, (block + 1L) * blockSize);
                    // Blocks are read in 4 MiB chunks, so an 8 MiB block takes two reads.
                    for (var offset = block * blockSize; offset < end; offset += ChunkSize)
                    {
                        token.ThrowIfCancellationRequested();
                        var length = (int)Math.Min(ChunkSize, end - offset);
                        var result = ReadChunk(target.Handle, buffer.Span[..length], offset);
                        // A zero-byte read means the readable end was passed, so the rest of the
                        // block is skipped without further reads.
                        if (result.EndOfDevice)
                        {
                            blockStatus = SurfaceScanBlockStatus.Skipped;
                            break;
                        }

                        var chunkStatus = result.Failed ? SurfaceScanBlockStatus.ReadError : result.Slow ? SurfaceScanBlockStatus.Slow : SurfaceScanBlockStatus.Good;
                        // Regeneration is tried only when it was requested, and only for chunks
                        // that failed or were slow.
                        if (chunkStatus != SurfaceScanBlockStatus.Good && regenerate)
                        {
                            // A failed attempt leaves the chunk with its original status.
                            chunkStatus = Regenerate(target.Handle, offset, length) ? SurfaceScanBlockStatus.Regenerated : chunkStatus;
                        }

                        // Keeps the worst chunk status according to the enum order.
                        if (chunkStatus > blockStatus)
                        {
                            blockStatus = chunkStatus;
                        }

                        // Counted even when the read failed, so progress reaches 100 % despite
                        // errors.
                        scanned += length;
                        intervalBytes += length;
                        var interval = (_clock.Elapsed - intervalStart).TotalSeconds;
                        // The speed is refreshed at most every 0.25 s from the bytes read since
                        // the last refresh; for example, 200 MiB in 0.5 s give 400 MB/s.
                        if (interval >= 0.25)
                        {
                            speed = intervalBytes / 1048576d / interval;
                            intervalBytes = 0;
                            intervalStart = _clock.Elapsed;
                            surfaceProgress?.Report(Snapshot(block, SurfaceScanBlockStatus.Scanning, $"Block {block + 1:N0} von {blockCount:N0} wird gelesen."));
                            Report((double)scanned / total);
                        }
                    }

                    // A regenerated block counts only as checked, not as slow or failed.
                    checkedBlocks += blockStatus == SurfaceScanBlockStatus.Skipped ? 0 : 1;
                    skippedBlocks += blockStatus == SurfaceScanBlockStatus.Skipped ? 1 : 0;
                    slowBlocks += blockStatus == SurfaceScanBlockStatus.Slow ? 1 : 0;
                    readErrors += blockStatus == SurfaceScanBlockStatus.ReadError ? 1 : 0;
                    surfaceProgress?.Report(Snapshot(block, blockStatus, $"Block {block + 1:N0}: {blockStatus}."));
                    Report((double)scanned / total);
                }
            }
            catch (OperationCanceledException)
            {
                // A final snapshot marks the map as cancelled, the partial counts are recorded,
                // and the cancellation is passed on to Execute.
                surfaceProgress?.Report(Snapshot(block, SurfaceScanBlockStatus.Cancelled, "Oberflächenprüfung abgebrochen.") with { IsCancelled = true, EstimatedRemaining = null });
                RecordSurface(checkedBlocks, blockCount, readErrors, slowBlocks, skippedBlocks, target, cancelled: true);
                throw;
            }

            // Completion is reported with no remaining time before the totals are recorded.
            surfaceProgress?.Report(Snapshot(-1, SurfaceScanBlockStatus.Pending, "Oberflächenprüfung abgeschlossen.") with { IsCompleted = true, EstimatedRemaining = TimeSpan.Zero });
            RecordSurface(checkedBlocks, blockCount, readErrors, slowBlocks, skippedBlocks, target, cancelled: false);
        }

        /// <summary>
        /// Adds one scan's counts to the run totals and writes the scan's status, texts, reasons
        /// and summary line.
        /// </summary>
        private void RecordSurface(int checkedBlocks, int blockCount, int readErrors, int slowBlocks, int skippedBlocks, RawTarget target, bool cancelled)
        {
            _surfaceErrors += readErrors;
            _slowBlocks += slowBlocks;
            // Read errors outrank slow or skipped blocks; a cancelled scan without findings rates
            // Abgebrochen.
            _surfaceStatus = readErrors > 0 ? DriveDiagnosticStatus.Kritisch
                : slowBlocks > 0 || skippedBlocks > 0 ? DriveDiagnosticStatus.Warnung
                : cancelled ? DriveDiagnosticStatus.Abgebrochen
                : DriveDiagnosticStatus.Bestanden;
            _surfaceMessage = $"{checkedBlocks:N0} von {blockCount:N0} Blöcken geprüft: {readErrors:N0} mit Lesefehlern, {slowBlocks:N0} langsam, {skippedBlocks:N0} übersprungen.";
            _surfaceText = $"Vollständiger Rohscan ({target.Kind}): " + _surfaceMessage;
            ReportSurfaceFindings(readErrors, slowBlocks, "Oberflächenprüfung");
            if (skippedBlocks > 0)
            {
                Warn("Oberflächenprüfung", $"{skippedBlocks:N0} Blöcke lagen hinter dem lesbaren Ende von {target.Path} und wurden übersprungen.", DriveDiagnosticStatus.Warnung);
            }

            // Regeneration results are logged but are not reasons, because a chunk that was not
            // repaired already counts as a read error or as slow.
            if (_regenerationAttempts > 0)
            {
                Log("Regeneration", $"{_regenerated:N0} von {_regenerationAttempts:N0} Bereichen neu geschrieben und verifiziert, {_regenerationFailures:N0} fehlgeschlagen.", _regenerationFailures > 0 ? DriveDiagnosticStatus.Warnung : DriveDiagnosticStatus.Bestanden);
            }

            _summary.Add("Oberflächenprüfung: " + _surfaceMessage);
        }

        /// <summary>
        /// Shared by the sample check and the surface scan; type names the source in the log.
        /// </summary>
        private void ReportSurfaceFindings(int errors, int slow, string type)
        {
            if (errors > 0)
            {
                Warn(type, $"{errors:N0} Bereiche mit Lesefehlern.", DriveDiagnosticStatus.Kritisch);
            }

            if (slow > 0)
            {
                Warn(type, $"{slow:N0} langsam lesbare Bereiche (schwache Sektoren mit Leseversuchen).", DriveDiagnosticStatus.Warnung);
            }

            if (errors == 0 && slow == 0)
            {
                Log(type, "Alle gelesenen Bereiche fehlerfrei.", DriveDiagnosticStatus.Bestanden);
            }
        }

        /// <summary>
        /// Reads one chunk. A read that fails is a read error; a short read at offset 0 of the
        /// remaining device means its end was reached. A read counts as slow when it takes at least
        /// 500 ms and more than five times the running mean for its size: weak sectors that need
        /// retries, not a slow device as a whole.
        /// </summary>
        private (bool Failed, bool Slow, bool EndOfDevice, double Milliseconds) ReadChunk(SafeFileHandle handle, Span<byte> buffer, long offset)
        {
            var watch = Stopwatch.StartNew();
            int read;
            try
            {
                // Only an IOException is treated as a read error here; other exceptions end the
                // run and propagate to its caller.
                read = RandomAccess.Read(handle, buffer, offset);
            }
            catch (IOException exception)
            {
                // The error is logged here; the caller counts it and turns the count into a
                // reason.
                Log("Lesefehler", $"Position {FormatBytes(offset)}: {exception.Message}", DriveDiagnosticStatus.Kritisch);
                return (true, false, false, watch.Elapsed.TotalMilliseconds);
            }

            var milliseconds = watch.Elapsed.TotalMilliseconds;
            // Zero bytes read means the device ended before this offset.
            if (read == 0)
            {
                return (false, false, true, milliseconds);
            }

            // Expected time for this read at the mean speed so far; before any read it is
            // infinite. Example: 400 MiB read in 1 s gives 10 ms expected for a 4 MiB read.
            var meanMilliseconds = _readBytes > 0 ? _readSeconds * 1000 / _readBytes * read : double.MaxValue;
            // On top of the time rules, at least 16 MiB must have been read before, so an early
            // read cannot count as slow.
            var slow = milliseconds >= 500 && _readBytes >= 4L * ChunkSize && milliseconds > 5 * meanMilliseconds;
            // Raw reads join the totals, so later reads are judged against a mean that includes
            // them.
            _readBytes += read;
            _readSeconds += milliseconds / 1000;
            _testedBytes += read;
            RecordSpeed(read, milliseconds / 1000);
            if (slow)
            {
                Log("Langsamer Bereich", $"Position {FormatBytes(offset)}: {milliseconds:N0} ms für {FormatBytes(read)}.", DriveDiagnosticStatus.Warnung);
            }

            return (false, slow, false, milliseconds);
        }

        /// <summary>
        /// Ultimate sector regeneration: each page of the chunk is read (up to three tries),
        /// written back unchanged and read again for verification. A page that stays unreadable
        /// or does not verify makes the attempt fail.
        /// </summary>
        private bool Regenerate(SafeFileHandle handle, long offset, int length)
        {
            // One attempt is counted per chunk, whatever the number of pages in it.
            _regenerationAttempts++;
            using var page = new AlignedBuffer(PageSize);
            using var verify = new AlignedBuffer(PageSize);
            var success = true;
            // Works page by page; a 4 MiB chunk is 1024 pages, each handled on its own.
            for (long position = offset; position < offset + length; position += PageSize)
            {
                token.ThrowIfCancellationRequested();
                var readable = false;
                // A short read counts like a read error, and an IOException is swallowed between
                // tries.
                for (var attempt = 0; attempt < 3 && !readable; attempt++)
                {
                    try
                    {
                        readable = RandomAccess.Read(handle, page.Span, position) == PageSize;
                    }
                    catch (IOException)
                    {
                    }
                }

                try
                {
                    // Failing one page does not stop the loop; the remaining pages are still
                    // rewritten.
                    if (!readable)
                    {
                        success = false;
                        continue;
                    }

                    RandomAccess.Write(handle, page.Span, position);
                    success &= RandomAccess.Read(handle, verify.Span, position) == PageSize && verify.Span.SequenceEqual(page.Span);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    success = false;
                }
            }

            // Success and failure are counted per chunk.
            if (success) _regenerated++; else _regenerationFailures++;
            Log("Regeneration", $"Position {FormatBytes(offset)}: {(success ? "neu geschrieben und verifiziert" : "fehlgeschlagen")}.", success ? DriveDiagnosticStatus.Bestanden : DriveDiagnosticStatus.Warnung);
            return success;
        }

        /// <summary>
        /// Opens the first raw target that allows access. When none does, the run is marked
        /// incomplete and the log and reasons say why; nothing replaces the raw check.
        /// </summary>
        private RawTarget? OpenRawTarget(IReadOnlyList<string> paths, bool write)
        {
            // Only the last failure's message is kept for the reason text.
            string? lastError = null;
            foreach (var path in paths)
            {
                try
                {
                    var handle = Open(path, write, create: false);
                    // The device length comes from DriveHardwareDiagnosticsService where possible,
                    // else from the handle's file length.
                    var length = DriveHardwareDiagnosticsService.ReadDeviceLength(handle) ?? RandomAccess.GetLength(handle);
                    // A target reporting zero length is closed, and the next path is tried.
                    if (length > 0)
                    {
                        // The kind is derived from the path: PhysicalDrive paths are disks, other
                        // device paths are volumes, and anything else is a file.
                        var kind = path.Contains("PhysicalDrive", StringComparison.OrdinalIgnoreCase) ? "Physischer Datenträger" : path.StartsWith(@"\\.\", StringComparison.Ordinal) ? "Volume" : "Datei";
                        Log("Rohzugriff", $"{kind} {path} geöffnet ({FormatBytes(length)}).", DriveDiagnosticStatus.Info);
                        return new RawTarget(handle, path, kind, length);
                    }

                    handle.Dispose();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    lastError = $"{path}: {exception.Message}";
                }
            }

            // The reason tells apart three cases: no known path, a refusal while running elevated,
            // and a refusal without administrator rights.
            var reason = paths.Count == 0
                ? "Für dieses Laufwerk ist kein Rohzugriffspfad bekannt."
                : IsAdministrator()
                    ? $"Der Rohzugriff wurde verweigert ({lastError})."
                    : $"Der Rohzugriff wurde verweigert: RenlaTo läuft ohne Administratorrechte ({lastError}).";
            Warn("Rohzugriff", reason + " Es wurde kein Dateiscan als Ersatz ausgeführt.", DriveDiagnosticStatus.NichtBewertbar);
            // This replaces the Abgebrochen status that Execute set before the raw part.
            _surfaceStatus = DriveDiagnosticStatus.NichtBewertbar;
            _surfaceMessage = reason;
            _incomplete = true;
            return null;
        }

        private void ReadTemperature()
        {
            // A live reading is preferred, and the temperature from the drive scan is the
            // fallback; without a drive nothing is recorded.
            if (drive is not null && (service._hardwareService.ReadTemperatureCelsius(drive.DiskNumber) ?? drive.TemperatureCelsius) is { } temperature)
            {
                _temperatures.Add(temperature);
            }
        }

        private DriveDiagnosticResult BuildResult(bool cancelled, bool fullSurfaceScan)
        {
            // SMART: the rated values decide; informational ones alone leave it not assessable.
            var smartValues = drive?.SmartValues.ToArray() ?? [];
            var rated = smartValues.Where(value => value.Status is DriveDiagnosticStatus.Bestanden or DriveDiagnosticStatus.Warnung or DriveDiagnosticStatus.Kritisch).ToArray();
            // Max works because the rated statuses rise in enum order. This status is reported
            // separately; the overall status comes from the reasons added below.
            var smartStatus = rated.Length == 0 ? DriveDiagnosticStatus.NichtBewertbar : rated.Max(value => value.Status);
            // Each SMART value rated Warnung or Kritisch becomes a reason with that status.
            foreach (var value in rated.Where(value => value.Status != DriveDiagnosticStatus.Bestanden))
            {
                _reasons.Add(($"SMART/NVMe: {value.Name} {value.Value}", value.Status));
            }

            // From 60 °C the peak becomes a Warnung reason, from 80 °C a Kritisch one; for
            // example, 72 °C adds a Warnung.
            if (_temperatures.Count > 0 && _temperatures.Max() >= 60)
            {
                _reasons.Add(($"Temperatur während des Tests bis {_temperatures.Max():0.#} °C.", _temperatures.Max() >= 80 ? DriveDiagnosticStatus.Kritisch : DriveDiagnosticStatus.Warnung));
            }

            // Kritisch > Warnung > Nicht bewertbar > Bestanden; a cancelled run is only cancelled.
            var status = cancelled ? DriveDiagnosticStatus.Abgebrochen
                : _reasons.Any(reason => reason.Status == DriveDiagnosticStatus.Kritisch) ? DriveDiagnosticStatus.Kritisch
                : _reasons.Any(reason => reason.Status == DriveDiagnosticStatus.Warnung) ? DriveDiagnosticStatus.Warnung
                : _incomplete ? DriveDiagnosticStatus.NichtBewertbar
                : DriveDiagnosticStatus.Bestanden;
            // Logged before the result is built, so this final entry is part of LogEntries.
            Log("Ergebnis", $"{mode} beendet: {status}.", status);

            // The average read speed covers the file test and the raw reads together, the minimum
            // speed is 0 when no speed was recorded, and the warning reasons are deduplicated by
            // text.
            return new DriveDiagnosticResult
            {
                Status = status,
                Mode = mode,
                DriveName = drive?.Model ?? "n. v.",
                DriveType = drive?.DriveTypeText ?? "n. v.",
                InterfaceText = drive?.InterfaceText ?? "n. v.",
                FileSystemText = drive?.FileSystemText ?? "n. v.",
                CapacityText = drive?.CapacityText ?? "n. v.",
                FreeSpaceText = drive?.FreeSpaceText ?? "n. v.",
                SmartStatusText = drive?.HealthStatusText ?? "n. v.",
                SurfaceStatus = _surfaceStatus,
                SurfaceStatusMessage = _surfaceMessage,
                SmartEvaluationStatus = smartStatus,
                SmartEvaluationMessage = rated.Length == 0
                    ? "Keine SMART-/NVMe-Gesundheitswerte verfügbar."
                    : $"{rated.Length:N0} Werte bewertet, {rated.Count(value => value.Status != DriveDiagnosticStatus.Bestanden):N0} auffällig.",
                AverageReadMbPerSecond = _readSeconds > 0 ? _readBytes / 1048576d / _readSeconds : 0,
                AverageWriteMbPerSecond = _writeSeconds > 0 ? _writeBytes / 1048576d / _writeSeconds : 0,
                MinimumSpeedMbPerSecond = _maximumSpeed > 0 ? _minimumSpeed : 0,
                MaximumSpeedMbPerSecond = _maximumSpeed,
                AverageAccessTimeMs = _accessCount > 0 ? _accessMsTotal / _accessCount : 0,
                RandomReadIops = _randomReadIops,
                RandomWriteIops = _randomWriteIops,
                SurfaceErrors = _surfaceErrors,
                SlowBlocks = _slowBlocks,
                RegenerationAttempts = _regenerationAttempts,
                RegeneratedBlocks = _regenerated,
                RegenerationFailures = _regenerationFailures,
                TestedBytes = _testedBytes,
                Duration = _clock.Elapsed,
                DriveId = drive?.Id ?? string.Empty,
                DiskNumber = drive?.DiskNumber ?? -1,
                SerialNumber = drive?.SerialNumber ?? "n. v.",
                FirmwareVersion = drive?.FirmwareVersion ?? "n. v.",
                DriveLettersText = drive?.DriveLettersText ?? "n. v.",
                Manufacturer = drive?.Manufacturer ?? "n. v.",
                UsbVersionText = drive?.UsbVersionText ?? "n. v.",
                BitLockerText = drive?.BitLockerText ?? "n. v.",
                MinimumTemperatureCelsius = _temperatures.Count > 0 ? _temperatures.Min() : null,
                MaximumTemperatureCelsius = _temperatures.Count > 0 ? _temperatures.Max() : null,
                SmartValues = smartValues,
                Summary = cancelled ? "Der Test wurde vor dem Ende abgebrochen. " + string.Join(" ", _summary) : _summary.Count == 0 ? "Es konnte kein Testteil ausgeführt werden." : string.Join(" ", _summary),
                WarningReasons = _reasons.Select(reason => reason.Text).Distinct().ToArray(),
                FullSurfaceScanRequested = fullSurfaceScan,
                FullSurfaceScanUsed = _surfaceUsed,
                SurfaceScanText = _surfaceText,
                LogEntries = _log.ToArray()
            };
        }

        private void FillPattern(Span<byte> target, long offset)
        {
            // As many bytes of the fixed pattern as the target holds are copied first.
            _pattern.AsSpan(0, target.Length).CopyTo(target);
            // Then each page start gets that page's offset as an eight-byte integer in machine
            // byte order; a 4 KiB target gets one stamp.
            for (var page = 0; page + sizeof(long) <= target.Length; page += PageSize)
            {
                BitConverter.TryWriteBytes(target[page..], offset + page);
            }
        }

        private void RecordSpeed(long bytes, double seconds)
        {
            // Zero bytes or zero time would give no usable speed.
            if (bytes <= 0 || seconds <= 0)
            {
                return;
            }

            var speed = bytes / 1048576d / seconds;
            _minimumSpeed = Math.Min(_minimumSpeed, speed);
            _maximumSpeed = Math.Max(_maximumSpeed, speed);
        }

        /// <summary>
        /// Sets the window that Report maps fractions into, and moves the percent to the start of
        /// the window.
        /// </summary>
        private void BeginPhase(string phase, double start, double width)
        {
            _phase = phase;
            _phaseStart = start;
            _phaseWidth = width;
            _percent = start;
        }

        private void Report(double fraction)
        {
            // For a window 50 % wide starting at 50 %, a fraction of 0.4 reports 70 %.
            _percent = _phaseStart + _phaseWidth * Math.Clamp(fraction, 0, 1);
            progress?.Report(new DriveTestProgress(_percent, _phase, null));
        }

        private void Warn(string type, string message, DriveDiagnosticStatus status)
        {
            // A warning is both a reason for the status and a log entry.
            _reasons.Add((message, status));
            Log(type, message, status);
        }

        private void Log(string type, string message, DriveDiagnosticStatus status)
        {
            var entry = new DriveDiagnosticLogEntry(DateTime.Now, type, message, status);
            _log.Add(entry);
            // Each log entry is also pushed to the progress sink with the current percent and
            // phase.
            progress?.Report(new DriveTestProgress(_percent, _phase, entry));
        }
    }

    /// <summary>
    /// Owns the handle; disposing the target closes it.
    /// </summary>
    private sealed class RawTarget(SafeFileHandle handle, string path, string kind, long length) : IDisposable
    {
        public SafeFileHandle Handle { get; } = handle;
        public string Path { get; } = path;
        public string Kind { get; } = kind;
        public long Length { get; } = length;

        public void Dispose() => Handle.Dispose();
    }
}
