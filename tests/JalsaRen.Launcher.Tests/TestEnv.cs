using System.Runtime.CompilerServices;

// The tests share one data folder (settings.json, session.bin) and the exe's launcher.json.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalsaRen.Launcher.Tests;

/// <summary>Points AppPaths.DataDir at a temp folder before any test runs, and makes temp folders.</summary>
internal static class TestEnv
{
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("R2O_DATA_DIR", TempDir("data"));

    internal static string TempDir(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "r2o-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
