/*
 * Lists client screenshots for a bug report. Recent returns an empty list when clientDir is blank,
 * when the ScreenShot folder is missing, or when listing throws an I/O or access error. Otherwise
 * it keeps files with a listed extension (case-insensitive) sized from 1 byte to 40 MB, newest
 * first, up to max.
 */
using System.IO;

namespace JalsaRen.Launcher.Services.Bugs;

/// <summary>A client screenshot file.</summary>
public record GameShot(string Path, string Name, DateTime TakenAt, long Size);

/// <summary>Client screenshots from the ScreenShot folder of the client directory, newest first.</summary>
public static class GameScreenshots
{
    public const string FolderName = "ScreenShot";
    public const long MaxFileBytes = 40L * 1024 * 1024;
    private static readonly string[] Extensions = [".bmp", ".jpg", ".jpeg", ".png"];

    public static string Folder(string clientDir) => Path.Combine(clientDir, FolderName);

    public static IReadOnlyList<GameShot> Recent(string? clientDir, int max = 12)
    {
        if (string.IsNullOrWhiteSpace(clientDir))
            return [];
        var dir = Folder(clientDir);
        try
        {
            if (!Directory.Exists(dir))
                return [];
            // Order comes from UTC write time while TakenAt holds local time; a max below 1 is
            // raised to 1.
            return new DirectoryInfo(dir).EnumerateFiles()
                .Where(f => Extensions.Contains(f.Extension.ToLowerInvariant()) && f.Length > 0
                            && f.Length <= MaxFileBytes)
                .OrderByDescending(f => f.LastWriteTimeUtc).Take(Math.Max(1, max))
                .Select(f => new GameShot(f.FullName, f.Name, f.LastWriteTime, f.Length))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
