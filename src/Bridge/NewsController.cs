using System;
using System.Text.Json;
using System.Threading;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// News covers: the page asks for each remote cover URL and gets a local source back
/// (see <see cref="NewsCovers"/>).
/// </summary>
public sealed class NewsController : IDisposable
{
    readonly LauncherCore _core;
    readonly NewsCovers _covers;

    public NewsController(LauncherCore core)
    {
        _core = core;
        _covers = new NewsCovers(core.ClientMirrorUrls);
    }

    public void Register(BridgeHost bridge, CancellationToken ct)
    {
        bridge.RegisterAsync("news.cover", async args =>
        {
            // Only a JSON object with a string "url" is read. Anything else counts as no URL.
            var url = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(url)) return new { src = (string)null };
            if (_core.Config.Config.UseMockApi) return new { src = MockSrc(url) };
            return new { src = await _covers.GetAsync(url, ct) };
        });
    }

    // Mock: map a remote cover URL by its FILE NAME to an image bundled with the UI; anything that
    // is not a real file in the images directory resolves to null.
    static string MockSrc(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var name = System.IO.Path.GetFileName(uri.AbsolutePath);
        // A path ending in '/' yields an empty name and is rejected, as are names with invalid
        // characters.
        if (name.Length == 0 || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return null;
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        // The extension check ignores case, so "Cover.PNG" is accepted.
        if (ext != ".webp" && ext != ".png" && ext != ".jpg" && ext != ".jpeg") return null;
        if (!System.IO.File.Exists(System.IO.Path.Combine(AppPaths.UiDir, "img", "news", name))) return null;
        // The path is relative to the UI directory, matching the file checked above.
        return "img/news/" + name;
    }

    public void Dispose() => _covers.Dispose();

}
