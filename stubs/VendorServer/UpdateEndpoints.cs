// Stand-in for the vendor's update endpoint (GET /api/zalberio/update.php?version=...): compares
// the version the app sends with the releases it is given, a JSON array
// [{"version": "...", "downloadUrl": "...", "mandatory": false, "notes": "..."}] in the file named by
// VENDORSERVER_RELEASES (else releases.json beside the server), read on every request.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VendorServer;

internal static class UpdateEndpoints
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static void Map(VendorServerHost host)
    {
        host.Map("/api/zalberio/update.php", async context =>
        {
            var requested = context.Request.QueryString["version"] ?? string.Empty;
            if (VersionParts(requested).Length == 0)
            {
                context.Response.StatusCode = 400;
                return;
            }

            var newer = LoadReleases()
                .Where(release => Compare(release.Version, requested) > 0)
                .OrderByDescending(release => release.Version, Comparer<string>.Create(Compare))
                .ToList();
            // A skipped mandatory release makes the update mandatory, even if the latest one is not.
            var answer = newer.Count == 0
                ? new { isUpdateAvailable = false, isMandatory = false, title = "Kein Update", message = "Es ist keine neuere Version verfügbar.", latestVersion = requested, downloadUrl = (string?)null }
                : new { isUpdateAvailable = true, isMandatory = newer.Any(release => release.Mandatory), title = "Update verfügbar", message = newer[0].Notes ?? string.Empty, latestVersion = newer[0].Version, downloadUrl = newer[0].DownloadUrl };
            context.Response.ContentType = "application/json; charset=utf-8";
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, Web);
        });
    }

    private static List<Release> LoadReleases()
    {
        var path = Environment.GetEnvironmentVariable("VENDORSERVER_RELEASES") is { Length: > 0 } configured
            ? configured
            : Path.Combine(AppContext.BaseDirectory, "releases.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<List<Release>>(File.ReadAllText(path), Web) ?? []
            : [];
    }

    /// <summary>
    /// Versions like "2026 Build 1.1.58_2109" compare by their numbers in order, so 1.1.100 is
    /// newer than 1.1.58.
    /// </summary>
    private static int Compare(string left, string right)
    {
        var a = VersionParts(left);
        var b = VersionParts(right);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var difference = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (difference != 0)
            {
                return difference;
            }
        }

        return 0;
    }

    private static long[] VersionParts(string version) =>
        Regex.Matches(version, @"\d+").Select(match => long.TryParse(match.Value, out var part) ? part : long.MaxValue).ToArray();

    private sealed record Release(string Version, string? DownloadUrl, bool Mandatory, string? Notes);
}
