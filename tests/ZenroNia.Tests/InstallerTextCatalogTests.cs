/*
 * Checks how the installer text catalog resolves languages and keys: only a bare "en" code, in any
 * letter case, picks English, any other code falls back to German, and an unknown key is returned
 * unchanged.
 */
using ZenroNia.Localization;

namespace ZenroNia.Tests;

public class InstallerTextCatalogTests
{
    [Fact]
    public void OnlyEnglishCodeSelectsEnglish()
    {
        Assert.Equal("en", InstallerTextCatalog.NormalizeLanguageCode("EN"));
        // A regional tag such as "en-US" is not cut to its base language, so it gets German.
        Assert.Equal("de", InstallerTextCatalog.NormalizeLanguageCode("en-US"));
        Assert.Equal("de", InstallerTextCatalog.Code(InstallerTextCatalog.Parse("fr")));
        Assert.Equal("Installieren", InstallerTextCatalog.Text("fr", "Install"));
        // Key lookup ignores case.
        Assert.Equal("Install", InstallerTextCatalog.Text(InstallerLanguage.English, "install"));
    }

    [Fact]
    public void UnknownKeyComesBackAndFormatFillsPlaceholders()
    {
        Assert.Equal("NoSuchKey", InstallerTextCatalog.Text("en", "NoSuchKey"));
        Assert.Equal("Installing files (3/12).", InstallerTextCatalog.Format("en", "ProgressFiles", 3, 12));
    }
}
