using System.Text;

namespace JalsaRen.Launcher.Services.Bugs;

/// <summary>A log attached to a bug report, handed here ready-made; Bytes is its size in UTF-8.</summary>
public sealed record BugLog(string Id, string Name, string Text)
{
    /// <summary>
    /// Recounted on every access, a full pass over Text.
    /// </summary>
    public int Bytes => Encoding.UTF8.GetByteCount(Text);
}
