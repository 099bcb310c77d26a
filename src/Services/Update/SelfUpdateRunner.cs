using System.Diagnostics;
using System.Reflection;
using JalsaRen.Launcher.Bridge;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// The process side of the launcher's self-update: builds the <see cref="SelfUpdater"/> from the
/// settings, starts the new version after <see cref="SelfUpdater.Apply"/> and watches it until it
/// confirms itself (its first app.init); a version that does not start is rolled back and the old
/// one started again.
/// </summary>
public static class SelfUpdateRunner
{
    /// <summary>How long one start of the new version has to confirm itself.</summary>
    static readonly TimeSpan ConfirmTimeout = TimeSpan.FromMinutes(2);

    /// <summary>null when self-update is off in launcher.json or this is a dev build.</summary>
    public static SelfUpdater? Create(ConfigService config)
    {
        if (!config.Config.SelfUpdate)
        {
            Log.Info("Self-update: off in launcher.json");
            return null;
        }
        if (SelfUpdater.IsDevBuild(AppPaths.BaseDir))
        {
            Log.Info("Self-update: dev build — off");
            return null;
        }
        return new SelfUpdater(AppPaths.BaseDir, Path.Combine(AppPaths.DataDir, "self-update"),
            LauncherCore.AppVersion, UpdateTrust.LauncherManifestPublicKey) { Log = Log.Info };
    }

    /// <summary>
    /// Loads every assembly the process references, so nothing is read from the launcher's
    /// folder after its files have been swapped.
    /// </summary>
    public static void PreloadAssemblies()
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies();
        var seen = new HashSet<string>(loaded.Select(a => a.FullName!));
        var todo = new Stack<Assembly>(loaded);
        while (todo.TryPop(out var assembly))
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (!seen.Add(name.FullName)) continue;
                try { todo.Push(Assembly.Load(name)); }
                catch (Exception e) when (e is IOException or BadImageFormatException)
                {
                    Log.Warn($"Self-update: cannot preload {name.Name}: {e.Message}");
                }
            }
    }

    /// <summary>Starts <paramref name="exe"/> from its own folder; the handle only watches it.</summary>
    public static IWatchedProcess Start(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Log.Info($"Self-update: starting {exe} {string.Join(' ', psi.ArgumentList)}");
        return new WatchedProcess(Process.Start(psi)
            ?? throw new UpdateException("apply_failed", "Cannot start " + exe));
    }

    /// <summary>Retries <see cref="SelfUpdater.CleanupOld"/> in the background while files are still held.</summary>
    public static void ScheduleCleanup(SelfUpdater updater) => _ = Task.Run(async () =>
    {
        // The previous process usually lets go of its files within seconds of exiting.
        foreach (var delay in new[] { 5, 30, 120 })
        {
            await Task.Delay(TimeSpan.FromSeconds(delay));
            try
            {
                if (updater.CleanupOld() == 0) return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn("Self-update: cleanup failed: " + e.Message);
            }
        }
    });

    /// <summary>
    /// Starts the applied version with --after-update and waits for it to confirm itself. When
    /// it keeps failing, the update is rolled back (and marked bad) and the old version is
    /// started with --rolled-back.
    /// </summary>
    public static async Task RunNewVersionAsync(SelfUpdater updater, AppliedUpdate applied)
    {
        var outcome = await UpdateWatchdog.WatchAsync(
            () => Start(applied.ExePath, ["--after-update"]),
            async ct =>
            {
                while (!updater.IsConfirmed(applied.ToVersion)) await Task.Delay(500, ct);
            },
            () => updater.IsConfirmed(applied.ToVersion),
            ConfirmTimeout, SelfUpdater.MaxUnconfirmedStarts, Log.Info);
        Log.Info($"Self-update: {applied.ToVersion}: {outcome}");
        if (outcome != WatchdogOutcome.Failed) return;
        if (updater.Rollback("did_not_start") is null) return;
        Start(applied.ExePath, ["--rolled-back", applied.ToVersion]).Dispose();
    }

    sealed class WatchedProcess(Process process) : IWatchedProcess
    {
        public async Task<int> WaitForExitAsync(CancellationToken ct)
        {
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }

        public void Dispose() => process.Dispose();
    }
}
