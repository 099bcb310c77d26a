namespace JalsaRen.Launcher.Services.Update;

/// <summary>A verified manifest together with the exact bytes and the signature it was verified from.</summary>
public sealed record SignedManifest(ClientManifest Manifest, byte[] Bytes, string Signature);
