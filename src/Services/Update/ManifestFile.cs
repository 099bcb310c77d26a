namespace JalsaRen.Launcher.Services.Update;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>One file of the build, as the manifest certifies it.</summary>
public sealed class ManifestFile
{
    /// <summary>Forward-slash path, relative to the install root.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Size in bytes.</summary>
    public long Size { get; set; }

    /// <summary>Lowercase hex SHA-256.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>"install" leaves an existing player file alone; anything else is synced.</summary>
    public string? Mode { get; set; }

    /// <summary>Hex SHA-256 of each <see cref="ClientManifest.ChunkSize"/> slice of the file.</summary>
    public List<string>? Chunks { get; set; }

    /// <summary>Game language the file belongs to; empty for a file for every language.</summary>
    public string? Lang { get; set; }

    /// <summary>True when the file is game content for every language, or for this one.</summary>
    public bool AppliesTo(string gameLanguage) =>
        string.IsNullOrWhiteSpace(Lang) || string.Equals(Lang.Trim(), gameLanguage, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when an existing player copy must not be overwritten.</summary>
    [JsonIgnore]
    public bool InstallOnly => string.Equals(Mode, "install", StringComparison.OrdinalIgnoreCase);

    /// <summary>The content-addressed object key the files are stored and deduplicated under.</summary>
    [JsonIgnore]
    public string ObjectKey =>
        "objects/" + Sha256[..2].ToLowerInvariant() + "/" + Sha256.ToLowerInvariant();

    /// <summary>Relative path rules: forward slashes, no drives, traversal, or device-hostile segments.</summary>
    public static bool IsSafePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 400)
            return false;
        // A leading slash makes the path rooted, and ':' would allow a drive or an NTFS stream
        // name. Barring '\' leaves '/' as the only separator that the split below checks.
        if (path.StartsWith('/') || path.StartsWith('\\') || path.Contains(':') || path.Contains('\\'))
            return false;

        foreach (var segment in path.Split('/'))
        {
            // Empty segments catch "a//b" and a trailing slash. Windows drops trailing dots and
            // spaces, so "a." would alias "a" and slip past the duplicate check.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' '))
                return false;
            // The invalid set depends on the platform. On Windows it holds control characters and
            // characters such as * ? < > |.
            if (segment.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return false;
        }

        return true;
    }
}
