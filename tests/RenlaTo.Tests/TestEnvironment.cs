using System.Runtime.CompilerServices;

// The app's static stores (report hub, storage) are shared by every test, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestEnvironment
{
    /// <summary>
    /// Keeps the app's per-user files (SQLite database) in a folder of this test run, and starts
    /// with no saved reports beside the test assembly.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), "renlato-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        var reports = Path.Combine(AppContext.BaseDirectory, "Data");
        if (Directory.Exists(reports))
            Directory.Delete(reports, recursive: true);
    }
}
