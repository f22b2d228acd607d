/*
 * Answers a public name check with availability, installation ownership and message text.
 */
namespace RenlaTo.Services.Benchmark;

public sealed record PublicNameAvailability(bool Available, bool OwnedByThisInstallation, string Message);
