namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>
/// Seam between the Repair Center and the real machine. Every question about the
/// local environment goes through here, so the diagnose/repair flow can be
/// exercised against a fake environment with no disk, network or <c>Q:</c>
/// drive present.
/// </summary>
public interface IDiagEnvironment
{
    /// <summary>Configured <c>ClientDir</c>, e.g. <c>Q:\Ragnarok</c>. Empty if unset.</summary>
    string ClientDir { get; }
    string GameLanguage { get; }
    string SystemX86Dir { get; }

    /// <summary>
    /// Path checks go through the seam too, so a fake can answer for Q: paths that don't exist on
    /// the machine running the flow.
    /// </summary>
    bool FileExists(string path);
    bool DirectoryExists(string path);

    /// <summary>Free bytes on the volume holding <paramref name="path"/>, or null if it can't be read.</summary>
    long? FreeBytes(string path);

    /// <summary>
    /// Probe write access to <paramref name="directory"/>. Reports the specific
    /// reason on failure.
    /// </summary>
    (bool ok, string? error) CanWrite(string directory);

    /// <summary>Version of the file at <paramref name="path"/>; null if the file is absent or unreadable.</summary>
    Version? FileVersion(string path);
    string? WebView2Version();
    bool IsAdmin { get; }

    /// <summary>Whether subst can be used right now for <paramref name="clientDir"/>.</summary>
    bool SubstLetterAvailable(string clientDir);

    /// <summary>
    /// Network probes take a token so the diagnose flow can stop waiting on a slow host; a fake can
    /// return canned results with no network.
    /// </summary>
    Task<ApiProbe> ProbeApiAsync(CancellationToken ct);
    Task<IReadOnlyList<MirrorProbeResult>> ProbeMirrorsAsync(CancellationToken ct);
}
