/*
 * Runs endless, repeatable CPU workloads and checks each pass against the worker's first pass, so
 * a core that miscalculates shows up as a changed checksum. Each concrete test supplies only a
 * name and RunIteration, which turns a seed into a 64-bit checksum. RunAsync calls it once for the
 * reference, then repeatedly until cancellation, reporting mismatches and counting passes through
 * the context. The worker index is the seed, so workers do slightly different work.
 */
namespace RenlaTo.Services.Diagnostics;

/// <summary>
/// A CPU stress test whose every iteration repeats the same deterministic work: the first result
/// of a worker is its reference, and any later iteration that differs is reported as a
/// calculation error.
/// </summary>
public abstract class VerifiedStressTest : IStressTest
{
    public abstract string Name { get; }

    public Task RunAsync(StressTestContext context, CancellationToken token)
    {
        // The reference pass is neither checked nor counted; if it is itself wrong, every later
        // correct pass is reported as an error.
        var reference = RunIteration(context.WorkerIndex);
        // Cancellation is seen only between passes, so stopping waits for the current pass to
        // finish; a mismatch is reported but does not end the loop.
        while (!token.IsCancellationRequested)
        {
            var result = RunIteration(context.WorkerIndex);
            if (result != reference)
                context.ReportError($"Rechenfehler in {Name} (Thread {context.WorkerIndex + 1}): Prüfsumme {result:X16} statt {reference:X16}.");

            context.CompleteIteration();
        }

        // All work runs synchronously on the calling thread before this returns.
        return Task.CompletedTask;
    }

    /// <summary>One unit of work; the same seed must always give the same checksum.</summary>
    protected abstract ulong RunIteration(int seed);

    /// <summary>
    /// Comparing the raw bit pattern makes any difference in the last bit, or 0.0 against -0.0,
    /// count as a mismatch.
    /// </summary>
    protected static ulong Bits(double value) => (ulong)BitConverter.DoubleToInt64Bits(value);
}

public sealed class FloatingPointStressTest : VerifiedStressTest
{
    public override string Name => "Floating Point";

    protected override ulong RunIteration(int seed)
    {
        double sum = 0;
        for (int i = 1; i <= 200_000; i++)
        {
            // For seed 0, x runs from 0.0001 up to 20.
            double x = (i + seed) * 0.0001;
            sum += Math.Sin(x) * Math.Cos(x * 0.5) + Math.Sqrt(x) / (1.0 + x * x);
        }

        return Bits(sum);
    }
}

public sealed class IntegerStressTest : VerifiedStressTest
{
    public override string Name => "Integer";

    protected override ulong RunIteration(int seed)
    {
        // The xor with the seed gives each worker its own sequence; ulong arithmetic wraps
        // silently here and in the checksum.
        ulong state = 0x9E3779B97F4A7C15UL ^ (ulong)seed;
        ulong checksum = 0;
        for (int i = 0; i < 1_000_000; i++)
        {
            state ^= state << 13;
            state ^= state >> 7;
            state ^= state << 17;
            // i / 3 is integer division: i = 0, 1, 2 add 0, and i = 3 to 5 add 1.
            checksum = checksum * 31 + (state % 1_000_003) + (ulong)(i / 3);
        }

        return checksum;
    }
}

public sealed class MatrixStressTest : VerifiedStressTest
{
    private const int Size = 96;

    public override string Name => "Matrix";

    protected override ulong RunIteration(int seed)
    {
        var a = new double[Size, Size];
        var b = new double[Size, Size];
        for (int row = 0; row < Size; row++)
        {
            for (int column = 0; column < Size; column++)
            {
                // Entries of a lie between 0 and 16/17, those of b between 0 and 12/13.
                a[row, column] = ((row * 7 + column * 3 + seed) % 17) / 17.0;
                b[row, column] = ((row * 5 + column * 11 + seed) % 13) / 13.0;
            }
        }

        double trace = 0;
        for (int row = 0; row < Size; row++)
        {
            for (int column = 0; column < Size; column++)
            {
                double cell = 0;
                for (int k = 0; k < Size; k++)
                    cell += a[row, k] * b[k, column];

                // Off-diagonal cells get a small weight, so all 96 × 96 products of the
                // multiplication still affect the checksum.
                trace += cell * (row == column ? 1.0 : 0.001);
            }
        }

        return Bits(trace);
    }
}

public sealed class MemoryCacheStressTest : VerifiedStressTest
{
    /// <summary>
    /// 2^20 ulongs, 8 MiB; being a power of two lets the mask below wrap indices.
    /// </summary>
    private const int Words = 1 << 20;

    [ThreadStatic]
    private static ulong[]? _buffer;

    public override string Name => "Memory Cache";

    /// <summary>Fills 8 MB with a pattern, then reads it back along a stride that crosses cache lines.</summary>
    protected override ulong RunIteration(int seed)
    {
        var buffer = _buffer ??= new ulong[Words];
        for (int i = 0; i < Words; i++)
            buffer[i] = (ulong)i * 0x100000001B3UL + (ulong)seed;

        ulong checksum = 0;
        int index = 0;
        for (int i = 0; i < Words; i++)
        {
            // 4099 is odd and so coprime with 2^20, so the walk visits every index exactly once
            // per pass, starting at 4099, with each step jumping 32,792 bytes.
            index = (index + 4099) & (Words - 1);
            checksum += buffer[index] ^ (ulong)i;
        }

        return checksum;
    }
}

public sealed class MandelbrotStressTest : VerifiedStressTest
{
    public override string Name => "Mandelbrot";

    /// <summary>Escape iterations over a 160 × 90 grid, shifted a little per worker.</summary>
    protected override ulong RunIteration(int seed)
    {
        ulong total = 0;
        for (int py = 0; py < 90; py++)
        {
            for (int px = 0; px < 160; px++)
            {
                // cr spans -2.2 to 0.98 and ci -1.2 to about 1.17; n stops at 256 for points that
                // never escape.
                double cr = -2.2 + px * 3.2 / 160 + seed * 1e-6;
                double ci = -1.2 + py * 2.4 / 90;
                double zr = 0, zi = 0;
                int n = 0;
                while (n < 256 && zr * zr + zi * zi <= 4)
                {
                    double next = zr * zr - zi * zi + cr;
                    zi = 2 * zr * zi + ci;
                    zr = next;
                    n++;
                }

                // Multiplying by 3 makes the total depend on pixel order; overflow wraps.
                total = total * 3 + (ulong)n;
            }
        }

        return total;
    }
}

public sealed class MixedStressTest : VerifiedStressTest
{
    public override string Name => "Mixed";

    /// <summary>Floating-point, integer and memory work interleaved in one loop.</summary>
    protected override ulong RunIteration(int seed)
    {
        // Allocated anew each pass so it starts at zero; slot takes the low 16 bits, 0 to 65535,
        // so it is always in range.
        var table = new long[65536];
        long integer = seed + 1;
        double real = 0;
        for (int i = 0; i < 500_000; i++)
        {
            // Signed long arithmetic wraps, and >> 29 is an arithmetic shift that keeps the sign.
            integer = (integer * 6364136223846793005L + 1442695040888963407L) ^ (integer >> 29);
            int slot = (int)(integer & 0xFFFF);
            table[slot] += i;
            real += Math.Sqrt(slot + 1.0) * Math.Sin(i * 0.001);
        }

        ulong checksum = Bits(real);
        foreach (var value in table)
            checksum = checksum * 1099511628211UL ^ (ulong)value;

        return checksum;
    }
}
