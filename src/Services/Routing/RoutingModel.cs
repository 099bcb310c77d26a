using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using JalsaRen.Launcher.Services.Api;

namespace JalsaRen.Launcher.Services.Routing;

/// <summary>What JSON gives about one route, and how the launcher works with it.</summary>
public sealed class RouteDto
{
    public string Id { get; set; } = string.Empty;
    public LocalizedText Name { get; set; } = new();
    public bool Direct { get; set; }
    public string Host { get; set; } = string.Empty;   // a name or an IP
    public string? Region { get; set; }
    public int ChannelPort { get; set; }
    public int FieldPort { get; set; }
    public int ProbePort { get; set; }  // what a player tests when the infra is up
    public int ExtraMs { get; set; }    // what the route adds to the distance over the internet (ignored on the direct route)
}

public sealed class RoutingDto
{
    public string Default { get; set; } = "auto";
    public List<RouteDto> Routes { get; set; } = new();
    public int ChannelPort { get; set; } = 11004;
    public int FieldPort { get; set; } = 11005;
    public int AutoMarginMs { get; set; } = 15;       // auto does not switch for a trifle
    public List<string> ServerIps { get; set; } = new();
}

/// <summary>How the launcher picks a route, and how it hands it to the client: an R2O_ROUTE variable on the
/// process.</summary>
public static class RoutePlanner
{
    public const string Auto = "auto";
    public const string Direct = "direct";
    public const string EnvName = "R2O_ROUTE";
    /// <summary>
    /// Eight servers give at most sixteen mappings in the variable.
    /// </summary>
    public const int MaxServerIps = 8;

    /// <summary>What is stored means nothing unless that route is there. An empty or unknown choice falls back
    /// to the routing's default: direct if it says so, otherwise auto.</summary>
    public static string NormalizeChoice(string? saved, RoutingDto routing)
    {
        var s = (saved ?? string.Empty).Trim().ToLowerInvariant();
        if (s == Auto) return Auto;
        // "auto" is matched before the routes, so a route with the id "auto" is never chosen here.
        if (s.Length > 0 && routing.Routes.Any(r => r.Id == s)) return s;
        // Only a Default of exactly "direct" is honoured; any other value means auto.
        return routing.Default == Direct ? Direct : Auto;
    }

    public static bool HasRelays(RoutingDto routing) => routing.Routes.Any(r => !r.Direct);

    /// <summary>The direct route: from routing.json if it is there, otherwise one built from the default ports.</summary>
    public static RouteDto DirectRoute(RoutingDto routing)
        => routing.Routes.FirstOrDefault(r => r.Direct)
           ?? new RouteDto
           {
               Id = Direct,
               Direct = true,
               ChannelPort = routing.ChannelPort,
               FieldPort = routing.FieldPort,
           };

    /// <summary>An estimate for the ping column: measured distance + what the route adds
    /// (for relays — the detour). No link, no estimate.</summary>
    public static int? Estimate(RouteDto route, int? measuredMs)
        => measuredMs is { } m ? m + (route.Direct ? 0 : Math.Max(0, route.ExtraMs)) : null;

    /// <summary>What "auto" picks from measured links. No link — straight, as before.
    /// Otherwise: the better relay, and only if it is better than direct by
    /// the noise margin. An explicit choice is the player's, we do not touch it.</summary>
    public static RouteDto Pick(RoutingDto routing, string choice, IReadOnlyDictionary<string, int?> measured)
    {
        // A direct route built from the defaults has an empty Host, so RouteProbe.MeasureAsync
        // gives it no time.
        var direct = DirectRoute(routing);
        // An explicit id no longer in Routes falls back to direct.
        if (choice != Auto)
            return routing.Routes.FirstOrDefault(r => r.Id == choice) ?? direct;

        RouteDto? bestRelay = null;
        int? bestEstimate = null;
        foreach (var r in routing.Routes.Where(r => !r.Direct))
        {
            // Estimate adds ExtraMs, counting below 0 as 0: measured 40 with ExtraMs 12 gives 52;
            // an unmeasured relay is skipped.
            var e = Estimate(r, measured.GetValueOrDefault(r.Id));
            if (e is not { } v) continue;
            // Strict less-than: on a tie the earlier relay in Routes stays.
            if (bestEstimate is not { } b || v < b) { bestRelay = r; bestEstimate = v; }
        }

        if (bestRelay is null) return direct;
        var directEstimate = Estimate(direct, measured.GetValueOrDefault(direct.Id));
        // Direct probed but unreachable (key present, value null) gives the best relay; direct
        // never probed gives direct.
        if (directEstimate is null) return measured.ContainsKey(direct.Id) ? bestRelay : direct;
        // A relay wins only by more than the margin: relay 60, margin 15, direct 80 gives 75 < 80,
        // so the relay; with direct at 70 it stays direct. A negative margin counts as 0.
        return bestEstimate + Math.Max(0, routing.AutoMarginMs) < directEstimate ? bestRelay : direct;
    }

    /// <summary>Whether the client module contains the variable's name in ASCII.</summary>
    public static bool ClientModuleSupports(ReadOnlySpan<byte> dll)
        => dll.IndexOf(Encoding.ASCII.GetBytes(EnvName)) >= 0;

    /// <summary>No env var for the direct route: the client goes straight, as before.</summary>
    public static string? BuildEnv(RoutingDto routing, RouteDto relay, IPAddress relayIp,
                                   IEnumerable<string> serverIps, out string? why)
    {
        // why stays null only when a value is returned; it is "direct" for the direct route.
        why = null;
        if (relay.Direct) { why = Direct; return null; }
        if (relayIp.AddressFamily != AddressFamily.InterNetwork) { why = "relay address is not IPv4"; return null; }

        // Only IPv4 server addresses, no duplicates, at most MaxServerIps of them.
        var ips = serverIps.Select(s => IPAddress.TryParse(s?.Trim(), out var ip) ? ip : null)
            .Where(ip => ip is { AddressFamily: AddressFamily.InterNetwork } && !ip.Equals(IPAddress.Any))
            .Select(ip => ip!).Distinct().Take(MaxServerIps).ToList();
        if (ips.Count == 0) { why = "no server addresses"; return null; }
        // A relay equal to one of the servers would map that server onto itself.
        if (ips.Any(s => s.Equals(relayIp)) || IPAddress.IsLoopback(relayIp)) { why = "relay address is the game server or loopback"; return null; }
        if (relay.ChannelPort is <= 0 or > 65535 || relay.FieldPort is <= 0 or > 65535) { why = "bad relay ports"; return null; }

        var sb = new StringBuilder("v1;id=").Append(relay.Id);
        var rip = relayIp.ToString();
        foreach (var ip in ips)
            sb.Append(';').Append(ip).Append(':').Append(routing.ChannelPort.ToString(CultureInfo.InvariantCulture))
              .Append('=').Append(rip).Append(':').Append(relay.ChannelPort.ToString(CultureInfo.InvariantCulture))
              .Append(';').Append(ip).Append(':').Append(routing.FieldPort.ToString(CultureInfo.InvariantCulture))
              .Append('=').Append(rip).Append(':').Append(relay.FieldPort.ToString(CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}
