using System.Collections.Concurrent;
using Microsoft.Win32.SafeHandles;

namespace JalsaRen.Launcher.Services.Update;

public sealed partial class ClientUpdater
{
    /// <summary>
    /// One chunk worker: takes chunk indexes off <paramref name="todo"/>, reads each byte range
    /// from the source, checks it against the manifest's chunk hash and writes it at its offset
    /// of the shared handle. A transient failure of a chunk is retried after
    /// <see cref="DownloadRetryDelays"/>; any failure left over cancels <paramref name="stop"/>,
    /// so the sibling workers end, and is rethrown.
    /// </summary>
    private async Task DownloadQueuedChunksAsync(ManifestFile f, int chunkSize, SafeFileHandle handle,
        ConcurrentQueue<int> todo, Action<long> onBytes, CancellationTokenSource stop)
    {
        var ct = stop.Token;
        try
        {
            while (todo.TryDequeue(out var i))
            {
                ct.ThrowIfCancellationRequested();
                var len = ChunkSeed.LengthOf(f.Size, chunkSize, i);
                var at = i * (long)chunkSize;
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        var data = await _source.GetRangeAsync(f.ObjectKey, at, len, ct);
                        if (!ChunkOk(data, f.Chunks![i]))
                            throw new UpdateException("chunk_mismatch", $"{f.Path}: chunk {i} does not match the manifest");
                        await RandomAccess.WriteAsync(handle, data, at, ct);
                        break;
                    }
                    catch (Exception e) when (attempt < DownloadRetryDelays.Count && !ct.IsCancellationRequested && IsTransient(e))
                    {
                        Warn?.Invoke($"Update: {f.Path} chunk {i} failed ({(e as UpdateException)?.Code ?? e.GetType().Name}: {e.Message}) — retry in {DownloadRetryDelays[attempt].TotalSeconds:0} s");
                        await Task.Delay(DownloadRetryDelays[attempt], ct);
                    }
                }
                onBytes(len);
            }
        }
        catch
        {
            stop.Cancel();
            throw;
        }
    }
}
