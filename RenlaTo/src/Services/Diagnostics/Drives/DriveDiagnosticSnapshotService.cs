using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using RenlaTo.Services.Diagnostics.Common;

namespace RenlaTo.Services.Diagnostics.Drives;

/// <summary>
/// A saved drive report and when it was saved.
/// </summary>
public sealed class DriveDiagnosticSnapshot
{
    public DateTime SavedAtUtc { get; init; }

    public DriveDiagnosticResult Result { get; init; } = new();
}

/// <summary>
/// Keeps the completed drive reports in drive-diagnostic-reports.json beside DiagnosticReportHub's
/// file. A drive's reports are the ones whose serial number and model match it, newest first.
/// </summary>
public sealed class DriveDiagnosticSnapshotService
{
    private const string FileName = "drive-diagnostic-reports.json";
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    /// <summary>
    /// Texts and colours derived from a status (StatusText, AccentBrush, ...) have neither a setter
    /// nor a constructor parameter; they are left out and worked out again when a report is shown.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                typeInfo =>
                {
                    foreach (var property in typeInfo.Properties.Where(property => property.Set is null && property.AssociatedParameter is null).ToList())
                    {
                        typeInfo.Properties.Remove(property);
                    }
                }
            }
        }
    };

    private readonly string? _storagePath;

    /// <summary>
    /// Without a path the file lies in the folder DiagnosticReportHub stores its reports in.
    /// </summary>
    public DriveDiagnosticSnapshotService(string? storagePath = null)
    {
        _storagePath = storagePath;
    }

    private string StoragePath => _storagePath
        ?? Path.Combine(Path.GetDirectoryName(DiagnosticReportHub.CreateSnapshot().StoragePath) ?? AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Saves a finished report; a cancelled run is not kept. Returns false when nothing was saved,
    /// also when the file can't be written (saving is a convenience and must not fail a test).
    /// </summary>
    public async Task<bool> SaveAsync(DriveDiagnosticResult result)
    {
        if (result.Status == DriveDiagnosticStatus.Abgebrochen)
        {
            return false;
        }

        await FileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var path = StoragePath;
            var reports = await ReadAllAsync(path).ConfigureAwait(false);
            reports.Add(new DriveDiagnosticSnapshot { SavedAtUtc = DateTime.UtcNow, Result = result });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Written to a temporary file first, so a crash mid-write can't truncate the store.
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(reports, JsonOptions)).ConfigureAwait(false);
            File.Move(path + ".tmp", path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            FileLock.Release();
        }
    }

    public Task<IReadOnlyList<DriveDiagnosticSnapshot>> LoadReportsForDriveAsync(DriveDeviceInfo drive) =>
        LoadReportsAsync(drive.SerialNumber, drive.Model);

    /// <summary>
    /// Completed reports of the drive with this serial number and model, newest first.
    /// </summary>
    public async Task<IReadOnlyList<DriveDiagnosticSnapshot>> LoadReportsAsync(string serialNumber, string model)
    {
        await FileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return (await ReadAllAsync(StoragePath).ConfigureAwait(false))
                .Where(report => report.Result.Status != DriveDiagnosticStatus.Abgebrochen
                                 && string.Equals(report.Result.SerialNumber.Trim(), serialNumber.Trim(), StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(report.Result.DriveName.Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(report => report.SavedAtUtc)
                .ToList();
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>
    /// A missing or unreadable file counts as no reports.
    /// </summary>
    private static async Task<List<DriveDiagnosticSnapshot>> ReadAllAsync(string path)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<List<DriveDiagnosticSnapshot>>(stream, JsonOptions).ConfigureAwait(false) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }
}
