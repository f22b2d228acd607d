namespace RenlaTo.Services.Diagnostics;

/// <summary>
/// Handed by StressTestManager to each running IStressTest.
/// </summary>
public sealed class StressTestContext
{
}
