using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalsaRen.Launcher.Services.Update;

public sealed record StagedUpdate(string Version, string Dir, ClientManifest Manifest)
{
    public string FilesDir => Path.Combine(Dir, "files");
}

/// <summary>Outcome of applying a staged update: which version replaced which, and the exe
/// that was started.</summary>
public sealed record AppliedUpdate(string FromVersion, string ToVersion, string ExePath);

/// <summary>
/// Self-update of the launcher: it downloads and signature-verifies its own new version into
/// a staging folder (StageRoot\&lt;version&gt;) before any file of the running installation is
/// touched. Infrastructure: the same signed manifest as the game client.
///
/// Rollback: every file that an update replaces is first set aside as file.old, and new files
/// are recorded too. Nothing is deleted immediately — the set-aside files are only removed once
/// the new version confirms itself. Until then the journal in state.json lets
/// <see cref="OnStartup"/> decide whether to roll back.
/// </summary>
public sealed class SelfUpdater
{
    public const string Product = "R2: Origin launcher";
    public const string ExeName = "JalsaRen.Launcher.exe";
    public const string OldSuffix = ".old";                // replaced original (rollback / deferred delete)
    public const string NewSuffix = ".r2o.new";            // per-file working copy during apply
    public const string BadSuffix = ".bad";                // a locked file set aside so its path is free
    public const string ReadyMarker = "ready";             // everything is downloaded + verified
    /// <summary>How many candidate launches wait for confirmation before a rollback.
    /// 2 = the first launch plus one more: one accidental exit must not destroy the update.</summary>
    public const int MaxUnconfirmedStarts = 2;

    public SelfUpdater(string appDir, string stageRoot, string currentVersion, string publicKeySpkiBase64)
    {
        // Both paths are stored fully qualified and without a trailing separator, so SameDir can
        // compare them as strings.
        AppDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDir));
        StageRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stageRoot));
        CurrentVersion = currentVersion;
        _publicKey = publicKeySpkiBase64;
    }

    public string AppDir { get; }
    public string StageRoot { get; }
    public string CurrentVersion { get; }
    public string ExePath => Path.Combine(AppDir, ExeName);
    public string StateFile => Path.Combine(StageRoot, "state.json");
    private readonly string _publicKey;

    public Action<string>? Log { get; init; }

    /// <summary>Backoff pauses for a manifest fetch that failed — passed on to
    /// <see cref="ClientUpdater"/>. Overridable by tests.</summary>
    public IReadOnlyList<TimeSpan> ManifestRetryDelays { get; init; } = new[]
    {
        TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(40)
    };

    // ---------- version / installation-safety checks (pure parts) ----------------

    /// <summary>true if <paramref name="a"/> is strictly newer than <paramref name="b"/>.</summary>
    public static bool IsNewer(string a, string b)
        => TryParseVersion(a, out var va) && TryParseVersion(b, out var vb) && va > vb;

    public static bool TryParseVersion(string? s, out Version version)
    {
        version = new Version(0, 0);
        if (!Version.TryParse((s ?? "").Trim(), out var v)) return false;
        version = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        return true;
    }

    /// <summary>A dev build keeps JalsaRen.Launcher.dll next to the exe.
    /// Self-update there would replace the dev copy.</summary>
    public static bool IsDevBuild(string appDir)
        => File.Exists(Path.Combine(appDir, "JalsaRen.Launcher.dll"));

    /// <summary>Probes a directory with a real (delete-on-close) file.</summary>
    public static bool CanWrite(string dir)
    {
        // The random name avoids clashing with another probe. CreateNew fails rather than opening
        // an existing file.
        var probe = Path.Combine(dir, $".r2o-write-{Guid.NewGuid():N}.tmp");
        try
        {
            // DeleteOnClose removes the probe when the stream is disposed, so a successful probe
            // leaves nothing behind.
            using var _ = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    // ---------- staging (async: manifest + downloads) ----------------------------

    /// <summary>
    /// Fetches the signed manifest, checks it (product, version, rolled-back versions)
    /// and downloads + verifies EVERY file into StageRoot\&lt;version&gt;\files — no file of
    /// the installation is touched here.
    /// null = the server has nothing newer.
    /// Throws <see cref="UpdateException"/> on any network/integrity error.
    /// </summary>
    public async Task<StagedUpdate?> PrepareAsync(IUpdateSource source, IProgress<UpdateProgress>? progress,
        CancellationToken ct, bool allowBad = false)
    {
        var updater = new ClientUpdater(source, _publicKey) { Warn = Log, ManifestRetryDelays = ManifestRetryDelays };
        progress?.Report(new UpdateProgress("manifest", 0, 0, 0, 0, null, 0, 0));

        var signed = await updater.FetchSignedManifestAsync(ct);
        var manifest = signed.Manifest;
        Validate(manifest);

        // This also returns null when CurrentVersion does not parse, because IsNewer needs both
        // versions to parse.
        if (!IsNewer(manifest.Version, CurrentVersion))
        {
            Log?.Invoke($"Self-update: server has {manifest.Version}, current {CurrentVersion} — nothing newer");
            return null;
        }
        // allowBad lets a caller re-download a version this PC rolled back.
        if (!allowBad && IsBad(manifest.Version))
            throw new UpdateException("rolled_back",
                "Version " + manifest.Version + " was rolled back on this PC");

        var dir = StageDir(manifest.Version);
        var manifestPath = Path.Combine(dir, "manifest.json");
        // An existing stage of the same version is reused only if its manifest bytes are
        // identical. In that case files downloaded earlier stay in place.
        if (File.Exists(manifestPath)
            && !File.ReadAllBytes(manifestPath).AsSpan().SequenceEqual(signed.Bytes))
        {
            // Same version, different signed bytes (a re-signed release) — keeping the
            // stale stage would rebuild old content under this version's name.
            Log?.Invoke("Self-update: manifest " + manifest.Version
                        + " changed since the last download — starting over");
            TryDeleteDir(dir);
        }
        var staged = new StagedUpdate(manifest.Version, dir, manifest);

        Directory.CreateDirectory(staged.FilesDir);
        // The ready marker is removed first and rewritten only after VerifyStaged. A run
        // interrupted anywhere in between leaves no marker, and FindReady skips that folder.
        TryDelete(Path.Combine(dir, ReadyMarker));
        WriteAtomic(manifestPath, signed.Bytes);
        WriteAtomic(Path.Combine(dir, "manifest.json.sig"), Encoding.ASCII.GetBytes(signed.Signature));

        var plan = await updater.CheckAsync(staged.FilesDir, manifest, false, progress, ct);
        if (!plan.UpToDate) await updater.ApplyAsync(staged.FilesDir, plan, progress, ct);

        // This checks every staged file against the manifest, including files kept from an earlier
        // run.
        VerifyStaged(staged, ct);
        File.WriteAllText(Path.Combine(dir, ReadyMarker), manifest.Version);
        // Older or abandoned stagings are removed only after this one is complete.
        DeleteStages(keep: manifest.Version);
        Log?.Invoke("Self-update: " + manifest.Version + " downloaded to " + dir);
        return staged;
    }

    /// <summary>The newest complete staging (ready marker + verified manifest signature) that
    /// is newer than the running version and not a bad version. Damaged stagings are logged
    /// and skipped.</summary>
    public StagedUpdate? FindReady()
    {
        if (!Directory.Exists(StageRoot)) return null;
        StagedUpdate? best = null;
        foreach (var dir in Directory.EnumerateDirectories(StageRoot))
        {
            var version = Path.GetFileName(dir);
            // Folder names that are not versions fail IsNewer and are skipped, along with versions
            // at or below the running one.
            if (!IsNewer(version, CurrentVersion) || IsBad(version)
                || !File.Exists(Path.Combine(dir, ReadyMarker))) continue;
            try
            {
                var staged = LoadStaged(dir);
                // A tie keeps the folder found first, because IsNewer is strict.
                if (best is null || IsNewer(staged.Version, best.Version)) best = staged;
            }
            catch (Exception e) when (e is UpdateException or IOException
                or UnauthorizedAccessException or JsonException or FormatException)
            {
                Log?.Invoke("Self-update: staged " + version + " is unusable: " + e.Message);
            }
        }
        return best;
    }

    /// <summary>Drops a staging the caller has decided against. Installed files are never
    /// touched.</summary>
    public void DiscardStaged(string version) => TryDeleteDir(StageDir(version));

    // ---------- apply (sync: the running files are swapped) ----------------------

    /// <summary>
    /// Swaps the staged files into AppDir. The Pending journal is written before any file is
    /// touched; every file is first copied next to its target as .r2o.new, then an existing
    /// target is set aside as .old (Replaced) or the path is recorded as new (Added), and the
    /// copy is moved in. On failure the files are restored, the journal is cleared and an
    /// <see cref="UpdateException"/> is thrown.
    /// </summary>
    public AppliedUpdate Apply(StagedUpdate staged)
    {
        // An install-only file the installation already has is left alone, as in ClientUpdater.
        var changes = staged.Manifest.Files
            .Select(f => (f, target: ClientUpdater.LocalPath(AppDir, f.Path)))
            .Select(x => new Change(x.f.Path, ClientUpdater.LocalPath(staged.FilesDir, x.f.Path), x.target, File.Exists(x.target), x.f))
            .Where(c => !(c.Existed && c.File.InstallOnly))
            .ToList();
        var st = LoadState();
        var p = st.Pending = new PendingUpdate
        {
            FromVersion = CurrentVersion, ToVersion = staged.Version, AppDir = AppDir,
            Replaced = changes.Where(c => c.Existed).Select(c => c.Rel).ToList(),
            Added = changes.Where(c => !c.Existed).Select(c => c.Rel).ToList(),
            AppliedAt = DateTimeOffset.UtcNow,
        };
        SaveState(st);
        try
        {
            // All copies first: a full disk fails here, before any installed file has moved.
            foreach (var c in changes)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(c.Target)!);
                File.Copy(c.Source, c.Target + NewSuffix, overwrite: true);
            }
            foreach (var c in changes)
            {
                // A running exe cannot be overwritten, but it can be renamed.
                if (c.Existed) File.Move(c.Target, c.Target + OldSuffix, overwrite: true);
                File.Move(c.Target + NewSuffix, c.Target);
            }
        }
        catch (Exception e)
        {
            var complete = RestoreFiles(p, st);
            st.Pending = null;
            SaveState(st);
            Log?.Invoke($"Self-update: applying {staged.Version} failed ({e.Message}) — files restored"
                        + (complete ? "" : ", NOT all of them"));
            throw new UpdateException("apply_failed", "Cannot install " + staged.Version + ": " + e.Message, e);
        }
        Log?.Invoke($"Self-update: {CurrentVersion} → {staged.Version} applied ({p.Replaced.Count} replaced, {p.Added.Count} new)");
        return new AppliedUpdate(CurrentVersion, staged.Version, ExePath);
    }

    // ---------- startup decision (sync: runs before the window) ------------------

    public StartupDecision OnStartup()
    {
        var st = LoadState();
        var p = st.Pending;
        // state.json may hold a journal written by an installation in another folder. That journal
        // is ignored here and kept as it is.
        if (p is null || !SameDir(p.AppDir))
            return StartupDecision.Normal;              // nothing pending (or another install's history)

        if (p.ToVersion == CurrentVersion)              // the exe was replaced by the update
        {
            // Attempts counts from 0, so with MaxUnconfirmedStarts = 2 the first two unconfirmed
            // starts return PendingConfirm (0→1, 1→2) and the third returns Rollback.
            if (p.Attempts >= MaxUnconfirmedStarts)
                return StartupDecision.Rollback;
            p.Attempts++;
            // The increment is saved before the app runs any further, so a start that crashes
            // still counts toward the limit.
            SaveState(st);
            return StartupDecision.PendingConfirm;
        }
        // The old exe is running while the journal still expects the new one.
        if (p.FromVersion == CurrentVersion)
            return StartupDecision.Interrupted;
        return StartupDecision.Normal;                  // unrelated (e.g. a manual exe swap): do not guess
    }

    /// <summary>The running (new) version proved itself — files it replaced may be deleted.
    /// Returns false if the journal has no pending update of the running version for this
    /// installation.</summary>
    public bool Confirm()
    {
        var st = LoadState();
        var p = st.Pending;
        if (p is null || p.ToVersion != CurrentVersion || !SameDir(p.AppDir)) return false;
        foreach (var rel in p.Replaced) st.Cleanup.Add(ClientUpdater.LocalPath(AppDir, rel) + OldSuffix);
        st.Pending = null;
        // A confirmed version is no longer refused, even if it was marked bad earlier.
        st.BadVersions.Remove(CurrentVersion);
        st.ConfirmedVersion = CurrentVersion;
        // The journal, with the .old paths queued, is saved before anything is deleted. Any file
        // CleanupOld cannot remove now stays listed for a later start.
        SaveState(st);
        CleanupOld();
        DeleteStages(keep: null);                       // installed version: staged copies are dead weight
        Log?.Invoke("Self-update: " + CurrentVersion + " confirmed");
        return true;
    }

    /// <summary>Was this version confirmed on this PC? False if never updated, updating now,
    /// or rolled back.</summary>
    public bool IsConfirmed(string version)
    {
        var st = LoadState();
        return st.ConfirmedVersion == version && st.Pending is null;
    }

    /// <summary>Restores the previous version: every replaced file is put back, every new
    /// file is removed, and (with <paramref name="markBad"/>) the version is marked bad and
    /// its staging deleted. Returns null if there is nothing to undo on this AppDir;
    /// <see cref="RollbackInfo.Complete"/> tells whether every file was restored.</summary>
    public RollbackInfo? Rollback(string reason, bool markBad = true)
    {
        var st = LoadState();
        var p = st.Pending;
        if (p is null || !SameDir(p.AppDir)) return null;

        // RestoreFiles adds any .bad paths to st.Cleanup. Those additions are only persisted by
        // the SaveState below, so the same state object must be passed and saved.
        var complete = RestoreFiles(p, st);
        var info = new RollbackInfo
        {
            FailedVersion = p.ToVersion, RestoredVersion = p.FromVersion,
            Reason = reason, At = DateTimeOffset.UtcNow, Complete = complete
        };
        if (markBad)
        {
            // The Contains check keeps the list free of duplicates when the same version fails
            // again.
            if (!st.BadVersions.Contains(p.ToVersion)) st.BadVersions.Add(p.ToVersion);
            st.LastRollback = info;
            TryDeleteDir(StageDir(p.ToVersion));        // the failed version must not be re-applied on restart
        }
        // Pending is cleared even when Complete is false, so the next OnStartup returns Normal and
        // no second rollback is attempted.
        st.Pending = null;
        SaveState(st);
        Log?.Invoke($"Self-update: rolled back {p.ToVersion} → {p.FromVersion} ({reason})"
                    + (info.Complete ? "" : " — NOT all files restored"));
        return info;
    }

    /// <summary>
    /// The journal is re-read on every call, so FindReady reads state.json once per candidate
    /// folder.
    /// </summary>
    public bool IsBad(string? version) => version is not null && LoadState().BadVersions.Contains(version);

    /// <summary>Releases a bad-version block. The rollback itself stays visible as
    /// LastRollback.</summary>
    public void ClearBad(string version)
    {
        // This guards against null at runtime even though the parameter is declared non-null.
        if (version is null) return;
        var state = LoadState();
        if (state.BadVersions.Remove(version)) SaveState(state);
    }

    /// <summary>The last rollback, exactly once; null if there was none or it was already
    /// announced.</summary>
    public RollbackInfo? TakeRollbackNotice()
    {
        var st = LoadState();
        var info = st.LastRollback;
        // Setting Shown and saving makes the notice one-shot across restarts.
        if (info is null || info.Shown) return null;
        info.Shown = true;
        SaveState(st);
        return info;
    }

    /// <summary>Deletes the files recorded for cleanup. Returns the count that could not be
    /// deleted yet; those stay in the journal for a later start.</summary>
    public int CleanupOld()
    {
        var st = LoadState();
        if (st.Cleanup.Count == 0) return 0;
        // Only entries that still exist and fail to delete remain. Example: [a.old, A.OLD, b.bad]
        // with b.bad locked leaves [b.bad], count 1.
        var left = st.Cleanup.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => File.Exists(p) && !TryDelete(p)).ToList();
        // The journal is rewritten only when the list changed, so a start with nothing deletable
        // does not touch state.json.
        if (left.Count != st.Cleanup.Count)
        {
            st.Cleanup = left;
            SaveState(st);
        }
        return left.Count;
    }

    // ---------- internals ---------------------------------------------------------

    private string StageDir(string version) => Path.Combine(StageRoot, version);

    /// <summary>
    /// This normalizes the same way as the constructor and ignores case, so "C:\Games\X\" and
    /// "c:\games\x" match.
    /// </summary>
    private bool SameDir(string? dir) =>
        dir is not null && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)),
            AppDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>Self-update guards on the (signed) manifest: it must be a LAUNCHER manifest,
    /// carry a valid version and contain JalsaRen.Launcher.exe as a regular file.</summary>
    public static void Validate(ClientManifest m)
    {
        // This is an exact ordinal match, so a manifest for another product signed with the same
        // key is refused here.
        if (!string.Equals(m.Product, Product, StringComparison.Ordinal))
            throw new UpdateException("manifest_invalid",
                "Not a launcher manifest: '" + m.Product + "'");
        if (!TryParseVersion(m.Version, out _))
            throw new UpdateException("manifest_invalid",
                "Bad launcher version '" + m.Version + "'");
        // InstallOnly entries do not count. The exe must be a file that every update delivers.
        if (!m.Files.Any(f => string.Equals(f.Path, ExeName, StringComparison.OrdinalIgnoreCase) && !f.InstallOnly))
            throw new UpdateException("manifest_invalid",
                ExeName + " is missing in the launcher manifest");
    }

    private StagedUpdate LoadStaged(string dir)
    {
        // A wrong install key or a bad signature fails the PARSE, not a later file download.
        var manifest = ClientManifest.ParseVerified(
            File.ReadAllBytes(Path.Combine(dir, "manifest.json")),
            File.ReadAllText(Path.Combine(dir, "manifest.json.sig")), _publicKey);
        Validate(manifest);
        // The folder name is part of the contract: a renamed staging must not masquerade
        // as another release.
        if (!string.Equals(manifest.Version, Path.GetFileName(dir), StringComparison.Ordinal))
            throw new UpdateException("manifest_invalid",
                "Manifest version " + manifest.Version + " does not match folder " + dir);
        return new StagedUpdate(manifest.Version, dir, manifest);
    }

    private static void VerifyStaged(StagedUpdate staged, CancellationToken ct)
    {
        foreach (var f in staged.Manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = ClientUpdater.LocalPath(staged.FilesDir, f.Path);
            if (!File.Exists(path) || !SameContent(path, f))
                throw new UpdateException("hash_mismatch", "Staged file " + f.Path + " is missing or damaged");
        }
    }

    /// <summary>Size then SHA-256, streamed with sequential flags.</summary>
    private static bool SameContent(string path, ManifestFile f)
    {
        // The size is checked first, so a truncated file fails without being hashed.
        if (new FileInfo(path).Length != f.Size) return false;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
        // The manifest hash is compared case-insensitively, so upper-case hex digests also match.
        return string.Equals(Convert.ToHexStringLower(SHA256.HashData(fs)), f.Sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Puts everything back: new files removed, replaced files restored from .old.
    /// A replaced file whose .old is gone is left as it is. Returns false if any file could
    /// not be removed or restored.</summary>
    private bool RestoreFiles(PendingUpdate p, SelfUpdateState state)
    {
        var complete = true;

        foreach (var rel in p.Added)
        {
            var target = ClientUpdater.LocalPath(AppDir, rel);
            // A working copy from an interrupted apply is dropped for added and replaced files
            // alike.
            TryDelete(target + NewSuffix);
            try
            {
                if (File.Exists(target)) RemoveOrSetAside(target, state);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                complete = false;
                Log?.Invoke("Self-update: cannot remove " + rel + ": " + e.Message);
            }
        }
        foreach (var rel in p.Replaced)
        {
            var target = ClientUpdater.LocalPath(AppDir, rel);
            var old = target + OldSuffix;
            TryDelete(target + NewSuffix);
            // If the .old copy is gone, the current file stays and complete is left unchanged.
            if (File.Exists(old))
            {
                try
                {
                    // File.Move without overwrite fails on an existing target, so the current file
                    // is removed or set aside before the .old copy is moved back.
                    if (File.Exists(target)) RemoveOrSetAside(target, state);
                    File.Move(old, target);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    complete = false;
                    Log?.Invoke("Self-update: cannot restore " + rel + ": " + e.Message);
                }
            }
        }
        return complete;
    }

    /// <summary>Free the target path for a move: delete it if possible, otherwise set the
    /// locked file aside as <c>target.bad</c> and record it as cleanup. A <c>.bad</c> that
    /// cannot be deleted either is replaced by a unique-named one.</summary>
    private static void RemoveOrSetAside(string path, SelfUpdateState state)
    {
        if (TryDelete(path)) return;
        var bad = path + BadSuffix;
        // File.Move throws if the destination exists, so a leftover .bad that cannot be deleted
        // forces a fresh name such as x.dll.1a2b3c4d.bad.
        if (File.Exists(bad) && !TryDelete(bad))
            bad = path + "." + Guid.NewGuid().ToString("N")[..8] + BadSuffix;
        File.Move(path, bad);                           // a locked file can still be renamed
        state.Cleanup.Add(bad);
    }

    private void DeleteStages(string? keep)
    {
        if (!Directory.Exists(StageRoot)) return;
        foreach (var dir in Directory.EnumerateDirectories(StageRoot))
        {
            var v = Path.GetFileName(dir);
            // Only version-named folders are removed. With keep == null every staged version goes,
            // and state.json, being a file, is never touched.
            if (TryParseVersion(v, out _) && v != keep) TryDeleteDir(dir);
        }
    }

    private static bool TryDelete(string path)
    {
        // A missing file counts as deleted, so callers treat "already gone" as success.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void TryDeleteDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>tmp→replace write, used for every self-update metadata file (state, staged
    /// manifest and signature).</summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // Writing to .tmp first means a crash during the write leaves the previous file untouched.
        // Only the final move replaces it.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// This copies the manifest options, so turning on indentation leaves the shared instance
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new(ClientManifest.Json) { WriteIndented = true };

    /// <summary>state.json parse: a briefly locked file is retried, a damaged one is logged
    /// and replaced by an empty state.</summary>
    public SelfUpdateState LoadState()
    {
        // Attempts 0–2 wait 50 ms after an IOException. A fourth IOException propagates, so there
        // are at most four reads.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(StateFile)) return new SelfUpdateState();
                return JsonSerializer.Deserialize<SelfUpdateState>(File.ReadAllBytes(StateFile), StateJson)
                       ?? new SelfUpdateState();
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(50);
            }
            catch (JsonException e)
            {
                Log?.Invoke("Self-update: state.json is damaged (" + e.Message + ") — starting clean");
                return new SelfUpdateState();
            }
        }
    }

    private void SaveState(SelfUpdateState state)
        => WriteAtomic(StateFile, JsonSerializer.SerializeToUtf8Bytes(state, StateJson));

    private sealed record Change(string Rel, string Source, string Target, bool Existed, ManifestFile File);
}

/// <summary>
/// Journal of pending self-update actions, JSON in the staging root (state.json):
/// <c>Pending</c> (an update awaiting confirmation or rollback), <c>ConfirmedVersion</c> (the running
/// version was confirmed), <c>LastRollback</c> (a failed update), <c>BadVersions</c> (refused
/// until released) and <c>Cleanup</c> (.old / .bad paths still to delete).
/// </summary>
public sealed class SelfUpdateState
{
    public PendingUpdate? Pending { get; set; }
    public string? ConfirmedVersion { get; set; }
    public RollbackInfo? LastRollback { get; set; }
    public List<string> BadVersions { get; set; } = new();
    public List<string> Cleanup { get; set; } = new();
}

public sealed class PendingUpdate
{
    public string FromVersion { get; set; } = "";
    public string ToVersion { get; set; } = "";
    public string AppDir { get; set; } = "";
    public List<string> Replaced { get; set; } = new();
    public List<string> Added { get; set; } = new();
    /// <summary>How many times the running binary was this target version and still
    /// unconfirmed. Reaching <see cref="SelfUpdater.MaxUnconfirmedStarts"/> means the next
    /// start rolls back.</summary>
    public int Attempts { get; set; }
    public DateTimeOffset AppliedAt { get; set; }
}
