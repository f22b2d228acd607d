/*
 * Supplies one support ID per process. Lazy runs LoadOrCreate on the first request only, and later
 * calls reuse the result. The ID is read from support-id.txt under local application data, or
 * generated and written there when the file is missing or malformed. If any file access throws, a
 * fresh unsaved ID is returned instead and kept for the rest of the process.
 */
namespace RenlaTo.Services;

public static class SupportIdentityService
{
    private static readonly Lazy<string> CurrentId = new(LoadOrCreate);
    public static string GetSupportId() => CurrentId.Value;
    private static string LoadOrCreate()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenlaTo");

        var path = Path.Combine(folder, "support-id.txt");

        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A stored ID is accepted only with the "QYS-" prefix and a length of 18: four
                // prefix characters, twelve hex digits and two dashes. Anything else is replaced.
                if (existing.StartsWith("QYS-", StringComparison.Ordinal) &&
                    existing.Length == 18)
                {
                    return existing;
                }
            }

            Directory.CreateDirectory(folder);

            // Takes the first 12 uppercase hex characters of a new GUID's bytes and groups them
            // 4-4-4 after the prefix. The fallback below uses the same format but skips the file.
            var value = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..12];
            var formatted = $"QYS-{value[..4]}-{value[4..8]}-{value[8..]}";
            File.WriteAllText(path, formatted);
            return formatted;
        }
        catch
        {
            var fallback = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..12];
            return $"QYS-{fallback[..4]}-{fallback[4..8]}-{fallback[8..]}";
        }
    }
}
