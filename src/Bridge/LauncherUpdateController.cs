using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Api;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// Launcher self-update wiring.
///
/// The hourly status poll (<see cref="OnStatus"/>) carries launcher.version / minVersion / mirrors.
/// Nothing is decided before the first status has arrived, so a status that failed to load does
/// NOT count as "no update".
///
///  * keeps checking while a mandatory minimum is in force (only an actual update can satisfy it);
///  * downloads only when newer; into the staging cache;
///  * `launcher.update.state` mirrors progress; `launcher.update.apply` swaps the files and restarts now.
/// </summary>
public sealed class LauncherUpdateController : IDisposable
{
    /// <summary>
    /// A failed check is retried after ErrorRetry, and other checks after CheckInterval, as long as
    /// the announced version has not changed.
    /// </summary>
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    static readonly TimeSpan ErrorRetry    = TimeSpan.FromMinutes(10);

    readonly LauncherCore _core;
    readonly SelfUpdater _updater;
    readonly System.Net.Http.HttpClient _http = UpdateHttp.Create();
    readonly object _sync = new();
    readonly RollbackInfo _rollbackNotice;
    BridgeHost _bridge;
    CancellationToken _lifetime;
    string _state = "idle";
    string _latest;            // "0.4.1" — from status.launcher.version; null before the first status lands
    string _minimum;           // status.launcher.minVersion
    List<UpdateMirror> _mirrors = new();
    bool _statusSeen;          // no decision before the first status arrives
    DateTime _lastCheckUtc = DateTime.MinValue;
    string _lastCheckedLatest; // re-check immediately when a different announcement arrives
    StagedUpdate _staged;      // fetched, waiting for a restart
    long _bytesDone;
    long _bytesTotal;
    BridgeHost.BridgeError _error;
    bool _allowBad;            // "Retry" clears the ban list for one manual attempt
    bool _running;
    DateTime _lastEmit;

    public LauncherUpdateController(LauncherCore core, SelfUpdater updater)
    {
        _core = core;
        _updater = updater;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("JalsaRenLauncher/" + LauncherCore.AppVersion);

        // If the updater state cannot be read, the controller stays "idle" and construction still
        // completes.
        try
        {
            _rollbackNotice = updater?.TakeRollbackNotice();   // consumed once
            _staged = updater?.FindReady();                    // fetched in a previous session but never applied
            if (_staged != null) _state = "ready";
        }
        catch (Exception ex) { Log.Warn("Self-update: cannot read state: " + ex.Message); }

        if (_rollbackNotice != null)
            Log.Warn($"Self-update: version {_rollbackNotice.FailedVersion} did not start — back on {_rollbackNotice.RestoredVersion}");
    }

    static string Current => LauncherCore.AppVersion;

    /// <summary>True when the announced minimum version is newer than this launcher.</summary>
    public bool Mandatory { get { lock (_sync) return SelfUpdater.IsNewer(_minimum, Current); } }

    public object View()
    {
        lock (_sync) return new
        {
            available    = _updater != null,
            current      = Current,
            latest       = _latest,
            minimum      = _minimum,
            mandatory    = SelfUpdater.IsNewer(_minimum, Current),
            state        = _state,                 // idle | checking | downloading | ready | restarting | error
            readyVersion = _staged?.Version ?? _latest ?? _minimum,
            bytesDone    = _bytesDone,
            bytesTotal   = _bytesTotal,
            error        = _error,
            rolledBack   = _rollbackNotice == null ? null : new { failed = _rollbackNotice.FailedVersion, restored = _rollbackNotice.RestoredVersion },
            dir          = AppPaths.BaseDir.TrimEnd('\\'),
        };
    }

    public void Register(BridgeHost bridge, CancellationToken lifetime)
    {
        _bridge = bridge;
        _lifetime = lifetime;

        bridge.Register("launcher.update.state", _ => View());

        // Apply the staged update, then restart NOW. Refused while game files are being updated.
        bridge.RegisterAsync("launcher.update.apply", async args =>
        {
            var updater = _updater ?? throw new LauncherException("update_not_ready", "Self-update is disabled");
            StagedUpdate staged;
            lock (_sync)
            {
                // Apply is accepted only from "ready" with a staged update. Calls made while
                // checking or downloading are refused.
                if (_state != "ready" || _staged == null) throw new LauncherException("update_not_ready", "No launcher update is ready");
                staged = _staged;
            }
            if (_core.ClientUpdateBusy) throw new LauncherException("update_busy", "Game files are being updated");

            AppliedUpdate applied;
            try
            {
                // Pre-load the assemblies this process still needs before the files are swapped.
                applied = await Task.Run(() => { SelfUpdateRunner.PreloadAssemblies(); return updater.Apply(staged); });
            }
            catch (UpdateException ex) { Fail(ex); throw; }
            // "restarting" makes Evaluate return early, so no new check can start once the files
            // have been swapped.
            lock (_sync) _state = "restarting";
            Emit(true);
            // The restart is queued, not awaited, so the reply below is returned before the
            // restart begins.
            App.Current.Dispatcher.InvokeAsync(() => ((App)App.Current).RestartIntoUpdateAsync(updater, applied), System.Windows.Threading.DispatcherPriority.Background);
            return new { restarting = true, version = applied.ToVersion };
        });
        // Retry unbans both the latest and the minimum version and clears the throttle, so
        // Evaluate starts a check at once.
        bridge.Register("launcher.update.retry", _ => { lock (_sync) { _updater?.ClearBad(_latest); if (_minimum != null) _updater?.ClearBad(_minimum); _allowBad = true; _lastCheckUtc = DateTime.MinValue; _lastCheckedLatest = null; if (_state == "error") _state = "idle"; } Evaluate(); return View(); });

        // Opens the site's start page (siteUrl + "/" + language + "/start"). https/http only.
        bridge.Register("launcher.openSite", _ =>
        {
            // A trailing '/' on siteUrl is dropped: "x/" with language "de" gives "x/de/start".
            var url = _core.Config.Config.SiteUrl.Trim().TrimEnd('/') + "/" + _core.Config.Language + "/start";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new LauncherException("bad_url", $"Bad siteUrl '{url}'");
            // UseShellExecute hands the URL to the default browser. The returned process handle is
            // disposed at once.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return null;
        });

        _ = Task.Run(async () =>
        {
            while (!lifetime.IsCancellationRequested)
            {
                // The delay comes first, so this loop's first poll runs one full interval after
                // registration.
                try { await Task.Delay(CheckInterval, lifetime); } catch (OperationCanceledException) { return; }
                // A failed poll is only logged. The next attempt comes one interval later.
                try { OnStatus(await _core.Api.GetStatusAsync(lifetime)); }
                catch (Exception ex) when (!lifetime.IsCancellationRequested) { Log.Warn("Self-update: hourly status failed: " + ex.Message); }
                catch (OperationCanceledException) { return; }
            }
        }, lifetime);
    }

    /// <summary>Fed on every status fetch — the source of launcher.version / minVersion / mirrors.</summary>
    public void OnStatus(LauncherStatusDto status)
    {
        var l = status.Launcher;
        lock (_sync)
        {
            _statusSeen = true;
            // An unparsable version counts as no announcement.
            _latest  = SelfUpdater.TryParseVersion(l?.Version, out _) ? l!.Version.Trim() : null;
            // When the launcher block has no minVersion, the top-level MinLauncherVersion is used.
            _minimum = l?.MinVersion?.Trim() ?? status.MinLauncherVersion?.Trim();
            // A status without a launcher block leaves no mirrors, and CheckAsync then reports
            // "unavailable".
            _mirrors = l?.Mirrors ?? new();

            // Someone announced an older build after we staged a newer one: never silently downgrade
            // on apply — drop the old file and let the new decision stand.
            if (_staged != null && _latest != null && SelfUpdater.IsNewer(_staged.Version, _latest) && !SelfUpdater.IsNewer(_minimum, Current))
            {
                Log.Info($"Self-update: staged {_staged.Version} is newer than announced {_latest} — discarded");
                _updater?.DiscardStaged(_staged.Version);
                _staged = null;
                _state = "idle";
            }
        }
        Evaluate();
        Emit(true);
    }

    void Evaluate()
    {
        lock (_sync)
        {
            // Only one check runs at a time. Nothing starts before the first status arrives or
            // while restarting.
            if (!_statusSeen || _running || _state == "restarting") return;
            // A raised minimum can only be satisfied by an actual update. With no updater configured
            // we therefore show an error rather than an idle "all good".
            bool mandatoryBreak = SelfUpdater.IsNewer(_minimum, Current);
            bool wanted = SelfUpdater.IsNewer(_latest, Current) || mandatoryBreak;

            if (_updater == null)
            {
                SetState(mandatoryBreak ? "error" : "idle",
                         mandatoryBreak ? new("update_unavailable", "Self-update is disabled", null, null) : null);
                return;
            }

            if (!wanted)
            {
                // A version that is no longer wanted clears an earlier error.
                if (_state == "error") SetState("idle", null);
                return;
            }
            // The staged build already covers the announcement, so nothing is downloaded again.
            if (_state == "ready" && _staged != null && !SelfUpdater.IsNewer(_latest, _staged.Version)) return;
            // A changed announcement bypasses the throttle, because _lastCheckedLatest no longer
            // matches.
            if (_lastCheckedLatest == _latest && DateTime.UtcNow - _lastCheckUtc < (_state == "error" ? ErrorRetry : CheckInterval)) return;

            // _running is set under the lock before the task starts, and CheckAsync's finally
            // always clears it.
            _running = true;
            _lastCheckUtc = DateTime.UtcNow;
            _lastCheckedLatest = _latest;
            _bytesDone = _bytesTotal = 0;
            SetState("checking", null);
        }
        _ = Task.Run(CheckAsync);
    }

    async Task CheckAsync()
    {
        try
        {
            // Fail fast on a non-writable folder instead of downloading an update that cannot be applied.
            if (!SelfUpdater.CanWrite(_updater.AppDir))
                throw new UpdateException("no_write_access", "Launcher folder is read-only: " + _updater.AppDir);

            IUpdateSource sources;
            bool allowBad;
            // Mirrors and _allowBad are read under the lock because OnStatus and Retry replace
            // them from other threads.
            lock (_sync) { sources = UpdateSourceFactory.Create(_core.Config.Config.LauncherUpdateBaseUrl, _mirrors, _core.Config.Language, _http, Log.Warn); allowBad = _allowBad; }
            if (sources == null) throw new UpdateException("unavailable", "No launcher mirrors in API status");

            var staged = await _updater.PrepareAsync(sources, new ProgressSink(OnProgress), _lifetime, allowBad)
                         ?? throw new UpdateException("unavailable", "Update server has no newer launcher yet");
            lock (_sync)
            {
                _staged = staged;
                // The one-off permission to use banned versions ends only after a successful
                // stage.
                _allowBad = false;
                SetState("ready", null);
            }
            Log.Info("Self-update: " + staged.Version + " is ready (restart to apply, or it applies on the next start)");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Errors are mapped to codes here. TaskCanceledException can only mean a timeout at
            // this point, because lifetime cancellation is filtered by the catch above.
            Fail(ex is UpdateException u ? u :
                 ex is System.Net.Http.HttpRequestException or System.Net.Http.HttpIOException ? new UpdateException("network", ex.Message, ex) :
                 ex is TaskCanceledException ? new UpdateException("network", "Timeout: " + ex.Message, ex) :
                 ex is System.IO.IOException or UnauthorizedAccessException ? new UpdateException("apply_failed", ex.Message, ex) :
                 ex);
        }
        finally { lock (_sync) _running = false; Emit(true); }
    }

    void Fail(Exception ex)
    {
        var e = BridgeHost.ToError(ex);
        lock (_sync)
        {
            // A rollback is no error unless the minimum already demands an update.
            if (e.Code == "update_rolled_back" && !SelfUpdater.IsNewer(_minimum, Current)) SetState("idle", null);
            else SetState("error", e);
        }
        Log.Warn("Self-update: " + e.Code + ": " + e.Message);
        Emit(true);
    }

    void OnProgress(UpdateProgress p)
    {
        lock (_sync)
        {
            // Only the download phase changes the state or byte counts. Other phases just trigger
            // a throttled emit.
            if (p.Phase == "download") { _state = "downloading"; _bytesDone = p.BytesDone; _bytesTotal = p.BytesTotal; }
        }
        Emit(false);
    }

    void SetState(string state, BridgeHost.BridgeError error) { _state = state; _error = error; }

    void Emit(bool force)
    {
        var now = DateTime.UtcNow;
        // Unforced emits are limited to one per 200 ms. Progress every 50 ms gives about 5 events
        // a second. Forced emits always go out.
        if (!force && (now - _lastEmit).TotalMilliseconds < 200) return;
        _lastEmit = now;
        _bridge?.Emit("launcher.update", View());
    }

    public void Dispose() => _http.Dispose();

    sealed class ProgressSink : IProgress<UpdateProgress>
    {
        readonly Action<UpdateProgress> on;
        public ProgressSink(Action<UpdateProgress> on) => this.on = on;
        public void Report(UpdateProgress value) => on(value);
    }
}
