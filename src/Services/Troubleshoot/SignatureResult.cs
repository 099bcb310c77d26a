namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>Result of a signature check. <paramref name="Error"/> carries the reason when the check failed.</summary>
public sealed record SignatureResult(bool Valid, string Signer, string Error)
{
    /// <summary>Valid signature whose signer is the expected publisher.</summary>
    public bool IsMicrosoft => Valid && Authenticode.IsMicrosoftSigner(Signer);
}
