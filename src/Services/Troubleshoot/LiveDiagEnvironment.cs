/*
 * Supplies the live, read-only checks behind IDiagEnvironment: file and directory checks, free
 * disk space, a write test, file and WebView2 versions, a search for a usable drive letter, and
 * reachability of the API and the mirrors. Most checks turn failures into false, null or a failed
 * result instead of throwing, so a diagnosis run can collect every finding. ProbeApiAsync lets a
 * cancellation by the caller pass through. The constructor stores its arguments once. The mirror
 * list is a delegate that is read again on every ProbeMirrorsAsync call.
 */
using System.Diagnostics;
using JalsaRen.Launcher.Services.Api;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>
/// Im echten Launcher belebt: konkrete Datei-/Spiel-IO, WebView2-Version, die freien E:–Z:-Laufwerksbuchstaben
/// sowie API- und Spiegel-Erreichbarkeit. Nebenwirkungsfrei – nichts ändert den Zugang.
/// </summary>
public sealed class LiveDiagEnvironment : IDiagEnvironment
{
    private readonly string clientDir;
    private readonly string gameLanguage;
    private readonly ApiClient api;
    private readonly Func<IReadOnlyList<string>> mirrorUrls;
    private readonly HttpClient http;
    /// <summary>
    /// SubstLetterAvailable scans this list from front to back, and the letters A to D are not in
    /// it.
    /// </summary>
    private const string SubstLetters = "YZXWVUTSRQPONMLKJIHGFE"; // ohne reservierte Buchstaben

    public LiveDiagEnvironment(string clientDir, string gameLanguage, ApiClient api,
        Func<IReadOnlyList<string>> mirrorUrls, HttpClient http)
    {
        this.clientDir = clientDir;
        this.gameLanguage = gameLanguage;
        this.api = api;
        this.mirrorUrls = mirrorUrls;
        this.http = http;
        // Both values are read once at construction, so a later change of elevation is not seen.
        SystemX86Dir = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        IsAdmin = Elevation.IsAdmin();
    }

    public string ClientDir => clientDir;
    public string GameLanguage => gameLanguage;
    public string SystemX86Dir { get; }
    public bool IsAdmin { get; }

    public bool FileExists(string path)
    {
        try { return File.Exists(path); }
        catch (Exception) { return false; }
    }

    public bool DirectoryExists(string path)
    {
        try { return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path); }
        catch (Exception) { return false; }
    }

    public long? FreeBytes(string path) => FreeBytesOf(path);

    /// <summary>Freier Platz des Laufwerks einer VOLLEN Pfadangabe, sonst null (= nichts Belastbares zu messen).</summary>
    public static long? FreeBytesOf(string? path)
    {
        try
        {
            // A null or empty path makes GetFullPath throw an ArgumentException, which the filter
            // below turns into null. A relative path is first resolved against the process's
            // current directory.
            var root = Path.GetPathRoot(Path.GetFullPath(path!));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public (bool ok, string? error) CanWrite(string directory)
    {
        try
        {
            // CreateNew with a random GUID name cannot overwrite an existing file. DeleteOnClose
            // removes the test file when the stream is disposed on return, so a successful test
            // leaves nothing behind.
            using var s = new FileStream(Path.Combine(directory, ".r2o-write-test-" + Guid.NewGuid().ToString("N")),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return (true, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (false, e.Message);
        }
    }

    public Version? FileVersion(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var v = FileVersionInfo.GetVersionInfo(path);
            // Builds the version from the numeric file-version fields, not from the FileVersion
            // string.
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
        }
        catch (Exception) { return null; }
    }

    public string? WebView2Version()
    {
        try { return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception) { return null; }
    }

    public bool SubstLetterAvailable(string dir)
    {
        // The trailing separator is removed on both sides, so C:\Games\ and C:\Games compare
        // equal.
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        foreach (var letter in SubstLetters)
        {
            var path = Native.QueryDosDevice(letter);
            if (path == null) return true; // dieser Buchstabe ist frei
            // A letter already substituted to this same directory also counts, because it can be
            // reused. path[4..] strips the \??\ prefix before the case-insensitive compare.
            if (path.StartsWith(@"\??\", StringComparison.Ordinal)
                && string.Equals(Path.TrimEndingDirectorySeparator(path[4..]), target, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Every listed letter is mapped to some other target.
        return false;
    }

    public async Task<ApiProbe> ProbeApiAsync(CancellationToken ct)
    {
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the call after 12 s and still honours the caller's token.
            limit.CancelAfter(TimeSpan.FromSeconds(12));
            // The codes "network" and "timeout", and a timeout from the internal 12 s limit, mean
            // the API was not reached. Any other ApiException means the API answered, so the probe
            // counts as reachable and carries the code as its error.
            var st = await api.GetStatusAsync(limit.Token).ConfigureAwait(false);
            var lead = st.Servers.FirstOrDefault();
            // Maintenance overrides the first server's status. With no servers and no maintenance,
            // the status is null.
            var status = st.Maintenance.Active ? "maintenance" : lead?.Status;
            return new ApiProbe(true, null, status);
        }
        catch (ApiException e) when (e.Code is "network" or "timeout") { return new ApiProbe(false, e.Code, null); }
        catch (ApiException e) { return new ApiProbe(true, e.Code, null); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new ApiProbe(false, "timeout", null); }
    }

    public async Task<IReadOnlyList<MirrorProbeResult>> ProbeMirrorsAsync(CancellationToken ct)
    {
        var tasks = mirrorUrls().Select(async url =>
        {
            // If the URL is malformed, the raw string is shown as the host.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(TimeSpan.FromSeconds(8));
                using var request = new HttpRequestMessage(HttpMethod.Head, new Uri(new Uri(url), "manifest.json"));
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
                return new MirrorProbeResult(host, (int)response.StatusCode < 500); // 404 von einem Spiegel ohne diese Datei zählt als erreichbar
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or UriFormatException)
            {
                return new MirrorProbeResult(host, false);
            }
        });
        // All mirrors are probed at the same time, and the results keep the order of the URL list.
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }
}
