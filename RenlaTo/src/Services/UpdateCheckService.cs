using System.Net.Http;
using System.Net.Http.Json;

namespace RenlaTo.Services;

/// <summary>
/// Asks the update server (RENLATO_UPDATE_SERVER, else the vendor's host) whether a newer release
/// than the running version exists. The server compares the versions and answers with an
/// UpdateCheckResult in JSON.
/// </summary>
public static class UpdateCheckService
{
    private const string DefaultServer = "https://vendor.example";
    private const string UpdatePath = "/api/zalberio/update.php";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Null when the server cannot be reached or gives no readable answer; an unsuccessful result
    /// when it answers with an error status.
    /// </summary>
    public static async Task<UpdateCheckResult?> CheckForUpdatesAsync()
    {
        var url = $"{ServerSettings.BaseUrl("RENLATO_UPDATE_SERVER", DefaultServer)}{UpdatePath}?version={Uri.EscapeDataString(SupportDiagnosticService.VersionText)}";
        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult
                {
                    CurrentVersion = SupportDiagnosticService.VersionText,
                    Message = $"Der Update-Server hat die Anfrage abgelehnt (HTTP {(int)response.StatusCode})."
                };
            }

            var result = await response.Content.ReadFromJsonAsync<UpdateCheckResult>();
            if (result is null)
            {
                return null;
            }

            result.WasSuccessful = true;
            result.CurrentVersion = SupportDiagnosticService.VersionText;
            result.IsMandatory &= result.IsUpdateAvailable;
            return result;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public sealed class UpdateCheckResult
{
    public bool WasSuccessful { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public bool IsMandatory { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string? DownloadUrl { get; set; }
}
