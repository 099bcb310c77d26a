using System;
using System.Text.RegularExpressions;

namespace JalsaRen.Launcher.Services.Bugs;

/// <summary>Extra scrubbing for the attached <c>log/</c> files: the player name is removed first by
/// <see cref="JalsaRen.Launcher.Services.Troubleshoot.SupportReport.Scrub"/> (the same masking rules as
/// in the support report), then log-specific patterns (tickets, tokens, secrets, codes, e-mails) are hidden.</summary>
public static partial class LogScrub
{
    public const string Hidden = "<hidden>";

    public static string Clean(string text, string? userName = null)
    {
        // Null and empty text come back unchanged. A null userName falls back to the current
        // account name.
        if (string.IsNullOrEmpty(text)) return text;
        // Support-report scrubbing first
        var cleaned = JalsaRen.Launcher.Services.Troubleshoot.SupportReport.Scrub(text, userName ?? Environment.UserName);
        // This keeps the exe name and its first argument, and hides the argument after them.
        cleaned = ClientCmdRx().Replace(cleaned, m => m.Groups["pre"].Value + Hidden);
        cleaned = TicketRx().Replace(cleaned, "$1" + Hidden);
        cleaned = BearerRx().Replace(cleaned, "$1" + Hidden);
        // This runs after BearerRx, so a JWT after "bearer" is already hidden and its prefix is
        // kept.
        cleaned = JwtRx().Replace(cleaned, Hidden);
        cleaned = TokenFieldRx().Replace(cleaned, "$1" + Hidden);
        cleaned = SecretKvRx().Replace(cleaned, "$1" + Hidden);
        // The pattern consumes the closing quote, so the replacement puts it back.
        cleaned = JsonCodeRx().Replace(cleaned, "$1" + Hidden + "\"");
        cleaned = EmailRx().Replace(cleaned, m => Mask.Email(m.Value));
        return cleaned;
    }

    // r2client on the command line: "log" "<session ticket>" <lang> <startarg...>
    [GeneratedRegex(@"(?i)(?<pre>r2client(?:_zh|_ko|_run)?\.exe""?\s+""?[^\s""]+""?\s+""?)[^\s""]+")]
    private static partial Regex ClientCmdRx();

    [GeneratedRegex(@"(?i)\b(ticket\s*[=:]\s*)[^\s,;]+")]
    private static partial Regex TicketRx();

    [GeneratedRegex(@"(?i)\b(bearer\s+)[A-Za-z0-9\-_.~+/=]{6,}")]
    private static partial Regex BearerRx();

    // Three base64url segments with dots in between, JWT form.
    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}")]
    private static partial Regex JwtRx();

    [GeneratedRegex(@"(?i)(""?(?:access|refresh|id)_?token""?\s*[:=]\s*""?)[^""\s,;}]+")]
    private static partial Regex TokenFieldRx();

    /// <summary>
    /// The lookahead skips values that already read &lt;hidden&gt;.
    /// </summary>
    [GeneratedRegex(@"(?i)\b((?:password|passwd|pwd|pass|secret|api_?key|apikey|auth_?key|token|session|cookie)\s*[=:]\s*)(?!" + Hidden + @")[^\s,;&""']+")]
    private static partial Regex SecretKvRx();

    // TOTP / OTP code in JSON
    [GeneratedRegex(@"(?i)(""(?:code|otp|totp)""\s*:\s*"")[^""]*""")]
    private static partial Regex JsonCodeRx();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}")]
    private static partial Regex EmailRx();
}
