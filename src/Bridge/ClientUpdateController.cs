using System.Net.Http;
using System.Text.Json;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// Keeps the client files up to date: runs a <see cref="ClientUpdater"/>
/// on request from the UI and streams its progress to the UI. When no
/// update source is configured, the check reports the updater as unavailable.
/// </summary>
public sealed class ClientUpdateController : IDisposable
{
    readonly LauncherCore _core;
    readonly HttpClient _http = UpdateHttp.Create();
    readonly object _sync = new();

    // Result of the last check or update, with the folder and language it
    // was made for. Language is part of the key: the file set depends on it.
    UpdatePlan? _plan;
    string? _planDir;
    string? _planLang;

    CancellationTokenSource? _running;
    DateTime _lastEmit;

    // Mirrors from the saved settings, replaced by the ones the API sends.
    List<UpdateMirror> _mirrors;

    /// <summary>
    /// Folder that a check found current, and when: lets a game start
    /// without a network round trip for six hours. Process-lifetime only —
    /// a relaunch re-checks.
    /// </summary>
    string? _verifiedDir;
    DateTime _verifiedAt;

    // Newest client version known from a signed manifest of a completed
    // check or update.
    readonly ClientVersionWatch _watch = new();

    // The folder/language pair the watch describes.
    string? _watchDir;
    string? _watchLang;

    // Watch version already pushed as client.ask.
    string? _reportedNewer;

    // Watch version of a manifest the API refused while serving its files
    // (update_required). Cleared by a check whose manifest is newer
    // (see MarkRefusedByApi).
    string? _refusedVersion;

    public ClientUpdateController(LauncherCore core)
    {
        _core = core;
        // Set once on the shared client, so every request of every run carries it.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"JalsaRenLauncher/{LauncherCore.AppVersion}");
        _mirrors = _core.Config.User.UpdateMirrors ?? [];
    }

    string Override => _core.Config.Config.UpdateBaseUrl.Trim();

    public bool Enabled { get { lock (_sync) return Override.Length > 0 || UpdateMirror.Prepare(_mirrors, "ru").Count > 0; } }

    /// <summary>
    /// Replaces the mirrors with the ones from the API (nothing changes if
    /// the list is the same).
    /// </summary>
    public void SetMirrors(List<UpdateMirror>? fromApi)
    {
        if (fromApi is null) return;
        // Region and URL in list order; a reordered list counts as a change.
        static string Key(IEnumerable<UpdateMirror> l) => string.Join('\n', l.Select(m => $"{m.Region}|{m.Url}"));
        lock (_sync)
        {
            // An unchanged list returns before saving, so the config is not rewritten.
            if (Key(fromApi) == Key(_mirrors)) return;
            _mirrors = fromApi;
        }
        // Saved so the next start uses the same list.
        _core.Config.UpdateUser(u => u.UpdateMirrors = fromApi);
        Log.Info($"Client mirrors from API: {string.Join(", ", fromApi.Select(m => $"{m.Url} ({m.Region ?? "any"})"))}");
    }

    /// <summary>Last check says the files are not up to date.</summary>
    public bool UpdateRequired
    {
        get
        {
            lock (_sync)
            {
                var dir = _core.Config.ClientPath;
                var lang = _core.Config.GameLanguage;
                // True when the last plan for this folder and language is behind. It is also true
                // when the watch knows a newer signed version for that pair, even if the files
                // match the manifest they were checked against.
                return _plan is { UpToDate: false } && _planDir == dir && _planLang == lang
                    || _watch.Newer is not null && _watchDir == dir && _watchLang == lang;
            }
        }
    }

    /// <summary>The watched client version, but only while the last
    /// check or update for the current folder and language found the files
    /// up to date; otherwise <c>null</c>.</summary>
    public string? VerifiedVersion
    {
        get
        {
            // Both the watch and the plan must describe the current pair. Without that, a version
            // from another folder or language could be reported.
            lock (_sync)
                return _watchDir == _core.Config.ClientPath && _watchLang == _core.Config.GameLanguage
                    && _plan is { UpToDate: true } && _planDir == _watchDir && _planLang == _watchLang
                    ? _watch.Version
                    : null;
        }
    }

    /// <summary>
    /// Returns the version of a strictly newer client found within
    /// <paramref name="timeout"/> — immediately if one is already known —
    /// letting the startup gate hold Play until a bump is revealed;
    /// otherwise <c>null</c> once the window passes. Bounded: never a hang.
    /// </summary>
    public async Task<string?> PollNewerAsync(CancellationToken lifetime, TimeSpan timeout)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        cts.CancelAfter(timeout);
        try
        {
            while (true)
            {
                lock (_sync)
                    if (_watch.Newer is { } newer) return newer;
                await Task.Delay(250, cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Both the timeout and the lifetime end land here, and both give null.
            return null;
        }
    }

    /// <param name="lifetime">The window's life: a process exit cancels any run.</param>
    public void Register(BridgeHost bridge, CancellationToken lifetime)
    {
        bridge.RegisterAsync("client.check", async args =>
        {
            // No updater configured: the UI must not present a verdict.
            if (!Enabled) return new { available = false };
            var repair = args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty("repair", out var r) && r.ValueKind == JsonValueKind.True;
            // Expected passes the presumed version and any refusal for this pair into the check.
            var plan = await RunAsync(bridge, lifetime, (u, d, l, p, ct) => u.CheckAsync(d, repair, p, ct, l, Expected(d, l)));
            // 1048576 bytes per MB: 5242880 bytes prints as 5.0.
            Log.Info($"Client check{(repair ? " (repair)" : "")}: version {plan.Manifest.Version}, game language {_core.Config.GameLanguage}, {plan.Items.Count} file(s) / {plan.Bytes / 1048576.0:0.0} MB to download"
                + (plan.LocalBytes > 0 ? $" (+{plan.LocalBytes / 1048576.0:0.0} MB of changed files taken from the installed ones)" : ""));
            return new
            {
                available = true,
                upToDate = plan.UpToDate,
                files = plan.Items.Count,
                bytes = plan.Bytes,
                version = plan.Manifest.Version,
            };
        });

        bridge.RegisterAsync("client.update", async _ =>
        {
            if (!Enabled) throw new LauncherException("update_disabled", "Updates are not configured");
            // Files must not be replaced under a running process.
            if (_core.Game.RunningAccountIds().Length > 0)
                throw new LauncherException("client_running", "Close the game before updating");
            // A plan checked under another language or folder carries that
            // condition's file list: reuse would update the wrong set.
            UpdatePlan? plan;
            lock (_sync)
                plan = _planDir == _core.Config.ClientPath && _planLang == _core.Config.GameLanguage ? _plan : null;
            await RunAsync(bridge, lifetime, async (u, d, l, p, ct) =>
            {
                // A plan is reused only when it matches the current pair. Otherwise a fresh check
                // without repair runs inside the same run.
                plan ??= await u.CheckAsync(d, false, p, ct, l, Expected(d, l));
                return await u.UpdateAsync(d, plan, p, ct, l);
            });
            Log.Info("Client update finished");
            // Recomputed instead of taken from the plan, so a newer version already known from the
            // watch still reports not up to date after this update.
            return new { ok = true, upToDate = !UpdateRequired };
        });

        bridge.RegisterAsync("client.poll", async _ =>
        {
            if (!Enabled) return new { available = false, newer = false, version = (string?)null, pending = (string?)null };
            // 20 s window; a miss is caught by a later check.
            var found = await PollNewerAsync(lifetime, TimeSpan.FromSeconds(20));
            return new
            {
                available = true,
                newer = found is not null,
                version = found,
                pending = _watch.Version,
            };
        });

        bridge.Register("client.cancel", _ =>
        {
            // Cancel runs under the lock. RunAsync clears _running under the same lock before
            // disposing the source, so Cancel never reaches a disposed source.
            lock (_sync) _running?.Cancel();
            return null;
        });

        // Version watch: once a check knows the client's manifest, its signature is polled
        // (often enough for client.poll's 20 s window); a newer client is sent once as client.ask.
        _ = Task.Run(async () =>
        {
            while (!lifetime.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(10), lifetime); } catch (OperationCanceledException) { return; }
                try
                {
                    if (!Enabled) continue;
                    var newer = await _watch.PollAsync(CreateSource(), UpdateTrust.ClientManifestPublicKey, lifetime);
                    lock (_sync)
                    {
                        if (newer is null || newer == _reportedNewer) continue;
                        _reportedNewer = newer;
                    }
                    Log.Info($"Client version watch: {newer} is published");
                    bridge.Emit("client.ask", new { version = newer });
                }
                catch (Exception ex) when (!lifetime.IsCancellationRequested) { Log.Warn("Client version watch: " + ex.Message); }
                catch (OperationCanceledException) { return; }
            }
        }, lifetime);
    }

    async Task<UpdatePlan> RunAsync(
        BridgeHost bridge, CancellationToken lifetime,
        Func<ClientUpdater, string, string, IProgress<UpdateProgress>, CancellationToken, Task<UpdatePlan>> work)
    {
        // Folder and language are read once, before the run, so the result is recorded for the
        // pair the work actually ran on, even if the settings change meanwhile.
        var dir = _core.Config.ClientPath;
        var lang = _core.Config.GameLanguage;
        CancellationTokenSource cts;
        lock (_sync)
        {
            if (_running is not null) throw new LauncherException("busy", "Update is already running");
            // _running is set under the lock before any await, so a second caller gets "busy"
            // instead of a parallel run. The finally below always clears it.
            cts = _running = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        }
        try
        {
            // First run: an empty designated folder is the expected state —
            // populating it is exactly what this is for.
            Directory.CreateDirectory(dir);
            var updater = new ClientUpdater(CreateSource(), UpdateTrust.ClientManifestPublicKey) { Warn = Log.Warn, Info = Log.Info };
            var progress = new Progress<UpdateProgress>(p => EmitThrottled(bridge, p));
            // Progress<T> is built before Task.Run, so its callbacks post to the context current
            // here and not to the worker thread.
            var plan = await Task.Run(() => work(updater, dir, lang, progress, cts.Token), cts.Token);
            lock (_sync)
            {
                _plan = plan;
                _planDir = dir;
                _planLang = lang;
                // A caught-up plan IS a current verdict for this folder.
                if (plan.UpToDate) { _verifiedDir = dir; _verifiedAt = DateTime.UtcNow; }
                // A signed manifest updates the watched version.
                if (plan.Signature is { } sig)
                {
                    _watch.SetKnown(plan.Manifest.Version, sig);
                    _watchDir = dir;
                    _watchLang = lang;
                    // A manifest newer than the refused one supersedes the refusal.
                    if (_refusedVersion is not null && ClientVersionWatch.IsNewer(plan.Manifest.Version, _refusedVersion))
                        _refusedVersion = null;
                }
            }
            // Sent only after the state above is stored, so a UI that reads UpdateRequired on
            // "idle" sees the new result.
            bridge.Emit("client.update", new { name = "idle", upToDate = plan.UpToDate });
            return plan;
        }
        catch (HttpRequestException ex) // refused connection / DNS failure
        {
            throw new UpdateException("network", ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!cts.IsCancellationRequested) // client timeout, not launcher Cancel
        {
            throw new UpdateException("network", $"Timeout: {ex.Message}", ex);
        }
        catch (Exception ex) when (Services.Troubleshoot.IoFailure.IsIo(ex)) // locked or inaccessible file
        {
            throw new UpdateException(Services.Troubleshoot.IoFailure.Classify(ex), $"{ex.GetType().Name}: {ex.Message}", ex);
        }
        finally
        {
            lock (_sync) _running = null;
            cts.Dispose();
        }
    }

    IUpdateSource CreateSource()
    {
        List<UpdateMirror> mirrors;
        lock (_sync) mirrors = _mirrors;
        return UpdateSourceFactory.Create(
                   Override, mirrors, _core.Config.Language, _http, Log.Warn)
               ?? throw new UpdateException("disabled", "No update mirrors");
    }

    /// <summary>
    /// Whether a check found this folder current within the last six hours.
    /// </summary>
    public bool VerifiedRecently(string dir)
    {
        lock (_sync)
            return _verifiedDir == dir && DateTime.UtcNow - _verifiedAt < TimeSpan.FromHours(6);
    }

    /// <summary>
    /// Absolute base URLs (http/https) the client files can be fetched
    /// from, for host allowlisting: the override if set, else whatever the
    /// injected mirrors list. Empty: nothing is fetched from updates.
    /// </summary>
    public IReadOnlyList<string> ProbeUrls()
    {
        lock (_sync)
        {
            if (Override.Length > 0)
            {
                var scheme = Uri.TryCreate(Override, UriKind.Absolute, out var u) ? u.Scheme : "";
                return scheme is "http" or "https"
                    ? [Override.EndsWith('/') ? Override : Override + "/"]
                    : [];
            }
            return UpdateMirror.Prepare(_mirrors, _core.Config.Language).Select(m => m.Url).ToList();
        }
    }

    public bool Busy { get { lock (_sync) return _running is not null; } }

    void EmitThrottled(BridgeHost bridge, UpdateProgress p)
    {
        // Check and download progress at most every 150 ms; the last file
        // of a phase always goes through.
        var now = DateTime.UtcNow;
        // Example: 100 ms after the last emit, 3 of 10 files is dropped, but 10 of 10 is sent.
        // Phases other than check and download are never throttled.
        if (p.Phase is "check" or "download"
            && (now - _lastEmit).TotalMilliseconds < 150 && p.FilesDone < p.FilesTotal)
            return;
        _lastEmit = now;
        bridge.Emit("client.update", new
        {
            name = p.Phase, filesDone = p.FilesDone, filesTotal = p.FilesTotal,
            bytesDone = p.BytesDone, bytesTotal = p.BytesTotal,
            localDone = p.LocalDone, localTotal = p.LocalTotal,
        });
    }

    /// <summary>
    /// What the manifest watch currently presumes this client to be;
    /// <c>null</c> unless it still concerns this folder/language pair.
    /// </summary>
    ManifestExpectation? Expected(string dir, string lang)
    {
        lock (_sync)
            return _watchDir == dir && _watchLang == lang
                ? new ManifestExpectation(_watch.Newer ?? _watch.Version, _refusedVersion)
                : null;
    }

    /// <summary>
    /// API <c>update_required</c> while serving this client's files: the
    /// verified version is marked as refused and passed to every further
    /// check through <see cref="Expected"/>.
    /// </summary>
    public void MarkRefusedByApi()
    {
        // Read before taking the lock. It is null unless the last result for the current folder
        // and language was up to date, and a null refusal stores nothing to wait for.
        var v = VerifiedVersion; // the presumption it overrode
        lock (_sync) _refusedVersion = v;
        Log.Info($"Client update: API refused files of version {v ?? "?"} (update_required) — waiting for a newer manifest");
    }

    public void Dispose() => _http.Dispose();
}
