/*
 * Immutable outcome of a license check, created only through its static factories because the
 * constructor is private. The failure cases share the Foundation edition, an empty owner and no
 * date. Both success cases carry Ultimate with a localized message.
 */
using RenlaTo.Services.Localization;

namespace RenlaTo.Models;

/// <summary>
/// Ergebnis einer Lizenzprüfung.
/// </summary>
public sealed class LicenseActivationResult
{
    private LicenseActivationResult(
        LicenseStatus status,
        LicenseEdition edition,
        string message,
        string owner,
        DateTime? activatedAt,
        bool isSessionOnly)
    {
        Status = status;
        Edition = edition;
        Message = message;
        Owner = owner;
        ActivatedAt = activatedAt;
        IsSessionOnly = isSessionOnly;
    }

    public LicenseStatus Status { get; }
    public LicenseEdition Edition { get; }
    public string Message { get; }
    public string Owner { get; }
    public DateTime? ActivatedAt { get; }
    public bool IsSessionOnly { get; }
    /// <summary>
    /// True for both Active and ActiveForSession results; IsSessionOnly is what tells a stored
    /// activation from a session-only one.
    /// </summary>
    public bool IsActive => Status == LicenseStatus.Active && Edition == LicenseEdition.Ultimate;

    public static LicenseActivationResult Invalid(string message) =>
        new(LicenseStatus.Invalid, LicenseEdition.Foundation, message, string.Empty, null, false);

    public static LicenseActivationResult Pending(string message) =>
        new(LicenseStatus.PendingServerValidation, LicenseEdition.Foundation, message, string.Empty, null, false);

    /// <summary>
    /// Unlike the failure factories, the message is fetched here from the localization lookup
    /// instead of being passed in by the caller.
    /// </summary>
    public static LicenseActivationResult Active(string owner, DateTime activatedAt) =>
        new(LicenseStatus.Active, LicenseEdition.Ultimate, LocalizationManager.Text("License.Activated"), owner, activatedAt, false);

    /// <summary>
    /// Entwickler-Status: Ultimate nur für diese Sitzung freischalten.
    /// </summary>
    public static LicenseActivationResult ActiveForSession(string owner, DateTime activatedAt) =>
        new(LicenseStatus.Active, LicenseEdition.Ultimate, LocalizationManager.Text("License.SessionActivated"), owner, activatedAt, true);

    /// <summary>
    /// Like Invalid and Pending, it keeps the Foundation edition, so IsActive is false.
    /// </summary>
    public static LicenseActivationResult ServerUnavailable(string message) =>
        new(LicenseStatus.ServerUnavailable, LicenseEdition.Foundation, message, string.Empty, null, false);
}
