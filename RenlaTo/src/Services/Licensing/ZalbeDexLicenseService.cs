/*
 * Classifies a user-entered Ultimate license key as session-only, invalid, locally active or
 * awaiting server activation. The key is normalized first and then tested in a fixed order, with
 * the first test that applies deciding the result. Each result is a completed task built
 * synchronously, with its message text taken from LocalizationManager.
 */
using System.Linq;
using RenlaTo.Models;
using RenlaTo.Services.Localization;

namespace RenlaTo.Services.Licensing;

public sealed class ZalbeDexLicenseService : ILicenseService
{
    public const string UltimateProductCode = "QUAULT";
    public const string ZalbeDexLicenseServer = "https://licensing.example";
    private const string UltimateSessionUnlockCode = "SESSION-UNLOCK-CODE-PLACEHOLDER";

    public string ProductCode => UltimateProductCode;
    public string LicenseServer => ZalbeDexLicenseServer;

    public Task<LicenseActivationResult> ActivateUltimateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var normalizedKey = NormalizeLicenseKey(licenseKey);

        // Checked before the empty test and ignoring case; this grants activation for the current
        // session only.
        if (string.Equals(normalizedKey, UltimateSessionUnlockCode, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(LicenseActivationResult.ActiveForSession(
                LocalizationManager.Text("License.SessionOwner"),
                DateTime.Now));
        }

        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            return Task.FromResult(LicenseActivationResult.Invalid(
                LocalizationManager.Text("License.EnterKey")));
        }

        // A key equal to the bare product code gets its own message instead of the too-short one.
        if (string.Equals(normalizedKey, UltimateProductCode, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(LicenseActivationResult.Invalid(
                LocalizationManager.Text("License.ProductCodeNotKey")));
        }

        // A full serial is 26 characters (six, plus four groups of four, plus four hyphens), so
        // this only rejects short input early.
        if (normalizedKey.Length < 12)
        {
            return Task.FromResult(LicenseActivationResult.Invalid(
                LocalizationManager.Text("License.KeyTooShort")));
        }

        if (IsLocalUltimateSerial(normalizedKey))
        {
            return Task.FromResult(LicenseActivationResult.Active(
                LocalizationManager.Text("License.LocalSerialOwner"),
                DateTime.Now));
        }

        // Any other long key is not rejected locally; it is reported as pending server activation.
        return Task.FromResult(LicenseActivationResult.Pending(
            LocalizationManager.Text("License.PendingServerActivation")));
    }

    private static string NormalizeLicenseKey(string licenseKey)
    {
        // Dash variants become '-' and all whitespace is removed, so " quault–ab12 ‑cd34‑ef56‑gh78
        // " becomes "QUAULT-AB12-CD34-EF56-GH78".
        return new string(licenseKey
            .Trim()
            .Select(character => character is '‐' or '‑' or '‒' or '–' or '—' or '−' ? '-' : char.ToUpperInvariant(character))
            .Where(character => !char.IsWhiteSpace(character))
            .ToArray());
    }

    private static bool IsLocalUltimateSerial(string licenseKey)
    {
        // Empty entries are dropped, so doubled hyphens still count as one separator.
        var parts = licenseKey.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 5
               && string.Equals(parts[0], UltimateProductCode, StringComparison.Ordinal)
               && parts.Skip(1).All(IsSerialGroup);
    }

    private static bool IsSerialGroup(string value)
    {
        // Only ASCII A–Z and 0–9 pass, so upper-case letters from other alphabets fail.
        return value.Length == 4 && value.All(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9');
    }
}
