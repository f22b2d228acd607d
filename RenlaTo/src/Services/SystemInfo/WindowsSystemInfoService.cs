using System.Runtime.InteropServices;
using Microsoft.Win32;
using RenlaTo.Models;

namespace RenlaTo.Services.SystemInfo;

/// <summary>
/// Machine name and a readable OS name such as "Windows 11 Pro 24H2"; outside Windows, or when the
/// registry cannot be read, the runtime's OS description.
/// </summary>
public sealed class WindowsSystemInfoService : ISystemInfoService
{
    public Task<SystemStatusSnapshot> GetSystemStatusAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new SystemStatusSnapshot
        {
            MachineName = Environment.MachineName,
            OperatingSystem = ReadWindowsName() ?? RuntimeInformation.OSDescription
        });
    }

    private static string? ReadWindowsName()
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key?.GetValue("ProductName") is not string productName || string.IsNullOrWhiteSpace(productName))
            {
                return null;
            }

            // Windows 11 still reports "Windows 10" as ProductName; its builds start at 22000.
            if (int.TryParse(key.GetValue("CurrentBuildNumber") as string, out var build) && build >= 22000)
            {
                productName = productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
            }

            return key.GetValue("DisplayVersion") is string displayVersion && !string.IsNullOrWhiteSpace(displayVersion)
                ? $"{productName} {displayVersion}"
                : productName;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
