namespace RenlaTo.Services.Monitoring;

/// <summary>
/// Prepared boundary for tray and service workers.
/// </summary>
public static class BackgroundMonitoringRoadmap
{
    /// <summary>
    /// These are plain string constants describing planned boundaries; they hold no settings.
    /// </summary>
    public const string WindowsService = "Prepared boundary for a future Windows Service or background worker.";
    public const string TrayApplication = "Prepared boundary for a future tray companion app and minimize-to-tray behavior.";
}
