using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.Json;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Services;

/// <summary>Makes the launcher exe portable: copies itself and its <c>ui/</c> into a target folder,
/// writes the settings and the <c>r2o.installed</c> marker, optionally moves the game client along
/// (<see cref="ClientMover"/>) and creates shortcuts.</summary>
public static class SelfInstaller
{
    /// <summary>Relaunch carries the source dir in the command line, not via stdin: the detached
    /// cleanup process reads the source and waits for the exe to free up.</summary>
    public const string InstalledFromArg = "--installed-from";

    /// <summary>Copy the exe + <c>ui/</c> + settings, optionally carry the game client, shortcuts,
    /// <c>r2o.installed</c> marker. An already-resident exe that is newer (version gate) is left
    /// alone; the client move still proceeds. <see cref="LauncherException"/> on refused target / no
    /// access / move failure.</summary>
    public static Result Install(Request r, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var home = KnownFolders.Current();
        var bad = InstallLocation.ValidateTarget(r.TargetDir, r.SourceDir, home);
        if (bad is not null)
            throw new LauncherException(bad, $"Install target refused ({bad}): {r.TargetDir}");
        var target = InstallLocation.Normalize(r.TargetDir);
        // The probe removes any folders it had to create, so the target is created again on the
        // next line.
        if (!CanWrite(target)) throw new LauncherException("install_no_access", "No write access to " + target);
        Directory.CreateDirectory(target);
        Log.Info($"Install: {r.SourceDir} -> {target} (move client: {r.MoveClientFrom ?? "no"})");

        var exeName = Path.GetFileName(r.ExePath);
        var targetExe = Path.Combine(target, exeName);
        // The resident exe is kept only when it parses as a version newer than ours. "1.2.0"
        // against a resident "1.3.0+abc" compares 1.2.0 with 1.3.0, so the resident copy stays. An
        // unreadable resident version is always overwritten.
        var keptResident = File.Exists(targetExe) && !NotOlder(r.Version, FileVersionOf(targetExe));
        if (!keptResident)
        {
            progress?.Report(new ProgressInfo("launcher", 0, 1));
            // Copying to a side file and then moving it over the exe means a failed copy never
            // leaves a half-written launcher in place. Cleanup later sweeps any "exe.*" leftovers.
            File.Copy(r.ExePath, targetExe + ".r2o.new", overwrite: true);
            File.Move(targetExe + ".r2o.new", targetExe, overwrite: true);
            CopyDir(Path.Combine(r.SourceDir, "ui"), Path.Combine(target, "ui"));
            progress?.Report(new ProgressInfo("launcher", 1, 1));
        }
        var targetSettings = Path.Combine(target, "launcher.json");
        var srcSettings = Path.Combine(r.SourceDir, "launcher.json");
        // A kept resident launcher keeps its own settings unless it has none.
        if (!keptResident || !File.Exists(targetSettings))
            File.WriteAllText(targetSettings, InstallLocation.LauncherJsonForInstall(
                File.Exists(srcSettings) ? File.ReadAllText(srcSettings) : null));
        // The marker is written even when the launcher was kept. Its presence is what stops a
        // later cleanup from deleting this folder.
        File.WriteAllText(Path.Combine(target, InstallLocation.MarkerFile), JsonSerializer.Serialize(
            new { kind = "launcher", version = r.Version, from = r.SourceDir, at = DateTime.UtcNow.ToString("O") }));

        var movedClient = false;
        // A missing client at the source is skipped silently. The launcher, settings and marker
        // are already written here, so a failed move leaves the launcher installed.
        if (r.MoveClientFrom is { } moveFrom && GameLauncher.ClientExists(moveFrom))
        {
            var moveTo = Path.Combine(target, InstallLocation.GameDirName);
            var prog = new Progress<ClientMover.Progress>(p =>
                progress?.Report(new ProgressInfo("client", p.BytesDone, p.BytesTotal)));
            ClientMover.Move(moveFrom, moveTo, prog, ct);
            movedClient = true;
            Log.Info($"Install: client moved {moveFrom} -> {moveTo}");
        }

        var shortcuts = new List<string>();
        foreach (var root in new[] { r.DesktopDir, r.ProgramsDir }.OfType<string>())
        {
            var lnk = Path.Combine(root, InstallLocation.ShortcutName(r.Language) + ".lnk");
            // A failed shortcut is logged and never fails the install.
            try { ShellShortcut.Create(lnk, targetExe, target, NativeText.Title(r.Language)); shortcuts.Add(lnk); }
            catch (Exception ex) { Log.Warn($"Install: shortcut {lnk} not created: {ex.Message}"); }
        }
        Log.Info($"Install: done ({(keptResident ? "launcher already there" : "launcher copied")}, shortcuts: {shortcuts.Count})");
        return new Result(target, targetExe, LauncherCopied: !keptResident, ClientMoved: movedClient, shortcuts);
    }

    /// <summary>"Keep it here": the sources stay where they are, the folder is registered like an
    /// install with a <c>launcher-keep</c> marker.</summary>
    public static IReadOnlyList<string> KeepHere(string baseDir, string exePath, string language, string version,
        string? desktopDir, string? programsDir)
    {
        // This overwrites any marker already in the folder.
        File.WriteAllText(Path.Combine(baseDir, InstallLocation.MarkerFile), JsonSerializer.Serialize(
            new { kind = "launcher-keep", version, at = DateTime.UtcNow.ToString("O") }));
        var shortcuts = new List<string>();
        foreach (var root in new[] { desktopDir, programsDir }.OfType<string>())
        {
            var lnk = Path.Combine(root, InstallLocation.ShortcutName(language) + ".lnk");
            try { ShellShortcut.Create(lnk, exePath, baseDir, NativeText.Title(language)); shortcuts.Add(lnk); }
            catch (Exception ex) { Log.Warn($"Install: shortcut {lnk} not created: {ex.Message}"); }
        }
        return shortcuts;
    }

    /// <summary><paramref name="oldDir"/> is the folder the launcher came from, passed by the relaunch.
    /// Removes the exe with its leftovers and the settings file, <c>ui/</c> only when it holds the
    /// bundled files, and the folder itself when it ends up empty.</summary>
    public static void CleanupOldCopy(string oldDir, string newDir)
    {
        // Cleanup never throws. Any failure is logged and the rest is skipped.
        try
        {
            // Without an absolute path that exists, nothing is touched.
            if (string.IsNullOrWhiteSpace(oldDir) || !Path.IsPathFullyQualified(oldDir)
                || !Directory.Exists(oldDir)) return;
            var old = InstallLocation.Normalize(oldDir);
            // Cleaning the same folder as the new install would delete the launcher that was just
            // installed.
            if (old.Equals(InstallLocation.Normalize(newDir), StringComparison.OrdinalIgnoreCase)) return;
            // an installed folder is some other install's consent — never touch it
            if (File.Exists(Path.Combine(old, InstallLocation.MarkerFile))) return;
            var exe = Path.Combine(old, SelfUpdater.ExeName);
            if (!File.Exists(exe)) return;
            // our exe almost certainly still runs — wait for it to free up, then drop all of its
            // update leftovers (exe.update.new etc.)
            for (var i = 0; i < 20 && !TryDelete(exe); i++) Thread.Sleep(500);
            foreach (var stale in Directory.EnumerateFiles(old, SelfUpdater.ExeName + ".*")) TryDelete(stale);
            TryDelete(Path.Combine(old, "launcher.json"));
            // ui/ goes only when it holds the bundled pages and the launcher's own i18n
            var ui = Path.Combine(old, "ui");
            if (File.Exists(Path.Combine(ui, "index.html")) && File.Exists(Path.Combine(ui, "js", "bridge.js"))
                && File.Exists(Path.Combine(ui, "i18n", "ru.json")))
            {
                // a concurrently running old copy may still hold ui files
                try { Directory.Delete(ui, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Log.Warn($"Install cleanup: {ui}: {ex.Message}"); }
            }
            // A shell root such as the desktop is never removed, even when empty. Other folders go
            // only once nothing at all is left in them.
            if (!InstallLocation.IsShellRoot(old, KnownFolders.Current())
                && !Directory.EnumerateFileSystemEntries(old).Any()) Directory.Delete(old);
            Log.Info("Install cleanup: old copy removed from " + old);
        }
        catch (Exception ex) { Log.Warn($"Install cleanup failed for {oldDir}: {ex.Message}"); }
    }

    /// <summary>An existing install: the uninstall registry entry of the installer, or the
    /// recommended folder when it holds both the exe and the <c>r2o.installed</c> marker.</summary>
    public static string? FindInstalled(string recommendedDir)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InstallLocation.UninstallKey);
            // The registry entry counts only if the exe is actually at that location.
            if (key?.GetValue("InstallLocation") is string loc && loc.Length > 0
                && File.Exists(Path.Combine(loc, SelfUpdater.ExeName)))
                return InstallLocation.Normalize(loc);
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException) { }
        // The fallback needs both the exe and the marker, so a bare copy of the exe is not
        // reported as an install.
        if (!File.Exists(Path.Combine(recommendedDir, SelfUpdater.ExeName))
            || !File.Exists(Path.Combine(recommendedDir, InstallLocation.MarkerFile))) return null;
        return recommendedDir;
    }

    /// <summary>Probe-file: ACLs say one thing, elevation token says another.</summary>
    public static bool CanWrite(string dir)
    {
        List<string> created = [];
        try
        {
            var full = Path.GetFullPath(dir);
            // This collects only the missing ancestors, deepest first. For C:\a\b\c where only
            // C:\a exists, it collects C:\a\b\c and then C:\a\b.
            for (var p = full; p is not null && !Directory.Exists(p); p = Path.GetDirectoryName(p))
                created.Add(p);
            Directory.CreateDirectory(full);
            // Eight hex characters from a new GUID keep the probe from clashing with existing
            // files.
            var probe = Path.Combine(full, ".r2o-write-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException
            or NotSupportedException or ArgumentException)
        {
            return false;
        }
        finally
        {
            foreach (var p in created) // only what this probe provably created, deepest-first
                try { if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p); }
                catch (Exception) { }
        }
    }

    /// <summary>
    /// Returns -1 when the drive cannot be read.
    /// </summary>
    public static long FreeBytes(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception) { return -1; }
    }

    private static string FileVersionOf(string exe)
    {
        // Build metadata after '+' is dropped, so "1.4.2+abc" becomes "1.4.2". A missing or
        // unreadable version reads as "0.0.0".
        try { return (FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "0.0.0").Split('+')[0]; }
        catch (Exception) { return "0.0.0"; }
    }

    /// <summary>
    /// If ours fails to parse while theirs parses, the result is false and the resident exe is
    /// kept.
    /// </summary>
    private static bool NotOlder(string ours, string theirs) =>
        !Version.TryParse(theirs, out var t) || (Version.TryParse(ours, out var o) && o >= t);

    private static void CopyDir(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        // Directories are created first so that empty ones are carried too. Files that exist only
        // in the target are left in place.
        foreach (var d in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), overwrite: true);
    }

    private static bool TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public sealed record Request
    {
        public required string TargetDir { get; init; }
        public required string SourceDir { get; init; }
        public required string ExePath { get; init; }
        public string? MoveClientFrom { get; init; }
        public string Language { get; init; } = "ru";
        public string? DesktopDir { get; init; }
        public string? ProgramsDir { get; init; }
        public string Version { get; init; } = "0.0.0";
    }

    public sealed record Result(string TargetDir, string ExePath, bool LauncherCopied, bool ClientMoved,
        IReadOnlyList<string> Shortcuts);

    public sealed record ProgressInfo(string Phase, long Done, long Total);
}
