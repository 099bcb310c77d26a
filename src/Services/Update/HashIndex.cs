/*
 * Caches SHA-256 digests of client files by relative path and persists them as JSON under the
 * client directory, so unchanged files need not be re-hashed. Load reads the cache and starts
 * empty if it is missing or unreadable, TryGet and TryGetChunks return stored values only while
 * the file's size and last-write ticks still match, and the Set overloads record fresh results and
 * mark the cache dirty. Save writes the cache only after changes, and ComputeAsync streams a file
 * through SHA-256 to produce the digest callers store.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>Client-owned local cache mapping path to the last known SHA; a hit additionally requires matching size and mtime.</summary>
public sealed class HashIndex
{
    private readonly string _path;
    private readonly Dictionary<string, Entry> _items;
    private bool _dirty;

    private HashIndex(string path, Dictionary<string, Entry> items)
    {
        _path = path;
        _items = items;
    }

    public static string FileFor(string clientDir)
        => Path.Combine(clientDir, ".r2o", "index.json");

    public static HashIndex Load(string clientDir)
    {
        var path = FileFor(clientDir);
        try {
            if (File.Exists(path)) {
                // A file holding the JSON literal null deserializes to null and falls through to
                // an empty index.
                var raw = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(path));
                if (raw is not null)
                    return new HashIndex(path, new Dictionary<string, Entry>(raw, StringComparer.OrdinalIgnoreCase));
            }
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            // A corrupt cache only means more hashing, never a wrong result.
        }

        return new HashIndex(path, new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase));
    }

    public string? TryGet(string relPath, FileInfo file)
    {
        // Editing a file changes its size or mtime, so the stale digest is ignored instead of
        // returned.
        if (!_items.TryGetValue(relPath, out var e)
            || e.Size != file.Length
            || e.MtimeTicks != file.LastWriteTimeUtc.Ticks)
            return null;

        return e.Sha256;
    }

    public void Set(string relPath, FileInfo file, string sha256)
    {
        // This overload stores no chunk list, so TryGetChunks misses for this path until the
        // chunked overload records one.
        _items[relPath] = new Entry(file.Length, file.LastWriteTimeUtc.Ticks, sha256.ToLowerInvariant(), 0, null);
        _dirty = true;
    }

    public string[]? TryGetChunks(string relPath, FileInfo file, int chunkSize)
    {
        // A chunk list recorded for one chunk size is never returned for another.
        if (!_items.TryGetValue(relPath, out var e)
            || e.Size != file.Length
            || e.MtimeTicks != file.LastWriteTimeUtc.Ticks
            || e.ChunkSize != chunkSize)
            return null;

        return e.Chunks;
    }

    public void Set(string relPath, FileInfo file, string sha256, int chunkSize, string[] chunks)
    {
        _items[relPath] = new Entry(file.Length, file.LastWriteTimeUtc.Ticks, sha256.ToLowerInvariant(), chunkSize, chunks);
        _dirty = true;
    }

    public void Save()
    {
        // Unchanged caches cost no disk write.
        if (!_dirty) return;

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing a temp file and then moving it over the old one means an interrupted write
        // leaves the previous index intact.
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_items));
        File.Move(tmp, _path, true);
        _dirty = false;
    }

    public static async Task<string> ComputeAsync(string path, Action<long>? onBytes, CancellationToken ct)
    {
        await using var fs = new FileStream(path, new FileStreamOptions {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            BufferSize = 1 << 20,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous
        });

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = await fs.ReadAsync(buffer, ct)) > 0) {
            sha.AppendData(buffer, 0, read);
            // The callback receives each read's byte count, not a running total.
            onBytes?.Invoke(read);
        }

        // Lowercase hex matches the lowercasing done in Set, so stored and computed digests
        // compare equal as strings.
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>
    /// A zero ChunkSize and a null Chunks are omitted from the JSON and come back as those
    /// defaults.
    /// </summary>
    private sealed record Entry(
        long Size,
        long MtimeTicks,
        string Sha256,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int ChunkSize = 0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Chunks = null);
}
