using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace JalsaRen.Launcher.Services;

/// <summary>
/// Fetches and persists the cover art behind in-game news ticker entries.
///
/// Each cover is downloaded from its source (or a configured mirror), cached on disk and in
/// memory, and handed out as a data: URI.
///
/// Entries with no image (or a source we can't reach) get null.
/// </summary>
public sealed class NewsCovers : IDisposable
{
    // Upper bound on a cover's size. The streamed read enforces this even when the
    // server lies about (or omits) its length.
    private const long MaxBytes = 4 * 1024 * 1024;
    // A cover cached on disk is served without a download for this long.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(24);

    private readonly Func<IReadOnlyList<string>> _clientMirrors;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly ConcurrentDictionary<string, string> _memory = new();

    public NewsCovers(Func<IReadOnlyList<string>> clientMirrors) => _clientMirrors = clientMirrors;

    /// <summary>
    /// The data: URI for an entry's cover, or null when it has no usable image.
    /// </summary>
    public async Task<string?> GetAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !AllowedScheme(uri))
            return null;

        // Memory is keyed by the caller's string and disk by AbsoluteUri, so two spellings of one
        // address share only the disk entry.
        if (_memory.TryGetValue(url, out var hit))
            return hit;

        var dataUrl = await LoadAsync(uri, ct);
        // Only a success is worth remembering; a miss may just be a mirror coming up.
        if (dataUrl != null)
            _memory[url] = dataUrl;
        return dataUrl;
    }

    private static bool AllowedScheme(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    private async Task<string?> LoadAsync(Uri uri, CancellationToken ct)
    {
        var cacheKey = uri.AbsoluteUri;

        // A fresh disk entry settles the cover without a network round trip at all.
        if (CacheFile(cacheKey) is ({ } path, var cached, { } cachedMime)
            && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < CacheTtl)
            return DataUrl(cached, cachedMime);

        foreach (var candidate in Candidates(uri))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Reading headers first lets the status, type and length checks reject a candidate
                // before its body is pulled.
                using var response = await _http.GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode) continue;

                var mime = response.Content.Headers.ContentType?.MediaType ?? "";
                if (mime is not ("image/jpeg" or "image/png" or "image/webp"))
                    continue;

                var declared = response.Content.Headers.ContentLength;
                // A missing Content-Length compares false here, so only the streamed count below
                // limits such a body.
                if (declared > MaxBytes) continue;

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var ms = new MemoryStream();
                var buffer = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    // An oversized body ends the whole load with null. Later mirrors are not tried
                    // and nothing is cached.
                    if (ms.Length + n > MaxBytes) return null;
                    ms.Write(buffer, 0, n);
                }
                if (ms.Length == 0) continue;

                var bytes = ms.ToArray();
                SaveCache(cacheKey, bytes, mime);
                return DataUrl(bytes, mime);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any other failure, an HttpClient timeout included, moves on to the next candidate.
                // Only the caller's cancellation passes the filter and ends the load.
                Log.Warn($"News cover: {candidate} — {ex.GetType().Name}: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// The source image, then the same file under the news/ directory beside each configured
    /// HTTPS client mirror.
    /// </summary>
    private IEnumerable<Uri> Candidates(Uri primary)
    {
        yield return primary;

        var path = primary.AbsolutePath;
        const string marker = "/news/";
        // Only the first "/news/", matched case-insensitively, splits the path. Without one, the
        // source is the only candidate.
        var m = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (m < 0) yield break;
        var tail = path[(m + marker.Length)..];

        foreach (var mirror in _clientMirrors())
        {
            if (!Uri.TryCreate(mirror, UriKind.Absolute, out var mirrorUri)) continue;
            if (mirrorUri.Scheme != Uri.UriSchemeHttps) continue;      // mirrors must be HTTPS
            var basePath = mirrorUri.AbsolutePath.TrimEnd('/');
            var slash = basePath.LastIndexOf('/');
            if (slash < 0 || !basePath[(slash + 1)..].Equals("client", StringComparison.OrdinalIgnoreCase))
                continue;                                               // client/ mirrors only
            var ub = new UriBuilder(mirrorUri) { Path = basePath[..slash] + marker + tail, Query = "" };
            // A mirror that resolves to the source itself is skipped so it is not fetched twice.
            if (ub.Uri != primary) yield return ub.Uri;
        }
    }

    private static string DataUrl(byte[] bytes, string mime) =>
        "data:" + mime + ";base64," + Convert.ToBase64String(bytes);

    private static (string Path, byte[] Bytes, string Mime)? CacheFile(string url)
    {
        var key = Key(url);
        var dir = Path.Combine(AppPaths.DataDir, "cache", "news");
        if (!Directory.Exists(dir)) return null;
        foreach (var ext in new[] { "jpg", "png", "webp" })
        {
            var p = Path.Combine(dir, key + "." + ext);
            if (!File.Exists(p)) continue;
            try { return (p, File.ReadAllBytes(p), ext == "jpg" ? "image/jpeg" : "image/" + ext); }
            catch (IOException) { return null; }
        }
        return null;
    }

    private static void SaveCache(string url, byte[] bytes, string mime)
    {
        try
        {
            var dir = Path.Combine(AppPaths.DataDir, "cache", "news");
            Directory.CreateDirectory(dir);
            // Anything other than PNG or WebP is stored as .jpg, which CacheFile reads back as
            // image/jpeg.
            var ext = mime switch { "image/png" => "png", "image/webp" => "webp", _ => "jpg" };
            File.WriteAllBytes(Path.Combine(dir, Key(url) + "." + ext), bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("News cover cache not written: " + ex.Message);
        }
    }

    /// <summary>
    /// The 64-character lowercase hex name lets any URL serve as a file name.
    /// </summary>
    private static string Key(string url) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();

    public void Dispose() => _http.Dispose();
}
