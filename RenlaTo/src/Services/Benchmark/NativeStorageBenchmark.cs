/*
 * Runs a disk benchmark on the volume under a given root. It creates a 2 GiB temporary file with
 * unbuffered native Win32 calls, then measures sequential write, sequential read and random 4 KiB
 * reads against it, in that order. The write pass must come first, because both read passes open
 * the same file as an existing file. All three passes share one page-aligned 4 MiB buffer.
 * Progress fractions run from 0 to 1 across the phases, and the file is deleted afterwards even
 * when a pass fails or is cancelled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RenlaTo.Services.Benchmark;

/// <summary>Ergebnis des GPU-Tests.</summary>
internal sealed record GpuMeasurement(double AluGigaOps, double MixedGigaOps, double MemoryGbPerSecond, string AdapterName);

/// <summary>Ergebnis des nativen, unbuffered Datenträgertests.</summary>
internal sealed record StorageMeasurement(double WriteMiBs, double ReadMiBs, double RandomReadIops, bool CacheBypassed);

/// <summary>Progress payload for the real storage assistant.</summary>
internal sealed record StorageBenchmarkProgress(string Phase, double Fraction, double? Value = null, string Unit = "");

/// <summary>Native unbuffered sequential and random throughput measurement with durable write completion.</summary>
internal static class NativeStorageBenchmark
{
    /// <summary>4 MiB blocks, unbuffered, write-through during write.</summary>
    public static Task<StorageMeasurement> RunAsync(string targetRoot, IProgress<StorageBenchmarkProgress>? progress, CancellationToken token) =>
        Task.Run(() => Run(targetRoot, progress, token), token);

    private static StorageMeasurement Run(string targetRoot, IProgress<StorageBenchmarkProgress>? progress, CancellationToken token)
    {
        string directory = Path.Combine(targetRoot, "ZalberioBenchmarkTemp");
        // CreateDirectory does nothing if the directory already exists, so repeated runs reuse it.
        Directory.CreateDirectory(directory);
        // The file is opened with CreateNew, which fails if the file exists, so a fresh GUID name
        // keeps runs from colliding.
        string path = Path.Combine(directory, $"zalberio-storage-{Guid.NewGuid():N}.bin");
        // Unbuffered I/O needs a sector-aligned buffer address, so 4096 extra bytes are allocated
        // to leave room for rounding up.
        IntPtr raw = Marshal.AllocHGlobal(ChunkSize + 4096);
        // Addition binds tighter than &, so this computes (raw + 4095) rounded down to a multiple
        // of 4096. For example, raw 0x1001 gives 0x2000, and raw 0x2000 stays 0x2000.
        IntPtr buffer = new(raw.ToInt64() + 4095 & ~4095);
        try
        {
            progress?.Report(new StorageBenchmarkProgress("Testdatei wird vorbereitet", 0));
            FillPattern(buffer, ChunkSize);
            double write = SequentialWrite(path, buffer, progress, token);
            double read = SequentialRead(path, buffer, progress, token);
            double iops = RandomRead(path, buffer, progress, token);
            progress?.Report(new StorageBenchmarkProgress("Datenträgertest abgeschlossen", 1, iops, "IOPS"));
            // CacheBypassed is set to true whenever the three passes complete.
            return new StorageMeasurement(write, read, iops, true);
        }
        finally
        {
            // The unaligned pointer from AllocHGlobal is freed here, not the aligned pointer
            // derived from it.
            Marshal.FreeHGlobal(raw);
            // A failed delete is ignored so it cannot replace an exception from the passes, and
            // the directory itself is left in place.
            try { File.Delete(path); } catch { }
        }
    }

    private static double SequentialWrite(string path, IntPtr buffer, IProgress<StorageBenchmarkProgress>? progress, CancellationToken token)
    {
        using SafeFileHandle file = Open(path, GenericWrite, 0, CreateNew, FlagWriteThrough | FlagNoBuffering | FlagSequentialScan);
        Stopwatch sw = Stopwatch.StartNew();
        // 2048 MiB divided by 4 MiB chunks gives 512 blocks.
        long blocks = FileSizeMiB * 1024L * 1024 / ChunkSize;
        for (long written = 0; written < blocks * ChunkSize; written += ChunkSize)
        {
            token.ThrowIfCancellationRequested();
            if (!WriteFile(file, buffer, ChunkSize, out int bytes, IntPtr.Zero) || bytes != ChunkSize) ThrowLastError();
            long block = written / ChunkSize;
            // This reports after every 16th block and after the last one, which gives 32 reports.
            // Progress climbs from about 0.05 to 0.48.
            if (block % 16 == 15 || block + 1 == blocks)
                progress?.Report(new StorageBenchmarkProgress($"Schreibtest: {block + 1}/{blocks} Blöcke", 0.05 + .43 * (block + 1) / blocks));
        }
        progress?.Report(new StorageBenchmarkProgress("Schreibcache wird sicher geleert – bitte warten", 0.49));
        // The flush happens before the stopwatch stops, so the write rate includes the time to
        // make the data durable.
        if (!FlushFileBuffers(file)) ThrowLastError();
        sw.Stop();
        // The rate is the nominal 2048 MiB divided by the elapsed seconds.
        return FileSizeMiB / sw.Elapsed.TotalSeconds;
    }

    private static double SequentialRead(string path, IntPtr buffer, IProgress<StorageBenchmarkProgress>? progress, CancellationToken token)
    {
        using SafeFileHandle file = Open(path, GenericRead, ShareRead, OpenExisting, FlagNoBuffering | FlagSequentialScan);
        Stopwatch sw = Stopwatch.StartNew();
        long total = 0;
        while (total < (long)FileSizeMiB * 1024 * 1024)
        {
            token.ThrowIfCancellationRequested();
            if (!ReadFile(file, buffer, ChunkSize, out int bytes, IntPtr.Zero)) ThrowLastError();
            // A zero-byte read means end of file, so a shorter file ends the loop early.
            if (bytes == 0) break;
            total += bytes;
            // This reports every 16 chunks (64 MiB) and at the end.
            if (total / ChunkSize % 16 == 0 || total >= (long)FileSizeMiB * 1024 * 1024)
                progress?.Report(new StorageBenchmarkProgress($"Lesetest: {total / 1024 / 1024}/{FileSizeMiB} MiB", 0.50 + .32 * total / ((double)FileSizeMiB * 1024 * 1024)));
        }
        sw.Stop();
        // The rate uses the bytes actually read, not the nominal size.
        return total / 1024.0 / 1024.0 / sw.Elapsed.TotalSeconds;
    }


    private static double RandomRead(string path, IntPtr buffer, IProgress<StorageBenchmarkProgress>? progress, CancellationToken token)
    {
        using SafeFileHandle file = Open(path, GenericRead, ShareRead, OpenExisting, FlagNoBuffering | FlagRandomAccess);
        const int samples = 4096;
        // Offsets are whole 4096-byte slots, which keeps every read aligned. The 524288 slots
        // reach at most 2 GiB minus 4096, so each read stays inside the file.
        long slots = FileSizeMiB * 1024L * 1024 / 4096;
        // The fixed seed repeats the same offset sequence on every run.
        Random random = new(0x51554E54);
        Stopwatch sw = Stopwatch.StartNew();
        for (int i = 0; i < samples; i++)
        {
            token.ThrowIfCancellationRequested();
            long position = random.NextInt64(slots) * 4096;
            if (!SetFilePointerEx(file, position, out _, MoveBegin)) ThrowLastError();
            if (!ReadFile(file, buffer, 4096, out int bytes, IntPtr.Zero) || bytes != 4096) ThrowLastError();
            if (i % 256 == 255 || i + 1 == samples)
                progress?.Report(new StorageBenchmarkProgress($"4K-Zugriffstest: {i + 1}/{samples}", 0.83 + .17 * (i + 1) / samples));
        }
        sw.Stop();
        // IOPS is 4096 samples divided by the elapsed time, which includes both the seek and read
        // calls.
        return samples / sw.Elapsed.TotalSeconds;
    }

    internal static SafeFileHandle Open(string path, uint access, uint share, uint disposition, uint flags)
    {
        var file = CreateFile(path, access, share, IntPtr.Zero, disposition, flags, IntPtr.Zero);
        if (file.IsInvalid) ThrowLastError();
        return file;
    }
    private static unsafe void FillPattern(IntPtr target, int length)
    {
        Span<byte> span = new(target.ToPointer(), length);
        // The same seed fills the buffer with identical pseudo-random bytes on every run.
        new Random(0x51554E54).NextBytes(span);
    }
    /// <summary>
    /// This reads the error saved by SetLastError, so it has to run directly after the failing
    /// call.
    /// </summary>
    private static void ThrowLastError() => throw new Win32Exception(Marshal.GetLastWin32Error());

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool ReadFile(SafeFileHandle file,IntPtr buffer,int bytes,out int read,IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool WriteFile(SafeFileHandle file,IntPtr buffer,int bytes,out int written,IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool FlushFileBuffers(SafeFileHandle file);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetFilePointerEx(SafeFileHandle file,long distance,out long newPosition,uint moveMethod);
    /// <summary>
    /// ChunkSize must stay a multiple of the sector size for unbuffered reads and writes.
    /// </summary>
    private const int ChunkSize=4*1024*1024, FileSizeMiB=2048;
    /// <summary>
    /// These are Win32 access, share, disposition, flag and seek values. FlagWriteThrough and
    /// GenericRead have the same numeric value but are passed in different parameters.
    /// </summary>
    internal const uint GenericRead=0x80000000, GenericWrite=0x40000000, ShareRead=1, CreateNew=1, OpenExisting=3, FlagNoBuffering=0x20000000, FlagWriteThrough=0x80000000, FlagSequentialScan=0x08000000, FlagRandomAccess=0x10000000, MoveBegin=0;
}
