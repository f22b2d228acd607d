/*
 * Immutable records carrying the chosen install settings and each reported progress step.
 */
namespace ZenroNia.Models;

/// <summary>
/// Omitted trailing arguments default to "de", accepted legal terms and a non-machine-wide install.
/// </summary>
public sealed record InstallOptions(
    string InstallPath,
    bool CreateDesktopShortcut,
    bool CreateStartMenuShortcut,
    bool CreateQuickLaunchShortcut,
    string LanguageCode = "de",
    bool AcceptedLegalTerms = true,
    string LegalVersion = "",
    bool MachineWide = false);

public sealed record InstallProgress(int Percent, string Message);
