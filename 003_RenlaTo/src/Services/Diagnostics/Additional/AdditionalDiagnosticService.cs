using System.Runtime.Versioning;
using System.Text.Json;

namespace RenlaTo.Services.Diagnostics.Additional;

public enum AdditionalDiagnosticArea
{
    Audio,
    Display,
    Usb,
    Cooling,
    Energy,
    WindowsIntegrity,
    ErrorCenter,
    Report
}

/// <summary>
/// Schnelltest is 0, the value an unset mode takes.
/// </summary>
public enum AdditionalTestMode
{
    Schnelltest,
    Standardtest,
    Intensivtest
}
