/*
 * Tests GameLauncher: a dry run only logs the command line; a real start of the client copied from
 * the stubs folder is tracked, limited per account and in number, seen by a new instance, and
 * reported on exit; and options need R2Option unless in dry run. The real-start test learns the
 * exit through two events and checks what the started client wrote to its log.
 */
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher.Tests;

public class GameLauncherTests
{
    [Fact]
    public void DryRunLogsTheClientOfTheGameLanguage()
    {
        var dir = TestEnv.TempDir("client");
        File.WriteAllText(Path.Combine(dir, "r2client_ko.exe"), "fake");
        var game = new GameLauncher();

        // In dry run there is no process id, and nothing is tracked.
        var r = game.Start(1, dir, "ko", "hero01", "TICKET", null, dryRun: true, maxClients: 3);

        // The command line is the quoted executable, then login, ticket and language, run in the
        // client folder.
        Assert.Equal((true, null, $"\"{Path.Combine(dir, "r2client_ko.exe")}\" hero01 TICKET ko", dir),
            (r.DryRun, r.ProcessId, r.CommandLine, r.WorkingDirectory));
        Assert.Contains("[dry-run] Start: " + r.CommandLine, TestEnv.ReadLog());
        Assert.Empty(game.RunningAccountIds());
    }

    [Fact]
    public async Task RealStartIsTrackedUntilTheClientExits()
    {
        var dir = TestEnv.TempDir("client");
        // Walks up from the test output folder until a stubs/r2client.exe is found.
        var stub = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stub, "stubs", "r2client.exe"))) stub = Path.GetDirectoryName(stub)!;
        File.Copy(Path.Combine(stub, "stubs", "r2client.exe"), Path.Combine(dir, "r2client.exe"));
        // The started client inherits these variables; the test expects exit code 7 and a lifetime
        // of at least half a second.
        Environment.SetEnvironmentVariable("R2O_STUB_SECONDS", "1");
        Environment.SetEnvironmentVariable("R2O_STUB_EXIT", "7");
        var game = new GameLauncher();
        var exited = new TaskCompletionSource<(ClientExitInfo, long, int)>();
        ClientExitInfo? info = null;
        game.ClientExitRecorded += i => info = i;
        // This handler reads info, so it relies on ClientExitRecorded having fired first.
        game.ClientExited += (id, code) => exited.TrySetResult((info!, id, code));

        var r = game.Start(42, dir, "ru", "hero01", "TICKET", "route-1", dryRun: false, maxClients: 2);

        Assert.Equal([42L], game.RunningAccountIds());
        // The same account can't start twice, and a second account is refused while one client
        // runs under a limit of 1.
        Assert.Equal("client_already_running", Assert.Throws<LauncherException>(() => game.Start(42, dir, "ru", "a", "b", null, false, 2)).Code);
        Assert.Equal("max_clients", Assert.Throws<LauncherException>(() => game.Start(43, dir, "ru", "a", "b", null, false, 1)).Code);
        // A new instance restores the running client, so tracking outlives the GameLauncher that
        // started it.
        var restarted = new GameLauncher();
        restarted.RestoreTrackedClients();
        Assert.Equal([42L], restarted.RunningAccountIds());

        // Waits at most 10 seconds for the exit.
        var (exit, gameAccountId, exitCode) = await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((42L, 7), (gameAccountId, exitCode));
        Assert.Equal((42L, r.ProcessId, 7, Path.Combine(dir, "r2client.exe")), (exit.GameAccountId, (int?)exit.Pid, exit.ExitCode, exit.Exe));
        Assert.True(exit.Lifetime >= TimeSpan.FromSeconds(0.5), exit.Lifetime.ToString());
        Assert.Empty(game.RunningAccountIds());
        // The client logged its arguments, with the route passed as route=route-1.
        Assert.Equal("r2client stand-in: hero01 TICKET ru route=route-1", File.ReadAllText(Path.Combine(dir, "r2client.log")).Trim());
    }

    [Fact]
    public void OptionsNeedR2OptionUnlessDryRun()
    {
        var dir = TestEnv.TempDir("client");
        var game = new GameLauncher();

        // The empty folder has no R2Option, so a real open fails; dry run returns
        // OptionsResult(true, null, false) without it.
        Assert.Equal("options_not_found", Assert.Throws<LauncherException>(() => game.OpenOptions(dir, false)).Code);
        Assert.Equal(new OptionsResult(true, null, false), game.OpenOptions(dir, true));
    }
}
