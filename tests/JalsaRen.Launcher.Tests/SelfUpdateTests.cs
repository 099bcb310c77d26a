/*
 * Exercises SelfUpdater's staged update lifecycle. A 1.1 package published into a folder is
 * prepared and found by a 1.0 updater, then applied. The outcome is then confirmed, rolled back
 * after repeated unconfirmed starts, or undone when applying fails. Two updater instances over the
 * same app and stage folders play the old and new process and share state only through those
 * folders.
 */
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Tests;

public class SelfUpdateTests
{
    /// <summary>An installed 1.0 (exe only) with 1.1 (new exe and a new ui file) published, staged and found.</summary>
    private static async Task<(SelfUpdater Old, StagedUpdate Staged, string App, string Stage)> StageAsync()
    {
        var (src, app, stage) = (TestEnv.TempDir("src"), TestEnv.TempDir("app"), TestEnv.TempDir("stage"));
        File.WriteAllText(Path.Combine(app, SelfUpdater.ExeName), "old exe");
        // The package replaces the existing exe and adds a ui file the app lacks, so Apply has to
        // handle both kinds.
        Publish.Write(src, "1.1", new() { [SelfUpdater.ExeName] = "new exe"u8.ToArray(), ["ui/index.html"] = "new ui"u8.ToArray() },
            product: SelfUpdater.Product);
        var old = new SelfUpdater(app, stage, "1.0", Publish.PublicKey);
        // PrepareAsync returns the staged package's version, here 1.1.
        Assert.Equal("1.1", (await old.PrepareAsync(new FolderUpdateSource(src), null, default))!.Version);
        return (old, old.FindReady()!, app, stage);
    }

    [Fact]
    public async Task AnAppliedVersionThatStartsTwiceUnconfirmedIsRolledBack()
    {
        var (old, staged, app, stage) = await StageAsync();
        var exe = Path.Combine(app, SelfUpdater.ExeName);

        var applied = old.Apply(staged);
        Assert.Equal(("1.0", "1.1", exe), (applied.FromVersion, applied.ToVersion, applied.ExePath));
        // Apply sets the previous exe aside under OldSuffix before the new one takes its name.
        Assert.Equal(("new exe", "old exe"), (File.ReadAllText(exe), File.ReadAllText(exe + SelfUpdater.OldSuffix)));
        // The pending journal splits replaced from added files. Rollback uses it to restore
        // replaced files from their set-aside copies and to delete added ones.
        var pending = old.LoadState().Pending!;
        Assert.Equal([SelfUpdater.ExeName], pending.Replaced);
        Assert.Equal(["ui/index.html"], pending.Added);

        var started = new SelfUpdater(app, stage, "1.1", Publish.PublicKey);
        // Each start of 1.1 without Confirm is counted. The first two give PendingConfirm and the
        // third gives Rollback.
        Assert.Equal(StartupDecision.PendingConfirm, started.OnStartup());
        Assert.Equal(StartupDecision.PendingConfirm, started.OnStartup());
        Assert.Equal(StartupDecision.Rollback, started.OnStartup());
        Assert.True(started.Rollback("did_not_start")!.Complete);
        Assert.Equal("old exe", File.ReadAllText(exe));
        Assert.False(File.Exists(Path.Combine(app, "ui", "index.html")));
        // After rollback, 1.1 is marked bad, so FindReady stops offering the staged package.
        Assert.True(old.IsBad("1.1"));
        Assert.Null(old.FindReady());
    }

    [Fact]
    public async Task ConfirmClearsTheJournalAndTheSetAsideFiles()
    {
        var (old, staged, app, stage) = await StageAsync();
        old.Apply(staged);

        var started = new SelfUpdater(app, stage, "1.1", Publish.PublicKey);
        // Confirm clears the journal, records 1.1 as confirmed and deletes the set-aside exe.
        Assert.True(started.Confirm());
        Assert.Null(started.LoadState().Pending);
        Assert.True(old.IsConfirmed("1.1"));
        Assert.False(File.Exists(Path.Combine(app, SelfUpdater.ExeName + SelfUpdater.OldSuffix)));
    }

    [Fact]
    public async Task AFailedApplyRestoresTheFilesAndClearsTheJournal()
    {
        var (old, staged, app, _) = await StageAsync();
        // Removing a staged file makes Apply throw apply_failed. The app folder must be left
        // holding only the original exe, with no journal.
        File.Delete(Path.Combine(staged.FilesDir, "ui", "index.html"));

        Assert.Equal("apply_failed", Assert.Throws<UpdateException>(() => old.Apply(staged)).Code);
        Assert.Equal([SelfUpdater.ExeName], Directory.GetFiles(app).Select(Path.GetFileName));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(app, SelfUpdater.ExeName)));
        Assert.Null(old.LoadState().Pending);
    }
}
