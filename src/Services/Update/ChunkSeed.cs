using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Chunk arithmetic and hashing for chunked containers: a file is cut into
/// <see cref="ClientManifest.ChunkSize"/> slices (the last one may be shorter), each hashed on its
/// own, so the parts a changed file still holds need not be downloaded again.
/// </summary>
internal static class ChunkSeed
{
    /// <summary>
    /// Reads the file once and returns its whole-file SHA-256 and the SHA-256 of every chunk, as
    /// lowercase hex. <paramref name="onBytes"/> gets the bytes of each read.
    /// </summary>
    public static async Task<(string Sha, string[] Chunks)> HashAsync(string path, int chunkSize,
        Action<long>? onBytes, CancellationToken ct)
    {
        await using var fs = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            BufferSize = 0,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        });
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var chunks = new List<string>();
        var buf = new byte[chunkSize];
        int n;
        // Each read fills a whole chunk; only the last one may come back shorter.
        while ((n = await fs.ReadAtLeastAsync(buf, chunkSize, throwOnEndOfStream: false, ct)) > 0)
        {
            whole.AppendData(buf, 0, n);
            chunks.Add(Sha(buf.AsSpan(0, n)));
            onBytes?.Invoke(n);
        }
        return (Convert.ToHexStringLower(whole.GetHashAndReset()), chunks.ToArray());
    }

    /// <summary>
    /// Bytes of the manifest's chunks whose content the local file already holds, wherever it
    /// holds them. Equal hashes mean equal content, so the lengths match too.
    /// </summary>
    public static long LocalBytes(ManifestFile f, int chunkSize, string[] localChunks)
    {
        var local = new HashSet<string>(localChunks, StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        for (var i = 0; i < f.Chunks!.Count; i++)
            if (local.Contains(f.Chunks[i])) bytes += LengthOf(f.Size, chunkSize, i);
        return bytes;
    }

    /// <summary>Length of chunk <paramref name="index"/>: a full chunk, or the rest of the file for the last one.</summary>
    public static int LengthOf(long fileSize, int chunkSize, int index) =>
        (int)Math.Min(chunkSize, fileSize - index * (long)chunkSize);

    /// <summary>Fills <paramref name="buffer"/> from <paramref name="offset"/>; the end of the file before it is full is an <see cref="EndOfStreamException"/>.</summary>
    public static async Task ReadExactlyAsync(SafeFileHandle handle, Memory<byte> buffer, long offset, CancellationToken ct)
    {
        while (buffer.Length > 0)
        {
            var n = await RandomAccess.ReadAsync(handle, buffer, offset, ct);
            if (n == 0) throw new EndOfStreamException($"End of file at {offset}");
            buffer = buffer[n..];
            offset += n;
        }
    }

    /// <summary>Lowercase hex SHA-256 of <paramref name="data"/>.</summary>
    public static string Sha(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
