/*
 * Appends timestamped GPU fan control diagnostics to a log file under the user's local application
 * data folder, creating the folder if needed. Whitespace-only messages are dropped.
 */
namespace RenlaTo.Services.Diagnostics.Gpu;

internal static class GpuFanControlLogger
{
    private static readonly object SyncRoot = new();

    public static void Log(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaTo", "Logs");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "gpu-fan-control.log");
            var line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            // Serializes appends from threads within this process so lines do not interleave.
            lock (SyncRoot)
            {
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Diagnose-Logging darf niemals die Oberfläche blockieren.
        }
    }
}
