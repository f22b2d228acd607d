namespace RenlaTo.Views;

/// <summary>
/// Fixed texts the views show; the settings page binds ProductStatus under "Settings.ProductLabel".
/// </summary>
public static class ApplicationConstants
{
    /// <summary>
    /// Product name and the version text the support report carries.
    /// </summary>
    public const string ProductStatus = "RenlaTo 2026 Build 1.1.58_2109";
}
