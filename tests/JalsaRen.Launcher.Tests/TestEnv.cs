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

    /// <summary>A loopback port nothing listens on right now.</summary>
    internal static int FreePort()
    {
        using var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        return ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>The current log file, read while the logger holds it open.</summary>
    internal static string ReadLog()
    {
        using var s = new FileStream(JalsaRen.Launcher.Services.Log.CurrentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(s).ReadToEnd();
    }
}
