/*
 * Defines the result states of a diagnostic run and the contract every stress test implements: a
 * name plus an asynchronous run that takes a context and a cancellation token.
 */
using System.Runtime.CompilerServices;

namespace RenlaTo.Services.Diagnostics.Common
{
    public enum DiagnosticResultStatus
    {
        Bestanden,
        Warnung,
        Kritisch,
        NichtVollstaendigBewertbar,
        Abgebrochen,
    }
}

namespace RenlaTo.Services.Diagnostics
{
    public interface IStressTest
    {
        string Name { get; }
        Task RunAsync(StressTestContext context, CancellationToken token);
    }
}
