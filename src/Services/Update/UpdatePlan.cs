using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>The differences between the local install and the manifest — what an update would download.</summary>
public sealed record UpdatePlan(
    ClientManifest Manifest,
    IReadOnlyList<UpdateItem> Items)
{
    /// <summary>Bytes across the items that still need downloading.</summary>
    public long Bytes => Items.Sum(i => i.DownloadBytes);

    /// <summary>Bytes that are already on disk — reported alongside the transfer, since patched files aren't rewritten.</summary>
    public long LocalBytes => Items.Sum(i => i.LocalBytes);

    /// <summary>True when nothing needs downloading.</summary>
    public bool UpToDate => Items.Count == 0;

    /// <summary>The manifest's signature, when the plan carries one.</summary>
    public string? Signature { get; init; }
}
