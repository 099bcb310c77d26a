/*
 * Covers troubleshooting services: classifying client exits with facts drawn from the client log,
 * planning and zipping a support report that leaves out session.bin, and refusing an installer
 * download redirected off the allow-list.
 */
using System.IO.Compression;
using System.Net;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Troubleshoot;

namespace JalsaRen.Launcher.Tests;

public class TroubleshootTests
{
    [Fact]
    public void ClientExitsAreClassifiedWithTheirFacts()
    {
        var dir = TestEnv.TempDir("client");
        var log = Path.Combine(dir, "env", "R2Client.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // The last "Succeeded to load" entry, etc/etc.rfs, is what the classifier reports as the
        // loaded fact.
        File.WriteAllText(log, "12:00:01 Current Directory: Y:\\\n12:00:03 Succeeded to load gui/gui.rfs\n12:00:03 Succeeded to load etc/etc.rfs\n12:00:04 Init\n");
        File.WriteAllText(Path.Combine(dir, "r2client.exe"), "");
        // This local helper fixes the runtime at 3 seconds and the folder and log, so only the
        // exit code and exe name vary.
        ClientProblem? Classify(int code, string exe) =>
            ClientExitClassifier.Classify(new ClientExit(code, TimeSpan.FromSeconds(3), exe), dir, log);

        // The cast is unchecked because 0xC0000135 exceeds int.MaxValue. The fact gives it back as
        // the hex string "0xC0000135".
        var dll = Classify(unchecked((int)0xC0000135), "r2client.exe")!;
        Assert.Equal("client_dll_missing", dll.Code);
        Assert.Equal(("0xC0000135", "etc/etc.rfs"), (dll.Facts["exitCode"], dll.Facts["loaded"]));
        // r2client_ko.exe is absent from the folder, so a nonzero exit becomes client_removed,
        // while exit 0 below yields no problem.
        Assert.Equal("client_removed", Classify(1, "r2client_ko.exe")?.Code);
        Assert.Equal("client_crashed", Classify(unchecked((int)0xC0000005), "r2client.exe")?.Code);
        Assert.Null(Classify(0, "r2client_ko.exe"));
    }

    [Fact]
    public void SupportReportZipHoldsSystemTextAndLauncherLogsButNoSession()
    {
        var logs = TestEnv.TempDir("logs");
        File.WriteAllText(Path.Combine(logs, "launcher-20260101-120000-1.log"), "started");
        File.WriteAllText(Path.Combine(logs, "session.bin"), "secret");

        // Plan takes the log folder, client folder and system text, and Create zips the planned
        // items into the reports folder.
        var items = SupportReport.Plan(logs, TestEnv.TempDir("client"), "launcher: 1.0\n", null);
        using var zip = ZipFile.OpenRead(SupportReport.Create(items, TestEnv.TempDir("reports"), DateTime.Now));

        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("system.txt", names);
        Assert.Contains("launcher/launcher-20260101-120000-1.log", names);
        // session.bin sits in the log folder, yet no entry name may contain "session".
        Assert.DoesNotContain(names, n => n.Contains("session", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Answers every request in-process with a redirect to a host off the allow-list.</summary>
    private sealed class RedirectHandler : HttpMessageHandler
    {
        /// <summary>
        /// Every requested URI is recorded, so the test can show the redirect target was never
        /// fetched.
        /// </summary>
        public readonly List<Uri> Asked = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!);
            var response = new HttpResponseMessage(HttpStatusCode.Found);
            // The .invalid domain is reserved and never resolves, so the host cannot be on the
            // allow-list.
            response.Headers.Location = new Uri("https://downloads.example.invalid/dxwebsetup.exe");
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task InstallerDownloadRefusesARedirectOffTheAllowList()
    {
        var handler = new RedirectHandler();
        // The handler is injected so that no real network traffic happens.
        using var http = MsInstallers.CreateHttpClient(handler);

        var ex = await Assert.ThrowsAsync<LauncherException>(() => MsInstallers.DownloadAsync(
            http, MsInstallers.Find("directx")!, TestEnv.TempDir("tools"), null, CancellationToken.None));

        Assert.Equal("installer_untrusted", ex.Code);
        // A single request proves the client stopped at the redirect instead of following it.
        Assert.Single(handler.Asked);
    }
}
