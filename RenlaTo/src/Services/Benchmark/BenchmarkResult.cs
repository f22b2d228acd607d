/*
 * Bundles the scores and hardware descriptions of one benchmark run into an immutable record that
 * compares by value.
 */
using System.Collections.Generic;

namespace RenlaTo.Services.Benchmark;

/// <summary>
/// Metrics holds further named values typed as object, so readers must cast each value to use it.
/// </summary>
public sealed record BenchmarkResult(
    int CpuScore,int GpuScore,int RamScore,int StorageScore,int MainboardScore,int StabilityScore,int ThermalScore,
    int OverallScore,string CpuName,string GpuName,string SystemManufacturer,string SystemModel,string SystemKind,
    string MainboardName,string RamName,string StorageName,int RamMb,IReadOnlyDictionary<string,object> Metrics);
