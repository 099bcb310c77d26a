using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>Manifest and objects as plain files in a local directory.</summary>
public sealed class FolderUpdateSource : IUpdateSource
{
    private readonly string _root;

    public FolderUpdateSource(string root)
    {
        _root = root;
    }

    /// <summary>
    /// Maps a relative object path with <c>/</c> separators to a file below the root.
    /// Checked against the root path with a separator appended, so that a sibling folder
    /// sharing the same prefix is rejected.
    /// </summary>
    private string PathOf(string relative)
    {
        // Both the root and the candidate are made absolute first, so relative roots, "." and ".."
        // segments are resolved before the prefix comparison.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_root)) + Path.DirectorySeparatorChar;
        // Path.Combine returns the second argument unchanged when it is rooted, so an absolute
        // "relative" path is also caught by the check below.
        string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("manifest_invalid", "Path outside source: " + relative);
        return path;
    }

    public async Task<byte[]> GetBytesAsync(string relative, CancellationToken ct)
    {
        string path = PathOf(relative);
        if (!File.Exists(path))
            throw new UpdateException("not_found", relative + ": not found");
        return await File.ReadAllBytesAsync(path, ct);
    }

    public async Task<byte[]> GetRangeAsync(string relative, long from, int length, CancellationToken ct)
    {
        string path = PathOf(relative);
        if (!File.Exists(path))
            throw new UpdateException("not_found", relative + ": not found");

        await using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);

        // The object is shorter than the requested range: reported as retryable.
        if (from + length > src.Length)
            throw new UpdateException("retry", relative + ": short object");

        byte[] buffer = new byte[length];
        // If the file shrinks after the length check, ReadExactlyAsync throws at end of stream
        // instead of returning a partly filled buffer.
        src.Seek(from, SeekOrigin.Begin);
        await src.ReadExactlyAsync(buffer, ct);
        return buffer;
    }

    public async Task DownloadAsync(string relative, long offset, FileStream destination, Action<long> onBytes, CancellationToken ct)
    {
        string path = PathOf(relative);
        if (!File.Exists(path))
            throw new UpdateException("not_found", relative + ": not found");

        await using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        // An offset equal to the length is kept and copies nothing. Only a cached part longer than
        // the object is discarded.
        if (offset > src.Length)
        {
            // Object changed → cache is stale; start over.
            destination.SetLength(0);
            offset = 0;
        }
        src.Seek(offset, SeekOrigin.Begin);
        // Appends after the bytes already cached. This relies on destination already holding
        // exactly `offset` bytes.
        destination.Seek(0, SeekOrigin.End);
        await HttpUpdateSource.CopyAsync(src, destination, onBytes, ct);
    }
}
