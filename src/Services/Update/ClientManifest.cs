namespace JalsaRen.Launcher.Services.Update;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The signed manifest: authoritative relative paths of the client files.</summary>
public sealed class ClientManifest
{
    /// <summary>Product the manifest belongs to.</summary>
    public string Product { get; set; } = string.Empty;

    /// <summary>Version of the build the manifest describes.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Build stamp; informative only.</summary>
    public string Built { get; set; } = string.Empty;

    /// <summary>Size in bytes of each slice the <see cref="ManifestFile.Chunks"/> hashes cover.</summary>
    public int ChunkSize { get; set; }

    /// <summary>Every file of the build.</summary>
    public List<ManifestFile> Files { get; set; } = [];

    /// <summary>Camel-cased JSON with nulls omitted, the shape the launcher manifests use.</summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The files for a game language: every common file plus that language's own.
    /// With no language given, every file of the build.
    /// </summary>
    public IEnumerable<ManifestFile> FilesFor(string? gameLanguage) =>
        gameLanguage is null ? Files : Files.Where(f => f.AppliesTo(gameLanguage));

    /// <summary>
    /// Verifies the manifest's ECDSA signature, given as base64 text,
    /// and only then deserialises it.
    /// </summary>
    public static ClientManifest ParseVerified(
        byte[] manifestBytes,
        string signatureBase64,
        string publicKeySpkiBase64)
    {
        byte[] signature;
        try
        {
            // Trim lets a signature that ends in a newline or spaces still decode. Bad base64
            // becomes manifest_signature instead of a bare FormatException.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            throw new UpdateException("manifest_signature", "Signature is not base64");
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);

        // The signature is checked over the raw bytes before any parsing, so nothing from an
        // unverified manifest is deserialised. The default signature format here is fixed-width
        // r||s, not DER.
        if (!ecdsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256))
            throw new UpdateException("manifest_signature", "Manifest signature is invalid");

        var manifest = JsonSerializer.Deserialize<ClientManifest>(manifestBytes, Json)
            ?? throw new UpdateException("manifest_invalid", "Empty manifest");
        // A valid signature does not make the entries safe to write, so every path and hash is
        // still checked.
        manifest.Validate();
        return manifest;
    }

    /// <summary>Refuses a manifest whose entries could escape the install root or fake a file.</summary>
    public void Validate()
    {
        // Case-insensitive because paths that differ only in case name the same file on Windows.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Files)
        {
            if (!ManifestFile.IsSafePath(file.Path))
                throw new UpdateException("manifest_invalid", $"Unsafe path '{file.Path}'");
            // 64 hex digits are the 32 bytes of a SHA-256. Either letter case passes here.
            if (file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                throw new UpdateException("manifest_invalid", $"Bad sha256 for '{file.Path}'");
            if (file.Size < 0)
                throw new UpdateException("manifest_invalid", $"Bad size for '{file.Path}'");
            if (!seen.Add(file.Path))
                throw new UpdateException("manifest_invalid", $"Duplicate path '{file.Path}'");

            if (file.Chunks is { Count: > 0 })
            {
                // ChunkSize must be 1 MiB (1,048,576) to 256 MiB (268,435,456), but only once some
                // file has chunks.
                if (ChunkSize is < 1 << 20 or > 1 << 28)
                    throw new UpdateException("manifest_invalid", $"Bad chunkSize {ChunkSize}");
                // Ceiling division: 2,500,000 bytes at a ChunkSize of 1,048,576 need 3 chunks. A
                // zero-size file needs none, so any chunks on it fail.
                if (file.Chunks.Count != (file.Size + ChunkSize - 1) / ChunkSize
                    || file.Chunks.Any(c => c.Length != 64 || !c.All(Uri.IsHexDigit)))
                    throw new UpdateException("manifest_invalid", $"Bad chunks for '{file.Path}'");
            }
        }
    }
}
