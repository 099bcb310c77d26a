/*
 * Backs the player's bug report form through named bridge handlers. It keeps a draft of prepared
 * screenshots and a map from short ids to game screenshot paths, and one lock guards both. Images
 * enter the draft through AddAsync from three sources: uploaded base64 data, the clipboard, and
 * game screenshots. A game screenshot can only be added by an id that bugs.gameShots has already
 * listed. bugs.submit builds metadata and upload parts from the draft and, if asked, collected
 * logs, checks them, sends them and clears the draft. A flag stops a second submit while one is
 * running.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Bugs;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// Форма ошибки игрока: файлы скринов, вставка из буфера, снимки из
/// папки скриншотов игры, сбор логов и отправка.
/// </summary>
public sealed class BugReportController(LauncherCore core)
{
    private readonly LauncherCore _core = core;
    /// <summary>
    /// Set only while bugs.submit runs, and always read and written under _sync.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Guards _draft, _shotPaths and _sending, which handlers and Task.Run work items can touch
    /// from different threads.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>Ключи id: первые 12 hex sha256 от пути в нижнем регистре; значения — пути к скриншотам игры.</summary>
    private readonly Dictionary<string, string> _shotPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Source is "file", "clipboard" or "game:" plus the screenshot id. The game form is used to
    /// reject duplicates and to report the id back. Id is a separate random key used by removeImage
    /// and submit.
    /// </summary>
    private readonly List<(string Id, string Source, PreparedImage Image)> _draft = [];

    /// <summary>
    /// Handlers pass the lifetime token to file reads, worker tasks and API calls so they stop when
    /// the host ends.
    /// </summary>
    public void Register(BridgeHost bridge, CancellationToken lifetime)
    {
        // hasGameShots asks for at most one recent shot, only to learn whether any exist.
        bridge.Register("bugs.env", _ => new
        {
            categories = BugUpload.Categories, maxFiles = BugUpload.MaxShots,
            maxFileKb = 120, maxTextChars = BugUpload.TextMax,
            maxImageBytes = ImageShrink.MaxInputBytes,
            gameFolder = GameScreenshots.Folder(_core.Config.ClientPath),
            hasGameShots = GameScreenshots.Recent(_core.Config.ClientPath, 1).Count > 0,
            draft = DraftView(),
        });
        bridge.RegisterAsync("bugs.gameShots", async _ =>
        {
            var dir = _core.Config.ClientPath;
            var shots = GameScreenshots.Recent(dir, 12);
            // Thumbnails are built on a worker thread. The id is recorded before the Where filter,
            // so a shot whose thumbnail failed is left out of the list but can still be added by
            // its id.
            var list = await Task.Run(() => shots.Select(s =>
            {
                string? thumb = null;
                try { thumb = ImageShrink.Thumbnail(s.Path); }
                catch (Exception exc) when (exc is not OperationCanceledException)
                {
                    Log.Warn($"Bug report: no thumbnail for {s.Name}: {exc.GetType().Name}");
                }
                var id = Id(s.Path);
                lock (_sync) _shotPaths[id] = s.Path;
                return new { id, s.Name, takenAt = s.TakenAt, size = s.Size, thumb };
            }).Where(x => x.thumb is not null).ToList(), lifetime);
            return new { folder = GameScreenshots.Folder(dir), shots = list };
        });
        bridge.RegisterAsync("bugs.addGameShot", async args =>
        {
            // A missing id becomes empty. Id always yields 12 characters, so an empty id is never
            // a key and ends in the not-found error.
            var id = Str(args, "id") ?? string.Empty;
            string? path;
            lock (_sync) _shotPaths.TryGetValue(id, out path);
            // The existence check also catches a listed screenshot deleted after listing.
            if (path is null || !File.Exists(path))
                throw new LauncherException("bug_shot_not_found", "Screenshot is not in the list");
            lock (_sync)
                // Повторный запрос с тем же id не добавляет файл в черновик второй раз.
                if (_draft.Any(d => d.Source == "game:" + id)) return DraftView();
            var bytes = await File.ReadAllBytesAsync(path, lifetime);
            return await AddAsync("game:" + id, bytes);
        });
        bridge.RegisterAsync("bugs.addImage", async args =>
        {
            var data = Str(args, "data") ?? string.Empty;
            // Strips a data URL prefix. For example, "data:image/png;base64,AAAA" becomes "AAAA".
            // Input without "data:" or without a comma is left as is.
            var comma = data.IndexOf(',', StringComparison.Ordinal);
            if (data.StartsWith("data:", StringComparison.Ordinal) && comma > 0) data = data[(comma + 1)..];
            if (data.Length > 55924060)
                throw new LauncherException("bug_image_too_big", "Image is too big"); // ещё до декодирования
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); }
            catch (FormatException) { throw new LauncherException("bug_image_invalid", "Bad base64"); }
            return await AddAsync("file", bytes);
        });
        bridge.RegisterAsync("bugs.pasteClipboard", async _ =>
        {
            // The clipboard is read on the WPF dispatcher thread. A null result means there is no
            // image.
            var bytes = System.Windows.Application.Current.Dispatcher.Invoke(ImageShrink.FromClipboard)
                ?? throw new LauncherException("bug_clipboard_empty", "No image in the clipboard");
            return await AddAsync("clipboard", bytes);
        });
        bridge.Register("bugs.removeImage", args =>
        {
            var id = Str(args, "id");
            // An unknown or missing id removes nothing, and the current draft is still returned.
            lock (_sync) _draft.RemoveAll(d => d.Id == id);
            return DraftView();
        });
        // Also forgets listed screenshot ids, so bugs.addGameShot fails until bugs.gameShots runs
        // again.
        bridge.Register("bugs.reset", _ => { lock (_sync) { _draft.Clear(); _shotPaths.Clear(); } return DraftView(); });
        // Only the id, name and size of each log go back to the form. The text is not returned.
        bridge.RegisterAsync("bugs.logsPreview", async _ => new
        {
            files = (await Task.Run(CollectLogs, lifetime)).Select(l => new { id = l.Id, name = l.Name, bytes = l.Bytes }).ToArray(),
        });
        bridge.RegisterAsync("bugs.submit", async args =>
        {
            // Одновременно отправляется только один отчёт.
            lock (_sync) { if (_sending) throw new LauncherException("busy", "Bug report is being sent"); _sending = true; }
            try { return await SubmitAsync(args, lifetime); }
            finally { lock (_sync) _sending = false; }
        });
        bridge.RegisterAsync("bugs.list", async _ => await _core.Api.GetBugsAsync(lifetime));
        bridge.RegisterAsync("bugs.seen", async args =>
        {
            // Нет числа в запросе или не положительное — отказ.
            var no = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("no", out var el)
                     && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : 0;
            if (no <= 0) throw new LauncherException("bug_not_found", "Report number is required");
            await _core.Api.MarkBugSeenAsync(no, lifetime);
            return null;
        });
    }

    /// <summary>
    /// The draft limit is checked before the costly Prepare and again after it, because other adds
    /// may have filled the draft in the meantime.
    /// </summary>
    private async Task<object> AddAsync(string source, byte[] bytes)
    {
        // Проверка до обработки: лишний раз не декодировать картинку.
        lock (_sync) if (_draft.Count >= BugUpload.MaxShots)
                throw new LauncherException("bug_too_many_shots", "Five screenshots at most");
        var image = await Task.Run(() => ImageShrink.Prepare(bytes)); // декодирование и сжатие: UI-поток не трогаем
        lock (_sync)
        {
            if (_draft.Count >= BugUpload.MaxShots)
                throw new LauncherException("bug_too_many_shots", "Five screenshots at most");
            // The 32-character "N" form of the GUID is cut to its first 10 characters.
            var id = Guid.NewGuid().ToString("N")[..10];
            _draft.Add((id, source, image));
            // Split(':')[0] logs "game" instead of the screenshot id.
            Log.Info($"Bug report: screenshot added ({source.Split(':')[0]}, {image.SourceWidth}x{image.SourceHeight} -> {image.Width}x{image.Height}, {image.Jpeg.Length / 1024} KB)");
            return DraftView();
        }
    }

    private object DraftView()
    {
        // The projection runs to ToArray inside the lock, so the view is a consistent snapshot.
        // For "game:abc", file is "abc", the screenshot id, not a path.
        lock (_sync)
            return new
            {
                shots = _draft.Select(d => new
                {
                    id = d.Id, source = d.Source.Split(':')[0],
                    file = d.Source.StartsWith("game:", StringComparison.Ordinal) ? d.Source[5..] : null,
                    thumb = d.Image.Thumb, width = d.Image.Width, height = d.Image.Height, bytes = d.Image.Jpeg.Length,
                }).ToArray(),
                max = BugUpload.MaxShots,
            };
    }

    private async Task<object> SubmitAsync(JsonElement args, CancellationToken ct)
    {
        // Non-string entries are ignored. A missing or non-array "ids" means every draft image is
        // sent.
        var ids = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("ids", out var a) && a.ValueKind == JsonValueKind.Array
                  ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                  : null;
        List<PreparedImage> images;
        // Images keep the order of ids. An unknown id yields a default tuple whose Image is null,
        // and that entry is filtered out. A repeated id adds the same image twice.
        lock (_sync) images = ids is null
            ? _draft.Select(d => d.Image).ToList()
            : ids.Select(id => _draft.FirstOrDefault(d => d.Id == id).Image).Where(i => i is not null).ToList()!;

        // Only a JSON true attaches logs. A missing field or any other value means no logs.
        var attachLogs = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("attachLogs", out var al) && al.ValueKind == JsonValueKind.True;
        var config = _core.Config;
        // Steps that are empty after trimming become null. The game account is looked up only when
        // a launcher account is signed in.
        var meta = new BugMetaDto(
            (Str(args, "category") ?? string.Empty).Trim(),
            (Str(args, "title") ?? string.Empty).Trim(),
            (Str(args, "description") ?? string.Empty).Trim(),
            Str(args, "steps")?.Trim() is { Length: > 0 } steps ? steps : null,
            _core.Auth.Account?.Id is { } uid ? config.GetSelectedGameAccount(uid) : null,
            config.GameLanguage,
            LauncherCore.AppVersion, _core.ClientVerifiedVersion,
            RuntimeInformation.OSDescription.Trim(), config.Language);

        var parts = new List<BugPart>();
        // Screenshots are named shot-1.jpg, shot-2.jpg and so on, in list order.
        for (var i = 0; i < images.Count; i++) parts.Add(new BugPart("shot", $"shot-{i + 1}.jpg", images[i].Jpeg));
        if (attachLogs)
            foreach (var log in await Task.Run(CollectLogs, ct))
            {
                var data = Encoding.UTF8.GetBytes(log.Text);
                // If a log's UTF-8 bytes exceed MaxLogBytes, only a fixed number of characters
                // from the end of the text are kept.
                if (data.Length > BugUpload.MaxLogBytes) data = Encoding.UTF8.GetBytes(log.Text[^393216..]);
                parts.Add(new BugPart("log", log.Name, data));
            }

        // Check returns an issue code or null. The code is reused as the error code sent back to
        // the form.
        var issue = BugUpload.Check(meta, parts);
        if (issue is not null) throw new LauncherException(issue, "Bug report check failed: " + issue);

        // Build is passed as a delegate, so SubmitBugAsync decides when the body is built.
        var created = await _core.Api.SubmitBugAsync(() => BugUpload.Build(meta, parts), ct);
        Log.Info($"Bug report #{created.No} sent: {meta.Category}, {images.Count} screenshots, logs={attachLogs}, {parts.Sum(p => p.Data.Length) / 1024} KB");
        // The draft is cleared only after a successful send, so a failed submit keeps the
        // screenshots. Listed screenshot ids are kept.
        lock (_sync) _draft.Clear();
        return new { no = created.No, status = created.Status };
    }

    private IReadOnlyList<BugLog> CollectLogs()
    {
        var clientPath = _core.Config.ClientPath;
        // Without Troubleshoot, the system text starts with just the launcher version line.
        var sys = new StringBuilder(_core.Troubleshoot?.SystemText(clientPath) ?? $"launcher: {LauncherCore.AppVersion}\n");
        sys.Append("client files version (verified): ").AppendLine(_core.ClientVerifiedVersion ?? "-");
        // Invariant culture keeps the numbers free of locale formatting, for example "1920x1080".
        try { sys.Append("screen: ").AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{System.Windows.SystemParameters.PrimaryScreenWidth}x{System.Windows.SystemParameters.PrimaryScreenHeight}")); }
        catch (InvalidOperationException) { /* без SystemParameters строка экрана пропускается */ }
        sys.Append("running game windows: ").AppendLine(_core.Game.RunningAccountIds().Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return BugLogs.Collect(AppPaths.LogsDir, clientPath, sys.ToString(), _core.Config.GameLanguage);
    }

    // Ключ, не секрет.
    private static string Id(string path) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).ToLowerInvariant()[..12];

    /// <summary>
    /// Returns null for a non-object body, a missing property or a non-string value such as a
    /// number.
    /// </summary>
    private static string? Str(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
