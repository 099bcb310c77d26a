using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalsaRen.Launcher.Services;

// Where a launcher folder (and the client it reads config.ini from) is allowed to
// live, and how to find the client again after the folder has moved.
//
// These decide whether the launcher refuses to start, whether a client may be
// deleted from disk, and which paths are safe to remember for next time -- the
// three things that make this worth testing without a window.
public static class InstallLocation
{
    // Written by the installer; its presence is what makes this an install and not
    // a pile of loose files carrying the right directory name.
    public const string MarkerFile = "r2o.installed";
    // Always "Game" -- never localized, so shortcuts, logs and support tickets agree.
    public const string GameDirName = "Game";
    public const string FolderName = "JalsaRen";

    // The installer's AppId and the uninstall key it registers under.
    public const string SetupAppId = "{A3198894-F885-45F5-A7E5-6056F7AEC2EC}";
    public const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
        SetupAppId + "_is1";

    // The launcher-side file set: what move-folder copies into a new install.
    public static readonly string[] LauncherItems =
        { "JalsaRen.Launcher.exe", "ui", "launcher.json" };

    // Where the launcher finds itself.
    //
    // Dev runs come first, then the installer's marker; everything else is
    // classified by where it lives, which is the most a loose folder can promise.
    public static LaunchLocation Classify(string baseDir, KnownFolders f, bool hasMarker, bool isDev) =>
        isDev ? LaunchLocation.Dev :
        hasMarker ? LaunchLocation.Installed :
        ClassifyPath(baseDir, f);

    // Where a path lives. The order is the classifier's: a temp dir is a temp dir
    // however OneDrive is configured, and OneDrive before the plain user folders.
    // Pure so the ZIP caller and the tests share one opinion.
    public static LaunchLocation ClassifyPath(string path, KnownFolders f)
    {
        var full = Normalize(path);
        // Temp is checked first, so a folder unpacked into %TEMP% is never reported as OneDrive or
        // Desktop.
        if (f.Temp is { } temp && IsUnder(full, temp))
        {
            // A .zip staged under %TEMP% is not a working game either -- it is what a
            // windows archiver leaves behind while it unpacks.
            var head = full.Length > Normalize(temp).Length
                ? full[(Normalize(temp).Length + 1)..].Split('\\')[0]
                : string.Empty;
            // && binds tighter than ||, so "Temp…zip" is one alternative. Example:
            // <temp>\Temp1_game.zip\JalsaRen has head "Temp1_game.zip" and gives ZipTemp, while
            // <temp>\foo gives Temp.
            return head.StartsWith("Temp", StringComparison.OrdinalIgnoreCase)
                   && head.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                   || head.StartsWith("Rar$", StringComparison.OrdinalIgnoreCase)
                   || head.StartsWith("7z", StringComparison.OrdinalIgnoreCase)
                   || head.StartsWith("wz", StringComparison.OrdinalIgnoreCase)
                ? LaunchLocation.ZipTemp
                : LaunchLocation.Temp;
        }
        // OneDrive comes before Desktop because a redirected desktop lives inside OneDrive and
        // should be reported as OneDrive.
        if (f.OneDrive.Any(o => IsUnder(full, o))) return LaunchLocation.OneDrive;
        if (f.Desktops.Any(d => IsUnder(full, d))) return LaunchLocation.Desktop;
        if (f.Public is { } pub && IsUnder(full, pub)) return LaunchLocation.Public;
        if (f.Downloads is { } dl && IsUnder(full, dl)) return LaunchLocation.Downloads;
        // SystemDirs also holds the Windows folder, so anything under it reports as ProgramFiles.
        if (f.SystemDirs.Any(s => IsUnder(full, s))) return LaunchLocation.ProgramFiles;
        return LaunchLocation.Other;
    }

    /// <summary>
    /// Dev, Installed and Other are the only locations that are not bad.
    /// </summary>
    public static bool IsBadPlace(LaunchLocation l) => l is
        LaunchLocation.Desktop or LaunchLocation.OneDrive or LaunchLocation.ProgramFiles
        or LaunchLocation.Temp or LaunchLocation.ZipTemp or LaunchLocation.Public
        or LaunchLocation.Downloads;

    // The dir we offer for the install: <system drive>\Games\JalsaRen when that
    // volume is writable, else <LocalAppData>\Programs\JalsaRen (per-user, no UAC).
    // The probe is a callback so the tests can say "writable" and "locked" without
    // touching a real drive.
    public static string RecommendedDir(KnownFolders f, Func<string, bool> canWrite)
    {
        // The probe gets the full target path, not just the drive, so a locked Games folder also
        // falls through.
        var games = Path.Combine(f.SystemDrive, "Games", FolderName);
        if (canWrite(games)) return games;
        var local = f.LocalAppData
                    ?? (f.UserProfile is { } u
                        ? Path.Combine(u, "AppData", "Local")
                        : f.SystemDrive);
        return Path.Combine(local, "Programs", FolderName);
    }

    // "is this somewhere we may move to", as a reason when it isn't:
    //   bad_path            blank or relative
    //   install_bad_place   a drive root, the profile root, OneDrive / Program Files / Temp / ...
    //   install_same_dir    the folder we are already in
    // null means the dialog may proceed. Pure, for the same reason as above.
    public static string? ValidateTarget(string? target, string currentBaseDir, KnownFolders f)
    {
        // Trimmed before the qualified check. A drive-relative "C:foo" or a bare name is bad_path,
        // not a place.
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target.Trim()))
            return "bad_path";
        var full = Normalize(target.Trim());
        var root = Path.GetPathRoot(full);
        // A drive root normalizes to itself with its slash, e.g. "D:\", so it is caught here.
        if (root is not null && Normalize(root).Equals(full, StringComparison.OrdinalIgnoreCase))
            return "install_bad_place";
        // A folder of its own, never the bare profile root.
        if (f.UserProfile is { } u && Normalize(u).Equals(full, StringComparison.OrdinalIgnoreCase))
            return "install_bad_place";
        // Bad place is tested before same-dir, so a current folder on the Desktop reports
        // install_bad_place.
        if (IsBadPlace(ClassifyPath(full, f))) return "install_bad_place";
        if (Normalize(currentBaseDir).Equals(full, StringComparison.OrdinalIgnoreCase))
            return "install_same_dir";
        return null;
    }

    // A picked client_path is either literally the client (caller passes
    // hasClient(dir) for that) or a dir that will get its own JalsaRen folder.
    // This is the single normalization point.
    public static string NormalizeClientDir(string path, KnownFolders f,
        Func<string, bool> hasClient, Func<string, bool> isNonEmptyDir)
    {
        var dir = Normalize(path);
        // An existing client is accepted wherever it is. The bad-place check applies only to
        // folders that will receive a new one.
        if (hasClient(dir)) return dir;
        var loc = ClassifyPath(dir, f);
        if (IsBadPlace(loc))
            throw new LauncherException("client_path_bad_place",
                $"Client folder in a bad place ({loc}): {dir}");
        // Shell roots always get their own subfolder, e.g. D:\ gives D:\JalsaRen.
        if (IsShellRoot(dir, f)) return Path.Combine(dir, FolderName);
        var name = Path.GetFileName(dir);
        // A folder already named like a client folder, or one that is empty or absent, is used as
        // is.
        if (name.Equals(FolderName, StringComparison.OrdinalIgnoreCase)
            || name.Equals(GameDirName, StringComparison.OrdinalIgnoreCase)
            || name.Equals("client", StringComparison.OrdinalIgnoreCase)
            || !isNonEmptyDir(dir))
            return dir;
        // e.g. a folder holding other files but no client.
        return Path.Combine(dir, FolderName);
    }

    public static bool IsShellRoot(string path, KnownFolders f)
    {
        var full = Normalize(path);
        var root = Path.GetPathRoot(full);
        if (root is not null && Normalize(root).Equals(full, StringComparison.OrdinalIgnoreCase))
            return true;
        // Only an exact match counts here, not a path beneath one. The null-forgiven entries are
        // removed by OfType.
        return f.Desktops
            .Concat([f.Downloads!, f.UserProfile!, f.Public!, f.Temp, f.LocalAppData])
            .Concat(f.OneDrive)
            .Concat(f.SystemDirs)
            .OfType<string>()
            .Any(d => Normalize(d).Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    // Unique candidate client dirs to offer. Session memory first, then
    // "client" and "Game" under Desktop, Downloads and the OneDrive desktops.
    // listDirs enumerates direct subdirs; any immediate JalsaRen(-*) child is
    // searched for the same two names.
    public static IReadOnlyList<string> ClientCandidates(string currentClientDir,
        IEnumerable<string> remembered, KnownFolders f,
        Func<string, IEnumerable<string>> listDirs)
    {
        var result = new List<string>();
        // Seeded with the current client dir, so the folder already in use is never offered.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            Normalize(currentClientDir)
        };
        void Add(string? dir)
        {
            // Blank or relative entries are dropped before Normalize would resolve them against
            // the working directory.
            if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir)) return;
            var full = Normalize(dir);
            if (seen.Add(full)) result.Add(full);
        }
        foreach (var r in remembered ?? Array.Empty<string>()) Add(r);
        // Downloads may be null; OfType drops it before it is combined.
        foreach (var parent in f.Desktops.Concat([f.Downloads!]).OfType<string>()
                     .Concat(f.OneDrive.Select(o => Path.Combine(o, "Desktop"))))
        {
            Add(Path.Combine(parent, "client"));
            Add(Path.Combine(parent, GameDirName));
            IEnumerable<string> kids;
            // ToList forces the enumeration inside the try. A missing or unreadable folder then
            // simply has no children.
            try { kids = listDirs(parent).ToList(); } catch (Exception) { kids = []; }
            // TrimEnd lets "…\JalsaRen\" still yield its name. The prefix match also takes
            // "JalsaRen-2".
            foreach (var sub in kids.Where(s =>
                         Path.GetFileName(s.TrimEnd('\\')).StartsWith(FolderName, StringComparison.OrdinalIgnoreCase)))
            {
                Add(Path.Combine(sub, "client"));
                Add(Path.Combine(sub, GameDirName));
            }
        }
        return result;
    }

    // launcher.json body for a *fresh* install, with clientPath pointed at the
    // install's own Game folder.
    public static string LauncherJsonForInstall(string? json)
    {
        JsonObject obj;
        try
        {
            // Comments and trailing commas are accepted. A body that parses to something other
            // than an object is replaced by an empty one, and other keys are kept.
            obj = (string.IsNullOrWhiteSpace(json) ? null
                                                   : JsonNode.Parse(json, null,
                                                       new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject)
                  ?? new JsonObject();
        }
        catch (JsonException)
        {
            obj = new JsonObject();
        }
        // Always overwritten, whatever clientPath the source body held.
        obj["clientPath"] = GameDirName;
        return obj.ToJsonString(new() { WriteIndented = true });
    }

    // Localized shortcut name without pulling StringTable into Services (loc test).
    public static string ShortcutName(string lang) => lang switch
    {
        "zh" => "R2 起源",
        "ko" => "R2 기원",
        _ => "R2 Исток",
    };

    public static bool IsUnder(string path, string root)
    {
        var full = Normalize(path);
        var parent = Normalize(root);
        // Including ourselves, so "already there" is a question rather than a second policy.
        return full.Equals(parent, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(parent.EndsWith('\\') ? parent : parent + "\\", StringComparison.OrdinalIgnoreCase);
    }

    // No trailing slash: "Z:\Origin\" and "Z:\Origin" are the same directory, and the
    // marker move and the path comparison both need them to agree.
    public static string Normalize(string path)
    {
        // GetFullPath resolves relative input against the working directory.
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full) ?? string.Empty;
        // A root keeps its slash, because "C:" alone means the current directory on C:. Example:
        // "D:\Games\" gives "D:\Games", and "D:\" stays "D:\".
        return full.Length > root.Length ? full.TrimEnd('\\', '/') : full.TrimEnd('/');
    }
}
