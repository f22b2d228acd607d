/*
 * Lets the same executable run as a sensor helper. When the command line contains the helper
 * argument, RunAsync reads a hardware snapshot on a thread-pool thread and writes it to standard
 * output as JSON. CreateArguments returns that same argument for launching such a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenlaTo.Models;
using RenlaTo.Services.Localization;

namespace RenlaTo.Services.Monitoring
{
    internal static class LibreHardwareMonitorAccess
    {
        public static object SyncRoot { get; } = new();
    }

    internal static class SensorHelperHost
    {
        private const string HelperArgument = "--zalberio-sensor-helper";

        public static bool IsHelperRequest(IReadOnlyList<string> args)
        {
            // The argument may appear at any position and matches in any letter case.
            return args.Any(arg => arg.Equals(HelperArgument, StringComparison.OrdinalIgnoreCase));
        }

        public static async Task RunAsync(CancellationToken cancellationToken = default)
        {
            var readings = await Task.Run(
                WindowsSensorMonitoringService.ReadHardwareProviderSnapshot,
                cancellationToken);

            var json = JsonSerializer.Serialize(readings);
            await Console.Out.WriteAsync(json.AsMemory(), cancellationToken);
        }

        public static string CreateArguments()
        {
            return HelperArgument;
        }
    }
}
