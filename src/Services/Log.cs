namespace JalsaRen.Launcher.Services;

/// <summary>The launcher's log: one <c>launcher-yyyyMMdd-HHmmss-pid.log</c> file a run in LogsDir.</summary>
public static class Log
{
    /// <summary>Logs are kept this long; the support report takes the last three days.</summary>
    private static readonly TimeSpan Keep = TimeSpan.FromDays(7);

    public static string CurrentFile => FileLogSink.Path;

    public static void Info(string message) => FileLogSink.Write("INFO", message);
    public static void Warn(string message) => FileLogSink.Write("WARN", message);

    public static void Error(string message, Exception? ex) =>
        FileLogSink.Write("ERROR", ex is null ? message : message + ": " + ex);

    /// <summary>Drops log files older than a week.</summary>
    public static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(AppPaths.LogsDir)) return;
            foreach (var f in Directory.EnumerateFiles(AppPaths.LogsDir, "launcher-*.log"))
                if (File.GetLastWriteTime(f) < DateTime.Now - Keep && !string.Equals(f, FileLogSink.Path, StringComparison.OrdinalIgnoreCase))
                    File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* kept for the next run */ }
    }
}

/// <summary>The open log file. Other readers may read it while it is written.</summary>
public static class FileLogSink
{
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static string? _path;

    public static string Path
    {
        get
        {
            lock (Gate)
                return _path ??= System.IO.Path.Combine(AppPaths.LogsDir,
                    $"launcher-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
        }
    }

    internal static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (Gate)
        {
            try
            {
                if (_writer is null)
                {
                    var path = Path;
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                    var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    _writer = new StreamWriter(stream) { AutoFlush = true };
                }
                _writer.WriteLine(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Debug.WriteLine(line);
            }
        }
    }

    /// <summary>Flushes and closes the file; a later write opens it again.</summary>
    public static void Close()
    {
        lock (Gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
