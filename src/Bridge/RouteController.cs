/*
 * Picks the network route the game client connects through, either direct or via a relay, and
 * exposes it over the bridge as the commands route.list, route.probe and route.select. Routing
 * data from the API is cached for five minutes, and per-route probe results are kept in a
 * dictionary guarded by _sync. Batch probes run one at a time under _probeLock, and each view
 * reports whether a batch is in progress. At launch, ResolveForLaunchAsync refreshes measurements
 * as needed and asks RoutePlanner to pick a route. It falls back to direct when there are no
 * relays, when ClientSupportsRoute is false, or when no environment can be built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Routing;

namespace JalsaRen.Launcher.Bridge;

public sealed partial class RouteController
{
    private readonly LauncherCore _core;
    private RoutingDto? _routing;
    private DateTime _routingAt;
    /// <summary>
    /// Guarded by _sync; true while a probe batch runs, and copied into every view as "measuring".
    /// </summary>
    private bool _measuring;
    private (string, DateTime, bool)? _clientSupport;
    private readonly object _sync = new();
    /// <summary>
    /// Lets only one MeasureAllAsync batch probe at a time; later callers wait for the running
    /// batch to finish.
    /// </summary>
    private readonly SemaphoreSlim _probeLock = new(1, 1);

    /// <summary>
    /// Keyed by route id; a null Ms means the probe got no answer for that route.
    /// </summary>
    private readonly Dictionary<string, Measure> _measures = new();

    private static readonly TimeSpan RoutingTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MeasureTtl = TimeSpan.FromMinutes(10);

    private sealed record Measure(IPAddress? Ip, int? Ms, DateTime AtUtc);

    public RouteController(LauncherCore core)
    {
        _core = core;
    }

    public void Register(BridgeHost bridge, CancellationToken ct)
    {
        bridge.RegisterAsync("route.list", async args =>
        {
            var routing = await GetRoutingAsync(ct, force: false);
            // The flag is set before the fire-and-forget probe starts, so the view returned here
            // already shows measuring = true; fresh results arrive later as a "route.state" event.
            if (RoutePlanner.HasRelays(routing) && MeasuresStale(routing))
            {
                lock (_sync)
                {
                    _measuring = true;
                }

                _ = Task.Run(() => ProbeAndEmitAsync(bridge, ct), ct);
            }

            return View(routing);
        });

        bridge.RegisterAsync("route.probe", async _ =>
        {
            var routing = await GetRoutingAsync(ct, force: false);
            await MeasureAllAsync(routing, RouteProbe.DefaultTimeout, attempts: 3, ct);
            return View(routing);
        });

        bridge.RegisterAsync("route.select", async args =>
        {
            var routing = await GetRoutingAsync(ct, force: false);
            // Anything but an object with a string "id" becomes null and is rejected below.
            var id = args.ValueKind == JsonValueKind.Object &&
                     args.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

            id = id?.Trim().ToLowerInvariant();
            // "auto" is accepted without matching a route. For example " EU " becomes "eu" and
            // passes only if some route has that id.
            if (id is null || (id != "auto" && routing.Routes.All(r => r.Id != id)))
            {
                throw new LauncherException("bad_request", $"Unknown route '{id}'");
            }

            _core.Config.UpdateUser(u => u.Route = id);
            Log.Info($"Route: player chose '{id}'");
            return View(routing);
        });
    }

    /// <summary>
    /// Nothing awaits this task, so failures other than cancellation are logged here instead of
    /// being lost.
    /// </summary>
    private async Task ProbeAndEmitAsync(BridgeHost bridge, CancellationToken ct)
    {
        try
        {
            var routing = await GetRoutingAsync(ct, force: false);
            await MeasureAllAsync(routing, RouteProbe.DefaultTimeout, attempts: 3, ct);
            bridge.Emit("route.state", View(routing));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn($"Route: background probe failed: {e.Message}");
        }
    }

    private async Task<RoutingDto> GetRoutingAsync(CancellationToken ct, bool force)
    {
        if (!force && _routing is not null && DateTime.UtcNow - _routingAt < RoutingTtl)
        {
            return _routing;
        }

        var routing = await _core.Api.GetRoutesAsync(ct);
        // Routes with blank ids are dropped, so every id used as a key in _measures is non-blank.
        routing.Routes = routing.Routes.Where(r => !string.IsNullOrWhiteSpace(r.Id)).ToList();

        _routing = routing;
        _routingAt = DateTime.UtcNow;
        return routing;
    }

    private bool MeasuresStale(RoutingDto routing)
    {
        lock (_sync)
        {
            // Stale when nothing has been measured yet, when a route has no entry, or when any
            // single entry is older than MeasureTtl (10 minutes).
            return _measures.Count == 0 || routing.Routes.Any(r => !_measures.ContainsKey(r.Id))
                || _measures.Values.Any(m => DateTime.UtcNow - m.AtUtc > MeasureTtl);
        }
    }

    private Dictionary<string, int?> MeasuredMs()
    {
        lock (_sync)
        {
            // Returns a snapshot, so callers can read the times without holding the lock.
            return _measures.ToDictionary(kv => kv.Key, kv => kv.Value.Ms);
        }
    }

    private async Task MeasureAllAsync(RoutingDto routing, TimeSpan timeout, int attempts, CancellationToken ct)
    {
        await _probeLock.WaitAsync(ct);
        try
        {
            lock (_sync)
            {
                _measuring = true;
            }

            // All routes are probed concurrently, and the results are stored only after every
            // probe has finished.
            var results = await Task.WhenAll(routing.Routes.Select(async r =>
            {
                var (ip, ms) = await RouteProbe.MeasureAsync(r, timeout, attempts, ct);
                return (r.Id, (ip, ms));
            }).ToList());

            foreach (var (id, (ip, ms)) in results)
            {
                lock (_sync)
                {
                    _measures[id] = new Measure(ip, ms, DateTime.UtcNow);
                }
            }

            Log.Info("Route: measured " + string.Join(", ", routing.Routes.Select(r =>
            {
                var m = MeasuredMs().GetValueOrDefault(r.Id);
                // A relay answering in 40 ms with ExtraMs 15 logs "eu=40ms+15", a direct route
                // logs just "30ms", and a missing or null time logs "no answer".
                return $"{r.Id}={(m is { } x ? $"{x}ms{(r.Direct ? "" : $"+{r.ExtraMs}")}" : "no answer")}";
            })));
        }
        finally
        {
            // Runs even on cancellation or probe failure, so the flag never stays set and the
            // semaphore is always released.
            lock (_sync)
            {
                _measuring = false;
            }

            _probeLock.Release();
        }
    }

    /// <summary>
    /// status is "unknown" for a route never probed, "none" when probed without an answer, and "ok"
    /// when a time exists.
    /// </summary>
    private object View(RoutingDto routing)
    {
        var configured = RoutePlanner.NormalizeChoice(_core.Config.User.Route, routing);
        var measured = MeasuredMs();
        var selected = RoutePlanner.Pick(routing, configured, measured);
        bool measuring;
        lock (_sync)
        {
            measuring = _measuring;
        }

        return new
        {
            hasRelays = RoutePlanner.HasRelays(routing),
            configured,
            selected = selected.Id,
            measuring,
            routes = routing.Routes.Select(r => new
            {
                r.Id,
                r.Direct,
                r.Name,
                region = r.Region ?? string.Empty,
                estimateMs = RoutePlanner.Estimate(r, measured.GetValueOrDefault(r.Id)),
                status = !measured.ContainsKey(r.Id) ? "unknown" : measured[r.Id] is null ? "none" : "ok"
            })
        };
    }

    public async Task<LaunchRoute> ResolveForLaunchAsync(string clientDir, CancellationToken ct)
    {
        var direct = new LaunchRoute("direct", null, "direct");
        var routing = await GetRoutingAsync(ct, false);
        if (!RoutePlanner.HasRelays(routing))
        {
            return direct;
        }

        var choice = RoutePlanner.NormalizeChoice(_core.Config.User.Route, routing);
        if (choice == "direct")
        {
            return direct;
        }

        if (choice == "auto")
        {
            // Probes only when measurements are stale, using a 1.5 s timeout and a single attempt.
            // The bridge commands use the default timeout and three attempts.
            if (MeasuresStale(routing))
            {
                await MeasureAllAsync(routing, TimeSpan.FromSeconds(1.5), attempts: 1, ct);
            }
        }
        else
        {
            // An explicit choice is re-probed on every launch even if fresh data exists. A null
            // time then fails the launch instead of falling back to direct.
            var chosen = routing.Routes.First(r => r.Id == choice);
            await MeasureOneAsync(chosen, ct);
            var ms = MeasuredMs().GetValueOrDefault(choice);
            if (ms is null)
            {
                throw new LauncherException("route_unreachable",
                    $"Connection server '{choice}' ({chosen.Host}) does not answer");
            }
        }

        var pick = RoutePlanner.Pick(routing, choice, MeasuredMs());
        if (pick.Direct)
        {
            return direct;
        }

        if (!ClientSupportsRoute(clientDir))
        {
            Log.Warn($"Route: r2o_client.dll in {clientDir} has no R2O_ROUTE support (old client) — direct connection");
            return direct;
        }

        IPAddress? ip;
        lock (_sync)
        {
            // The address found while probing is reused; DNS is queried only when no measurement
            // holds an address.
            ip = _measures.GetValueOrDefault(pick.Id)?.Ip;
        }

        ip ??= (await RouteProbe.ResolveAsync(pick.Host, ct)).FirstOrDefault();
        if (ip is null)
        {
            // Auto mode degrades to direct, while an explicit choice reports the error.
            if (choice == "auto")
            {
                return direct;
            }

            throw new LauncherException("route_unreachable",
                $"Connection server '{pick.Id}' ({pick.Host}) does not resolve");
        }

        // The addresses of the direct route's host are added to the routing's server IPs before
        // building the environment.
        var serverIps = routing.ServerIps.ToList();
        var directRoute = RoutePlanner.DirectRoute(routing);
        if (!string.IsNullOrWhiteSpace(directRoute.Host))
        {
            serverIps.AddRange((await RouteProbe.ResolveAsync(directRoute.Host, ct)).Select(a => a.ToString()));
        }

        // A null result means the pick cannot be routed, and why holds the reason that is logged.
        var env = RoutePlanner.BuildEnv(routing, pick, ip, serverIps, out var why);
        if (env is null)
        {
            Log.Warn($"Route: cannot route via '{pick.Id}' ({why}) — direct connection");
            return direct;
        }

        var estimate = RoutePlanner.Estimate(pick, MeasuredMs().GetValueOrDefault(pick.Id));
        var directMs = MeasuredMs().GetValueOrDefault("direct");
        // The description names the route, its probed address, the user's choice, the estimated
        // latency and the direct time, or "no answer" when direct has none.
        return new LaunchRoute(pick.Id, env,
            $"{pick.Id} via {ip} (choice {choice}, ~{estimate} ms; direct {(directMs is { } d ? $"{d} ms" : "no answer")})");
    }

    /// <summary>
    /// This single probe neither waits on _probeLock nor sets _measuring.
    /// </summary>
    private async Task MeasureOneAsync(RouteDto route, CancellationToken ct)
    {
        var (ip, ms) = await RouteProbe.MeasureAsync(route, RouteProbe.DefaultTimeout, 1, ct);
        lock (_sync)
        {
            _measures[route.Id] = new Measure(ip, ms, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Env stays null for the direct route.
    /// </summary>
    public sealed record LaunchRoute(string Id, string? Env, string Description);
}
