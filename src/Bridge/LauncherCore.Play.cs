using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher.Bridge;

public sealed partial class LauncherCore
{
    /// <summary>
    /// game.play: checks, in order, the client files' update, the world, the client's exe for the
    /// game language, the update gate and the route; then asks the ticket and starts the client
    /// (dry run: only logs its command line). The answer never carries the ticket.
    /// </summary>
    internal async Task<object> PlayAsync(long? gameAccountId, CancellationToken ct)
    {
        if (ClientUpdateBusy) throw new LauncherException("update_busy", "Game files are being updated");

        var key = gameAccountId ?? 0;
        lock (_launching)
            if (!_launching.Add(key)) throw new LauncherException("busy", "This character is being started");
        try
        {
            // The world is asked again here, so a stale page can't get a ticket while it is down.
            var servers = await GetServersAsync(ct);
            if (!servers.Servers.Any(s => s.Status == "online"))
                throw new LauncherException("server_offline", "The game server is not online");

            var dir = Config.ClientPath;
            var lang = Config.GameLanguage;
            var exe = Path.Combine(dir, GameLanguage.ClientExe(lang));
            if (!File.Exists(exe))
                throw new LauncherException("client_lang_missing", $"{exe} is missing — update the client");

            // The gate: a client not verified lately waits briefly for the version watch to reveal a bump.
            if (_updates is { Enabled: true } updates
                && (updates.UpdateRequired || !updates.VerifiedRecently(dir) && await updates.PollNewerAsync(ct, TimeSpan.FromSeconds(3)) is not null))
                throw new LauncherException("update_required", "The game files must be updated first");

            var route = _routes is null ? null : await _routes.ResolveForLaunchAsync(dir, ct);
            Services.Api.TicketDto ticket;
            try { ticket = await Api.GetTicketAsync(gameAccountId, lang, ct, ClientVerifiedVersion, route?.Id); }
            catch (ApiException ex) when (ex.Code == "update_required")
            {
                _updates?.MarkRefusedByApi();
                throw;
            }

            _bridge?.Emit("game.state", new { gameAccountId = ticket.GameAccountId, state = "starting" });
            LaunchResult result;
            try
            {
                result = Game.Start(ticket.GameAccountId, dir, lang, ticket.GameLogin, ticket.Ticket, route?.Env,
                    Config.Config.DryRunGameLaunch, Config.Config.MaxClientWindows);
            }
            catch
            {
                _bridge?.Emit("game.state", new { gameAccountId = ticket.GameAccountId, state = "ready" });
                throw;
            }
            Log.Info($"Game started for character {ticket.GameAccountId} ({lang}{(route is null ? "" : ", route " + route.Description)})");
            _bridge?.Emit("game.state", new { gameAccountId = ticket.GameAccountId, state = result.DryRun ? "ready" : "running" });
            if (!result.DryRun && Config.MinimizeOnLaunch) MinimizeForGame();
            return new { gameAccountId = ticket.GameAccountId, dryRun = result.DryRun, processId = result.ProcessId, exe };
        }
        finally
        {
            lock (_launching) _launching.Remove(key);
        }
    }

    /// <summary>On the UI thread; kept apart so that PlayAsync itself touches no WPF type.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void MinimizeForGame() => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => _window?.Minimize());
}
