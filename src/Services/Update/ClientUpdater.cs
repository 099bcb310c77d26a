using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Win32.SafeHandles;
using JalsaRen.Launcher.Services.Troubleshoot;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Talks to the remote update host: it fetches the signed manifest, classifies local files
/// (missing / sha mismatch / size mismatch) and downloads objects with resume and integrity
/// verification.
/// </summary>
public sealed partial class ClientUpdater
{
    /// <summary>Manifest and object source.</summary>
    private IUpdateSource _source;
    /// <summary>Public key (base64 X.509 SubjectPublicKeyInfo) the manifest signature is checked against.</summary>
    private string _publicKey;
    public ClientUpdater(IUpdateSource source, string publicKeySpkiBase64)
    {
        _source = source;
        _publicKey = publicKeySpkiBase64;
    }

    public const string ManifestName = "manifest.json";
    public const string SignatureName = "manifest.json.sig";
    public const string PartSuffix = ".r2o.part";

    public Action<string>? Warn { get; init; }

    public Action<string>? Info { get; init; }

    /// <summary>
    /// Delays between attempts at reading a signed manifest that could not be verified. Each
    /// retry reads BOTH files again: a sig-vs-manifest mismatch is mostly a cache pair served
    /// from different publishes, and a fresh fetch heals it. Exhausting the list without a
    /// usable manifest is the only case where the failure reaches the caller.
    /// </summary>
    public IReadOnlyList<TimeSpan> ManifestRetryDelays { get; init; } = new[]
    {
        TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(40),
    };

    /// <summary>Delays between attempts after a failing file.</summary>
    public IReadOnlyList<TimeSpan> DownloadRetryDelays { get; init; } = new[]
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Re-checks after an <see cref="ApplyAsync"/> pass. Files that still differ, or a pass
    /// cut short by a transient error, are retried after these delays.
    /// </summary>
    public IReadOnlyList<TimeSpan> UpdateRetryDelays { get; init; } = new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20) };

    /// <summary>Number of file groups downloaded at the same time.</summary>
    public int ParallelFiles { get; init; } = 24;

    /// <summary>Download identical content once and copy it to every path that needs it.</summary>
    public bool DedupObjects { get; init; } = true;

    /// <summary>Mirrors are probed only when an update is at least this large.</summary>
    public long ProbeMirrorsFromBytes { get; init; } = 32L * 1024 * 1024;

    /// <summary>Number of chunks of one container downloaded at the same time.</summary>
    public int ParallelChunks { get; init; } = 6;

    /// <summary>
    /// Fetches and verifies the signed manifest, retrying with <see cref="ManifestRetryDelays"/>.
    /// The first attempt reads from the current mirror; later attempts read every mirror
    /// cache-busted. When <paramref name="expect"/> is given and never met, the newest manifest
    /// seen is used after the retries run out.
    /// </summary>
    public async Task<SignedManifest> FetchSignedManifestAsync(CancellationToken ct, ManifestExpectation? expect = null)
    {
        SignedManifest? stale = null;
        // There are ManifestRetryDelays.Count + 1 attempts in all. With the defaults that is 4
        // reads spaced by 3, 15 and 40 s, so at most 58 s of waiting. A non-signature exception
        // from the first attempt propagates at once.
        for (var attempt = 0; ; attempt++)
        {
            SignedManifest? one;
            UpdateException? failure;
            // Retry rounds ask all mirrors with a cache-busted read, not only the current one.
            if (attempt == 0) (one, failure) = await FetchOnceAsync(ct);
            else (one, failure) = await FetchFromAllMirrorsAsync(ct);
            if (one is not null)
            {
                // Without an expectation, the first verified manifest is returned.
                if (expect is null || expect.IsMet(one.Manifest.Version))
                    return LastFetched = one;
                // Keep the newest manifest seen as a fallback in case the expected one never shows up.
                if (stale is null || ClientVersionWatch.IsNewer(one.Manifest.Version, stale.Manifest.Version))
                    stale = one;
            }
            // No delay is left for another attempt. A manifest that failed the expectation beats
            // throwing.
            if (attempt >= ManifestRetryDelays.Count)
            {
                if (stale is not null)
                {
                    Warn?.Invoke($"Манифест {stale.Manifest.Version} вместо ожидаемой версии ({expect}) и после повторов — берём его");
                    return LastFetched = stale;
                }
                // Reaching here means every attempt came back without a manifest, because any
                // manifest would have set stale. So the last attempt's failure is non-null.
                throw failure!;
            }
            Warn?.Invoke(one is null
                ? $"Подпись манифеста не подошла (попытка {attempt + 1}) — идёт выкладка или CDN отдал старую копию одного из файлов, повтор"
                : $"Зеркало отдало манифест {one.Manifest.Version}, а ожидается {expect} (попытка {attempt + 1}) — старая копия в кэше CDN, повтор мимо кэша");
            await Task.Delay(ManifestRetryDelays[attempt], ct);
        }
    }

    private async Task<SignedManifest> FetchFromAsync(IUpdateSource s, bool fresh, CancellationToken ct)
    {
        // The manifest and its signature are read from the same source with the same freshness, so
        // both halves come from one publish where possible.
        var bytes = fresh ? await s.GetFreshBytesAsync(ManifestName, ct) : await s.GetBytesAsync(ManifestName, ct);
        var sigB64 = Encoding.ASCII.GetString(fresh
            ? await s.GetFreshBytesAsync(SignatureName, ct)
            : await s.GetBytesAsync(SignatureName, ct));
        return new SignedManifest(ClientManifest.ParseVerified(bytes, sigB64, _publicKey), bytes, sigB64);
    }

    /// <summary>
    /// One pass over the configured source. A signature miss travels as DATA, not a thrown
    /// exception: it is the normal, retryable failure (a publish whose two files are taken by
    /// the CDN at different instants). Any other exception propagates.
    /// </summary>
    private async Task<(SignedManifest? Manifest, UpdateException? Failure)> FetchOnceAsync(CancellationToken ct)
    {
        try
        {
            var manifest = _source is MirrorUpdateSource mirrors
                ? await mirrors.WithMirrorAsync(ManifestName, s => FetchFromAsync(s, fresh: false, ct), ct)
                : await FetchFromAsync(_source, fresh: false, ct);
            return (manifest, null);
        }
        catch (UpdateException ex) when (ex.Code == "manifest_signature")
        {
            return (null, ex);
        }
    }

    private async Task<(SignedManifest? Manifest, UpdateException? Failure)> FetchFromAllMirrorsAsync(CancellationToken ct)
    {
        // With a single source or a single mirror, a retry is just a cache-busted read of that
        // source.
        if (_source is not MirrorUpdateSource mirrors || mirrors.Count <= 1)
        {
            try { return (await FetchFromAsync(_source, fresh: true, ct), null); }
            catch (UpdateException ex) when (ex.Code == "manifest_signature") { return (null, ex); }
        }
        // Every mirror at once, with the cache-busted pair
        var results = await Task.WhenAll(mirrors.All.Select(async (s, i) =>
        {
            // Each mirror's failure is captured so that one dead mirror cannot abort the others.
            // The index is kept for Prefer below.
            try { return (Index: i, Signed: await FetchFromAsync(s, fresh: true, ct), Error: (Exception?)null); }
            catch (Exception ex) { return (i, null, ex); }
        }));
        // Exceptions are swallowed per mirror, so cancellation has to be rethrown here explicitly.
        ct.ThrowIfCancellationRequested();
        // Take the newest manifest any mirror served and prefer that mirror from now on.
        (int Index, SignedManifest Signed)? best = null;
        foreach (var r in results)
        {
            var m = r.Signed;
            if (m is not null && (best is null || ClientVersionWatch.IsNewer(m.Manifest.Version, best.Value.Signed.Manifest.Version)))
                best = (r.Index, m);
        }
        if (best is not null)
        {
            if (best.Value.Index != mirrors.Current)
                Info?.Invoke($"Manifest {best.Value.Signed.Manifest.Version}: freshest on mirror #{best.Value.Index + 1}, using it");
            mirrors.Prefer(best.Value.Index);
            return (best.Value.Signed, null);
        }
        // A signature miss is preferred over other mirror errors, because it is the one the caller
        // retries.
        var sigMiss = results.Select(r => r.Error).OfType<UpdateException>().FirstOrDefault(e => e.Code == "manifest_signature");
        if (sigMiss is not null) return (null, sigMiss);
        // Every mirror failed without a signature miss, so the first mirror's exception is
        // rethrown with its original stack. Error is non-null here because a mirror without a
        // manifest always caught an exception.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(results[0].Error!);
        throw new InvalidOperationException(); // unreachable: Throw above always throws
    }

    /// <summary>Fetches and verifies the signed manifest.</summary>
    public async Task<ClientManifest> FetchManifestAsync(CancellationToken ct)
        => (await FetchSignedManifestAsync(ct, null)).Manifest;

    /// Raw signed bytes of the last fetched manifest (for the event log).
    public SignedManifest? LastFetched { get; private set; }

    /// <summary>Fetches the signed manifest and checks the client directory against it.</summary>
    public async Task<UpdatePlan> CheckAsync(string clientDir, bool repair, IProgress<UpdateProgress>? progress,
        CancellationToken ct, string? language = null, ManifestExpectation? expect = null)
    {
        progress?.Report(new UpdateProgress("manifest", 0, 0, 0, 0, null, 0, 0));
        // An empty expectation is treated as none.
        var signed = await FetchSignedManifestAsync(ct, expect is not null && !expect.IsEmpty ? expect : null);
        // The signature is carried into the plan for the event log.
        return await CheckAsync(clientDir, signed.Manifest, repair, progress, ct, language) with { Signature = signed.Signature };
    }

    /// <summary>
    /// Compares the manifest's files under <paramref name="clientDir"/> with the local files.
    /// <paramref name="repair"/> will not trust even a recorded hash.
    /// </summary>
    public async Task<UpdatePlan> CheckAsync(string clientDir, ClientManifest manifest, bool repair,
        IProgress<UpdateProgress>? progress, CancellationToken ct, string? language = null)
    {
        var index = HashIndex.Load(clientDir);
        var items = new List<UpdateItem>();
        var files = manifest.FilesFor(language).ToList();
        long hashed = 0;
        var totalBytes = files.Sum(f => f.Size);
        var done = 0;
        try
        {
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var local = LocalPath(clientDir, f.Path);
                var fi = new FileInfo(local);
                // InstallOnly files are checked for existence only. Once present, they are never
                // replaced.
                if (!fi.Exists)
                    items.Add(new UpdateItem(f, "missing"));
                else if (!f.InstallOnly)
                {
                    // A size difference is enough to count a file as changed, with no hashing.
                    if (fi.Length != f.Size)
                        items.Add(await ChangedAsync(f, local, fi));
                    else
                    {
                        // Repair ignores the recorded hash and forces a full read.
                        var sha = repair ? null : index.TryGet(f.Path, fi);
                        if (sha is null)
                        {
                            sha = await HashIndex.ComputeAsync(local, n => hashed += n, ct);
                            index.Set(f.Path, fi, sha);
                        }
                        if (!string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase))
                            items.Add(await ChangedAsync(f, local, fi));
                    }
                }
                done++;
                // Progress is reported every 200 files and once at the end.
                if (done % 200 == 0 || done == files.Count)
                    progress?.Report(new UpdateProgress("check", done, files.Count, hashed, totalBytes, f.Path, 0, 0));
            }
        }
        finally
        {
            // Saved in finally, so hashes computed before a cancel or error are kept.
            index.Save();
        }
        return new UpdatePlan(manifest, items);

        // A changed chunked container records how many of its bytes the installed file already holds.
        async Task<UpdateItem> ChangedAsync(ManifestFile f, string local, FileInfo fi)
        {
            var item = new UpdateItem(f, "changed");
            // Without chunks, or with a chunk size of zero, nothing can be reused and LocalBytes
            // stays unset.
            if (f.Chunks is not { Count: > 0 } || manifest.ChunkSize <= 0)
                return item;
            // Recorded chunk hashes are looked up for this chunk size only.
            var chunkShas = repair ? null : index.TryGetChunks(f.Path, fi, manifest.ChunkSize);
            if (chunkShas is null)
            {
                try
                {
                    var (sha, shas) = await ChunkSeed.HashAsync(local, manifest.ChunkSize, n => hashed += n, ct);
                    index.Set(f.Path, fi, sha, manifest.ChunkSize, shas);
                    chunkShas = shas;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // An unreadable installed file is still listed as changed, and all of it is
                    // counted as download.
                    Warn?.Invoke($"Update: cannot read installed {f.Path} to reuse its chunks ({e.Message}) — counting it as a full download");
                    return item;
                }
            }
            return item with { LocalBytes = ChunkSeed.LocalBytes(f, manifest.ChunkSize, chunkShas) };
        }
    }

    /// <summary>
    /// Applies the plan and checks again. Files that still differ, or a transient failure,
    /// are retried after <see cref="UpdateRetryDelays"/>; the last check's plan is returned.
    /// </summary>
    public async Task<UpdatePlan> UpdateAsync(string clientDir, UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct, string? language = null)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                await ApplyAsync(clientDir, plan, progress, ct);
                var after = await CheckAsync(clientDir, plan.Manifest, repair: false, progress, ct, language) with { Signature = plan.Signature };
                // The loop makes up to UpdateRetryDelays.Count + 1 passes, which is 3 with the
                // defaults. After the last one its plan is returned even if files still differ.
                if (after.UpToDate || attempt >= UpdateRetryDelays.Count) return after;
                Warn?.Invoke($"Update: {after.Items.Count} file(s) still differ after download (attempt {attempt + 1}) — retrying");
                plan = after;
                await Task.Delay(UpdateRetryDelays[attempt], ct);
            }
            catch (Exception ex) when (attempt < UpdateRetryDelays.Count && !ct.IsCancellationRequested && IsTransient(ex))
            {
                Warn?.Invoke($"Update attempt {attempt + 1} failed ({(ex as UpdateException)?.Code ?? ex.GetType().Name}: {ex.Message}) — " +
                    $"retrying automatically in {UpdateRetryDelays[attempt].TotalSeconds:0} s");
                await Task.Delay(UpdateRetryDelays[attempt], ct);
                // After a failure part of the plan may be done, so the directory is checked again
                // rather than reusing the old plan. A failure of this check propagates.
                plan = await CheckAsync(clientDir, plan.Manifest, repair: false, progress, ct, language) with { Signature = plan.Signature };
            }
            attempt++;
        }
    }

    /// <summary>
    /// True = worth waiting out: transfer errors, chunk/hash mismatches and locked files.
    /// Everything else is deterministic and retrying it would not help.
    /// </summary>
    public static bool IsTransient(Exception ex) => ex switch
    {
        UpdateException u => u.Code is "network" or "not_found" or "retry" or "chunk_mismatch"
            or "hash_mismatch" or "file_locked",
        HttpRequestException => true,
        // read-only / temporarily held by an AV or indexer: wait and retry
        IOException io => IoFailure.Classify(io) == IoFailure.Locked,
        _ => false,
    };

    private async Task ChooseMirrorAsync(UpdatePlan plan, CancellationToken ct)
    {
        // Probing is skipped for one mirror or for an update below ProbeMirrorsFromBytes.
        if (_source is not MirrorUpdateSource mirrors || mirrors.Count <= 1 || plan.Bytes < ProbeMirrorsFromBytes)
            return;
        var largest = plan.Items.MaxBy(i => i.File.Size)!.File;
        // The probe reads at most 1 MiB of the largest file, so the int cast cannot overflow.
        var probeBytes = Math.Min(1024L * 1024, largest.Size);
        var times = await mirrors.ProbeAsync(largest.ObjectKey, (int)probeBytes, TimeSpan.FromSeconds(8), ct, 1.5);
        Info?.Invoke($"Mirror probe ({probeBytes >> 10} KB): " +
            string.Join(", ", times.Select((t, i) => $"#{i + 1} {(t is { } d ? $"{d.TotalMilliseconds:0} ms" : "no answer")}")) +
            $" — using #{mirrors.Current + 1}");
    }

    /// <summary>
    /// Downloads the plan. Items with the same content are grouped so each object is
    /// transferred once and copied to the other paths. Plain files are fetched by up to
    /// <see cref="ParallelFiles"/> workers; chunked containers follow one at a time, each
    /// downloading its chunks in parallel. Every file is verified against the signed sha.
    /// </summary>
    public async Task ApplyAsync(string clientDir, UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        await ChooseMirrorAsync(plan, ct);
        var index = HashIndex.Load(clientDir);
        long bytesDone = 0;
        // Reading the installed file to reuse its chunks is reported apart from the download.
        long localDone = 0, localTotal = 0;
        long total = plan.Bytes;
        var done = 0;
        var sync = new object();
        void Report(string? current) =>
            progress?.Report(new UpdateProgress("download",
                Volatile.Read(ref done), plan.Items.Count, Interlocked.Read(ref bytesDone), total, current,
                Interlocked.Read(ref localDone), Interlocked.Read(ref localTotal)));
        // Grouping by sha merges every path with identical content when dedup is on. The comparer
        // ignores case because hex digits may differ in case.
        var groups = plan.Items.GroupBy(i => DedupObjects ? i.File.Sha256 : i.File.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.ToList()).ToList();
        // Whether a group is chunked is judged by its first item, since all items of a group share
        // one content.
        var big = groups.Where(g => g[0].File.Chunks is { Count: > 0 } && plan.Manifest.ChunkSize > 0).ToList();
        var small = new ConcurrentQueue<List<UpdateItem>>(
            groups.Where(g => !(g[0].File.Chunks is { Count: > 0 } && plan.Manifest.ChunkSize > 0)));
        try
        {
            // Cancelling this linked source never cancels ct, so the catch filter below can tell a
            // sibling stopped by a failing worker apart from the caller cancelling.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // A failing worker cancels the shared token so its siblings stop promptly.
            async Task DrainSmallAsync()
            {
                try
                {
                    while (small.TryDequeue(out var group))
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        await DownloadGroupAsync(group, stop.Token);
                    }
                }
                catch { stop.Cancel(); throw; }
            }

            // There are never more workers than groups, and at least one so WhenAll has a task.
            var workers = Enumerable.Range(0, Math.Max(1, Math.Min(ParallelFiles, small.Count)))
                .Select(_ => DrainSmallAsync()).ToList();
            try
            {
                await Task.WhenAll(workers);
            }
            catch when (!ct.IsCancellationRequested)
            {
                // Surface the underlying download failure, dropping the side-effect
                // OperationCanceledExceptions from sibling workers cancelled by the stop above.
                var primary = workers.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions)
                    .FirstOrDefault(e => e is not OperationCanceledException);
                if (primary is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(primary);
                // Every faulted worker held only cancellations, so the awaited exception is
                // rethrown as it stands.
                throw;
            }
            // Chunked containers one at a time; each one downloads its chunks in parallel.
            foreach (var group in big)
            {
                ct.ThrowIfCancellationRequested();
                await DownloadGroupAsync(group, ct);
            }
        }
        finally
        {
            // The index is saved even when the pass fails, so files already replaced keep their
            // hashes and are not hashed again on the next check.
            lock (sync) index.Save();
        }
        // "done" is reported only when every group succeeded.
        progress?.Report(new UpdateProgress("done", done, plan.Items.Count,
            Interlocked.Read(ref bytesDone), total, null, 0, 0));

        async Task DownloadGroupAsync(List<UpdateItem> group, CancellationToken token)
        {
            // The first item is downloaded; the others of the group get a copy of it.
            await DownloadItemAsync(group[0], token);
            var first = LocalPath(clientDir, group[0].File.Path);
            foreach (var item in group.Skip(1))
            {
                token.ThrowIfCancellationRequested();
                var dest = LocalPath(clientDir, item.File.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // The copy goes through a part file and is then moved, so dest never holds a
                // half-written copy.
                var tmp = dest + PartSuffix;
                try
                {
                    File.Copy(first, tmp, overwrite: true);
                    File.Move(tmp, dest, overwrite: true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new UpdateException(IoFailure.Classify(e),
                        "Cannot replace " + item.File.Path + ": " + e.Message,
                        e);
                }
                // Copies count toward the byte total although nothing was transferred for them.
                Interlocked.Add(ref bytesDone, item.DownloadBytes);
                lock (sync)
                {
                    // The manifest sha is recorded without re-hashing. The source was verified
                    // before being moved into place.
                    index.Set(item.File.Path, new FileInfo(dest), item.File.Sha256);
                    // Saving every 50 files bounds the re-hashing after a crash.
                    if (++done % 50 == 0) index.Save();
                }
                Report(item.File.Path);
            }
        }

        async Task DownloadItemAsync(UpdateItem item, CancellationToken token)
        {
            var dest = LocalPath(clientDir, item.File.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var part = dest + PartSuffix;
            // The installed path is captured before the download, because the move below replaces
            // it.
            var installed = File.Exists(dest) ? dest : null;
            var mine = 0L;
            void OnLocal(long d, long t)
            {
                Interlocked.Exchange(ref localDone, d);
                Interlocked.Exchange(ref localTotal, t);
                Report(item.File.Path);
            }
            void OnBytes(long n)
            {
                Interlocked.Add(ref mine, n);
                Interlocked.Add(ref bytesDone, n);
                Report(item.File.Path);
            }
            await DownloadOneAsync(item.File, plan.Manifest.ChunkSize, part, installed, OnBytes, OnLocal, token);
            try
            {
                // The part replaces the old file only after DownloadOneAsync verified size and
                // sha.
                File.Move(part, dest, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The classified code, for example file_locked, decides whether UpdateAsync
                // retries.
                throw new UpdateException(IoFailure.Classify(e),
                    "Cannot replace " + item.File.Path + ": " + e.Message,
                    e);
            }
            lock (sync)
            {
                index.Set(item.File.Path, new FileInfo(dest), item.File.Sha256);
                if (++done % 50 == 0) index.Save();
            }
            Report(item.File.Path);
        }
    }

    /// <summary>
    /// Downloads one file into its part file (resuming what is already there) and verifies
    /// its size and whole-file sha; a part that fails verification is deleted.
    /// </summary>
    private async Task DownloadOneAsync(ManifestFile f, int chunkSize, string part, string? installed,
        Action<long> onBytes, Action<long, long>? onLocal, CancellationToken ct)
    {
        if (f.Chunks is { Count: > 0 } && chunkSize > 0)
            await DownloadChunkedAsync(f, chunkSize, part, installed, onBytes, onLocal, ct);
        else
        {
            await using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                       bufferSize: 128 * 1024, useAsync: true))
            {
                var have = fs.Length;
                // A part larger than the target cannot be a prefix of it, so it is truncated and
                // the download starts over. Otherwise the resume offset is the part's length, for
                // example 3 MB of a 10 MB file resumes at byte 3 MB.
                if (have > f.Size) { fs.SetLength(0); have = 0; }
                // Bytes already on disk are reported first, so progress after a restart starts
                // where it left off.
                if (have > 0) onBytes(have);
                // An empty file needs no request. The part is just cut to zero bytes.
                if (f.Size == 0)
                    fs.SetLength(0);
                else if (have < f.Size)
                    await _source.DownloadAsync(f.ObjectKey, have, fs, onBytes, ct);
                await fs.FlushAsync(ct);
            }
        }
        var got = new FileInfo(part).Length;
        var sha = await HashIndex.ComputeAsync(part, null, ct);
        if (got != f.Size || !string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The part is deleted so the retry that follows a hash_mismatch starts clean instead
            // of resuming from bad bytes.
            File.Delete(part);
            throw new UpdateException("hash_mismatch",
                $"{f.Path}: size {got}/{f.Size}, sha {sha[..12]}…/{f.Sha256[..12]}…");
        }
    }

    /// <summary>
    /// Downloads a chunked container into its part file. Chunks already valid in the part, or
    /// found in the installed file, are kept; the rest are fetched by up to
    /// <see cref="ParallelChunks"/> workers into their own byte ranges of one shared handle.
    /// The caller still verifies the whole-file hash before promoting the result.
    /// </summary>
    private async Task DownloadChunkedAsync(ManifestFile f, int chunkSize, string part, string? installed,
        Action<long> onBytes, Action<long, long>? onLocal, CancellationToken ct)
    {
        var chunks = f.Chunks!;
        // Chunk workers call onBytes concurrently, so the calls are serialized here.
        object progressLock = new();
        void ReportBytes(long n)
        {
            lock (progressLock) onBytes(n);
        }
        // A single exclusive handle is shared by all chunk workers, each writing its own byte
        // range.
        using var handle = File.OpenHandle(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
            FileOptions.Asynchronous);
        var have = RandomAccess.GetLength(handle);
        // Same rule as a plain part: one longer than the file is discarded.
        if (have > f.Size) { RandomAccess.SetLength(handle, 0); have = 0; }
        var ready = new bool[chunks.Count];
        // One chunk-sized buffer is reused by the part check and by seeding. Both run sequentially
        // before any chunk worker starts.
        var buf = new byte[chunkSize];
        // Chunks already valid in the part file from an earlier run.
        var fromPart = new bool[chunks.Count];
        for (var i = 0; i < chunks.Count; i++)
        {
            var len = ChunkSeed.LengthOf(f.Size, chunkSize, i);
            // Offsets are computed in long. Chunk 600 of 4 MiB lies at 2.5 GiB, past int.MaxValue.
            var at = i * (long)chunkSize;
            // Only chunks lying wholly inside the existing part are checked. A chunk cut off by an
            // interrupted write is downloaded again.
            if (at + len > have) continue;
            await ChunkSeed.ReadExactlyAsync(handle, buf.AsMemory(0, len), at, ct);
            ready[i] = ChunkOk(buf.AsSpan(0, len), chunks[i]);
            fromPart[i] = ready[i];
        }
        // The installed file is scanned only when some chunk is still missing and an installed
        // copy exists.
        var local = ready.Contains(false) && installed is not null
            ? await SeedFromInstalledAsync(f, chunkSize, handle, installed, ready, buf, onLocal, ct)
            : null;
        // Bytes recovered from the part count like any other: a restart must not show 0% for bytes
        // that are already on disk. A chunk the installed file also holds is not counted twice.
        for (var i = 0; i < chunks.Count; i++)
            if (fromPart[i] && local?.Contains(chunks[i]) != true)
                ReportBytes(ChunkSeed.LengthOf(f.Size, chunkSize, i));
        var todo = new ConcurrentQueue<int>();
        for (var i = 0; i < chunks.Count; i++) if (!ready[i]) todo.Enqueue(i);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Worker count is capped by the queue length and never drops below one. With no chunk
        // left, a single worker runs over the empty queue.
        var workers = Enumerable.Range(0, Math.Max(1, Math.Min(ParallelChunks, todo.Count)))
            .Select(_ => DownloadQueuedChunksAsync(f, chunkSize, handle, todo, ReportBytes, stop))
            .ToList();
        try
        {
            await Task.WhenAll(workers);
        }
        catch when (!ct.IsCancellationRequested)
        {
            // Surface the real failure, dropping the side-effect OperationCanceledExceptions from
            // the cancelled siblings (same rule as the file workers).
            var primary = workers.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions)
                .FirstOrDefault(e => e is not OperationCanceledException);
            if (primary is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(primary);
            throw;
        }
        // All chunks are now present, so this pins the length to exactly f.Size whatever order the
        // writes finished in.
        RandomAccess.SetLength(handle, f.Size);
    }

    /// <summary>
    /// Streams the installed file once and copies every chunk whose content matches a still
    /// missing chunk of the same length into the part file. Returns the hashes of all chunks the
    /// installed file holds. Reads go through a fresh read-only handle; any read failure simply
    /// leaves the remaining chunks to the network — whole-file SHA verification still gates the install.
    /// </summary>
    private async Task<HashSet<string>?> SeedFromInstalledAsync(ManifestFile f, int chunkSize, SafeFileHandle part,
        string installed, bool[] ready, byte[] buf, Action<long, long>? onLocal, CancellationToken ct)
    {
        // Wanted chunks are keyed by CONTENT hash, so a match may come from any offset of the installed file.
        var chunks = f.Chunks!;
        var local = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wanted = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < chunks.Count; i++)
            if (!ready[i])
            {
                if (!wanted.TryGetValue(chunks[i], out var at)) wanted[chunks[i]] = at = new();
                at.Add(i);
            }
        SafeFileHandle src;
        long length;
        try
        {
            // A vanished installed file is not an error. The empty set means nothing is reused.
            if (!File.Exists(installed)) return local;
            src = File.OpenHandle(installed, FileMode.Open, FileAccess.Read, FileShare.Read,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            length = RandomAccess.GetLength(src);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Warn?.Invoke($"Update: cannot open installed {f.Path} to reuse its chunks ({e.Message}) — downloading them");
            return local;
        }
        long seeded = 0;
        var seededChunks = 0;
        using (src)
        {
            onLocal?.Invoke(0, length);
            // The installed file is read in blocks aligned to multiples of chunkSize, and the last
            // block may be shorter. For example, 10 MiB with 4 MiB chunks gives blocks of 4, 4 and
            // 2 MiB.
            for (long offset = 0; offset < length; offset += chunkSize)
            {
                ct.ThrowIfCancellationRequested();
                // The cast cannot overflow, because n never exceeds chunkSize.
                var n = (int)Math.Min(chunkSize, length - offset);
                try { await ChunkSeed.ReadExactlyAsync(src, buf.AsMemory(0, n), offset, ct); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Warn?.Invoke($"Update: reading installed {f.Path} failed at {offset} ({e.Message}) — the rest is downloaded");
                    // The chunks not yet seeded stay unready and go to the network. local then
                    // holds only the hashes read before the failure.
                    break;
                }
                var sha = ChunkSeed.Sha(buf.AsSpan(0, n));
                local.Add(sha);
                // A match is used only where the wanted chunk has the same length.
                if (wanted.Remove(sha, out var at))
                {
                    foreach (var i in at)
                        if (ChunkSeed.LengthOf(f.Size, chunkSize, i) == n)
                        {
                            await RandomAccess.WriteAsync(part, buf.AsMemory(0, n), i * (long)chunkSize, ct);
                            ready[i] = true;
                            seeded += n;
                            seededChunks++;
                        }
                }
                onLocal?.Invoke(offset + n, length);
            }
        }
        // Zero over zero ends the local-read phase in the progress.
        onLocal?.Invoke(0, 0);
        Info?.Invoke($"Update: {f.Path}: {seededChunks}/{chunks.Count} chunk(s), {seeded / (1024.0 * 1024.0):0.0} MB taken from the installed file, {ready.Count(r => !r)} to download");
        return local;
    }

    /// <summary>
    /// Lowercase hex is compared ignoring case, so manifest hashes in either case match.
    /// </summary>
    private static bool ChunkOk(ReadOnlySpan<byte> data, string sha256Hex) =>
        string.Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data)), sha256Hex,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Maps a manifest path to the local file, refusing unsafe paths.</summary>
    public static string LocalPath(string clientDir, string relPath)
    {
        // The path is validated before it is combined with the client directory.
        if (!ManifestFile.IsSafePath(relPath))
            throw new UpdateException("manifest_invalid", "Unsafe path '" + relPath + "'", null);
        // Manifest paths use '/', which is turned into the local separator.
        return Path.Combine(clientDir, relPath.Replace('/', Path.DirectorySeparatorChar));
    }
}
