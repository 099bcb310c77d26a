using System.IO;
using System.Text;

namespace JalsaRen.Launcher.Services.Bugs;

public static class BugLogs
{
    public const int LauncherTailBytes = 512 * 1024;
    public const int ClientTailBytes = 256 * 1024;

    /// <summary>
    /// Tail of a log file, at most maxBytes, decoded. If the file is larger than this, take the end:
    /// that's where the session breaking event is. null — file is missing/can't read.
    /// gameLanguage — content language of the game, picks the code page when the bytes are not UTF-8.
    /// </summary>
    public static string? Tail(string path, int maxBytes, string? gameLanguage)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // Sharing ReadWrite and Delete lets this open a log that a process is still writing,
            // or that is being rotated away.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var length = fs.Length;
            // The cast cannot overflow because the result is at most maxBytes. An empty file gives
            // 0 and so returns null.
            var take = (int)Math.Min(length, maxBytes);
            if (take <= 0)
                return null;
            fs.Seek(length - take, SeekOrigin.Begin);
            var buf = new byte[take];
            fs.ReadExactly(buf);
            // We cut at a line boundary, otherwise the first line would be cut
            var start = 0;
            if (length > take)
            {
                var nl = Array.IndexOf(buf, (byte)'\n');
                // Only a truncated tail has a partial first line. If the only newline is the last
                // byte, the whole buffer is kept so the result is not empty.
                if (nl >= 0 && nl < take - 1)
                    start = nl + 1;
            }

            // NUL characters are dropped from the decoded text whatever their source.
            var text = Decode(buf.AsSpan(start), gameLanguage).Replace("\0", string.Empty);
            return (length > take ? "[... the beginning of the file is omitted ...]\n" : string.Empty) + text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decoding: first strictly UTF-8.
    /// If not UTF-8, we decode per the content language (ko → ms949, zh → ms936, otherwise ms1251).
    /// If the code page is unavailable → Latin-1 as a lossless fallback.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes, string? gameLanguage)
    {
        try
        {
            // With throwOnInvalidBytes set, invalid bytes throw instead of becoming U+FFFD, which
            // sends non-UTF-8 logs to the code-page branch.
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
        }

        try
        {
            // On .NET, code pages 936, 949 and 1251 exist only after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var cp = gameLanguage switch
            {
                "zh" => 936,
                "ko" => 949,
                _ => 1251,
            };
            return Encoding.GetEncoding(cp).GetString(bytes);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // Latin-1 maps every byte to one char, so no byte is lost.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Launcher logs: the last two files by name, sharing one byte budget, the newest file first.
    /// </summary>
    public static string LauncherLogs(string logsDir)
    {
        try
        {
            if (!Directory.Exists(logsDir))
                return string.Empty;

            // Ordinal name order is taken as age order: the last two names count as the newest
            // files.
            var files = Directory.EnumerateFiles(logsDir, "launcher-*.log")
                .OrderBy(f => f, StringComparer.Ordinal).TakeLast(2).ToList();

            var sb = new StringBuilder();
            var budget = LauncherTailBytes;
            var chunks = new List<string>();

            // The newest file is read first and gets the full budget, and the older one gets what
            // remains. Example: a 400 KB newest tail leaves 112 KB for the other. Insert(0) still
            // prints the older file first.
            for (var i = files.Count - 1; i >= 0 && budget > 0; i--)
            {
                var t = Tail(files[i], budget, null);
                if (t == null) continue;
                chunks.Insert(0, $"===== {Path.GetFileName(files[i])} =====\n{t}");
                // The charge is the UTF-8 size of the decoded text, marker included, not the raw
                // bytes read. It can go to zero or below, which ends the loop.
                budget -= Encoding.UTF8.GetByteCount(t);
            }

            foreach (var c in chunks) sb.Append(c).Append('\n');
            return sb.ToString();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// All parts. Client logs are optional (client not installed/not located).
    /// Order: launcher → client → ext → system.
    /// </summary>
    public static IReadOnlyList<BugLog> Collect(string logsDir, string? clientDir, string systemText,
        string? gameLanguage, string? userName = null)
    {
        var list = new List<BugLog>();

        var launcher = LauncherLogs(logsDir);
        if (launcher.Length > 0)
            list.Add(new BugLog("launcher_log", "launcher.log", LogScrub.Clean(launcher, userName)));

        if (!string.IsNullOrWhiteSpace(clientDir))
        {
            var clientLog = Tail(Path.Combine(clientDir, "env", "R2Client.log"), ClientTailBytes, gameLanguage);
            if (clientLog != null && clientLog.Length > 0)
                list.Add(new BugLog("client_log", "r2client.log",
                    LogScrub.Clean(clientLog, userName)));

            var ext = Tail(Path.Combine(clientDir, "r2o_client.log"), ClientTailBytes, gameLanguage);
            if (ext != null && ext.Length > 0)
                list.Add(new BugLog("ext_log", "r2o_client.log", LogScrub.Clean(ext, userName)));
        }

        // The system part is always added, even when no log was found, and it is always last.
        list.Add(new BugLog("system", "system.txt", LogScrub.Clean(systemText, userName)));
        return list;
    }
}
