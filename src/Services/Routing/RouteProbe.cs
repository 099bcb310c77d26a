using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace JalsaRen.Launcher.Services.Routing;

/// <summary>Measuring a route's distance by a TCP handshake, the way the game connects.
/// To the probe port when there is one, otherwise to the channel port.</summary>
public static class RouteProbe
{
    /// <summary>Resolving a name lets blocking getaddrinfo run for almost 4 seconds, the menu would hang over it.</summary>
    public static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        // Only IPv4 is used: an IPv6 literal yields no address.
        if (IPAddress.TryParse(host, out var ip))
            return ip.AddressFamily == AddressFamily.InterNetwork ? new[] { ip } : Array.Empty<IPAddress>();
        try
        {
            return await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return Array.Empty<IPAddress>();
        }
    }

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2.5);

    /// <summary>What is on the route, in ms: the best of several handshakes, or null. A completed TCP
    /// handshake is the round trip itself.</summary>
    public static async Task<(IPAddress? Ip, int? Ms)> MeasureAsync(RouteDto route, TimeSpan timeout, int attempts, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(route.Host)) return (null, null);
        var ips = await ResolveAsync(route.Host.Trim(), ct).ConfigureAwait(false);
        if (ips.Length == 0) return (null, null);
        // The probe port is used when in range, otherwise the channel port; with neither, the
        // address comes back without a time.
        var port = route.ProbePort is > 0 and <= 65535 ? route.ProbePort : route.ChannelPort;
        if (port is <= 0 or > 65535) return (ips[0], null);
        // Only the first resolved address is measured.
        return (ips[0], await TcpConnectMsAsync(ips[0], port, timeout, attempts, ct).ConfigureAwait(false));
    }

    public static async Task<int?> TcpConnectMsAsync(IPAddress ip, int port, TimeSpan timeout, int attempts, CancellationToken ct)
    {
        int? best = null;
        // Attempts below 1 still make one.
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            socket.LingerState = new LingerOption(true, 0);  // reset on close: no TIME_WAIT behind the probe
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is per attempt: three attempts at 2.5 s can take 7.5 s; cancelling ct
            // itself propagates to the caller.
            attemptCts.CancelAfter(timeout);
            var sw = Stopwatch.StartNew();
            try
            {
                await socket.ConnectAsync(new IPEndPoint(ip, port), attemptCts.Token).ConfigureAwait(false);
                // At least 1 ms, so 0.3 ms reports as 1 and a completed handshake never reads as
                // 0.
                var ms = (int)Math.Max(1, Math.Round(sw.Elapsed.TotalMilliseconds));
                if (best is null || ms < best) best = ms;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }  // attempt timeout
            catch (SocketException)
            {
                // A failed connection on the first attempt ends probing with null; later errors
                // only skip that attempt.
                if (best is null && i == 0) return null;  // no answer at all
            }
        }
        return best;
    }
}
