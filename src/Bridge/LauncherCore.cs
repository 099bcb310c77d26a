using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Api;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// The whole application surface: a typed command vocabulary over the services
/// in <c>Services/</c>. Channels, methods and the event list are the frozen
/// contract with the page's scripts in <c>ui/js/</c>.
/// </summary>
public sealed partial class LauncherCore : IDisposable
{
    /// <summary>
    /// Every registered handler receives this token. Dispose cancels it before tearing down the
    /// services, so pending calls stop first.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly HashSet<long> _launching = [];
    /// <summary>
    /// Set only in Attach. The constructor's event handlers use ?. on _bridge, so any event raised
    /// before Attach is dropped instead of throwing.
    /// </summary>
    private BridgeHost _bridge = null!;
    private IWindowHost _window = null!;
    private ClientUpdateController? _updates;
    private LauncherUpdateController? _launcherUpdates;
    private readonly SelfUpdater? _selfUpdater;
    private TroubleshootController? _troubleshoot;
    private BugReportController? _bugs;
    private RouteController? _routes;
    private NewsController? _news;
    private readonly InstallController _install;

    /// <summary>The first-run install/welcome command controller.</summary>
    public InstallController Install => _install;

    /// <summary>
    /// Install provenance — where this Setup came from — for the in-app
    /// «Reinstall / Uninstall» actions. Null in portable mode (no Setup,
    /// nothing to manage) and before boot stamps it.
    /// </summary>
    public string? InstalledFrom { get; set; }

    /// <summary>The user settings the launcher + install controller share.</summary>
    public ConfigService Config { get; }

    /// <summary>The bearer-token store the launcher + install controller share.</summary>
    public SessionStore Store { get; }

    /// <summary>The http client the launcher + install controller share.</summary>
    public ApiClient Api { get; }

    /// <summary>The auth service the launcher + install controller share.</summary>
    public AuthService Auth { get; }

    /// <summary>The game launcher the launcher + install controller share.</summary>
    public GameLauncher Game { get; }

    /// <summary>The troubleshooter (null before <see cref="Attach"/>).</summary>
    public TroubleshootController? Troubleshoot => _troubleshoot;

    /// <summary>
    /// The client mirror URLs the manifest advertises — the bases the
    /// troubleshooter probes reachability over (empty when absent / before a
    /// launcher.status has resolved them).
    /// </summary>
    public IReadOnlyList<string> ClientMirrorUrls()
        => _updates?.ProbeUrls() ?? [];
    // The update version the game files software-verified clean for (null if
    // not yet checked or dirty), sent with the ticket request.
    public string? ClientVerifiedVersion => _updates?.VerifiedVersion;
    // True while a game-file repair is downloading — game.play must not
    // send the player to the game on a half-rebuilt client.
    public bool ClientUpdateBusy => _updates?.Busy ?? false;

    public LauncherCore(ConfigService config, SelfUpdater? selfUpdater = null)
    {
        Config = config;
        _selfUpdater = selfUpdater;
        Store = new SessionStore();
        Api = ApiClient.Create(config.Config, () => Config.Language);
        Auth = new AuthService(Api, Store);
        // Rebuild game-account → pid from the tracker before anything uses it,
        // so running clients are known and exit hooks fire after an app restart.
        Game = new GameLauncher();
        Game.RestoreTrackedClients();
        _install = new InstallController(this);

        // If this fires before Attach, _bridge is still null and the UI never hears of it.
        Auth.SessionExpired += () => _bridge?.Emit("session.expired", null);
        // game.state is sent before game.exited, so the UI marks the character ready before it
        // handles the exit itself.
        Game.ClientExited += (gameAccountId, exitCode) =>
        {
            // Only the last client to exit restores the window. InvokeAsync moves that call onto
            // the UI thread, and it is skipped when Application.Current is null during shutdown.
            _bridge?.Emit("game.state", new { gameAccountId, state = "ready" });
            _bridge?.Emit("game.exited", new { gameAccountId, exitCode });
            // Last tracked client gone → the launcher comes back (MinimizeOnLaunch).
            if (Game.RunningAccountIds().Length == 0)
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => _window?.RestoreAfterGame());
        };
    }

    /// <summary>Wire every channel + event. Called once, from MainWindow.</summary>
    public void Attach(BridgeHost bridge, IWindowHost window)
    {
        _bridge = bridge;
        _window = window;
        var ct = _lifetime.Token;
        _updates = new ClientUpdateController(this);
        _updates.Register(bridge, ct);
        _launcherUpdates = new LauncherUpdateController(this, _selfUpdater);
        _launcherUpdates.Register(bridge, ct);
        _troubleshoot = new TroubleshootController(this);
        _troubleshoot.Register(bridge, ct);
        _bugs = new BugReportController(this);
        _bugs.Register(bridge, ct);
        _routes = new RouteController(this);
        _routes.Register(bridge, ct);
        _news = new NewsController(this);
        _news.Register(bridge, ct);
        _install.Register(bridge, window, ct);

        // app
        object InitView() => new
        {
            version = AppVersion,
            language = Config.Language,
            languageSetting = Config.LanguageSetting,
            gameLanguage = Config.GameLanguage,
            availableGameLanguages = Config.AvailableGameLanguages,
            mockApi = Config.Config.UseMockApi,
            dryRunGameLaunch = Config.Config.DryRunGameLaunch,
            closeRunningClient = Config.Config.CloseRunningClient,
            maxClientWindows = Config.Config.MaxClientWindows,
            hasStoredSession = Auth.HasStoredSession,
            running = Game.RunningAccountIds(),
            mandatory = _updates!.Enabled,
            launcherUpdate = _launcherUpdates!.View(),
            statusPollMs = Config.Config.UseMockApi ? 1500 : 7000,
            serversPollMs = 60000,
            theme = Config.Theme,
            install = InstalledFrom is null ? null : new { dir = AppPaths.BaseDir.TrimEnd('\\'), from = InstalledFrom },
        };
        // InitView is rebuilt on every call, so a UI reload gets the current running list, the
        // current update state and the current settings.
        bridge.Register("app.init", _ =>
        {
            // First UI init of this session = the app proved healthy: drop any
            // self-update copy-back backup (a crash before this = rollback).
            _selfUpdater?.Confirm();
            return InitView();
        });
        bridge.Register("app.setTheme", args => new { Theme = Config.SetTheme(Str(args, "theme")) });
        bridge.Register("app.openLogs", _ =>
        {
            // Creates the data directory first, so Explorer is never handed a folder that does not
            // exist yet.
            AppPaths.EnsureDataDir();
            // An argv, not an interpolated string: the path must reach Explorer
            // as ONE argument even if LogsDir ever grows a space.
            var psi = new ProcessStartInfo("explorer.exe");
            psi.ArgumentList.Add(AppPaths.LogsDir);
            // Dispose only releases the process handle. Explorer keeps running.
            Process.Start(psi)?.Dispose();
            return null; // fire-and-forget UI action
        });
        bridge.Register("shell.openUrl", args =>
        {
            var raw = Str(args, "url");
            // Only absolute http(s) links are opened; anything else is refused.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new LauncherException("bad_url", $"Refused to open '{raw}'");
            // The AbsoluteUri Uri.TryCreate already validated, not the raw string.
            var psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
            return null; // cosmetic
        });

        // auth — 3.1.0 только e-mail OTP.
        bridge.RegisterAsync("auth.resume", async _ =>
        {
            var r = await Auth.ResumeAsync(ct);
            return r is null ? null : new { account = r.Value.Account, needsVerify = r.Value.NeedsVerify };
        });
        bridge.RegisterAsync("auth.start", async args =>
        {
            // The wire method keeps its name; the v3.1.0 payload is {email}.
            RequireLauncherUpToDate();
            var email = RequireEmail(args);
            return await Auth.StartEmailAsync(email, ct);
        });
        bridge.RegisterAsync("auth.verify", async args =>
        {
            RequireLauncherUpToDate();
            var email = RequireEmail(args);
            // Trimming lets " 012345 " pass. "12 345" and non-ASCII digits fail, because
            // IsAsciiDigit only accepts 0-9.
            var code = (Str(args, "code") ?? string.Empty).Trim();
            if (code.Length != 6 || !code.All(char.IsAsciiDigit))
                throw new LauncherException("invalid_code", "Code must be 6 digits");
            return new { account = await Auth.VerifyEmailAsync(email, code, ct) };
        });
        bridge.RegisterAsync("auth.logout", async _ => { await Auth.LogoutAsync(ct); return null; });
        bridge.RegisterAsync("account.me", async _ => await Auth.RefreshAccountAsync(ct));

        // account: balance + site shortcuts
        bridge.RegisterAsync("account.balance", async _ => await Api.GetBalanceAsync(ct));
        // Open one account page by SERVER-advertised key — the URL is composed
        // here (per UI language) and reported back, never taken over the wire,
        // so the page only ever lands on our own origin.
        // Dry-run-gated like launch/checkout: the URL is still reported.
        bridge.Register("site.open", args =>
        {
            var key = Str(args, "page");
            // A key that SiteLinks does not know comes back as null and is reported as bad_url.
            var url = SiteLinks.Url(Config.Config.SiteUrl, Config.Language, key)
                ?? throw new LauncherException("bad_url", $"Unknown site page '{key}'");
            var opened = !Config.Config.DryRunGameLaunch;
            if (opened)
            {
                var psi = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
            }
            else Log.Info($"[dry-run] Browser NOT opened: {url}");
            return new { url, opened };
        });

        // account: checkout topup (server-mediated)
        bridge.RegisterAsync("account.topup.create", async args =>
        {
            // Long yields null for a fraction such as 10.5, for a numeric string such as "100",
            // and for values outside Int64. All of these map to invalid_amount.
            var coins = Long(args, "coins") ?? throw new LauncherException("invalid_amount", "Coins are required");
            var method = Str(args, "method") ?? throw new LauncherException("invalid_method", "Method is required");
            // When sandbox is missing or is not a JSON boolean, it is sent as false.
            return await Api.TopupCreateAsync(coins, method, Bool(args, "sandbox"), ct);
        });
        bridge.RegisterAsync("account.topup.order", async args
            => await Api.TopupOrderAsync(Str(args, "orderRef") ?? throw new LauncherException("not_found", "Order reference is required"), ct));
        // The server-built checkout URL — in dry-run it is reported, NOT opened
        // (unlike shell.openUrl, which is a UI "open in browser" affordance).
        bridge.Register("topup.openCheckout", args =>
        {
            var raw = Str(args, "url");
            // Composed by the server (xsolla.api.BrowserPaymentUrl) — only
            // https is accepted, and it carries one-time login tokens.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new LauncherException("bad_url", $"Refused to open checkout '{raw}'");
            var opened = !Config.Config.DryRunGameLaunch;
            if (opened)
            {
                var psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
            }
            else Log.Info($"[dry-run] Checkout NOT opened: {uri.AbsoluteUri}");
            return new { url = uri.AbsoluteUri, opened };
        });

        // launcher
        bridge.RegisterAsync("launcher.status", async _ =>
        {
            // Mirrors and game languages are applied before the response is built, so the
            // availableGameLanguages returned below already reflect this status.
            var st = await Api.GetStatusAsync(ct);
            // Manifest-advertised client mirrors; null keeps the current ones.
            _updates?.SetMirrors(st.Client?.Mirrors);
            // The manifest's next-launch language picker.
            Config.SetAvailableGameLanguages(st.Client?.Languages);
            _launcherUpdates?.OnStatus(st);
            // The launcher section's MinVersion takes precedence. The top-level field is the
            // fallback.
            var minVersion = st.Launcher?.MinVersion ?? st.MinLauncherVersion;
            return new
            {
                servers = st.Servers,
                maintenance = st.Maintenance,
                news = st.News,
                minLauncherVersion = minVersion,
                outdated = SelfUpdater.IsNewer(minVersion, AppVersion),
                mandatory = _updates?.Enabled ?? false,
                launcherUpdate = _launcherUpdates?.View(),
                availableGameLanguages = Config.AvailableGameLanguages,
                gameLanguage = Config.GameLanguage,
            };
        });
        bridge.RegisterAsync("launcher.servers", async _
            => ServersView(await GetServersAsync(ct)));

        // game.play — one client per character; `gameAccountId` selects the character.
        bridge.RegisterAsync("game.play", async args => await PlayAsync(Long(args, "gameAccountId"), ct));

        // game.options — open the game client's in-game options.
        bridge.RegisterAsync("game.options", async _ =>
        {
            // Task.Run keeps the synchronous OpenOptions off the calling thread. ct only prevents
            // the start if it is already cancelled.
            var o = await Task.Run(() => Game.OpenOptions(Config.ClientPath, Config.Config.DryRunGameLaunch), ct);
            return new { o.DryRun, o.ProcessId, o.AlreadyRunning };
        });

        // support — the user's own 1:1 support tickets (read-only).
        bridge.RegisterAsync("support.list", async _ => await Api.GetSupportTicketsAsync(ct));
        bridge.RegisterAsync("support.seen", async args =>
        {
            var no = Long(args, "no") ?? throw new LauncherException("ticket_not_found", "Ticket number is required");
            await Api.MarkSupportSeenAsync(no, ct);
            return null;
        });

        // Системное TNC-уведомление новости: клик по
        // нему сфокусирует окно — переключение на «Новости» делает UI,
        // только если этот экран НЕ изменён и без модалки. Фоллбэк —
        // тост в шелле. tag несёт id/slug/sentAt последней новости.
        bridge.Register("app.notify", args =>
        {
            var title = (Str(args, "title") ?? string.Empty).Trim();
            var body = (Str(args, "body") ?? string.Empty).Trim();
            if (title.Length == 0 || body.Length == 0)
                throw new LauncherException("bad_request", "Notification needs title and body");
            var tag = Str(args, "tag") ?? string.Empty;
            // Application.Current is assumed to be live here. Invoke blocks until the window
            // reports whether the notification was shown.
            var shown = System.Windows.Application.Current!.Dispatcher
                .Invoke(() => window.Notify(title, body, tag));
            return new { shown };
        });

        // game.accounts — the user's characters.
        // `selectedId` is resolved from the per-player persisted selection
        // clamped to existing (first-ever default = lowest id).
        bridge.RegisterAsync("game.accounts.list", async _ =>
        {
            var list = await Api.GetGameAccountsAsync(ct);
            return new
            {
                characters = list.Items,
                createdToday = list.CreatedToday,
                createLimitPerDay = list.CreateLimitPerDay,
                selectedId = ResolveSelected(list.Items),
                running = Game.RunningAccountIds(),
            };
        });
        bridge.Register("game.accounts.select", args =>
        {
            // Only a JSON integer is accepted. A missing, string or fractional id fails as
            // not_found.
            var id = Long(args, "id") ?? throw new LauncherException("not_found", "Game account id is required");
            // Scoped per signed-in user; id validated against
            // the current list by the UI (an unknown id just never resolves).
            var who = Auth.Account ?? throw new LauncherException("unauthorized", "Not signed in");
            Config.SetSelectedGameAccount(who.Id, id);
            return new { selectedId = id };
        });
        bridge.RegisterAsync("game.accounts.create", async args =>
        {
            // Passing a null label (missing, blank or whitespace) is allowed.
            var result = await Api.CreateGameAccountAsync(NormalizeLabel(args), ct);
            Log.Info($"Game account #{result.Number} created (id={result.Id})");
            return result;
        });
        bridge.RegisterAsync("game.accounts.rename", async args =>
        {
            var id = Long(args, "id") ?? throw new LauncherException("not_found", "Game account id is required");
            return await Api.RenameGameAccountAsync(id, NormalizeLabel(args), ct);
        });

        // settings
        bridge.Register("settings.get", _ => SettingsView());
        bridge.Register("settings.set", args =>
        {
            var clientPath = Str(args, "clientPath");
            var language = Str(args, "language");
            // "auto" (follow the launcher UI language at each launch) is a
            // wire value alongside the concrete codes.
            var gameLanguageGiven = args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty("gameLanguage", out var gameLanguageEl)
                && (gameLanguageEl.ValueKind == JsonValueKind.String || gameLanguageEl.ValueKind == JsonValueKind.Null);
            var gameLanguageRaw = Str(args, "gameLanguage");
            var gameLanguageFollow = gameLanguageGiven && (gameLanguageRaw is null || gameLanguageRaw == "auto");

            // A supplied clientPath must be absolute and, if it differs from
            // the saved one, is normalized as a client folder.
            if (clientPath is not null)
            {
                clientPath = clientPath.Trim();
                if (!Path.IsPathFullyQualified(clientPath))
                    throw new LauncherException("bad_path", $"Not an absolute path: '{clientPath}'");
                // The comparison ignores case. If the path is the same as the saved one, it is
                // kept as the trimmed input and folder resolution is not re-run on it.
                if (!string.Equals(InstallLocation.Normalize(clientPath),
                                   InstallLocation.Normalize(Config.ClientPath), StringComparison.OrdinalIgnoreCase))
                    clientPath = NormalizeClientDir(clientPath);
            }

            // All validation happens before UpdateUser, so a rejected field means nothing in the
            // request is saved.
            if (language is not null && Array.IndexOf(ConfigService.Languages, language) < 0)
                throw new LauncherException("bad_language", $"Unknown language '{language}'");
            if (gameLanguageGiven && !gameLanguageFollow
                && Array.IndexOf(GameLanguage.Supported, gameLanguageRaw!) < 0)
                throw new LauncherException("bad_language", $"Unknown game language '{gameLanguageRaw}'");
            // Only JSON true or false are used. Any other value becomes null and leaves
            // MinimizeOnLaunch unchanged.
            var minimize = args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty("minimizeOnLaunch", out var minimizeEl)
                && (minimizeEl.ValueKind == JsonValueKind.True || minimizeEl.ValueKind == JsonValueKind.False)
                ? minimizeEl.GetBoolean() : (bool?)null;
            Config.UpdateUser(u =>
            {
                if (clientPath is not null) u.ClientPath = clientPath;
                if (language is not null) u.Language = language;
                // gameLanguage null/"auto" follows the UI language at launch;
                // a concrete code is stored as-is.
                if (gameLanguageFollow) u.GameLanguage = null;
                else if (gameLanguageGiven) u.GameLanguage = gameLanguageRaw;
                if (minimize is not null) u.MinimizeOnLaunch = minimize;
            });
            return SettingsView();
        });
        bridge.Register("settings.pickFolder", args =>
        {
            var raw = window.PickFolder(Str(args, "title"), Config.ClientPath);
            if (raw is null) return null; // cancelled
            // Normalize the selection as the same client folder settings.set does.
            string path;
            // A normalization failure goes back to the caller as data with its error code, not as
            // an exception, so the picker can show why the folder was rejected.
            try { path = NormalizeClientDir(raw); }
            catch (LauncherException ex) { return new { path = raw, exists = false, error = ex.Code }; }
            return new { path, exists = GameLauncher.ClientExists(path), error = (string?)null };
        });
        bridge.Register("settings.checkClient", args =>
        {
            var path = Str(args, "path");
            // Only an ABSOLUTE path — never resolved against the launcher's
            // cwd, so a relative value can't false-negative a good client.
            var ok = path is not null && Path.IsPathFullyQualified(path) && GameLauncher.ClientExists(path);
            return new { ok };
        });

        // window controls (frameless shell)
        bridge.Register("window.minimize", _ => { window.Minimize(); return null; });
        bridge.Register("window.close", _ => { window.CloseWindow(); return null; });
        // Drag is a *gesture*, not a command: the shell turns it into a native
        // OS drag-move on the next mouse-move (see MainWindow.ArmDrag).
        bridge.Register("window.drag", _ => { window.BeginDrag(); return null; });
        // Same for resize: the operator grabbed a named edge of the frameless
        // window.
        bridge.Register("window.resize", args => { window.BeginResize(Str(args, "edge") ?? ""); return null; });
    }

    private async Task<ServersStatusDto> GetServersAsync(CancellationToken ct)
    {
        // Only a 404 falls back to the status call. Any other API error propagates.
        try { return await Api.GetServersAsync(ct); }
        catch (ApiException ex) when (ex.HttpStatus == 404)
        {
            // Older backend without /api/launcher/servers -> top-level fallback.
            var st = await Api.GetStatusAsync(ct);
            // CheckedAt is left at its default in this fallback.
            return new ServersStatusDto { Servers = st.Servers, Maintenance = st.Maintenance };
        }
    }

    private static object ServersView(ServersStatusDto s) => new
    {
        servers = s.Servers.Select(x => new { x.Id, x.Name, x.Status, x.Effective, x.Load }),
        maintenance = s.Maintenance,
        checkedAt = s.CheckedAt,
    };

    private static string RequireEmail(JsonElement args)
    {
        // Trimmed; length-bounded and must contain '@'.
        var email = (Str(args, "email") ?? string.Empty).Trim();
        // The bounds are inclusive. "a@b" (3 chars) is the shortest accepted value and 254 chars
        // is the longest. Only the presence of '@' is checked.
        if (email.Length is < 3 or > 254 || !email.Contains('@'))
            throw new LauncherException("invalid_email", "Invalid e-mail");
        return email;
    }

    /// <summary>
    /// Returns null when args is not an object, when the key is absent or not a number, or when the
    /// number is fractional or outside Int64.
    /// </summary>
    private static long? Long(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object
           && args.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var i) ? i : null;

    /// <summary>
    /// Only a JSON string is read. A number or a JSON null under the key gives null.
    /// </summary>
    private static string? Str(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object
           && args.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns false for anything that is not a JSON boolean, including an absent key.
    /// </summary>
    private static bool Bool(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object
           && args.TryGetProperty(name, out var v)
           && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
           && v.GetBoolean();


    /// <summary>
    /// On an update-mandated build every e-mail sign-in attempt is refused
    /// before the API call.</summary>
    private void RequireLauncherUpToDate()
    {
        // Before Attach there is no controller. Mandatory then compares as not true and sign-in is
        // not blocked.
        if (_launcherUpdates?.Mandatory == true)
            throw new LauncherException("launcher_update_required",
                $"Launcher {AppVersion} is below the minimum version — update first");
    }

    /// <summary>Id of a character that still exists (the persisted per-player
    /// selection, clamped), falling back to the lowest id — never the «newest»
    /// as a semantic. Empty → null → default character.</summary>
    private long? ResolveSelected(IReadOnlyList<GameAccountDto> items)
    {
        if (items.Count == 0) return null;
        var saved = Auth.Account is { } who ? Config.GetSelectedGameAccount(who.Id) : null;
        // A saved id that is no longer in the list falls back to items[0]. For example, saved 42
        // with ids [7, 9] gives 7.
        return saved is { } id && items.Any(a => a.Id == id) ? id : items[0].Id; // server list is id-ascending (items[0] = lowest)
    }

    /// <summary>Optional character label from game.accounts.create/rename args — trimmed; empty → null.</summary>
    private static string? NormalizeLabel(JsonElement args)
    {
        // Whitespace-only labels trim to empty and become null.
        var raw = Str(args, "label")?.Trim();
        return string.IsNullOrEmpty(raw) ? null : raw;
    }

    // ------------------------------------------------------------- settings

    /// <summary>
    /// Normalizes a chosen folder into the client folder via
    /// <see cref="InstallLocation.NormalizeClientDir"/>: an existing client
    /// is recognized, and non-empty folders are told apart from empty ones.
    /// </summary>
    private static string NormalizeClientDir(string raw)
        => InstallLocation.NormalizeClientDir(
            raw, KnownFolders.Current(), GameLauncher.ClientExists,
            d => Directory.Exists(d) && Directory.EnumerateFileSystemEntries(d).Any());

    private object SettingsView() => new
    {
        clientPath = Config.ClientPath,
        clientFound = GameLauncher.ClientExists(Config.ClientPath),
        languageSetting = Config.LanguageSetting,
        language = Config.Language,
        gameLanguage = Config.GameLanguage,
        gameLanguageChosen = Config.GameLanguageChosen is not null,
        minimizeOnLaunch = Config.MinimizeOnLaunch,
        version = AppVersion,
    };

    /// <summary>
    /// The build suffix after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2". If the attribute
    /// is missing, the value is "0.0.0".
    /// </summary>
    public static string AppVersion { get; } =
        typeof(LauncherCore).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public void Dispose()
    {
        // Cancel comes first so handlers see cancellation before the controllers and the Api
        // client are disposed. The token source is disposed last because those handlers still hold
        // its token.
        _lifetime.Cancel();
        _updates?.Dispose();
        _troubleshoot?.Dispose();
        _launcherUpdates?.Dispose();
        _news?.Dispose();
        Api.Dispose();
        _lifetime.Dispose();
    }
}
