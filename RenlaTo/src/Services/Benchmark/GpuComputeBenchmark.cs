/*
 * Times a single DirectCompute device through ComputeSharp. The device is picked by a name-based
 * score, and one float buffer of ElementCount elements is allocated and reused by three shaders in
 * turn: a floating-point loop, a mixed arithmetic and indexed-read loop, and a read/write memory
 * pass. Each phase keeps dispatching until its time window ends, so it starts from whatever values
 * the previous phase left in the buffer. While it runs, a phase reports its running rate about
 * every half second into its own slice of the progress range, from 0.72 up to 0.96. Every
 * enumerated device is disposed when the run ends, whether it returns or throws.
 */
using ComputeSharp;
using System.Diagnostics;

namespace RenlaTo.Services.Benchmark;

internal static partial class GpuComputeBenchmark
{
    /// <summary>
    /// One shader thread runs per element, and the shaders take indices modulo this value so that
    /// their scattered reads stay inside the buffer.
    /// </summary>
    private const int ElementCount = 4194240;

    public static async Task<GpuMeasurement> RunAsync(IProgress<BenchmarkProgress> progress,
        CancellationToken token)
    {
        return await Task.Run(() =>
        {
            var devices = GraphicsDevice.EnumerateDevices().ToList();
            if (devices.Count == 0)
                throw new NotSupportedException("Keine DirectCompute-fähige Grafikkarte gefunden.");

            // OrderByDescending is stable, so devices with equal scores keep their enumeration
            // order.
            var device = devices.OrderByDescending(d => AdapterPreference(d.Name)).First();
            try
            {
                using var buffer = device.AllocateReadWriteBuffer<float>(ElementCount);
                var probe = new float[1];

                // This warm-up dispatch and its one-element readback run before any stopwatch
                // starts, so first-use cost falls outside the timed windows.
                device.For(ElementCount, new FloatingPointShader(buffer, iterations: 8));
                buffer.CopyTo(probe, 0, 0, 1);

                // The progress slices are 0.72–0.80, 0.80–0.88 and 0.88–0.96, with windows of 12,
                // 12 and 10 seconds.
                double fp32 = MeasureWindow(device, buffer, probe, token, 96, 12,
                    (p, value) => progress.Report(new BenchmarkProgress(
                        "Grafikkarte", "DirectCompute: FP32-Shaderdurchsatz", 0.72 + p * 0.08,
                        value, "GOp/s")));
                double mixed = MeasureWindow(device, buffer, probe, token, 32, 12,
                    (p, value) => progress.Report(new BenchmarkProgress(
                        "Grafikkarte", "DirectCompute: gemischte ALU- und Speicherlast", 0.80 + p * 0.08,
                        value, "GOp/s")), mixed: true);
                double memory = MeasureMemoryWindow(device, buffer, probe, token, 10,
                    (p, value) => progress.Report(new BenchmarkProgress(
                        "Grafikkarte", "DirectCompute: Grafikspeicher-Durchsatz", 0.88 + p * 0.08,
                        value, "GB/s")));

                return new GpuMeasurement(fp32, mixed, memory, device.Name);
            }
            finally
            {
                // The buffer's using scope ends with the try block, so the buffer is released
                // before its device is disposed here.
                foreach (var candidate in devices)
                    candidate.Dispose();
            }
        }, token);
    }

    /// <summary>
    /// Names are checked in order, so the first matching substring decides the score. For example,
    /// "NVIDIA GeForce RTX 4060 Laptop GPU" scores 500, not 350. Names matching nothing score 200,
    /// which ranks them above the integrated names listed here.
    /// </summary>
    private static int AdapterPreference(string name)
    {
        if (name.Contains("NVIDIA GeForce", StringComparison.OrdinalIgnoreCase)) return 500;
        if (name.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase)) return 450;
        if (name.Contains("Intel Arc", StringComparison.OrdinalIgnoreCase)) return 400;
        if (name.Contains("Laptop GPU", StringComparison.OrdinalIgnoreCase)) return 350;
        if (name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)) return 100;
        if (name.Contains("Intel(R)", StringComparison.OrdinalIgnoreCase)) return 90;
        if (name.Contains("WARP", StringComparison.OrdinalIgnoreCase)) return 0;
        return 200;
    }

    private static double MeasureWindow(GraphicsDevice device, ReadWriteBuffer<float> buffer,
        float[] probe, CancellationToken token, int iterations, int seconds,
        Action<double, double> report, bool mixed = false)
    {
        long dispatches = 0;
        var sw = Stopwatch.StartNew();
        var nextReport = TimeSpan.Zero;

        // The time is checked only before each dispatch, so the last dispatch can finish after the
        // window has ended.
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            token.ThrowIfCancellationRequested();
            if (mixed)
                device.For(ElementCount, new MixedShader(buffer, iterations));
            else
                device.For(ElementCount, new FloatingPointShader(buffer, iterations));
            dispatches++;

            // Because nextReport starts at zero, the first dispatch is reported at once.
            if (sw.Elapsed >= nextReport)
            {
                // The readback waits for queued dispatches, so the count reflects finished work.
                buffer.CopyTo(probe, 0, 0, 1);
                double elapsed = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
                // Each dispatch counts as ElementCount × iterations operations. For example, 100
                // dispatches at 96 iterations over 12 s give 100 × 4194240 × 96 / 12 / 1e9 ≈ 3.36
                // GOp/s.
                double gops = dispatches * (double)ElementCount * iterations / elapsed / 1e9;
                report(Math.Min(1.0, sw.Elapsed.TotalSeconds / seconds), gops);
                nextReport = sw.Elapsed + TimeSpan.FromMilliseconds(500);
            }
        }

        buffer.CopyTo(probe, 0, 0, 1);
        return dispatches * (double)ElementCount * iterations / sw.Elapsed.TotalSeconds / 1e9;
    }

    private static double MeasureMemoryWindow(GraphicsDevice device,
        ReadWriteBuffer<float> buffer, float[] probe, CancellationToken token, int seconds,
        Action<double, double> report)
    {
        long dispatches = 0;
        var sw = Stopwatch.StartNew();
        var nextReport = TimeSpan.Zero;

        while (sw.Elapsed.TotalSeconds < seconds)
        {
            token.ThrowIfCancellationRequested();
            device.For(ElementCount, new MemoryShader(buffer));
            dispatches++;

            if (sw.Elapsed >= nextReport)
            {
                buffer.CopyTo(probe, 0, 0, 1);
                double elapsed = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
                // Each dispatch counts as one 4-byte read and one 4-byte write per element. For
                // example, 1000 dispatches over 10 s give 1000 × 4194240 × 8 / 10 / 1e9 ≈ 3.36
                // GB/s.
                double gbps = dispatches * (double)ElementCount * sizeof(float) * 2.0 / elapsed / 1e9;
                report(Math.Min(1.0, sw.Elapsed.TotalSeconds / seconds), gbps);
                nextReport = sw.Elapsed + TimeSpan.FromMilliseconds(500);
            }
        }

        buffer.CopyTo(probe, 0, 0, 1);
        return dispatches * (double)ElementCount * sizeof(float) * 2.0 / sw.Elapsed.TotalSeconds / 1e9;
    }

    [GeneratedComputeShaderDescriptor]
    [ThreadGroupSize(DefaultThreadGroupSizes.X)]
    internal readonly partial struct FloatingPointShader : IComputeShader
    {
        private readonly ReadWriteBuffer<float> buffer;
        private readonly int iterations;

        public FloatingPointShader(ReadWriteBuffer<float> buffer, int iterations)
        {
            this.buffer = buffer;
            this.iterations = iterations;
        }

        public void Execute()
        {
            // The thread-dependent offset makes each element start from a different value.
            float value = buffer[ThreadIds.X] + ThreadIds.X * 0.000001f + 0.125f;

            for (int i = 0; i < iterations; i++)
                value = Hlsl.Sin(value) * Hlsl.Cos(value * 0.731f) + Hlsl.Sqrt(Hlsl.Abs(value) + 1.001f);

            buffer[ThreadIds.X] = value;
        }
    }

    [GeneratedComputeShaderDescriptor]
    [ThreadGroupSize(DefaultThreadGroupSizes.X)]
    internal readonly partial struct MemoryShader : IComputeShader
    {
        private readonly ReadWriteBuffer<float> buffer;

        public MemoryShader(ReadWriteBuffer<float> buffer)
        {
            this.buffer = buffer;
        }

        public void Execute()
        {
            int global = ThreadIds.X;
            // The partner index is a strided, wrapped position. For example, global 1 gives 17 +
            // 4093 = 4110. Since global is below ElementCount, global × 17 stays within int range.
            int other = (global * 17 + 4093) % ElementCount;
            buffer[global] = buffer[other] * 1.000001f + buffer[global] * 0.999999f;
        }
    }

    [GeneratedComputeShaderDescriptor]
    [ThreadGroupSize(DefaultThreadGroupSizes.X)]
    internal readonly partial struct MixedShader : IComputeShader
    {
        private readonly ReadWriteBuffer<float> buffer;
        private readonly int iterations;

        public MixedShader(ReadWriteBuffer<float> buffer, int iterations)
        {
            this.buffer = buffer;
            this.iterations = iterations;
        }

        public void Execute()
        {
            int global = ThreadIds.X;
            int other = (global * 17 + 4093) % ElementCount;
            float value = buffer[global] + buffer[other] * 0.125f;

            for (int i = 0; i < iterations; i++)
                value = Hlsl.Sin(value) * 0.71f + Hlsl.Sqrt(Hlsl.Abs(value) + 1.01f)
                    + buffer[(other + i * 31) % ElementCount] * 0.0001f;

            // The result is written back, so each thread's loop has an effect that is kept in the
            // buffer.
            buffer[global] = value;
        }
    }
}
