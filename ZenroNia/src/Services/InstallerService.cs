using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using ZenroNia.Localization;
using ZenroNia.Models;

namespace ZenroNia.Services;

/// <summary>
/// Installs the published RenlaTo files that the setup carries as an embedded zip, and removes them
/// again from the manifest written at install time. The manifest is install-info.json next to
/// RenlaTo.exe; RenlaTo itself reads its "language" and "installed_at" fields on first start.
/// Every failure is thrown with a localized message, which the windows show in their log.
/// </summary>
public sealed class InstallerService
{
    private const string ProductName = "RenlaTo";
    private const string Publisher = "Beispiel Software IT - Jan Beispiel";
    private const string ExecutableName = "RenlaTo.exe";
    private const string UninstallerName = "Uninstall.exe";
    private const string ShortcutName = "RenlaTo.lnk";
    private const string InfoFileName = "install-info.json";
    private const string PayloadResourceName = "ZenroNia.Payload.zip";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenlaTo";

    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private readonly Func<Stream?> _openPayload;

    public InstallerService()
        : this(() => typeof(InstallerService).Assembly.GetManifestResourceStream(PayloadResourceName))
    {
    }

    /// <summary>
    /// Takes the payload zip from the given source instead of the embedded resource (tests).
    /// </summary>
    internal InstallerService(Func<Stream?> openPayload)
    {
        _openPayload = openPayload;
    }

    /// <summary>
    /// Per-user default. RenlaTo keeps its database, licence and logs in %LOCALAPPDATA%\RenlaTo, so
    /// the program files go to %LOCALAPPDATA%\Programs\RenlaTo and never mix with that data.
    /// </summary>
    public static string GetDefaultInstallPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ProductName);

    public static string GetDefaultMachineInstallPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);

    /// <summary>
    /// The language chosen at install time, "de" or "en"; "de" whenever the file is missing or
    /// unreadable.
    /// </summary>
    public static string GetInstalledLanguageCode(string installPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(installPath, InfoFileName)));
            return InstallerTextCatalog.NormalizeLanguageCode(document.RootElement.GetProperty("language").GetString() ?? string.Empty);
        }
        catch
        {
            return "de";
        }
    }

    /// <summary>
    /// True when the manifest in the folder says the install is machine-wide (Program Files, HKLM,
    /// all-users Start menu), which only an elevated process can remove.
    /// </summary>
    public static bool IsMachineWideInstall(string installPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(installPath, InfoFileName)));
            return document.RootElement.GetProperty("machine_wide").GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    public static void StartInstalledApplication(string executablePath)
    {
        try
        {
            Process.Start(new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty
            })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The setup window is closing; a failed start leaves the program for the user to open.
        }
    }

    public string GetExecutablePath(string installPath) => Path.Combine(installPath, ExecutableName);

    public void Install(InstallOptions options, IProgress<InstallProgress> progress)
    {
        var language = InstallerTextCatalog.NormalizeLanguageCode(options.LanguageCode);
        string T(string key) => InstallerTextCatalog.Text(language, key);

        if (string.IsNullOrWhiteSpace(options.InstallPath))
            throw new InvalidOperationException(T("ErrorSelectInstallFolder"));
        if (!options.AcceptedLegalTerms)
            throw new InvalidOperationException(T("AcceptRequired"));

        var root = FullRoot(options.InstallPath);
        progress.Report(new InstallProgress(5, T("ProgressPrepareFolder")));
        Directory.CreateDirectory(root);

        progress.Report(new InstallProgress(10, T("ProgressExtract")));
        var files = ExtractPayload(root, language, progress);

        progress.Report(new InstallProgress(65, T("ProgressVerify")));
        var missing = files.Where(file => !File.Exists(Path.Combine(root, file))).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(InstallerTextCatalog.Format(language, "ErrorMissingFiles", string.Join(", ", missing)));
        var executablePath = GetExecutablePath(root);
        if (!File.Exists(executablePath))
            throw new InvalidOperationException(T("ErrorMissingExecutable"));

        // The setup is published as a single file, so a copy of it is the uninstaller; started with
        // --uninstall it opens the uninstall window for its own folder.
        progress.Report(new InstallProgress(72, T("ProgressPrepareUninstall")));
        var uninstallerPath = Path.Combine(root, UninstallerName);
        if (Environment.ProcessPath is { } setupPath
            && !string.Equals(Path.GetFullPath(setupPath), uninstallerPath, StringComparison.OrdinalIgnoreCase))
            File.Copy(setupPath, uninstallerPath, overwrite: true);
        files.Add(UninstallerName);

        progress.Report(new InstallProgress(80, T("ProgressWriteInfo")));
        var shortcuts = OperatingSystem.IsWindows() ? GetShortcutPaths(options) : [];
        var manifest = new InstallManifest(
            language,
            DateTimeOffset.UtcNow.ToString("O"),
            options.LegalVersion,
            options.MachineWide,
            files,
            shortcuts);
        File.WriteAllText(Path.Combine(root, InfoFileName), JsonSerializer.Serialize(manifest, ManifestJsonOptions));
        if (OperatingSystem.IsWindows())
            WriteUninstallEntry(root, executablePath, uninstallerPath, language, options.MachineWide);

        progress.Report(new InstallProgress(90, T("ProgressShortcuts")));
        if (OperatingSystem.IsWindows())
        {
            foreach (var shortcut in shortcuts)
                CreateShortcut(shortcut, executablePath, language);
        }

        progress.Report(new InstallProgress(100, T("ProgressSuccess")));
    }

    public void Uninstall(string installPath, IProgress<InstallProgress> progress, string languageCode)
    {
        var language = InstallerTextCatalog.NormalizeLanguageCode(languageCode);
        string T(string key) => InstallerTextCatalog.Text(language, key);

        if (string.IsNullOrWhiteSpace(installPath))
            throw new InvalidOperationException(T("ErrorUninstallPathMissing"));

        var root = FullRoot(installPath);
        progress.Report(new InstallProgress(5, T("ProgressPrepareUninstall")));
        if (!Directory.Exists(root))
        {
            if (OperatingSystem.IsWindows())
                RemoveLeftoverUninstallEntry(root);
            progress.Report(new InstallProgress(100, T("ProgressAlreadyRemoved")));
            return;
        }

        var infoPath = Path.Combine(root, InfoFileName);
        if (!File.Exists(infoPath))
            throw new InvalidOperationException(T("ErrorManifestMissing"));
        InstallManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(infoPath), ManifestJsonOptions);
        }
        catch (JsonException)
        {
            manifest = null;
        }

        // Only files inside the install folder are ever deleted; a manifest naming others is broken.
        var files = manifest?.Files?.Select(file => Path.GetFullPath(Path.Combine(root, file))).ToList();
        if (manifest?.Shortcuts is null || files is null || files.Any(file => !IsUnder(file, root)))
            throw new InvalidOperationException(T("ErrorManifestBroken"));

        progress.Report(new InstallProgress(15, T("ProgressStopProcesses")));
        StopProcessesUnder(root);

        progress.Report(new InstallProgress(35, T("ProgressRemoveShortcuts")));
        foreach (var shortcut in manifest.Shortcuts.Where(File.Exists))
            File.Delete(shortcut);

        progress.Report(new InstallProgress(50, T("ProgressRemoveRegistry")));
        if (OperatingSystem.IsWindows())
            OpenHive(manifest.MachineWide).DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);

        // The running uninstaller cannot delete itself; it is left for the final cleanup below.
        progress.Report(new InstallProgress(65, T("ProgressRemoveFiles")));
        var runningPath = Environment.ProcessPath is { } processPath ? Path.GetFullPath(processPath) : null;
        foreach (var file in files.Where(file => !string.Equals(file, runningPath, StringComparison.OrdinalIgnoreCase) && File.Exists(file)))
            File.Delete(file);
        File.Delete(infoPath);

        // Folders emptied by the removal go bottom-up; folders RenlaTo filled itself (Data) stay.
        foreach (var directory in files.Select(file => Path.GetDirectoryName(file)!).Distinct().OrderByDescending(directory => directory.Length))
        {
            for (var current = directory;
                 IsUnder(current, root) && Directory.Exists(current) && !Directory.EnumerateFileSystemEntries(current).Any();
                 current = Path.GetDirectoryName(current)!)
            {
                Directory.Delete(current);
            }
        }

        if (runningPath is not null && IsUnder(runningPath, root))
        {
            progress.Report(new InstallProgress(90, T("ProgressPrepareCleanup")));
            ScheduleFinalCleanup(runningPath, root);
        }
        else if (!Directory.EnumerateFileSystemEntries(root).Any())
        {
            Directory.Delete(root);
        }

        progress.Report(new InstallProgress(100, T("ProgressUninstallCompleted")));
    }

    private List<string> ExtractPayload(string root, string language, IProgress<InstallProgress> progress)
    {
        using var payload = _openPayload()
            ?? throw new InvalidOperationException(InstallerTextCatalog.Text(language, "ErrorPayloadMissing"));
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);

        // Every destination is checked before the first file is written, so a payload with a path
        // leaving the install folder writes nothing.
        var entries = archive.Entries
            .Where(entry => !string.IsNullOrEmpty(entry.Name))
            .Select(entry => (Entry: entry, Destination: Path.GetFullPath(Path.Combine(root, entry.FullName))))
            .ToList();
        if (entries.Any(item => !IsUnder(item.Destination, root)))
            throw new InvalidOperationException(InstallerTextCatalog.Text(language, "ErrorInvalidPayloadPath"));

        var files = new List<string>(entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            progress.Report(new InstallProgress(
                10 + 50 * (i + 1) / entries.Count,
                InstallerTextCatalog.Format(language, "ProgressFiles", i + 1, entries.Count)));
            Directory.CreateDirectory(Path.GetDirectoryName(entries[i].Destination)!);
            entries[i].Entry.ExtractToFile(entries[i].Destination, overwrite: true);
            files.Add(Path.GetRelativePath(root, entries[i].Destination));
        }

        return files;
    }

    private static string FullRoot(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool IsUnder(string path, string root)
    {
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ends RenlaTo, its sensor-helper children and the SensorHelper when they run from the install
    /// folder. This process is spared, since the uninstaller itself lives there.
    /// </summary>
    private static void StopProcessesUnder(string root)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId
                        || process.MainModule?.FileName is not { } fileName
                        || !IsUnder(fileName, root))
                    {
                        continue;
                    }

                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(10000);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
                {
                    // A process that exits meanwhile or denies access to its module is not ours to stop.
                }
            }
        }
    }

    /// <summary>
    /// Waits in a hidden PowerShell for this process to exit, then deletes the uninstaller and the
    /// install folder if nothing else is left in it.
    /// </summary>
    private static void ScheduleFinalCleanup(string executablePath, string root)
    {
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
        var command = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
            + $"Remove-Item -LiteralPath {Quote(executablePath)} -Force; "
            + $"Remove-Item -LiteralPath {Quote(root)} -ErrorAction SilentlyContinue";
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", command })
            startInfo.ArgumentList.Add(argument);
        Process.Start(startInfo)?.Dispose();
    }

    private static List<string> GetShortcutPaths(InstallOptions options)
    {
        var shortcuts = new List<string>();
        if (options.CreateDesktopShortcut)
        {
            shortcuts.Add(Path.Combine(Environment.GetFolderPath(options.MachineWide
                ? Environment.SpecialFolder.CommonDesktopDirectory
                : Environment.SpecialFolder.DesktopDirectory), ShortcutName));
        }

        if (options.CreateStartMenuShortcut)
        {
            shortcuts.Add(Path.Combine(Environment.GetFolderPath(options.MachineWide
                ? Environment.SpecialFolder.CommonPrograms
                : Environment.SpecialFolder.Programs), ShortcutName));
        }

        if (options.CreateQuickLaunchShortcut)
        {
            shortcuts.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", ShortcutName));
        }

        return shortcuts;
    }

    private static void CreateShortcut(string shortcutPath, string executablePath, string language)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException(InstallerTextCatalog.Text(language, "ErrorShortcutHost"));
        var shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException(InstallerTextCatalog.Text(language, "ErrorShortcutHost"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
            object? created = ((dynamic)shell).CreateShortcut(shortcutPath);
            if (created is null)
                throw new InvalidOperationException(InstallerTextCatalog.Text(language, "ErrorShortcutPrepare"));

            dynamic shortcut = created;
            shortcut.TargetPath = executablePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(executablePath);
            shortcut.IconLocation = executablePath + ",0";
            shortcut.Description = InstallerTextCatalog.Text(language, "WelcomeIntroTitle");
            shortcut.Save();
            Marshal.FinalReleaseComObject(created);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static RegistryKey OpenHive(bool machineWide) => machineWide ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>
    /// The "Apps &amp; features" entry: its uninstall command opens the uninstall window, the quiet
    /// one runs the silent uninstall.
    /// </summary>
    private static void WriteUninstallEntry(string root, string executablePath, string uninstallerPath, string language, bool machineWide)
    {
        using var key = OpenHive(machineWide).CreateSubKey(UninstallKeyPath);
        var uninstallCommand = $"\"{uninstallerPath}\" --uninstall --target \"{root}\" --lang {language}";
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", MainWindow.DisplayVersion);
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", root);
        key.SetValue("DisplayIcon", executablePath);
        key.SetValue("UninstallString", uninstallCommand);
        key.SetValue("QuietUninstallString", uninstallCommand + " --silent");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// With the folder already gone, an entry still pointing at it is removed from either hive.
    /// </summary>
    private static void RemoveLeftoverUninstallEntry(string root)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = hive.OpenSubKey(UninstallKeyPath);
            if (key?.GetValue("InstallLocation") is string location
                && string.Equals(FullRoot(location), root, StringComparison.OrdinalIgnoreCase))
            {
                hive.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            }
        }
    }

    /// <summary>
    /// Serialized in snake case: "language" and "installed_at" are the fields RenlaTo reads.
    /// </summary>
    private sealed record InstallManifest(
        string Language,
        string InstalledAt,
        string LegalVersion,
        bool MachineWide,
        List<string> Files,
        List<string> Shortcuts);
}
