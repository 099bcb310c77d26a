/*
 * Checks moving a client folder with byte-level progress, installing the launcher next to a moved
 * client, and composing site page URLs. Each test works in fresh folders from TestEnv.
 */
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher.Tests;

public class InstallTests
{
    /// <summary>
    /// Records every reported value in order on the calling thread, so a test can assert on the
    /// report count and the last report.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];
        public void Report(T value) => Items.Add(value);
    }

    [Fact]
    public void MoveCarriesTheTreeAndReportsItsBytes()
    {
        var from = TestEnv.TempDir("from");
        Directory.CreateDirectory(Path.Combine(from, "data", "empty"));
        File.WriteAllText(Path.Combine(from, "r2client.exe"), "12345");
        File.WriteAllText(Path.Combine(from, "data", "a.pak"), "123");
        var to = Path.Combine(TestEnv.TempDir("to"), "Game");
        var progress = new Collect<ClientMover.Progress>();

        // Only file bytes count: 5 from r2client.exe plus 3 from a.pak gives 8, and the empty
        // folder adds nothing.
        Assert.Equal(8, ClientMover.Measure(from).Bytes);
        ClientMover.Move(from, to, progress, CancellationToken.None);

        Assert.False(Directory.Exists(from));
        Assert.Equal("123", File.ReadAllText(Path.Combine(to, "data", "a.pak")));
        // The empty subfolder must arrive too, so the move carries the whole tree and not just the
        // files.
        Assert.True(Directory.Exists(Path.Combine(to, "data", "empty")));
        Assert.True(GameLauncher.ClientExists(to));
        // There are two reports for the two files, and the final one pairs 8 with 8, matching the
        // measured total.
        Assert.Equal(2, progress.Items.Count);
        Assert.Equal(new ClientMover.Progress(8, 8), progress.Items[^1]);
    }

    [Fact]
    public void InstallCopiesTheLauncherAndMovesTheClientThoughShortcutsFail()
    {
        var source = TestEnv.TempDir("source");
        Directory.CreateDirectory(Path.Combine(source, "ui"));
        File.WriteAllText(Path.Combine(source, "ui", "index.html"), "<html>");
        File.WriteAllText(Path.Combine(source, "JalsaRen.Launcher.exe"), "exe");
        // The clientPath value "C" is expected to be rewritten to the relative "Game" once the
        // client is moved under the target.
        File.WriteAllText(Path.Combine(source, "launcher.json"), """{ "useMockApi": true, "clientPath": "C" }""");
        var client = TestEnv.TempDir("client");
        File.WriteAllText(Path.Combine(client, "r2client.exe"), "fake");
        // Not under the temp folder: that is a bad place to install to.
        var target = Path.Combine(AppContext.BaseDirectory, "install-" + Guid.NewGuid().ToString("N")[..8]);

        // No progress sink is passed. The result must still report the launcher copied and the
        // client moved, with an empty shortcut list.
        var r = SelfInstaller.Install(new SelfInstaller.Request
        {
            TargetDir = target, SourceDir = source, ExePath = Path.Combine(source, "JalsaRen.Launcher.exe"),
            MoveClientFrom = client, DesktopDir = TestEnv.TempDir("desktop"),
        }, null, CancellationToken.None);

        Assert.Equal((true, true), (r.LauncherCopied, r.ClientMoved));
        Assert.Empty(r.Shortcuts);
        Assert.True(File.Exists(Path.Combine(target, "JalsaRen.Launcher.exe")));
        Assert.True(File.Exists(Path.Combine(target, "ui", "index.html")));
        // Install leaves an r2o.installed marker file in the target folder.
        Assert.True(File.Exists(Path.Combine(target, "r2o.installed")));
        Assert.Contains("\"clientPath\": \"Game\"", File.ReadAllText(Path.Combine(target, "launcher.json")));
        Assert.True(GameLauncher.ClientExists(Path.Combine(target, "Game")));
        Assert.False(Directory.Exists(client));
        // The target lies outside the temp folder, so the test deletes it itself.
        Directory.Delete(target, recursive: true);
    }

    [Fact]
    public void SiteLinksComposeThePageUrl()
    {
        // The base URL's trailing slash is not doubled, so base, language and page join as
        // base/ko/topup.
        Assert.Equal("https://site.example/ko/topup", SiteLinks.Url("https://site.example/", "ko", "topup"));
    }
}
