namespace JalsaRen.Launcher.Services.Update;

/// <summary>A file that will be downloaded and why it is not already in place.</summary>
public sealed record UpdateItem(ManifestFile File, string Reason)
{
    /// <summary>
    /// Bytes already on disk for the file. Zero for a missing file; for a
    /// changed one, what the chunk diff found still in place — those aren't
    /// downloaded again, so the total counts only the difference.
    /// </summary>
    public long LocalBytes { get; init; }

    /// <summary>Bytes that will be fetched.</summary>
    public long DownloadBytes => File.Size - LocalBytes;
}
