/*
 * Builds the HTTP client for update traffic and an IUpdateSource that fetches whole objects,
 * resumable file downloads and byte ranges from one mirror base URI, plus the ordering of mirror
 * lists. Each public fetch runs inside Net, which turns transport errors and timeouts not
 * requested by the caller into UpdateException with code "network". SendAsync bounds the wait for
 * response headers and CopyAsync bounds each body read, so a stalled mirror fails instead of
 * hanging. Status codes map to "not_found", "network" or "retry".
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Общий пул и таймауты для запросов обновления.
/// </summary>
public static class UpdateHttp
{
    /// <summary>
    /// Pooled connections are recycled after five minutes, and disposing the returned client also
    /// disposes its handler.
    /// </summary>
    public static HttpClient Create()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            EnableMultipleHttp2Connections = true,
        };

        // Requests try HTTP/2 and fall back to a lower version when the server does not offer it.
        return new HttpClient(handler, disposeHandler: true)
        {
            // Overall request limit; body downloads are guarded by the stall timeout.
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
    }
}

/// <summary>Real network source: mirror prefix + relative paths. Network errors are converted to UpdateException.</summary>
public sealed class HttpUpdateSource(HttpClient http, Uri baseUri) : IUpdateSource
{
    /// <summary>
    /// Limits how long a single body read may wait for data; CopyAsync restarts the timer before
    /// every read.
    /// </summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan HeadersTimeout { get; init; } = TimeSpan.FromSeconds(20);

    private Uri Url(string relative) => new(baseUri, relative);

    /// <summary>
    /// A hand-built HttpRequestMessage does not take the client's default version, so it is copied
    /// in here to keep HTTP/2 negotiation.
    /// </summary>
    private HttpRequestMessage Get(string relative) => new(HttpMethod.Get, Url(relative))
    {
        Version = http.DefaultRequestVersion,
        VersionPolicy = http.DefaultVersionPolicy,
    };

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, string relative, CancellationToken ct)
    {
        // The linked source fires after HeadersTimeout; with ResponseHeadersRead it covers only
        // the wait for headers, not the body.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headers.CancelAfter(HeadersTimeout);
        try
        {
            return await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headers.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && headers.IsCancellationRequested)
        {
            // Reached only when the header timer fired and the caller did not cancel; caller
            // cancellation propagates unchanged.
            throw new UpdateException("network", $"{relative}: no response for {HeadersTimeout.TotalSeconds:0} s");
        }
    }

    public Task<byte[]> GetBytesAsync(string relative, CancellationToken ct) => GetBytesCoreAsync(relative, fresh: false, ct);

    public Task<byte[]> GetFreshBytesAsync(string relative, CancellationToken ct) => GetBytesCoreAsync(relative, fresh: true, ct);

    private Task<byte[]> GetBytesCoreAsync(string relative, bool fresh, CancellationToken ct) => Net(relative, ct, async () =>
    {
        // The query value is the current UTC ticks in hex, so each fresh request has a distinct
        // URL that a cache cannot match.
        using var req = fresh
        ? new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, $"{relative}?r2o={DateTime.UtcNow.Ticks:x}"))
        {
            Version = http.DefaultRequestVersion,
            VersionPolicy = http.DefaultVersionPolicy,
        }
        : Get(relative);

        if (fresh)
        {
            // Bypass CDN or any local cache
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            req.Headers.Pragma.ParseAdd("no-cache");
        }

        using var resp = await SendAsync(req, relative, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new UpdateException("not_found", $"{relative}: 404");
        if (!resp.IsSuccessStatusCode)
            throw new UpdateException("network", $"{relative}: HTTP {(int)resp.StatusCode}");

        // The whole body is buffered in memory and no progress is reported; the stall timeout
        // still applies to each read.
        using var buffer = new MemoryStream();
        {
            await using var body = await resp.Content.ReadAsStreamAsync(ct);

            await CopyAsync(body, buffer, _ => { }, ct, StallTimeout);
        }
        // The body stream is disposed by the inner block before the buffer is copied out.
        return buffer.ToArray();
    });

    public Task DownloadAsync(
        string relative,
        long offset,
        FileStream destination,
        Action<long> onBytes,
        CancellationToken ct)
        => Net(relative, ct, async () =>
        {
            using var req = Get(relative);
            // Asks for bytes from offset to the end, e.g. offset 4096 sends "bytes=4096-".
            if (offset > 0)
                req.Headers.Range = new RangeHeaderValue(offset, null);
            using var resp = await SendAsync(req, relative, ct);

            // A 416 means the local part is at or past the server's end, so the part is emptied
            // and the next attempt starts from zero.
            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // Part file longer than file on the server - restart from zero.
                destination.SetLength(0);
                throw new UpdateException("retry", relative + ": range not satisfiable");
            }

            if (resp.StatusCode == HttpStatusCode.NotFound)
                throw new UpdateException("not_found", relative + ": 404");
            if (!resp.IsSuccessStatusCode)
                throw new UpdateException("network", $"{relative}: HTTP {(int)resp.StatusCode}");

            // A 200 to a ranged request carries the whole file, so truncating makes the append
            // below write it from the start.
            if (offset > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                // Mirror ignored Range and is giving the whole file.
                destination.SetLength(0);
            }
            else if (offset > 0)
            {
                var cr = resp.Content.Headers.ContentRange;
                // If the returned range does not start at offset, appending would put bytes at the
                // wrong position, so the part is dropped and a retry is requested.
                if (cr is not { From: var from } || from != offset)
                {
                    destination.SetLength(0);     // without resume, another attempt will restart from zero
                    throw new UpdateException("retry",
                        $"{relative}: Content-Range {resp.Content.Headers.ContentRange} != {offset}-");
                }
            }

            // Writing goes to the current end: zero after truncation, otherwise the existing part,
            // whose length is expected to equal offset.
            destination.Seek(0, SeekOrigin.End);
            await using var body = await resp.Content.ReadAsStreamAsync(ct);

            await CopyAsync(body, destination, onBytes, ct, StallTimeout);
            // The value exists only to fit Net's generic signature; callers see a plain Task.
            return true;
        });

    public Task<byte[]> GetRangeAsync(string relative, long from, int length, CancellationToken ct) => Net(relative, ct, async () =>
    {
        using var req = Get(relative);
        // The end is inclusive, so from 100 and length 50 request bytes 100-149; a 200 with the
        // whole file is rejected rather than sliced.
        req.Headers.Range = new RangeHeaderValue(from, from + length - 1);
        using var resp = await SendAsync(req, relative, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new UpdateException("not_found", relative + ": 404");
        if (resp.StatusCode != HttpStatusCode.PartialContent)
            throw new UpdateException("network", $"{relative}: range {from}+{length}: HTTP {(int)resp.StatusCode} instead of 206");

        var cr = resp.Content.Headers.ContentRange;
        if (cr is not { From: var crFrom } || crFrom != from)
            throw new UpdateException("retry", $"{relative}: Content-Range {resp.Content.Headers.ContentRange} != {from}-");
        using var buffer = new MemoryStream(length);
        {
            await using var body = await resp.Content.ReadAsStreamAsync(ct);
            await CopyAsync(body, buffer, _ => { }, ct, StallTimeout);
        }
        // A short or long body is treated as a network failure.
        if (buffer.Length != length)
            throw new UpdateException("network" , $"{relative}: range {from}+{length}: got {buffer.Length} bytes");
        return buffer.ToArray();
    });

    /// <summary>
    /// Matches HttpRequestException, HttpIOException, socket-backed IOException, and cancellations
    /// the caller did not request, such as the client's 60-second timeout; anything else, including
    /// caller cancellation, propagates as is.
    /// </summary>
    private static async Task<T> Net<T>(string relative, CancellationToken ct, Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception e) when (e is HttpRequestException
            or HttpIOException
            or IOException { InnerException: SocketException }
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new UpdateException("network", relative + ": " + e.Message, e);
        }
    }

    /// <summary>
    /// Reads are bounded by the idle token while writes use only ct; a null stall waits without
    /// limit.
    /// </summary>
    internal static async Task CopyAsync(Stream from, Stream to, Action<long> onBytes, CancellationToken ct, TimeSpan? stall = null)
    {
        var buffer = new byte[128 * 1024];
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var limit = stall ?? Timeout.InfiniteTimeSpan;
        try
        {
        while (true)
        {
            // Restarting the timer per read means a slow but steady body never times out: with 15
            // s, a read finishing after 10 s gets a fresh 15 s.
            idle.CancelAfter(limit);
            var read = await from.ReadAsync(buffer, idle.Token);
            if (read == 0) break;
            await to.WriteAsync(buffer.AsMemory(0, read), ct);
            // Reported only after the write, so the callback counts bytes already in the
            // destination.
            onBytes(read);
        }
    }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException("network", $"no data for {limit.TotalSeconds:0} s");
        }
    }
}

/// <summary>Sorted list of mirrors for one session: own region first, then mirrors without region, then the rest, each in manifest order.</summary>
public sealed class UpdateMirror
    {
        public string Url { get; set; } = "";
        public string? Region { get; set; }

        /// <summary>
        /// For zh/ko the "cn" region comes first, otherwise "ru". Trims, keeps only https, drops duplicates and keeps manifest order within a group.
        /// </summary>
        public static List<UpdateMirror> Prepare(IEnumerable<UpdateMirror> mirrors, string language)
        {
            var region = language is "zh" or "ko" ? "cn" : "ru";
            // A null sequence yields an empty list and a null Url becomes an empty string, which
            // the https filter then drops.
            return (mirrors ?? [])
                .Select(m => new UpdateMirror { Url = (m.Url ?? "").Trim(), Region = m.Region?.Trim().ToLowerInvariant() })
                .Select(m =>
                {
                    // The trailing slash makes relative paths append to the mirror path rather
                    // than replace its last segment.
                    if (!m.Url.EndsWith('/')) m.Url += "/";
                    return m;
                })
                // Only https.
                .Where(m => Uri.TryCreate(m.Url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
                .DistinctBy(m => m.Url, StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m.Region == region ? 0 : string.IsNullOrEmpty(m.Region) ? 1 : 2)
                .ToList();
        }
    }
