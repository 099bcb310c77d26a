using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// Install mode (methods install.*). The launcher is sitting in a
/// throwaway place — should we put it, and the game client, somewhere
/// sensible, make shortcuts and restart from there? Owns the single
/// long-running flow (<see cref="SelfInstaller"/> off the UI thread) and
/// its progress events.
/// </summary>
public sealed class InstallController
{
    private readonly LauncherCore _core;
    private BridgeHost? _bridge;
    private bool _busy;
    private bool _dismissedThisSession;

    public InstallController(LauncherCore core) => _core = core;

    /// <summary>Dry-run: no shortcuts and no restart.</summary>
    private bool DryRun => _core.Config.Config.DryRunGameLaunch;

    /// <summary>Where shortcuts go: the real Desktop/Programs, or a
    /// self-test dir; in dry-run none at all.</summary>
    public string? SelfTestShortcutDir { get; set; }

    public void Register(BridgeHost bridge, IWindowHost window, CancellationToken lifetime)
    {
        _bridge = bridge;
        // Run off the UI thread, since Status may measure client folders; lifetime cancels it at
        // shutdown.
        bridge.RegisterAsync("install.status", async (_) =>
            await Task.Run(Status, lifetime));
        bridge.Register("install.pickFolder", (args) =>
        {
            var current = Str(args, "current");
            // A non-empty folder not already named JalsaRen gets a
            // JalsaRen subfolder.
            var folder = window.PickFolder(Str(args, "title"),
                current != null && Directory.Exists(current) ? current : null);
            // A cancelled picker returns null; otherwise the reply has the same shape as
            // install.check.
            if (folder == null) return null;
            var normalized = InstallLocation.Normalize(folder);
            var target = !Path.GetFileName(normalized).Equals("JalsaRen", StringComparison.OrdinalIgnoreCase)
                     && Directory.Exists(normalized) && Directory.EnumerateFileSystemEntries(normalized).Any()
                ? Path.Combine(normalized, "JalsaRen")
                : normalized;
            return Check(target);
        });
        bridge.Register("install.check", (args) =>
            Check(Str(args, "dir")));
        bridge.RegisterAsync("install.run", async (args) =>
            await RunAsync(args, lifetime));
        // Keep where it already is (e.g. a sensible portable copy): skip
        // the move, still make the shortcuts, and never ask again.
        bridge.Register("install.keepHere", (_) =>
        {
            var (desktop, programs) = ShortcutDirs();
            var links = SelfInstaller.KeepHere(
                AppPaths.BaseDir.TrimEnd('\\'), ExePath(),
                _core.Config.Language, LauncherCore.AppVersion, desktop, programs);
            Log.Info($"Install: kept in {AppPaths.BaseDir} (marker + {links.Count} shortcut(s))");
            return new { shortcuts = links.Count };
        });
        // Not now: hide the offer for this session; at a good place also
        // stop asking there.
        bridge.Register("install.dismiss", (_) =>
        {
            _dismissedThisSession = true;
            var location = Location();
            // Only a good place remembers the choice; a bad place keeps
            // asking on every start.
            if (!InstallLocation.IsBadPlace(location))
            {
                _core.Config.UpdateUser(u =>
                    u.InstallOfferDismissedFor = AppPaths.BaseDir.TrimEnd('\\'));
            }
            Log.Info($"Install offer dismissed ({location})");
            return null;
        });
        // Standalone: move the client now. "decline": remember not to
        // offer it for that folder again.
        bridge.RegisterAsync("install.moveClient", async (args) =>
            await MoveClientAsync(args, lifetime));
    }

    /// <summary>
    /// ProcessPath can be null; the fallback assumes the launcher's own exe name in BaseDir.
    /// </summary>
    private static string ExePath() => Environment.ProcessPath
        ?? Path.Combine(AppPaths.BaseDir, "JalsaRen.Launcher.exe");

    private static LaunchLocation Location() => InstallLocation.Classify(
        AppPaths.BaseDir, KnownFolders.Current(),
        File.Exists(Path.Combine(AppPaths.BaseDir, "r2o.installed")),
        SelfUpdater.IsDevBuild(AppPaths.BaseDir));

    /// <summary>Desktop and Start-menu Programs directories — the real
    /// ones, or a self-test dir; in dry-run none.</summary>
    private (string? Desktop, string? Programs) ShortcutDirs()
    {
        // The self-test dir wins over dry-run, so self-tests still get shortcuts.
        if (SelfTestShortcutDir != null)
            return (Path.Combine(SelfTestShortcutDir, "Desktop"), Path.Combine(SelfTestShortcutDir, "Programs"));
        if (DryRun) return (null, null); // never touch the real Desktop
        return (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs));
    }

    /// <summary>Where we are and what would happen.</summary>
    private object Status()
    {
        var folders = KnownFolders.Current();
        // Trimmed like the value stored by install.dismiss, so the dismissed-for comparison
        // ignores a trailing backslash.
        var launcherDir = AppPaths.BaseDir.TrimEnd('\\');
        var location = Location();
        var clientDir = _core.Config.ClientPath;
        var clientExists = GameLauncher.ClientExists(clientDir);
        // No game at the remembered client folder and that folder is at a
        // bad place: forget it.
        if (location == LaunchLocation.Dev && !clientExists
            && _core.Config.User.ClientPath is { Length: > 0 } staleDir
            && Path.IsPathFullyQualified(staleDir)
            && InstallLocation.IsBadPlace(InstallLocation.ClassifyPath(staleDir, folders)))
        {
            Log.Info($"Install: forgetting the old client folder {staleDir} (no game there, bad place)");
            _core.Config.UpdateUser(u => u.ClientPath = null);
            // Re-read so the rest of Status sees the path as it is after the reset.
            clientDir = _core.Config.ClientPath;
            clientExists = GameLauncher.ClientExists(clientDir);
        }
        // A client that exists is remembered for later searches.
        if (clientExists) RememberClient(clientDir);

        // Dev and Installed get no recommendation, so free is reported as -1.
        var recommended = location is LaunchLocation.Dev or LaunchLocation.Installed
            ? null
            : InstallLocation.RecommendedDir(folders, SelfInstaller.CanWrite);
        var mode = "none";
        object? existing = null;
        string? previous = null;
        if (location is not (LaunchLocation.Dev or LaunchLocation.Installed))
        {
            mode = _dismissedThisSession
                   || (!InstallLocation.IsBadPlace(location)
                        // Declined for exactly this good place: stays
                        // quiet. A bad place asks on every start.
                        && string.Equals(_core.Config.User.InstallOfferDismissedFor,
                            launcherDir, StringComparison.OrdinalIgnoreCase))
                ? "none" : "install";
            // An install found at the folder we already run from is not reported as a previous
            // one.
            previous = SelfInstaller.FindInstalled(recommended);
            if (previous != null
                && previous.Equals(InstallLocation.Normalize(launcherDir),
                    StringComparison.OrdinalIgnoreCase))
                previous = null;
            // A client inside the launcher folder or at a bad place would
            // move along with the install.
            var clientMovesAlong = clientExists
                              && !InstallLocation.IsShellRoot(clientDir, folders)
                              && (InstallLocation.IsUnder(clientDir, launcherDir)
                                  || InstallLocation.IsBadPlace(InstallLocation.ClassifyPath(
                                         clientDir, folders)));
            existing = new
            {
                clientPath = clientDir,
                found = clientExists,
                separate = clientMovesAlong,
                // A client in a temp folder that may get swept away.
                hostile = clientExists
                           && InstallLocation.ClassifyPath(clientDir, folders)
                               is LaunchLocation.ZipTemp or LaunchLocation.Temp,
                // Only measured when the client would move along.
                size = clientMovesAlong ? ClientMover.Measure(clientDir).Bytes : 0L,
            };
        }
        else if (location == LaunchLocation.Dev)
        {
            // Dev: a client at a bad place? Offer to move it.
            var target = InstallTargetGameDir();
            if (clientExists && !InstallLocation.IsUnder(clientDir, launcherDir)
                // Only a client at a bad place; one elsewhere stays as it is.
                && InstallLocation.IsBadPlace(InstallLocation.ClassifyPath(clientDir, folders))
                // a shell folder root is never moved
                && !InstallLocation.IsShellRoot(clientDir, folders)
                && !Declined(clientDir))
            {
                mode = "moveClient";
                existing = new
                {
                    from = clientDir,
                    separate = true, isClient = true, hostile = false,
                    size = ClientMover.Measure(clientDir).Bytes,
                    target,
                };
            }
            else if (!clientExists)
            {
                // No client at the remembered path: offer to move the first
                // candidate folder that holds one.
                var hit = InstallLocation.ClientCandidates(
                        clientDir, _core.Config.User.KnownClientDirs, folders,
                        SafeListDirs)
                    .FirstOrDefault(c => GameLauncher.ClientExists(c)
                        && !Declined(c) && !InstallLocation.IsShellRoot(c, folders)
                        && !InstallLocation.IsUnder(target, c));
                if (hit != null)
                {
                    mode = "moveClient";
                    existing = new
                    {
                        from = hit,
                        separate = true, isClient = true, hostile = false,
                        size = ClientMover.Measure(hit).Bytes,
                        target,
                    };
                }
            }
        }

        Log.Info($"Install status: location={location} mode={mode} base={launcherDir} " +
                 $"client={clientDir} found={clientExists}");
        return new
        {
            mode,
            location = LocationName(location),
            launcherDir,
            recommended,
            previousInstall = previous,
            existing,
            clientSize = 6L * 1024 * 1024 * 1024,
            free = recommended == null ? -1L : SelfInstaller.FreeBytes(recommended),
            createShortcuts = SelfTestShortcutDir != null || !DryRun,
            dryRun = DryRun,
        };
    }

    /// <summary>Where the client should live: clientPath from the config
    /// file (default "client"), environment variables expanded, relative
    /// paths under the launcher folder.</summary>
    private static string InstallTargetGameDir()
    {
        var target = "client";
        try
        {
            // Comments and trailing commas are accepted. A missing file, unreadable JSON or a
            // non-string or empty clientPath all keep "client".
            using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.ConfigFile),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.TryGetProperty("clientPath", out var c)
                && c.ValueKind == JsonValueKind.String
                && c.GetString() is { Length: > 0 } cs)
                target = cs;
        }
        catch (Exception) { /* default "client" */ }
        // Expanded before the rooted test, so "%LOCALAPPDATA%\x" becomes absolute while "client"
        // becomes BaseDir\client.
        target = Environment.ExpandEnvironmentVariables(target);
        return InstallLocation.Normalize(Path.IsPathRooted(target)
            ? target : Path.Combine(AppPaths.BaseDir, target));
    }

    /// <summary>Validates a chosen target and probes that it is
    /// writable.</summary>
    private object Check(string? dir)
    {
        var folders = KnownFolders.Current();
        var code = InstallLocation.ValidateTarget(dir, AppPaths.BaseDir, folders);
        string? normalized = null;
        if (code == null)
        {
            normalized = InstallLocation.Normalize(dir!);
            // A null code means the path passed validation; only then is it normalized and probed
            // for writing.
            if (!SelfInstaller.CanWrite(normalized)) code = "install_no_access";
        }
        // An invalid dir is echoed as given, with free = -1.
        return new { dir = normalized ?? dir, code, free = normalized == null ? -1L : SelfInstaller.FreeBytes(normalized) };
    }

    private async Task<object?> RunAsync(JsonElement args, CancellationToken ct)
    {
        if (_busy) throw new LauncherException("busy", "Install already in progress");
        // Not while client files are being checked or downloaded, and not
        // while the game runs out of them.
        if (_core.ClientUpdateBusy)
            throw new LauncherException("update_busy", "Client files are being checked or downloaded");
        if (_core.Game.RunningAccountIds().Length != 0)
            throw new LauncherException("install_client_busy", "The game is running — close it first");
        var dir = Str(args, "dir");
        // Only a JSON true counts; "true" as a string or 1 leaves the client in place.
        var moveClient = args.ValueKind == JsonValueKind.Object
                         && args.TryGetProperty("moveClient", out var mc)
                         && mc.ValueKind == JsonValueKind.True;
        // The remembered client path.
        var clientDir = _core.Config.ClientPath;
        // Set only after every precondition passed, so a rejected call leaves it untouched.
        // finally clears it on success, failure and cancellation.
        _busy = true;
        try
        {
            var (desktop, programs) = ShortcutDirs();
            var request = new SelfInstaller.Request
            {
                TargetDir = dir ?? string.Empty,
                SourceDir = AppPaths.BaseDir.TrimEnd('\\'),
                ExePath = ExePath(),
                MoveClientFrom = moveClient && GameLauncher.ClientExists(clientDir)
                                 ? clientDir : null,
                Language = _core.Config.Language,
                DesktopDir = desktop,
                ProgramsDir = programs,
                Version = LauncherCore.AppVersion,
            };
            var last = 0L;
            // Progress posts callbacks to the context captured here, not to the worker thread, so
            // last is only touched there.
            var progress = new Progress<SelfInstaller.ProgressInfo>(p =>
            {
                var now = Environment.TickCount64;
                // At most one event per 200 ms. The last one (Done >= Total) always goes out, so
                // the page sees completion. For example, reports at 0, 50 and 250 ms send only 0
                // and 250. last starts at 0, so the first report always passes.
                if (now - last < 200 && p.Done < p.Total) return;
                last = now;
                _bridge?.Emit("install.progress",
                    new { phase = p.Phase, done = p.Done, total = p.Total });
            });
            // If ct is already cancelled the work never starts. Cancellation and errors other than
            // IO or access errors pass through unmapped.
            var result = await Task.Run(() => SelfInstaller.Install(request, progress, ct), ct);
            // A client left behind at a good place stays remembered;
            // otherwise the old path is forgotten.
            var keepOld = !result.ClientMoved && GameLauncher.ClientExists(clientDir)
                && !InstallLocation.IsBadPlace(InstallLocation.ClassifyPath(clientDir, KnownFolders.Current()));
            // Runs only after Install returns; if it throws, the remembered path is unchanged.
            _core.Config.UpdateUser(u => u.ClientPath = keepOld ? clientDir : null);

            var restarting = false;
            if (!DryRun)
            {
                // ArgumentList quotes each entry on its own, so paths with spaces arrive as single
                // arguments.
                var si = new ProcessStartInfo(result.ExePath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = result.TargetDir,
                };
                // Elevation arguments carry over to the new copy.
                foreach (var a in Services.Troubleshoot.Elevation.RestartArgs(Environment.ProcessId))
                    si.ArgumentList.Add(a);
                // Tell the new copy where it was installed from.
                si.ArgumentList.Add("--installed-from");
                si.ArgumentList.Add(AppPaths.BaseDir.TrimEnd('\\'));
                // The new process is not tracked; only its handle is released.
                Process.Start(si)?.Dispose();
                restarting = true;
                Log.Info($"Install: restarting from {result.ExePath}");
                // Shutdown is queued and delayed 700 ms so this method still returns its result,
                // with restarting = true, before the app exits.
                _ = Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(700);
                    Application.Current.Shutdown();
                });
            }
            else Log.Info($"[dry-run] Install done, NOT restarting into {result.ExePath}");
            return new
            {
                targetDir = result.TargetDir,
                exePath = result.ExePath,
                clientMoved = result.ClientMoved,
                shortcuts = result.Shortcuts.Count,
                launcherCopied = result.LauncherCopied,
                restarting,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Install failed", ex);
            throw new LauncherException(
                ex is UnauthorizedAccessException ? "install_no_access" : "install_failed",
                ex.Message, ex);
        }
        finally { _busy = false; }
    }

    /// <summary>Standalone client move into the configured client folder:
    /// pure file motion. Declining is per folder.</summary>
    private async Task<object?> MoveClientAsync(JsonElement args, CancellationToken ct)
    {
        var source = Str(args, "dir");
        var action = Str(args, "action");
        // Checked before "decline" too, so only absolute paths are ever stored as declined.
        if (string.IsNullOrWhiteSpace(source) || !Path.IsPathFullyQualified(source))
            throw new LauncherException("bad_path", $"Not an absolute path: '{source}'");

        // Declining needs no idle state and no client at the path; it only records the normalized
        // folder.
        if (action == "decline")
        {
            _core.Config.UpdateUser(u =>
                (u.DeclinedClientDirs ??= new()).Add(InstallLocation.Normalize(source)));
            return new { declined = true };
        }
        if (_busy) throw new LauncherException("busy", "Install already in progress");
        // Not while client files are being checked or downloaded, and not
        // while the game runs out of them.
        if (_core.ClientUpdateBusy)
            throw new LauncherException("update_busy", "Client files are being checked or downloaded");
        if (_core.Game.RunningAccountIds().Length != 0)
            throw new LauncherException("install_client_busy", "The game is running — close it first");
        if (!GameLauncher.ClientExists(source))
            throw new LauncherException("install_client_missing", $"No client in {source}");
        var target = InstallTargetGameDir();
        _busy = true;
        try
        {
            var last = 0L;
            var progress = new Progress<ClientMover.Progress>(p =>
            {
                var now = Environment.TickCount64;
                // Same 200 ms throttle as the install run; the final byte count always goes out.
                if (now - last < 200 && p.BytesDone < p.BytesTotal) return;
                last = now;
                _bridge?.Emit("install.progress",
                    new { phase = "client", done = p.BytesDone, total = p.BytesTotal });
            });
            await Task.Run(() => ClientMover.Move(source, target, progress, ct), ct);
            // The explicit client path is cleared and the target becomes the first known client
            // folder.
            _core.Config.UpdateUser(u => u.ClientPath = null);
            RememberClient(target);
            Log.Info($"Install: client moved {source} -> {target}");
            return new { targetDir = target, moved = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Client move failed", ex);
            throw new LauncherException(
                ex is UnauthorizedAccessException ? "install_no_access" : "install_failed",
                ex.Message, ex);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Compared normalized and case-insensitively, matching how declines are stored.
    /// </summary>
    private bool Declined(string dir) =>
        _core.Config.User.DeclinedClientDirs is { } list
        && list.Any(d => d.Equals(InstallLocation.Normalize(dir), StringComparison.OrdinalIgnoreCase));

    private void RememberClient(string dir)
    {
        var norm = InstallLocation.Normalize(dir);
        // Already first: skip the config write.
        if (_core.Config.User.KnownClientDirs is { Count: > 0 } cur
            && cur[0].Equals(norm, StringComparison.OrdinalIgnoreCase)) return;
        _core.Config.UpdateUser(u =>
        {
            // Move to front, drop case-insensitive duplicates, keep five. With [A,B,C,D,E],
            // remembering C gives [C,A,B,D,E], and remembering F gives [F,A,B,C,D].
            var list = (u.KnownClientDirs ?? new()).Where(d => !d.Equals(norm,
                StringComparison.OrdinalIgnoreCase)).ToList();
            list.Insert(0, norm);
            u.KnownClientDirs = list.Take(5).ToList();
        });
    }

    /// <summary>Flat dir listing of one folder — the client-finder's
    /// candidate source. Bounded per folder; errors → empty.</summary>
    private static IEnumerable<string> SafeListDirs(string dir)
    {
        try
        {
            // ToList runs the listing inside the try, so an access error partway through yields an
            // empty result instead of escaping to the caller. At most 200 subfolders per folder
            // are taken.
            return Directory.Exists(dir)
                ? Directory.EnumerateDirectories(dir).Take(200).ToList()
                : new List<string>();
        }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Any other value maps to "other".
    /// </summary>
    private static string LocationName(LaunchLocation l) => l switch
    {
        LaunchLocation.ZipTemp => "zipTemp",
        LaunchLocation.Temp => "temp",
        LaunchLocation.Downloads => "downloads",
        LaunchLocation.Desktop => "desktop",
        LaunchLocation.Public => "public",
        LaunchLocation.OneDrive => "oneDrive",
        LaunchLocation.ProgramFiles => "programFiles",
        LaunchLocation.Installed => "installed",
        LaunchLocation.Dev => "dev",
        _ => "other",
    };

    /// <summary>
    /// Null when args is not an object or the property is missing or not a string.
    /// </summary>
    private static string? Str(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
