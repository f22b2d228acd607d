/*
 * Rejects anything that is not an absolute http or https URI, including null and relative strings,
 * with an ArgumentException. Otherwise it starts explorer.exe with the normalised AbsoluteUri, in
 * quotes, as its only argument.
 */
using System;
using System.Diagnostics;

namespace RenlaTo.Helpers;

/// <summary>Accepts only absolute HTTP/HTTPS addresses and hands them to Explorer to open.</summary>
public static class ExternalUriLauncher
{
    public static void Open(string uri)
    {
        if (
            !Uri.TryCreate(uri, UriKind.Absolute, out var target)
            || (
                target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps
            )
        )
        {
            throw new ArgumentException(
                "Only absolute HTTP or HTTPS addresses are supported.",
                nameof(uri)
            );
        }

        // Runs without shell execution and without a window; the returned Process is neither kept
        // nor awaited.
        Process.Start(
            new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{target.AbsoluteUri}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            }
        );
    }
}
