/*
 * Defines two language choices, German and English.
 */
namespace ZenroNia.Localization;

public enum InstallerLanguage
{
    /// <summary>
    /// German has value 0, so a default-initialized value is German.
    /// </summary>
    German,
    English
}
