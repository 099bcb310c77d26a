using System.IO;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Where the update lives.
/// </summary>
public interface IUpdateSource
{
    /// <summary>Full file or manifest.</summary>
    Task<byte[]> GetBytesAsync(string relative, CancellationToken ct);

    /// <summary>
    /// Like <see cref="GetBytesAsync"/>, but bypassing stale caches where the source supports it.
    /// </summary>
    Task<byte[]> GetFreshBytesAsync(string relative, CancellationToken ct) => GetBytesAsync(relative, ct);

    /// <summary>
    /// Continues downloading from <paramref name="offset"/>: at 206 we add to the end, on other statuses we start from the beginning (file dropped).
    /// Bytes are reported through <paramref name="onBytes"/> as they are written.
    /// </summary>
    Task DownloadAsync(string relative, long offset, FileStream destination, Action<long> onBytes, CancellationToken ct);

    /// <summary>
    /// Fallback for sources without ranged reads: it fetches the whole object and slices it. For
    /// example, from 10 with length 5 on a 12-byte object needs 15 bytes and throws retry.
    /// </summary>
    async Task<byte[]> GetRangeAsync(string relative, long from, int length, CancellationToken ct)
    {
        var b = await GetBytesAsync(relative, ct);
        if (from + length > b.Length)
            throw new UpdateException("retry", $"{relative}: short object");
        return b.AsSpan((int)from, length).ToArray();
    }
}
