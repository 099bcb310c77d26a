/*
 * Masks the name part of an email address before it is logged.
 */
namespace JalsaRen.Launcher.Services;

/// <summary>Masks personal data for the logs.</summary>
public static class Mask
{
    /// <summary>"player@example.com" -> "p***r@example.com".</summary>
    public static string Email(string email)
    {
        var at = email.IndexOf('@');
        if (at < 0) return "***";
        var name = email[..at];
        // One- or two-letter names keep only the first letter: "ab@x" gives "a***@x".
        var shown = name.Length <= 2 ? name[..1] + "***" : name[0] + "***" + name[^1];
        return shown + email[at..];
    }
}
