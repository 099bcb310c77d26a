/*
 * Runs a fixed sequence of health checks on the game client and the machine through an
 * IDiagEnvironment and gathers them into a DiagReport, and also provides helpers for relaunching
 * the launcher with administrator rights. RunAsync appends each result through a local Add helper,
 * so items keep the order the checks ran in. The local file, disk, runtime and path checks run
 * first. Cancellation is then checked before the API probe and again before the mirror probe. In
 * Elevation, RestartArgs builds the arguments that ParseWaitPid reads back in the new process,
 * which can then pass that pid to WaitForExit.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>
/// Failed and Warned are recomputed from Items on each read using exact, case-sensitive status
/// strings, and JsonIgnore keeps these derived counts out of serialized output.
/// </summary>
public sealed record DiagReport(DateTime At, string Summary, IReadOnlyList<DiagItem> Items)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public int Failed => Items.Count(i => i.Status == "fail");

    [System.Text.Json.Serialization.JsonIgnore]
    public int Warned => Items.Count(i => i.Status == "warn");
}

/// <summary>One checked item: ok / warn / fail / skip, what was found, and the problem it points to.</summary>
public sealed record DiagItem(string Id, string Status, Dictionary<string, object> Facts, string? Problem);

/// <summary>
/// RunAsync reads ErrorCode only when Reachable is false, and ServerStatus only when it is true.
/// </summary>
public sealed record ApiProbe(bool Reachable, string? ErrorCode, string? ServerStatus);
public sealed record MirrorProbeResult(string Host, bool Reachable);

public static class DiagnosticsRunner
{
    /// <summary>
    /// Paths use forward slashes and are converted to the platform separator before the existence
    /// check, so the list stays platform-neutral.
    /// </summary>
    public static readonly string[] KeyFiles =
        ["gui/gui.rfs", "etc/etc.rfs", "objects/objects.rfs", "mapdata/mapdata.rfs", "texture/texture.rfs"];

    public const long MinFreeBytes = 1_073_741_824;   // 1 ГБ
    public const long ComfortFreeBytes = 5L * 1_073_741_824; // ниже — предупреждение

    public static async Task<DiagReport> RunAsync(IDiagEnvironment env, Action<string>? progress, CancellationToken ct)
    {
        var items = new List<DiagItem>();
        // Null facts become an empty dictionary, so Facts is never null. Progress receives the id
        // only after the item has been appended.
        DiagItem Add(string id, string status, Dictionary<string, object>? p = null, string? problem = null)
        {
            var item = new DiagItem(id, status, p ?? new Dictionary<string, object>(), problem);
            items.Add(item);
            progress?.Invoke(id);
            return item;
        }

        var dir = env.ClientDir ?? string.Empty;
        // When Normalize returns null, "ru" is used as the language that picks the localized
        // executable name.
        var lang = GameLanguage.Normalize(env.GameLanguage) ?? "ru";
        // Becomes true only when the folder check passes completely, meaning the folder,
        // r2client.exe and the language executable all exist.
        var layout = false;

        // 1. Существование папки и ключевые файлы.
        if (string.IsNullOrWhiteSpace(dir) || !env.DirectoryExists(dir))
            Add("folder", "fail", new() { ["path"] = dir }, "client_not_found");
        else if (!env.FileExists(Path.Combine(dir, "r2client.exe")))
            Add("folder", "fail", new() { ["path"] = dir, ["exe"] = "r2client.exe" }, "client_not_found");
        else if (!env.FileExists(Path.Combine(dir, GameLanguage.ClientExe(lang))))
            Add("folder", "warn", new() { ["path"] = dir, ["exe"] = GameLanguage.ClientExe(lang) }, "client_lang_missing");
        else
        {
            layout = true;
            Add("folder", "ok", new() { ["path"] = dir });
        }

        // A folder result of fail or warn still lets the files, write and path checks run as long
        // as the directory exists, for example when only the executable is missing. These three
        // are skipped only when the directory is not found.
        if (!layout && !env.DirectoryExists(dir))
        {
            // без папки сводные проверки бессмысленны — помечаем как пропущенные
            Add("files", "skip");
            Add("write", "skip");
            Add("path", "skip");
        }
        else
        {
            // For example, if gui.rfs and etc.rfs are absent, missing holds those two entries, the
            // report gets count 2, and at most the first four names are joined into the text.
            var missing = KeyFiles.Where(f => !env.FileExists(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar)))).ToList();
            if (missing.Count == 0)
                Add("files", "ok");
            else
                Add("files", "fail", new() { ["missing"] = string.Join(", ", missing.Take(4)), ["count"] = missing.Count }, "client_incomplete");

            // 2. Запись в папку.
            var (canWrite, error) = env.CanWrite(dir);
            // On failure the facts carry the error text returned by CanWrite, and the item is
            // tagged with the update_dir_no_access problem.
            if (canWrite)
                Add("write", "ok");
            else
                Add("write", "fail", new() { ["error"] = error }, "update_dir_no_access");

            // 3. Путь.
            Add("path", PathVerdict(dir, env.IsAdmin), PathParams(dir),
                InProgramFiles(dir) && !env.IsAdmin ? "path_program_files" : null);
        }

        // 4. Место на диске.
        long? freeBytes = string.IsNullOrWhiteSpace(dir) ? null : env.FreeBytes(dir);
        // The value is null when dir is blank or when FreeBytes returns null, and either case
        // yields skip. Example: 3 GB free is at least MinFreeBytes but below ComfortFreeBytes, so
        // the result is warn, with the same update_disk_full problem that a fail would carry.
        if (freeBytes is null)
            Add("disk", "skip");
        else if (freeBytes < MinFreeBytes)
            Add("disk", "fail", new() { ["free"] = freeBytes.Value }, "update_disk_full");
        else if (freeBytes < ComfortFreeBytes)
            Add("disk", "warn", new() { ["free"] = freeBytes.Value }, "update_disk_full");
        else
            Add("disk", "ok", new() { ["free"] = freeBytes.Value });

        // 5. Runtime-зависимости DirectX 9.
        var x86 = env.SystemX86Dir;
        var missingDx = new List<string>();
        // The system x86 folder is checked first. A copy in the client folder counts only when
        // inClient is true and dir is not blank, so d3dx9_43 and the VC++ DLLs may be private
        // copies while d3d9, dinput8, dsound and ucrtbase must be system files.
        bool HasRuntime(string name, bool inClient) =>
            env.FileExists(Path.Combine(x86, name))
            || (inClient && !string.IsNullOrWhiteSpace(dir) && env.FileExists(Path.Combine(dir, name)));
        if (!HasRuntime("d3dx9_43.dll", inClient: true)) missingDx.Add("d3dx9_43.dll");
        if (!HasRuntime("d3d9.dll", inClient: false)) missingDx.Add("d3d9.dll");
        if (!HasRuntime("dinput8.dll", inClient: false)) missingDx.Add("dinput8.dll");
        if (!HasRuntime("dsound.dll", inClient: false)) missingDx.Add("dsound.dll");

        if (missingDx.Count == 0)
            Add("directx", "ok");
        else
            Add("directx", "fail", new() { ["missing"] = string.Join(", ", missingDx) }, "dx9_missing");

        // VC++ runtime: допускается частная копия в папке клиента.
        var vcMissing = new List<string>();
        if (!HasRuntime("vcruntime140.dll", inClient: true)) vcMissing.Add("vcruntime140.dll");
        if (!HasRuntime("msvcp140.dll", inClient: true)) vcMissing.Add("msvcp140.dll");
        if (vcMissing.Count > 0)
            Add("vcruntime", "fail", new() { ["missing"] = string.Join(", ", vcMissing) }, "vc_runtime_missing");
        else
        {
            // The version comes from the system copy first and falls back to the client copy. If
            // neither returns a version, "?" is reported.
            var vcVer = env.FileVersion(Path.Combine(x86, "vcruntime140.dll"))
                        ?? (string.IsNullOrWhiteSpace(dir) ? null : env.FileVersion(Path.Combine(dir, "vcruntime140.dll")));
            Add("vcruntime", "ok", new() { ["version"] = vcVer?.ToString() ?? "?" });
        }
        if (HasRuntime("ucrtbase.dll", inClient: false)) Add("ucrt", "ok");
        else Add("ucrt", "fail", problem: "ucrt_missing");

        // 6. WebView2 — нужен только лаунчеру, поэтому лишь предупреждение.
        var wv = env.WebView2Version();
        // A missing WebView2 gives warn with no problem id, so it can only raise the summary to
        // warn.
        Add("webview2", wv is null ? "warn" : "ok", new() { ["version"] = wv ?? "?" });

        // 7. Не-ASCII символы в пути.
        if (!string.IsNullOrWhiteSpace(dir) && !IsAscii(dir))
        {
            // Reached only for a path with a character above 127, such as a Cyrillic folder name.
            // A blank or all-ASCII path gives skip.
            if (env.SubstLetterAvailable(dir))
                Add("subst", "ok");
            else
                Add("subst", "fail", problem: "subst_no_letter");
        }
        else
        {
            Add("subst", "skip");
        }

        // Throwing here discards every local result gathered so far instead of returning a partial
        // report.
        ct.ThrowIfCancellationRequested();

        // 8. API и сервер.
        var api = await env.ProbeApiAsync(ct).ConfigureAwait(false);
        // The null-forgiving operator relies on the probe supplying an ErrorCode whenever
        // Reachable is false.
        if (!api.Reachable)
            Add("api", "fail", new() { ["code"] = api.ErrorCode! }, "network");
        else
            Add("api", "ok");

        // An unreachable API makes the server state unknown. Any status other than the three
        // handled strings, including null, also gives skip.
        if (!api.Reachable)
            Add("server", "skip");
        else switch (api.ServerStatus)
        {
            case "online": Add("server", "ok"); break;
            case "maintenance": Add("server", "warn", null, "maintenance"); break;
            case "offline": Add("server", "fail", null, "server_offline"); break;
            default: Add("server", "skip"); break;
        }

        ct.ThrowIfCancellationRequested();

        // 9. Зеркала.
        var mirrors = await env.ProbeMirrorsAsync(ct).ConfigureAwait(false);
        // Example: with three mirrors and one reachable, the result is warn with up 1 and count 3.
        // With none reachable it is fail.
        if (mirrors.Count == 0)
            Add("mirrors", "skip");
        else
        {
            var ok = mirrors.Count(m => m.Reachable);
            if (ok == mirrors.Count)
                Add("mirrors", "ok", new() { ["count"] = mirrors.Count });
            else if (ok > 0)
                Add("mirrors", "warn", new() { ["up"] = ok, ["count"] = mirrors.Count });
            else
                Add("mirrors", "fail", new() { ["count"] = mirrors.Count }, "update_network");
        }

        // The worst status wins: any fail makes the summary fail, otherwise any warn makes it
        // warn. Skip and ok both leave it ok.
        var summary = items.Any(i => i.Status == "fail") ? "fail"
                    : items.Any(i => i.Status == "warn") ? "warn" : "ok";
        // The timestamp is local time, not UTC.
        return new DiagReport(DateTime.Now, summary, items);
    }

    /// <summary>
    /// An empty string counts as ASCII, because All returns true when there are no characters.
    /// </summary>
    private static bool IsAscii(string s) => s.All(c => c <= 127);

    /// <summary>Путь внутри Program Files/Windows — нужен повышенный режим для обновления.</summary>
    public static bool InProgramFiles(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Forward slashes are turned into backslashes so they match the backslash-separated roots
        // returned by GetFolderPath.
        var p = path.Replace('/', '\\');
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            var root = Environment.GetFolderPath(special);
            // Appending a backslash to the root makes the match stop at a folder boundary.
            // Example: "C:/Program Files/Game" becomes "C:\Program Files\Game" and matches, while
            // "C:\Program Files Extra" does not. Roots that come back empty are skipped.
            if (!string.IsNullOrEmpty(root) && p.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// This only produces the verdict. The caller repeats the same condition to attach the
    /// path_program_files problem.
    /// </summary>
    private static string PathVerdict(string dir, bool isAdmin) =>
        InProgramFiles(dir) && !isAdmin ? "warn" : "ok";

    private static Dictionary<string, object> PathParams(string dir) =>
        new() { ["path"] = dir, ["programFiles"] = InProgramFiles(dir), ["nonAscii"] = !IsAscii(dir) };
}

/// <summary>Запуск лаунчера с правами администратора (UAC) и повторный запуск после отказа в записи.</summary>
public static class Elevation
{
    public const string WaitForPidArg = "--wait-for-pid";

    /// <summary>
    /// Returns false on non-Windows systems and when the identity lookup throws either of the two
    /// caught exceptions.
    /// </summary>
    public static bool IsAdmin()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The invariant culture writes the pid as plain digits, which is the form ParseWaitPid accepts
    /// with NumberStyles.None.
    /// </summary>
    public static string[] RestartArgs(int pid) => [WaitForPidArg, pid.ToString(System.Globalization.CultureInfo.InvariantCulture)];

    /// <summary>
    /// Scans each flag and value pair and matches the flag case-insensitively, and the first valid
    /// match wins. Example: ["--wait-for-pid", "1234"] gives 1234. "+5", "-5", "0" or a flag with
    /// no following value give null.
    /// </summary>
    public static int? ParseWaitPid(IReadOnlyList<string> args)
    {
        for (var i = 0; i + 1 < args.Count; i++)
        {
            if (string.Equals(args[i], WaitForPidArg, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var pid) && pid > 0)
                return pid;
        }
        return null;
    }

    /// <summary>Ждём завершения старого процесса, чтобы новый не открывал тот же архив.</summary>
    public static void WaitForExit(int pid, TimeSpan timeout)
    {
        // GetProcessById throws ArgumentException when no process has that id. The wait simply
        // returns when the timeout passes, whether or not the process has exited.
        try
        {
            using var proc = System.Diagnostics.Process.GetProcessById(pid);
            proc.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
            // процесс уже завершён
        }
    }

    /// <summary>Перезапуск в режиме администратора: вызывает UAC-запрос (verb "runas").</summary>
    public static void StartElevated(string exePath, IEnumerable<string> args)
    {
        // The runas verb only works with shell execution, so UseShellExecute must stay true. The
        // working directory is set to the executable's own folder.
        var psi = new System.Diagnostics.ProcessStartInfo(exePath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(exePath),
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            // The handle of the started process is released right away, and the new process is not
            // waited for.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: пользователь отказался в UAC-запросе — не ошибка, а выбор.
            throw new LauncherException("elevation_cancelled", "User declined the administrator prompt", ex);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Every other Win32 failure is wrapped with its message and native code under
            // elevation_failed.
            throw new LauncherException("elevation_failed", $"Cannot start elevated: {ex.Message} ({ex.NativeErrorCode})", ex);
        }
    }
}
