/*
 * Tests DiagnosticsRunner against FakeEnv, a machine described only by a list of existing paths
 * and a fixed API probe result. The tests check each report item's status and problem, and show
 * that an item is skipped when the check it depends on failed: files after folder, and server
 * after api. The progress callback must receive every item id in report order.
 */
using JalsaRen.Launcher.Services.Troubleshoot;

namespace JalsaRen.Launcher.Tests;

public class DiagnosticsTests
{
    /// <summary>A machine described by a set of existing paths; the network answers as told.</summary>
    private sealed class FakeEnv(string clientDir, ApiProbe api, string[] files, string lang = "ru") : IDiagEnvironment
    {
        /// <summary>
        /// The fake's members are fixed except three: FileExists looks in the path list, and the
        /// client folder exists only when that list is non-empty.
        /// </summary>
        public string ClientDir => clientDir;
        public string GameLanguage => lang;
        public string SystemX86Dir => "sys";
        public bool FileExists(string path) => files.Contains(path);
        public bool DirectoryExists(string path) => path == clientDir && files.Length > 0;
        /// <summary>
        /// 10L &lt;&lt; 30 is 10 GiB free.
        /// </summary>
        public long? FreeBytes(string path) => 10L << 30;
        public (bool ok, string? error) CanWrite(string directory) => (true, null);
        public Version? FileVersion(string path) => null;
        public string? WebView2Version() => "120.0";
        public bool IsAdmin => false;
        public bool SubstLetterAvailable(string clientDir) => true;
        public Task<ApiProbe> ProbeApiAsync(CancellationToken ct) => Task.FromResult(api);
        public Task<IReadOnlyList<MirrorProbeResult>> ProbeMirrorsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<MirrorProbeResult>>([]);
    }

    [Fact]
    public async Task MissingClientAndUnreachableApiAreReportedWithTheirProblems()
    {
        var progress = new List<string>();
        // No files and an unreachable API with problem "network".
        var report = await DiagnosticsRunner.RunAsync(
            new FakeEnv("client", new ApiProbe(false, "network", null), []), progress.Add, CancellationToken.None);

        var folder = report.Items.Single(i => i.Id == "folder");
        Assert.Equal(("fail", "client_not_found"), (folder.Status, folder.Problem));
        // The files check is skipped because the folder check failed.
        Assert.Equal("skip", report.Items.Single(i => i.Id == "files").Status);
        var api = report.Items.Single(i => i.Id == "api");
        Assert.Equal(("fail", "network"), (api.Status, api.Problem));
        Assert.Equal("skip", report.Items.Single(i => i.Id == "server").Status);
        // Progress received each item id in the same order as the report.
        Assert.Equal(report.Items.Select(i => i.Id), progress);
    }

    [Fact]
    public async Task ClientWithoutTheGameLanguagesExeWarnsAndChecksItsFiles()
    {
        var dir = "client";
        // r2client.exe and the key files, with '/' turned into the platform separator, but no
        // r2client_ko.exe.
        var files = new[] { Path.Combine(dir, "r2client.exe") }
            .Concat(DiagnosticsRunner.KeyFiles.Select(f => Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar))))
            .ToArray();
        // The API answers but reports its server problem as maintenance.
        var env = new FakeEnv(dir, new ApiProbe(true, null, "maintenance"), files, "ko");

        var report = await DiagnosticsRunner.RunAsync(env, null, CancellationToken.None);

        var folder = report.Items.Single(i => i.Id == "folder");
        // The client exists, so a missing language executable is a warning, and its facts name the
        // file expected.
        Assert.Equal(("warn", "client_lang_missing"), (folder.Status, folder.Problem));
        Assert.Equal("r2client_ko.exe", folder.Facts["exe"]);
        Assert.Equal("ok", report.Items.Single(i => i.Id == "files").Status);
        Assert.Equal("maintenance", report.Items.Single(i => i.Id == "server").Problem);
    }
}
