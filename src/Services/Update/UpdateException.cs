namespace JalsaRen.Launcher.Services.Update;

/// <summary>An update step failed; <see cref="Code"/> is the machine-readable cause.</summary>
public sealed class UpdateException : Exception
{
    /// <summary>Creates the exception with its machine-readable code.</summary>
    public UpdateException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Code stays fixed for matching, such as manifest_signature for an unreadable or failed
        // signature. Message is free text.
        Code = code;
    }

    /// <summary>Machine-readable failure code, e.g. manifest_signature or manifest_invalid.</summary>
    public string Code { get; }
}
