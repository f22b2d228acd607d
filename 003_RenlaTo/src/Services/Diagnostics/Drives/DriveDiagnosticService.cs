using System.Buffers;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RenlaTo.Services.Diagnostics.Drives;

public enum DriveTestMode
{
    Schnelltest,
    Standardtest,
    Intensivtest
}

public enum DriveDiagnosticStatus
{
    Info,
    Bestanden,
    Warnung,
    Kritisch,
    NichtBewertbar,
    Abgebrochen
}

/// <summary>
/// Pending is 0, so newly allocated block status arrays start out as Pending.
/// </summary>
public enum SurfaceScanBlockStatus
{
    Pending,
    Scanning,
    Good,
    Slow,
    Regenerated,
    ReadError,
    Skipped,
    Cancelled
}
