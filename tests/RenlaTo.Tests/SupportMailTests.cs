/*
 * Checks that SupportMailService.SendReportAsync reports problems in its result instead of
 * throwing. With the SMTP host and support address unset, it counts as unconfigured and sends
 * nothing. With them pointing at a closed loopback port, it counts as configured but not sent. All
 * settings come from environment variables, which the second test clears again in finally.
 */
using System.Net;
using System.Net.Sockets;
using RenlaTo.Services;

namespace RenlaTo.Tests;

public class SupportMailTests
{
    [Fact]
    public async Task UnconfiguredMailSendsNothing()
    {
        Environment.SetEnvironmentVariable("RENLATO_SMTP_HOST", null);
        Environment.SetEnvironmentVariable("RENLATO_SUPPORT_MAIL", null);

        var result = await new SupportMailService().SendReportAsync(Path.GetTempFileName(), "QYS-TEST-TEST-TEST", "kunde@example.org", true);

        Assert.False(result.WasSent);
        Assert.False(result.IsConfigured);
        Assert.NotEmpty(result.Message);
    }

    [Fact]
    public async Task UnreachableServerIsReportedNotThrown()
    {
        // Takes a free port and stops the listener at once, so a connection to that port is
        // refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("RENLATO_SMTP_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("RENLATO_SMTP_PORT", port.ToString());
        Environment.SetEnvironmentVariable("RENLATO_SUPPORT_MAIL", "support@localhost");
        try
        {
            var result = await new SupportMailService().SendReportAsync(Path.GetTempFileName(), "QYS-TEST-TEST-TEST", "", false);

            // The connection failure must show up as configured but not sent, not as an exception.
            Assert.True(result is { WasSent: false, IsConfigured: true });
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENLATO_SMTP_HOST", null);
            Environment.SetEnvironmentVariable("RENLATO_SMTP_PORT", null);
            Environment.SetEnvironmentVariable("RENLATO_SUPPORT_MAIL", null);
        }
    }
}
