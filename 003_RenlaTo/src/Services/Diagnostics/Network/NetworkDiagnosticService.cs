using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace RenlaTo.Services.Diagnostics.Network;

/// <summary>
/// Lan is 0, the default. Virtuell and Unbekannt keep their German names.
/// </summary>
public enum NetworkAdapterKind
{
    Lan,
    Wlan,
    UsbLan,
    Vpn,
    Virtuell,
    Bluetooth,
    Unbekannt
}

public enum NetworkDiagnosticStatus
{
    Info,
    Bestanden,
    Warnung,
    Kritisch,
    NichtBewertbar,
    Abgebrochen
}

public enum NetworkTestMode
{
    Schnelltest,
    Standardtest,
    Intensivtest
}
