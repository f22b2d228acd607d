/*
 * Immutable progress snapshot: stage, detail text, completion fraction, and an optional live value
 * with its unit.
 */
namespace RenlaTo.Services.Benchmark;

public sealed record BenchmarkProgress(string Stage, string Detail, double Fraction, double? LiveValue = null, string Unit = "");
