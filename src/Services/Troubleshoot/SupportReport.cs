using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>What we wrap up for the player to send: logs, crash reports and the system state.
/// We redact nothing but one thing personal — the account name.</summary>
public static class SupportReport
{
    /// <summary>Per file. The R2Client.log and frost* logs run to megabytes, so we wrap the last part of them.</summary>
    public const long MaxFileBytes = 1_500_000;
    public const int KeepReports = 5;

    public static string ReportsDir => Path.Combine(AppPaths.DataDir, "reports");

    /// <summary>What goes into the archive, in a fixed order: launcher logs of the last three days, the client
    /// and Frost logs, up to three crash reports, then diagnostics and the system state.</summary>
    public static IReadOnlyList<ReportItem> Plan(
        string logsDir,
        string? clientDir,
        string systemText,
        string? diagnosticsText,
        IEnumerable<WerReports.Report>? crashReports = null,
        DateTime? now = null)
    {
        var items = new List<ReportItem>();
        // Local time: with now at noon, a log last written three days and a minute earlier is left
        // out.
        var cutoff = (now ?? DateTime.Now).AddDays(-3);

        try
        {
            if (Directory.Exists(logsDir))
                foreach (var f in Directory.EnumerateFiles(logsDir, "launcher-*.log").OrderBy(f => f, StringComparer.Ordinal))
                    if (File.GetLastWriteTime(f) >= cutoff)
                        AddFile(items, "launcher_log", "launcher/" + Path.GetFileName(f), f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* no folder, nothing to add */ }

        if (!string.IsNullOrWhiteSpace(clientDir))
        {
            AddFile(items, "client_log", "client/R2Client.log", Path.Combine(clientDir, "env", "R2Client.log"));
            AddFile(items, "frost_log", "client/frostUpdater.log", Path.Combine(clientDir, "Frost", "frostUpdater.log"));
            AddFile(items, "frost_log", "client/frostStatic.log", Path.Combine(clientDir, "Frost", "frostStatic.log"));
            AddFile(items, "client_version", "client/r2.ver", Path.Combine(clientDir, "r2.ver"));
        }

        var n = 0;
        // Only the first three reports as given; n counts only those with a Report.wer, so entries
        // are numbered from 1 without gaps.
        foreach (var rep in (crashReports ?? Array.Empty<WerReports.Report>()).Take(3))
        {
            var wer = Path.Combine(rep.Folder, "Report.wer");  // WER writes this one in UTF-16
            if (File.Exists(wer)) AddFile(items, "crash_report", $"windows-error-report/{++n}-Report.wer", wer, unicode: true);
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsText))
            items.Add(Text("diagnostics", "diagnostics.txt", diagnosticsText));
        items.Add(Text("system", "system.txt", systemText));

        // No entry whose name holds a forbidden word goes into the report.
        return items.Where(i => !Forbidden.Any(f => i.Entry.Contains(f, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    // Names that never go in (profile, device id, credentials).
    static readonly string[] Forbidden = { "session.bin", "device.id", "secrets", "password", "token" };

    static ReportItem Text(string id, string entry, string text) =>
        new(id, entry, null, text, Encoding.UTF8.GetByteCount(text));

    static void AddFile(List<ReportItem> items, string id, string entry, string path, bool unicode = false)
    {
        // We look only where the number is needed; reading the content again would duplicate a few megabytes.
        try { var i = new FileInfo(path); if (i.Exists) items.Add(new ReportItem(id, entry, path, unicode ? "unicode" : null, Math.Min(i.Length, MaxFileBytes))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The number on the consent screen: what the zip comes out at roughly.</summary>
    public static long TotalSize(IEnumerable<ReportItem> items) => items.Sum(i => i.Size);

    public static string Create(IReadOnlyList<ReportItem> items, string folder, DateTime now, string? userName = null)
    {
        Directory.CreateDirectory(folder);
        // A name to the second in yyyyMMdd-HHmmss form, which Prune relies on to sort by time.
        var path = Path.Combine(folder, $"jalsaren-report-{now:yyyyMMdd-HHmmss}.zip");
        var user = userName ?? Environment.UserName;

        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var item in items)
            {
                using var s = zip.CreateEntry(item.Entry, CompressionLevel.Optimal).Open();
                // Every entry is written as UTF-8 after scrubbing, a UTF-16 Report.wer included,
                // so stored sizes can differ from the Size given in Plan.
                var bytes = Encoding.UTF8.GetBytes(Scrub(ReadContent(item), user));
                s.Write(bytes);
            }

        Prune(folder);
        return path;
    }

    static string ReadContent(ReportItem item)
    {
        if (item.Source is null) return item.Text ?? string.Empty;
        try
        {
            // Shared read, write and delete access lets a log that another process still has open
            // be read.
            using var fs = new FileStream(item.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var len = fs.Length;
            // A 4,000,000-byte log is read from byte 2,500,000 to its end.
            if (len > MaxFileBytes) fs.Seek(-MaxFileBytes, SeekOrigin.End);  // the tail holds what failed

            var buf = new byte[Math.Min(len, MaxFileBytes)];
            var read = 0;
            // Read may return fewer bytes than asked; stop early if the file got shorter, and
            // decode only the bytes actually read.
            while (read < buf.Length)
            {
                var n = fs.Read(buf, read, buf.Length - read);
                if (n == 0) break;
                read += n;
            }

            // For file items Text only marks the encoding: "unicode" means UTF-16, anything else
            // UTF-8.
            var enc = item.Text == "unicode" ? Encoding.Unicode : Encoding.UTF8;
            return (len > MaxFileBytes ? "[... the beginning of the file is omitted, this is its tail ...]\n" : string.Empty)
                 + enc.GetString(buf, 0, read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file still gets its entry, holding the error message instead of
            // content.
            return "[file is not readable: " + ex.Message + "]";
        }
    }

    /// <summary>C:\Users\&lt;name&gt;\... to C:\Users\&lt;user&gt;\...</summary>
    public static string Scrub(string text, string userName)
    {
        // Blank or one-character names leave the text unchanged.
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(userName) || userName.Length < 2) return text;
        var u = Regex.Escape(userName);
        // The lookahead ends the name at a slash, colon, quote, whitespace or end of text, so user
        // "ann" leaves \Users\anna\ as it is; $1 keeps the path's own casing of "Users".
        text = Regex.Replace(text, @"(?i)(\\Users\\)" + u + @"(?=[\\/:""'\s]|$)", @"$1<user>");
        text = Regex.Replace(text, @"(?i)(/Users/)" + u + @"(?=[\\/:""'\s]|$)", @"$1<user>");  // the same in mac style
        return text;
    }

    static void Prune(string folder)
    {
        try
        {
            // The timestamp in the name sorts by time, so ordinal descending puts the newest
            // first; the report just made counts among the KeepReports kept.
            foreach (var old in Directory.EnumerateFiles(folder, "jalsaren-report-*.zip")
                .OrderByDescending(f => f, StringComparer.Ordinal).Skip(KeepReports))
                File.Delete(old);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
