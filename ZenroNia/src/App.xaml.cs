/*
 * Routes the command-line arguments at startup to one of five paths: an elevated relaunch of the
 * uninstaller, a silent uninstall, the uninstall window, a silent machine-wide install, or the
 * main window. The silent paths call InstallerService directly and exit with code 0, or with code
 * 1 after writing the exception to a log in the temp folder. Arguments are matched
 * case-insensitively, as "--name=value" or "--name value".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using ZenroNia.Localization;
using ZenroNia.Models;
using ZenroNia.Services;

namespace ZenroNia;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Apps & features starts the uninstaller unelevated; a machine-wide install is removed by
        // an elevated copy of it, whose exit code this one passes on.
        if (HasFlag(e.Args, "--uninstall") && RunElevatedUninstall(e.Args) is { } exitCode)
        {
            Shutdown(exitCode);
            return;
        }

        // The elevation check has already run, so this path is reached only when the process is
        // privileged, the install is not machine-wide, or elevation was declined.
        if (HasFlag(e.Args, "--uninstall") && HasFlag(e.Args, "--silent"))
        {
            RunSilentUninstall(e.Args);
            return;
        }

        if (HasFlag(e.Args, "--uninstall"))
        {
            // Without --target, the folder of the running uninstaller is the install to remove.
            var target = GetArgumentValue(e.Args, "--target")
                ?? Path.GetDirectoryName(Environment.ProcessPath)
                ?? InstallerService.GetDefaultInstallPath();
            var language = GetArgumentValue(e.Args, "--lang")
                ?? InstallerService.GetInstalledLanguageCode(target);
            var uninstallWindow = new UninstallWindow(target, language);
            uninstallWindow.Show();
            return;
        }

        if (HasFlag(e.Args, "--silent"))
        {
            RunSilentInstall(e.Args);
            return;
        }

        var window = new MainWindow();
        window.Show();
    }

    private void RunSilentInstall(IReadOnlyList<string> args)
    {
        try
        {
            var target = GetArgumentValue(args, "--target")
                ?? InstallerService.GetDefaultMachineInstallPath();
            var language = InstallerTextCatalog.NormalizeLanguageCode(GetArgumentValue(args, "--lang"));
            // A silent install is always machine-wide with the terms accepted; the Start Menu
            // shortcut is on unless --no-start-menu is given, while desktop and quick launch
            // shortcuts are only added on request.
            var options = new InstallOptions(
                target,
                CreateDesktopShortcut: HasFlag(args, "--desktop"),
                CreateStartMenuShortcut: !HasFlag(args, "--no-start-menu"),
                CreateQuickLaunchShortcut: HasFlag(args, "--quick-launch"),
                LanguageCode: language,
                AcceptedLegalTerms: true,
                LegalVersion: "SWX-QSYS-LEGAL-2026-05-11",
                MachineWide: true);

            var service = new InstallerService();
            // A Progress with no handler drops every report, since nothing displays progress here.
            service.Install(options, new Progress<InstallProgress>());
            Shutdown(0);
        }
        catch (Exception ex)
        {
            // Each failure overwrites the previous log rather than appending to it.
            File.WriteAllText(
                Path.Combine(Path.GetTempPath(), "ZenroNia-Silent.log"),
                ex.ToString());
            Shutdown(1);
        }
    }

    private void RunSilentUninstall(IReadOnlyList<string> args)
    {
        try
        {
            var target = GetArgumentValue(args, "--target")
                ?? InstallerService.GetDefaultMachineInstallPath();
            var language = InstallerTextCatalog.NormalizeLanguageCode(
                GetArgumentValue(args, "--lang")
                ?? InstallerService.GetInstalledLanguageCode(target));

            var service = new InstallerService();
            service.Uninstall(target, new Progress<InstallProgress>(), language);
            Shutdown(0);
        }
        catch (Exception ex)
        {
            File.WriteAllText(
                Path.Combine(Path.GetTempPath(), "ZenroNia-SilentUninstall.log"),
                ex.ToString());
            Shutdown(1);
        }
    }

    /// <summary>
    /// Null when no elevation is needed or the user declined it; the uninstall then runs here.
    /// </summary>
    private static int? RunElevatedUninstall(IReadOnlyList<string> args)
    {
        // The defaults match the ones OnStartup uses later: the machine path for silent runs, and
        // otherwise the executable's folder, which can be null.
        var target = GetArgumentValue(args, "--target")
            ?? (HasFlag(args, "--silent") ? InstallerService.GetDefaultMachineInstallPath() : Path.GetDirectoryName(Environment.ProcessPath));
        if (Environment.IsPrivilegedProcess || target is null || !InstallerService.IsMachineWideInstall(target))
            return null;

        try
        {
            // The same arguments are passed on, so the elevated copy takes this branch again, gets
            // null because it is privileged, and performs the uninstall itself.
            using var elevated = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args) { UseShellExecute = true, Verb = "runas" });
            elevated?.WaitForExit();
            // When Process.Start returns no process object, this is reported as exit code 0.
            return elevated?.ExitCode ?? 0;
        }
        catch (Win32Exception)
        {
            // Declining the elevation prompt throws here, and the uninstall is then attempted
            // without elevation.
            return null;
        }
    }

    private static bool HasFlag(IReadOnlyList<string> args, string name) =>
        args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));

    private static string? GetArgumentValue(IReadOnlyList<string> args, string name)
    {
        var prefix = name + "=";
        foreach (var arg in args)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // For example, --target="C:\App" yields C:\App. The "=" form wins even when a
                // spaced form appears earlier.
                return arg[prefix.Length..].Trim('"');
            }
        }

        // The loop stops before the last argument, so a trailing name has no value. The next
        // argument is returned as it is, even if it is another flag.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
