using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Ordered list of sources: one primary plus zero or more fallbacks. A request starts at the current
/// source; on a network-level failure the next one is tried, and a fallback that answered becomes current.
/// </summary>
public sealed class MirrorUpdateSource : IUpdateSource
{
    private readonly IReadOnlyList<IUpdateSource> _mirrors;
    private readonly Action<string> _warn;
    /// <summary>
    /// Written by probes, Prefer and successful fallbacks, possibly concurrently. Volatile access
    /// keeps reads current, and the last write wins.
    /// </summary>
    private int _current;

    public MirrorUpdateSource(IReadOnlyList<IUpdateSource> mirrors, Action<string> warn = null)
    {
        _mirrors = mirrors;
        _warn = warn;
    }

    /// <summary>Index of the source requests start at.</summary>
    public int Current => Volatile.Read(ref _current);

    public int Count => _mirrors.Count;

    /// <summary>
    /// Short range GET (<paramref name="probeBytes"/> bytes) of <paramref name="objectKey"/> on each source in
    /// parallel, all within <paramref name="timeout"/>. Result: time per source or <c>null</c> (error/timeout).
    /// The primary becomes current if it answered within <paramref name="keepFirstWithin"/> times the fastest
    /// time, otherwise the fastest source does.
    /// </summary>
    public async Task<TimeSpan?[]> ProbeAsync(string objectKey, int probeBytes, TimeSpan timeout, CancellationToken ct, double keepFirstWithin = 1.5)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        TimeSpan?[] times = await Task.WhenAll(_mirrors.Select(async m =>
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The linked token expires on timeout, which counts as a null time. Only a caller
            // cancellation escapes the filter and fails WhenAll.
            try
            {
                await m.GetRangeAsync(objectKey, 0, probeBytes, cts.Token);
                return (TimeSpan?)sw.Elapsed;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return null;
            }
        }));
        // A caller cancellation wins over any results that already arrived, and current is then
        // left unchanged.
        ct.ThrowIfCancellationRequested();
        int best = Enumerable.Range(0, times.Length)
            .Where(i => times[i] is not null)
            .OrderBy(i => times[i])
            .FirstOrDefault(-1);
        if (best >= 0)
        {
            TimeSpan? first = times[0];
            // With factor 1.5, a primary at 0.30 s against a fastest 0.25 s stays current (0.30 ≤
            // 0.375). At 0.40 s the fastest takes over.
            bool keepPrimary = first is { } f && f.TotalSeconds <= times[best]!.Value.TotalSeconds * keepFirstWithin;
            Volatile.Write(ref _current, keepPrimary ? 0 : best);
        }
        return times;
    }

    /// <summary>All sources in their configured order.</summary>
    public IReadOnlyList<IUpdateSource> All => _mirrors;

    /// <summary>Makes the source at <paramref name="index"/> current; out-of-range indexes are ignored.</summary>
    public void Prefer(int index)
    {
        if (index >= 0 && index < _mirrors.Count)
            Volatile.Write(ref _current, index);
    }

    /// <summary>Runs <paramref name="call"/> against the sources with the same failover as the other requests.</summary>
    public Task<T> WithMirrorAsync<T>(string what, Func<IUpdateSource, Task<T>> call, CancellationToken ct)
        => RunAsync(what, (source, _) => call(source), ct);

    public Task<byte[]> GetBytesAsync(string relative, CancellationToken ct)
        => RunAsync(relative, (m, _) => m.GetBytesAsync(relative, ct), ct);

    public Task<byte[]> GetFreshBytesAsync(string relative, CancellationToken ct)
        => RunAsync(relative, (m, _) => m.GetFreshBytesAsync(relative, ct), ct);

    public Task<byte[]> GetRangeAsync(string relative, long from, int length, CancellationToken ct)
        => RunAsync(relative, (m, _) => m.GetRangeAsync(relative, from, length, ct), ct);

    /// <summary>
    /// The first source resumes at <paramref name="offset"/>; a fallback resumes at the length already
    /// written to <paramref name="destination"/>.
    /// </summary>
    public Task DownloadAsync(string relative, long offset, FileStream destination, Action<long> onBytes, CancellationToken ct)
        => RunAsync(relative, async (m, attempt) =>
        {
            // A failed attempt may already have appended bytes, so a fallback continues from the
            // real file length rather than the caller's offset.
            long from = attempt == 0 ? offset : destination.Length;
            await m.DownloadAsync(relative, from, destination, onBytes, ct);
            return true;
        }, ct);

    private async Task<T> RunAsync<T>(string relative, Func<IUpdateSource, int, Task<T>> call, CancellationToken ct)
    {
        if (_mirrors.Count == 0)
            throw new UpdateException("disabled", "No update mirrors");

        // Snapshot taken once, so concurrent changes to current don't alter this loop. The order
        // wraps: start 2 of 3 tries 2, 0, 1.
        int start = Current;
        Exception network = null;
        for (int attempt = 0; attempt < _mirrors.Count; attempt++)
        {
            int index = (start + attempt) % _mirrors.Count;
            try
            {
                T result = await call(_mirrors[index], attempt);
                // Success on the starting source leaves current untouched. Only a fallback that
                // answered is promoted.
                if (attempt > 0)
                    Volatile.Write(ref _current, index);
                return result;
            }
            catch (Exception ex)
                when (attempt < _mirrors.Count - 1 && IsMirrorFailure(ex, ct))
            {
                // Missing objects aren't recorded, so if every source lacks the object the caller
                // sees the last not_found rather than a network error.
                if (network is null && ex is not UpdateException { Code: "not_found" })
                    network = ex;
                _warn?.Invoke($"Mirror {index + 1}/{_mirrors.Count}: {relative}: {ex.Message} — next mirror");
            }
            catch (UpdateException ex) when (ex.Code == "not_found" && network is not null)
            {
                // The last source lacks the object while an earlier one failed on the network: report the network failure.
                throw new UpdateException("network", $"{relative}: {network.Message}; mirror {index + 1}: {ex.Message}", network);
            }
        }
        throw network ?? new UpdateException("network", relative + ": no source responded");
    }

    /// <remarks>
    /// Network errors, timeouts and missing objects move on to the next source; a cancellation by the
    /// caller does not.
    /// </remarks>
    private static bool IsMirrorFailure(Exception ex, CancellationToken ct) => ex switch
    {
        UpdateException u => u.Code is "network" or "not_found",
        HttpRequestException or HttpIOException => true,
        OperationCanceledException => !ct.IsCancellationRequested,
        IOException { InnerException: SocketException } => true,
        _ => false,
    };
}
