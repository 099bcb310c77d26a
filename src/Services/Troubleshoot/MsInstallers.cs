/*
 * Downloads, verifies and runs a fixed set of Microsoft redistributable installers for the
 * diagnosis. PrepareAsync downloads into a fresh GUID-named subfolder of ToolsDir, following
 * redirects by hand and checking every hop against the host allow-list. It then checks the
 * signature and deletes the file if it is not Microsoft-signed. RunAsync starts the file through
 * the shell and returns its exit code, which IsSuccess and NeedsReboot classify, and Cleanup later
 * deletes the whole tools folder. DownloadAsync relies on a client that does not follow redirects
 * itself, which CreateHttpClient provides.
 */
using System.Diagnostics;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>Ein Microsoft-Installationspaket, das die Diagnose nachinstallieren kann.</summary>
public sealed record MsInstaller(string Id, string Url, string FileName, long MaxBytes);

public static class MsInstallers
{
    /// <summary>Nur HTTPS auf diesen Hosts – alles andere wird abgelehnt (Herkunftsbindung).</summary>
    public static readonly string[] AllowedHosts =
        { "download.microsoft.com", "aka.ms", "go.microsoft.com", "download.visualstudio.microsoft.com", "download.visualstudio.com" };

    /// <summary>
    /// Die bekannten Pakete: DirectX End-User Runtime (kleiner Web-Installer) und die Visual-C++-Redistributable (x86).
    /// </summary>
    public static readonly IReadOnlyList<MsInstaller> All =
    [
        new MsInstaller("directx",
            "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe",
            "dxwebsetup.exe", 8L * 1024 * 1024),
        // Immer die jeweils aktuelle x86-Redistributable.
        new MsInstaller("vcredist",
            "https://aka.ms/vs/17/release/vc_redist.x86.exe",
            "vc_redist.x86.exe", 80L * 1024 * 1024),
    ];

    /// <summary>
    /// The lookup is ordinal and case-sensitive, and an unknown id gives null.
    /// </summary>
    public static MsInstaller? Find(string id) => All.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));

    public static bool IsAllowedUrl(Uri url)
        => url is not null && url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps && url.IsDefaultPort
            && string.IsNullOrEmpty(url.UserInfo)
            && AllowedHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>Unterordner unter <see cref="AppPaths.DataDir"/> – den räumt die Diagnose hinterher wieder ab.</summary>
    public static string ToolsDir => Path.Combine(AppPaths.DataDir, "tools");

    /// <summary>
    /// Lädt das Paket unter der Herkunftsbindung nach <paramref name="folder"/>. Redirects werden Schritt für Schritt
    /// nachgegangen, jedes Ziel erneut gegen die Freigabeliste geprüft.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, MsInstaller installer, string folder,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        var uri = new Uri(installer.Url);
        // hop runs from 0 to 5, which allows up to six requests and so at most five followed
        // redirects. A redirect in the sixth response ends the loop and reaches the "Too many
        // redirects" throw.
        for (var hop = 0; hop <= 5; hop++)
        {
            // Checked before every request, for the first URL and for each redirect target.
            if (!IsAllowedUrl(uri))
                throw new LauncherException("installer_untrusted", "Refused to download from " + uri.Host);

            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A 3xx response without a Location header falls through and fails the success check
            // below.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } next)
            {
                // A relative Location is resolved against the current URL before the next
                // allow-list check.
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                continue;
            }
            if (!response.IsSuccessStatusCode)
                throw new LauncherException("installer_download_failed", $"HTTP {(int)response.StatusCode} from {uri.Host}");

            // A missing Content-Length gives 0, which skips this early check. The streamed byte
            // count below still enforces MaxBytes, and progress then reports a Total of 0.
            var total = response.Content.Headers.ContentLength ?? 0;
            if (total > installer.MaxBytes)
                throw new LauncherException("installer_download_failed", $"File is too large ({total} bytes)");

            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, installer.FileName);
            // The data goes to a .part file and is moved into place only after a complete,
            // non-empty download, so target never holds a partial file.
            var part = target + ".part";
            try
            {
                await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[80 * 1024];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        done += read;
                        // Checked before writing, so the .part file never grows past MaxBytes. For
                        // example, the vcredist download stops once more than 83,886,080 bytes (80
                        // × 1024 × 1024) have arrived.
                        if (done > installer.MaxBytes)
                            throw new LauncherException("installer_download_failed", "File is larger than allowed");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        progress?.Report((done, total));
                    }
                    if (done == 0)
                        throw new LauncherException("installer_download_failed", "Empty file");
                }
                // overwrite: true replaces a file left by an earlier download in the same folder.
                File.Move(part, target, overwrite: true);
                return target;
            }
            catch
            {
                // Any failure, including cancellation or a size limit, removes the partial file
                // before the exception is rethrown.
                TryDelete(part);
                throw;
            }
        }
        throw new LauncherException("installer_download_failed", "Too many redirects");
    }

    /// <summary>
    /// Prüft die Microsoft-Signatur VOR dem Start. Eine nicht von Microsoft signierte Datei wird gelöscht und mit
    /// <see cref="LauncherException.Code"/> "installer_untrusted" abgelehnt.
    /// </summary>
    public static SignatureResult CheckSignature(string path, Func<string, SignatureResult>? verify = null)
    {
        // verify lets a caller replace the signature check, and Authenticode.Verify is used by
        // default.
        var result = (verify ?? Authenticode.Verify)(path);
        if (!result.IsMicrosoft)
        {
            TryDelete(path);
            throw new LauncherException("installer_untrusted",
                $"Signature check failed for {Path.GetFileName(path)}: valid={result.Valid}, signer='{result.Signer}', error='{result.Error}'");
        }
        return result;
    }

    /// <summary>Download + Signaturprüfung als ein Schritt.</summary>
    public static async Task<(string Path, SignatureResult Signature)> PrepareAsync(HttpClient http, MsInstaller installer,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct, Func<string, SignatureResult>? verify = null)
    {
        // Each call gets a new GUID subfolder, so repeated downloads of the same FileName do not
        // collide.
        var path = await DownloadAsync(http, installer, Path.Combine(ToolsDir, Guid.NewGuid().ToString("N")), progress, ct).ConfigureAwait(false);
        var signature = CheckSignature(path, verify);
        return (path, signature);
    }

    /// <summary>Erfolgscodes von Msiexec/Setup, darunter die, die einen ausstehenden Neustart melden.</summary>
    public static bool IsSuccess(int exitCode) => exitCode is 0 or 1638 or 1641 or 3010;
    public static bool NeedsReboot(int exitCode) => exitCode is 1641 or 3010;

    /// <summary>
    /// Startet den heruntergeladenen Microsoft-Installer über die Shell (mit UAC-Abfrage) und wartet auf seinen Rückgabecode.
    /// </summary>
    public static async Task<int> RunAsync(string path, CancellationToken ct)
    {
        Process? process;
        try
        {
            // UseShellExecute lets the shell show the elevation prompt. Process.Start can return
            // null, which is handled below.
            process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Error 1223 is mapped to installer_cancelled, so callers can tell a declined prompt
            // apart from a failed start.
            throw new LauncherException("installer_cancelled", "User declined the administrator prompt", e);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new LauncherException("installer_failed", $"Cannot start installer: {e.Message} ({e.NativeErrorCode})", e);
        }
        if (process is null) throw new LauncherException("installer_failed", "Process.Start returned null");

        using (process)
        {
            // Cancelling ct only ends the wait by throwing OperationCanceledException. The
            // installer process is not killed here.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return process.ExitCode;
        }
    }

    /// <summary>Vom Launcher angelegtes Werkzeugverzeichnis räumen. Wirft nie – eine liegengebliebene Installer-EXE ist nur Datenmüll.</summary>
    public static void Cleanup()
    {
        // Deletes every subfolder that PrepareAsync created, including installers still on disk.
        // IO and access errors, such as a file still locked by a running installer, are swallowed.
        try { if (Directory.Exists(ToolsDir)) Directory.Delete(ToolsDir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Client ohne automatische Weiterleitungen – jedes Ziel prüft <see cref="DownloadAsync"/> selbst.</summary>
    public static HttpClient CreateHttpClient(HttpMessageHandler? handler = null)
    {
        // AllowAutoRedirect = false is needed so DownloadAsync sees each 3xx and can check its
        // target. With no decompression, the bytes counted against MaxBytes are the bytes
        // received. A handler passed in replaces all these settings, so it must disable redirects
        // itself.
        var client = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        }) { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("JalsaRenLauncher/installer");
        return client;
    }
}
