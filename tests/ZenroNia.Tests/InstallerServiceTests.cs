/*
 * Exercises InstallerService install and uninstall inside a per-test folder under _root, which
 * Dispose removes. WithPayload builds an in-memory zip whose entries contain their own names. It
 * hands the service a factory that returns a fresh stream over that zip, while the parameterless
 * constructor has no payload. Recorder keeps every InstallProgress in order, so Last() can check
 * the final percent and the localized message from InstallerTextCatalog. The tests show that
 * rejected input leaves no program files behind, and that uninstall deletes only what
 * install-info.json lists.
 */
using System.IO.Compression;
using System.Text.Json;
using ZenroNia.Localization;
using ZenroNia.Models;
using ZenroNia.Services;

namespace ZenroNia.Tests;

public sealed class InstallerServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the GUID gives each test its own folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zenronia-" + Guid.NewGuid().ToString("N"));
    private readonly Recorder _progress = new();

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void InstallThenUninstall_WritesInfoAndRemovesOnlyProgramFiles()
    {
        var target = Path.Combine(_root, "app");
        var service = WithPayload("RenlaTo.exe", "RenlaTo.SensorHelper.dll", "Data/hardware-identity-catalog.json");

        // The language is passed as "EN" and must be stored in lowercase as "en" in
        // install-info.json.
        service.Install(new InstallOptions(target, false, true, false, "EN", true, "legal-1"), _progress);

        Assert.True(File.Exists(Path.Combine(target, "RenlaTo.SensorHelper.dll")));
        Assert.True(File.Exists(Path.Combine(target, "Uninstall.exe")));
        using (var info = JsonDocument.Parse(File.ReadAllText(Path.Combine(target, "install-info.json"))))
        {
            Assert.Equal("en", info.RootElement.GetProperty("language").GetString());
            // installed_at must be a string that parses as a DateTimeOffset.
            Assert.True(DateTimeOffset.TryParse(info.RootElement.GetProperty("installed_at").GetString(), out _));
        }
        Assert.Equal("en", InstallerService.GetInstalledLanguageCode(target));
        Assert.Equal((100, InstallerTextCatalog.Text("en", "ProgressSuccess")), Last());

        // RenlaTo's own data in Data\ is not in the manifest and stays.
        File.WriteAllText(Path.Combine(target, "Data", "report.json"), "{}");
        // Uninstall reports in the language passed to it, here German, whatever language was
        // installed.
        service.Uninstall(target, _progress, "de");

        // report.json is not listed in the manifest, so it survives. Uninstall.exe and
        // install-info.json are removed, which leaves the Data folder as the only entry in the
        // target.
        Assert.Equal(["report.json"], Directory.GetFiles(Path.Combine(target, "Data")).Select(Path.GetFileName));
        Assert.Single(Directory.GetFileSystemEntries(target));
        Assert.Equal((100, InstallerTextCatalog.Text("de", "ProgressUninstallCompleted")), Last());
    }

    [Fact]
    public void Install_WithoutEmbeddedPayload_ReportsPayloadMissing()
    {
        // With no payload at all, the error text must be the German one, since Options() sets no
        // language.
        var error = Assert.Throws<InvalidOperationException>(() => new InstallerService().Install(Options(), _progress));
        Assert.Equal(InstallerTextCatalog.Text("de", "ErrorPayloadMissing"), error.Message);
    }

    [Fact]
    public void Install_PayloadPathOutsideFolder_WritesNothing()
    {
        // The "../escaped.txt" entry would resolve outside the target. The whole install is
        // rejected and even the valid RenlaTo.exe is not written, so entry paths are checked
        // before extraction starts.
        var error = Assert.Throws<InvalidOperationException>(
            () => WithPayload("RenlaTo.exe", "../escaped.txt").Install(Options(), _progress));

        Assert.Equal(InstallerTextCatalog.Text("de", "ErrorInvalidPayloadPath"), error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "app")));
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
    }

    [Fact]
    public void Install_PayloadWithoutExecutable_Fails()
    {
        // A payload without RenlaTo.exe must be rejected with the missing-executable error.
        var error = Assert.Throws<InvalidOperationException>(
            () => WithPayload("RenlaTo.SensorHelper.dll").Install(Options(), _progress));
        Assert.Equal(InstallerTextCatalog.Text("de", "ErrorMissingExecutable"), error.Message);
    }

    [Fact]
    public void Install_RequiresFolderAndAcceptedTerms()
    {
        var service = WithPayload("RenlaTo.exe");
        Assert.Equal(InstallerTextCatalog.Text("en", "ErrorSelectInstallFolder"),
            Assert.Throws<InvalidOperationException>(() => service.Install(Options() with { InstallPath = " ", LanguageCode = "en" }, _progress)).Message);
        Assert.Equal(InstallerTextCatalog.Text("de", "AcceptRequired"),
            Assert.Throws<InvalidOperationException>(() => service.Install(Options() with { AcceptedLegalTerms = false }, _progress)).Message);
        // Neither rejected install may create anything, not even _root.
        Assert.False(Directory.Exists(_root));
    }

    [Fact]
    public void Uninstall_MissingFolder_ReportsAlreadyRemoved()
    {
        // A folder that no longer exists is not an error: progress ends at 100 % with the
        // already-removed text. An empty path, however, throws.
        new InstallerService().Uninstall(Path.Combine(_root, "gone"), _progress, "en");
        Assert.Equal((100, InstallerTextCatalog.Text("en", "ProgressAlreadyRemoved")), Last());
        Assert.Equal(InstallerTextCatalog.Text("en", "ErrorUninstallPathMissing"),
            Assert.Throws<InvalidOperationException>(() => new InstallerService().Uninstall("", _progress, "en")).Message);
    }

    [Fact]
    public void Uninstall_WithoutManifest_DeletesNothing()
    {
        Directory.CreateDirectory(_root);
        // Without install-info.json there is no list of files to delete, so the program file must
        // stay.
        File.WriteAllText(Path.Combine(_root, "RenlaTo.exe"), "x");

        var error = Assert.Throws<InvalidOperationException>(() => new InstallerService().Uninstall(_root, _progress, "de"));

        Assert.Equal(InstallerTextCatalog.Text("de", "ErrorManifestMissing"), error.Message);
        Assert.True(File.Exists(Path.Combine(_root, "RenlaTo.exe")));
    }

    /// <summary>
    /// Both unparsable JSON and a manifest listing a path outside the folder give
    /// ErrorManifestBroken. In both cases the outside file is left untouched.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"language":"de","files":["../outside.txt"],"shortcuts":[]}""")]
    public void Uninstall_BrokenManifest_DeletesNothing(string manifest)
    {
        Directory.CreateDirectory(Path.Combine(_root, "app"));
        File.WriteAllText(Path.Combine(_root, "outside.txt"), "x");
        File.WriteAllText(Path.Combine(_root, "app", "install-info.json"), manifest);

        var error = Assert.Throws<InvalidOperationException>(() => new InstallerService().Uninstall(Path.Combine(_root, "app"), _progress, "en"));

        Assert.Equal(InstallerTextCatalog.Text("en", "ErrorManifestBroken"), error.Message);
        Assert.True(File.Exists(Path.Combine(_root, "outside.txt")));
    }

    [Fact]
    public void InstalledLanguage_FallsBackToGerman()
    {
        // A missing folder and an unsupported code such as "fr" both fall back to "de".
        Assert.Equal("de", InstallerService.GetInstalledLanguageCode(_root));
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, "install-info.json"), """{"language":"fr"}""");
        Assert.Equal("de", InstallerService.GetInstalledLanguageCode(_root));
    }

    private InstallOptions Options() => new(Path.Combine(_root, "app"), false, false, false);

    private (int, string) Last() => (_progress.Items[^1].Percent, _progress.Items[^1].Message);

    /// <summary>
    /// Each entry's content is its own name. leaveOpen keeps the MemoryStream usable after the
    /// archive is disposed and has written its central directory. ToArray gives every factory call
    /// a new stream that starts at position 0.
    /// </summary>
    private static InstallerService WithPayload(params string[] entries)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write(entry);
            }
        }

        return new InstallerService(() => new MemoryStream(zip.ToArray()));
    }

    /// <summary>
    /// Report appends synchronously in call order, unlike Progress&lt;T&gt;, which passes each
    /// value through a SynchronizationContext or the thread pool.
    /// </summary>
    private sealed class Recorder : IProgress<InstallProgress>
    {
        public List<InstallProgress> Items { get; } = [];

        public void Report(InstallProgress value) => Items.Add(value);
    }
}
