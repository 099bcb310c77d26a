using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace JalsaRen.Launcher.Services;

/// <summary>Starts the game client, one a character, and its options program, and follows the started clients
/// until they exit. The running clients are kept in <c>clients.json</c> in DataDir, so that a restarted launcher
/// still knows them and still hears of their exit.</summary>
public sealed class GameLauncher
{
    private const string OptionsExe = "r2option.exe";
    private readonly object _gate = new();
    private readonly Dictionary<long, Tracked> _running = [];

    /// <summary>One running client as the tracker file holds it.</summary>
    private sealed record Tracked(long GameAccountId, int Pid, DateTime StartUtc, string Exe);

    /// <summary>(gameAccountId, exitCode) of a tracked client that exited.</summary>
    public event Action<long, int>? ClientExited;

    /// <summary>The same exit in full, raised just before <see cref="ClientExited"/>.</summary>
    public event Action<ClientExitInfo>? ClientExitRecorded;

    private static string TrackerFile => Path.Combine(AppPaths.DataDir, "clients.json");

    /// <summary>The folder holds r2client.exe.</summary>
    public static bool ClientExists(string dir) => File.Exists(Path.Combine(dir, "r2client.exe"));

    public long[] RunningAccountIds()
    {
        lock (_gate) return [.. _running.Keys];
    }

    /// <summary>Starts the client of <paramref name="language"/> for a character as
    /// <c>"&lt;exe&gt;" &lt;login&gt; &lt;ticket&gt; &lt;lang&gt;</c>, with the route in R2O_ROUTE when there is one.
    /// In dry run nothing starts and the command line is logged.</summary>
    public LaunchResult Start(long gameAccountId, string clientDir, string language, string login, string ticket,
        string? route, bool dryRun, int maxClients)
    {
        var exe = Path.Combine(clientDir, GameLanguage.ClientExe(language));
        var args = $"{login} {ticket} {language}";
        var commandLine = $"\"{exe}\" {args}";
        lock (_gate)
        {
            if (_running.ContainsKey(gameAccountId))
                throw new LauncherException("client_already_running", $"The client of character {gameAccountId} is already running");
            if (_running.Count >= maxClients)
                throw new LauncherException("max_clients", $"{_running.Count} clients are running (at most {maxClients})");
        }
        if (dryRun)
        {
            Log.Info("[dry-run] Start: " + commandLine);
            return new LaunchResult(true, null, commandLine, clientDir);
        }

        var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = clientDir, UseShellExecute = false };
        if (route is not null) psi.Environment[Routing.RoutePlanner.EnvName] = route;
        var p = Process.Start(psi)!;
        var tracked = new Tracked(gameAccountId, p.Id, p.StartTime.ToUniversalTime(), exe);
        lock (_gate)
        {
            _running[gameAccountId] = tracked;
            SaveTracker();
        }
        Watch(p, tracked);
        Log.Info($"Client started: {Path.GetFileName(exe)} for character {gameAccountId}, pid {p.Id}");
        return new LaunchResult(false, p.Id, commandLine, clientDir);
    }

    /// <summary>Takes over the clients of the tracker file that still run (same pid and start time).</summary>
    public void RestoreTrackedClients()
    {
        List<Tracked>? saved;
        try { saved = JsonSerializer.Deserialize<List<Tracked>>(File.ReadAllText(TrackerFile)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return; }
        foreach (var t in saved ?? [])
        {
            Process p;
            try
            {
                p = Process.GetProcessById(t.Pid);
                // A pid that came back for another program has another start time.
                if (Math.Abs((p.StartTime.ToUniversalTime() - t.StartUtc).TotalSeconds) > 1) { p.Dispose(); continue; }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { continue; }
            lock (_gate) _running[t.GameAccountId] = t;
            Watch(p, t);
            Log.Info($"Client still running: character {t.GameAccountId}, pid {t.Pid}");
        }
        lock (_gate) SaveTracker();
    }

    /// <summary>Starts r2option.exe from the client folder, unless it runs already. In dry run nothing starts.</summary>
    public OptionsResult OpenOptions(string clientDir, bool dryRun)
    {
        var exe = Path.Combine(clientDir, OptionsExe);
        if (dryRun)
        {
            Log.Info($"[dry-run] Options: \"{exe}\"");
            return new OptionsResult(true, null, false);
        }
        if (!File.Exists(exe)) throw new LauncherException("options_not_found", $"No {OptionsExe} in {clientDir}");
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(OptionsExe));
        try
        {
            if (running.Length > 0) return new OptionsResult(false, running[0].Id, true);
        }
        finally
        {
            foreach (var r in running) r.Dispose();
        }
        using var p = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = clientDir, UseShellExecute = false })!;
        Log.Info($"Options started: pid {p.Id}");
        return new OptionsResult(false, p.Id, false);
    }

    private void Watch(Process p, Tracked t)
    {
        p.Exited += (_, _) =>
        {
            int code;
            // A client this launcher did not start itself may not tell its exit code.
            try { code = p.ExitCode; }
            catch (InvalidOperationException) { code = -1; }
            p.Dispose();
            lock (_gate)
            {
                _running.Remove(t.GameAccountId);
                SaveTracker();
            }
            var info = new ClientExitInfo(t.GameAccountId, t.Pid, code, t.StartUtc, DateTime.UtcNow - t.StartUtc, t.Exe);
            Log.Info($"Client exited: character {t.GameAccountId}, pid {t.Pid}, code {code}, after {info.Lifetime:g}");
            ClientExitRecorded?.Invoke(info);
            ClientExited?.Invoke(t.GameAccountId, code);
        };
        p.EnableRaisingEvents = true;
    }

    /// <summary>Called under _gate.</summary>
    private void SaveTracker()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(TrackerFile, JsonSerializer.Serialize(_running.Values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Client tracker not written: {ex.Message}");
        }
    }
}
