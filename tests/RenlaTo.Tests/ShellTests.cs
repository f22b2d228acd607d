/*
 * Guards the app's resource texts and its licence gate. Src is found by walking up from the test
 * output folder until a RenlaTo/src folder appears. The German and English string dictionaries are
 * then loaded from XAML and checked against every key the C# and XAML sources use. A second test
 * walks AppSettings through several licence states and checks IsUltimateUnlocked together with its
 * change notification.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenlaTo.Models;

namespace RenlaTo.Tests;

public class ShellTests
{
    private static readonly string Src = FindSource();

    private static string FindSource()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // If no ancestor folder contains RenlaTo/src, dir eventually becomes null and this loop
        // throws a NullReferenceException.
        while (!Directory.Exists(Path.Combine(dir!.FullName, "RenlaTo", "src")))
        {
            dir = dir.Parent;
        }

        return Path.Combine(dir.FullName, "RenlaTo", "src");
    }

    private static Dictionary<string, string> Texts(string language)
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // For each root element, its x:Key attribute becomes the dictionary key and its text
        // becomes the value. A key that appears twice in one file makes ToDictionary throw.
        return XDocument.Load(Path.Combine(Src, "Resources", $"Strings.{language}.xaml")).Root!.Elements()
            .ToDictionary(element => (string)element.Attribute(x + "Key")!, element => element.Value);
    }

    /// <summary>
    /// Returns the first capture group of every match in every file under Src that fits
    /// searchPattern, with duplicates kept.
    /// </summary>
    private static IEnumerable<string> Matches(string pattern, string searchPattern) =>
        Directory.EnumerateFiles(Src, searchPattern, SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), pattern).Select(match => match.Groups[1].Value));

    [Fact]
    public void EveryTextKeyOfCodeAndXamlIsInBothDictionariesWithTheSamePlaceholders()
    {
        var german = Texts("de");
        var english = Texts("en");
        // Both languages must define exactly the same set of keys.
        Assert.Equal(german.Keys.Order(), english.Keys.Order());

        // Keys are the C# literals handed to Text/Format/T/SetResourceReference, every other
        // "Area.Name" literal of a known area (navigation, language and metric keys), and dotted
        // DynamicResource keys in XAML.
        var areas = german.Keys.Select(key => key[..key.IndexOf('.')]).ToHashSet();
        // This pulls keys from three sources. The first is dotted literals passed to calls named
        // Text, Format, T or SetResourceReference. The second is any other dotted literal whose
        // prefix is a known area. The third is dotted DynamicResource keys in XAML.
        var used = Matches("(?:Text|Format|T|SetResourceReference)\\([^\"\\n]*\"([A-Z][A-Za-z]+\\.[A-Z][A-Za-z]+)\"", "*.cs")
            .Concat(Matches("\"([A-Z][A-Za-z]+\\.[A-Z][A-Za-z]+)\"", "*.cs").Where(key => areas.Contains(key[..key.IndexOf('.')])))
            .Concat(Matches(@"\{DynamicResource\s+(\w+\.[\w.]+)\s*\}", "*.xaml"))
            .Distinct();
        Assert.Empty(used.Where(key => !german.ContainsKey(key)).Order());

        // A format argument only one language uses would throw in LocalizationManager.Format.
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{(\d+)").Select(m => m.Groups[1].Value).Order());
        // Placeholders takes the digit after each '{' and sorts them, so "{1} / {0}" gives "0,1".
        // Each key must give the same string in both languages.
        Assert.DoesNotContain(german.Keys, key => Placeholders(german[key]) != Placeholders(english[key]));
    }

    [Fact]
    public void UltimateNavigationUnlocksOnlyForAnActiveUltimateLicenceOrTheSessionOverride()
    {
        // The Ultimate edition alone does not unlock anything while the licence status is still
        // pending server validation.
        var settings = new AppSettings { LicenseEdition = LicenseEdition.Ultimate, LicenseStatus = LicenseStatus.PendingServerValidation };
        var raised = new List<string?>();
        settings.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        Assert.False(settings.IsUltimateUnlocked);

        // MainViewModel rebuilds the navigation on this notification.
        settings.LicenseStatus = LicenseStatus.Active;
        Assert.True(settings.IsUltimateUnlocked);
        Assert.Contains(nameof(AppSettings.IsUltimateUnlocked), raised);

        // Switching to Foundation locks again even though the status is Active. The session
        // override then unlocks regardless of the edition.
        settings.LicenseEdition = LicenseEdition.Foundation;
        Assert.False(settings.IsUltimateUnlocked);
        settings.IsUltimateSessionOverride = true;
        Assert.True(settings.IsUltimateUnlocked);
    }
}
