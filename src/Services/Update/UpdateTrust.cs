namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Public keys used to verify signed update manifests.
/// </summary>
public static class UpdateTrust
{
    /// <summary>
    /// Being const, this text is compiled into every assembly that reads it, so changing it needs
    /// those rebuilt too.
    /// </summary>
    public const string ClientManifestPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBDuMDVK07Oh2hMt6BrXLgT4bNL0A3NHdG7Gn764DD2FGFIpsbjsoGlxc799TJwcJmLPipiFi6ifG13R2jL31/Q==";
    public const string LauncherManifestPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBDuMDVK07Oh2hMt6BrXLgT4bNL0A3NHdG7Gn764DD2FGFIpsbjsoGlxc799TJwcJmLPipiFi6ifG13R2jL31/Q==";
}
