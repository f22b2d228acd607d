// Stand-in for the ComputeSharp library (not served by NuGet here). Only the members the app calls;
// a "device" is this machine's CPU and each shader's Execute runs once per ThreadIds.X, in parallel.
using System.Runtime.InteropServices;

namespace ComputeSharp;

/// <summary>Implemented by every compute shader; Execute runs once per thread id.</summary>
public interface IComputeShader
{
    void Execute();
}

/// <summary>The id of the thread running the current Execute call.</summary>
public static class ThreadIds
{
    [ThreadStatic]
    private static int _x;

    public static int X
    {
        get => _x;
        internal set => _x = value;
    }
}

/// <summary>The HLSL intrinsics the shaders use.</summary>
public static class Hlsl
{
    public static float Sin(float value) => MathF.Sin(value);
    public static float Cos(float value) => MathF.Cos(value);
    public static float Sqrt(float value) => MathF.Sqrt(value);
    public static float Abs(float value) => MathF.Abs(value);
}

public static class DefaultThreadGroupSizes
{
    public const int X = 64;
}

[AttributeUsage(AttributeTargets.Struct)]
public sealed class GeneratedComputeShaderDescriptorAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Struct)]
public sealed class ThreadGroupSizeAttribute : Attribute
{
    public ThreadGroupSizeAttribute(int x)
    {
    }
}

/// <summary>A device that runs shaders on the CPU.</summary>
public sealed class GraphicsDevice : IDisposable
{
    private GraphicsDevice(string name) => Name = name;

    public string Name { get; }

    public static IEnumerable<GraphicsDevice> EnumerateDevices()
    {
        yield return new GraphicsDevice($"{RuntimeInformation.ProcessArchitecture} CPU ({Environment.ProcessorCount} Threads)");
    }

    public ReadWriteBuffer<T> AllocateReadWriteBuffer<T>(int length) where T : unmanaged => new(length);

    public void For<T>(int x, T shader) where T : struct, IComputeShader
    {
        Parallel.For(0, x, id =>
        {
            ThreadIds.X = id;
            shader.Execute();
        });
    }

    public void Dispose()
    {
    }
}

/// <summary>A buffer in the device's memory, here a managed array.</summary>
public sealed class ReadWriteBuffer<T> : IDisposable where T : unmanaged
{
    private readonly T[] _data;

    internal ReadWriteBuffer(int length) => _data = new T[length];

    public int Length => _data.Length;

    public T this[int index]
    {
        get => _data[index];
        set => _data[index] = value;
    }

    public void CopyTo(T[] destination, int sourceOffset, int destinationOffset, int count) =>
        Array.Copy(_data, sourceOffset, destination, destinationOffset, count);

    public void CopyFrom(T[] source, int sourceOffset, int destinationOffset, int count) =>
        Array.Copy(source, sourceOffset, _data, destinationOffset, count);

    public void Dispose()
    {
    }
}
