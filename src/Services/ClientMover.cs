namespace JalsaRen.Launcher.Services;

/// <summary>Moves the game client folder file by file (also to another drive), reporting the bytes moved.</summary>
public static class ClientMover
{
    public sealed record Size(long Bytes);

    public sealed record Progress(long BytesDone, long BytesTotal);

    /// <summary>The bytes of all files under <paramref name="dir"/>.</summary>
    public static Size Measure(string dir) =>
        new(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length));

    /// <summary>Afterwards the client is at <paramref name="to"/> and <paramref name="from"/> is gone. Files already
    /// at <paramref name="to"/> are overwritten. IOException and UnauthorizedAccessException propagate.</summary>
    public static void Move(string from, string to, IProgress<Progress>? progress, CancellationToken ct)
    {
        var total = Measure(from).Bytes;
        var done = 0L;
        Directory.CreateDirectory(to);
        foreach (var d in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var size = new FileInfo(f).Length;
            File.Move(f, Path.Combine(to, Path.GetRelativePath(from, f)), overwrite: true);
            done += size;
            progress?.Report(new Progress(done, total));
        }
        Directory.Delete(from, recursive: true);
    }
}
