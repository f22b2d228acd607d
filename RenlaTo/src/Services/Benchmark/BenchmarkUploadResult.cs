/*
 * Carries an upload's overall score, ranking link, identifier and completeness flag.
 */
namespace RenlaTo.Services.Benchmark;

public sealed record BenchmarkUploadResult(int OverallScore,string RankingUrl,string BenchmarkId,bool IsComplete);
