namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>The Windows Error Reporting report folders of the game client.</summary>
public static class WerReports
{
    public sealed record Report(string Folder, DateTime At);

    /// <summary>
    /// The client's report folders (AppCrash_r2client*, AppHang_r2client* ...) in ReportArchive and
    /// ReportQueue, per user and per machine, newest first.
    /// </summary>
    public static IReadOnlyList<Report> Newest(int count = 3)
    {
        var found = new List<Report>();
        foreach (var root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData })
            foreach (var kind in new[] { "ReportArchive", "ReportQueue" })
            {
                var dir = Path.Combine(Environment.GetFolderPath(root), "Microsoft", "Windows", "WER", kind);
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var sub in Directory.EnumerateDirectories(dir, "*r2client*"))
                        found.Add(new Report(sub, Directory.GetLastWriteTime(sub)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* not readable: skipped */ }
            }
        return found.OrderByDescending(r => r.At).Take(count).ToList();
    }
}
