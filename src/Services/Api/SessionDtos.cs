using System.Text.Json.Serialization;

namespace JalsaRen.Launcher.Services.Api;

/// <summary>The body of an API error.</summary>
public sealed class ApiErrorDto
{
    /// <summary>
    /// Read from the JSON key "code"; renaming the property leaves the wire name unchanged.
    /// </summary>
    [JsonPropertyName("code")]
    public string? Error { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Null when the body has no "retryAfter".
    /// </summary>
    [JsonPropertyName("retryAfter")]
    public int? RetryAfterSec { get; set; }
    public int? AttemptsLeft { get; set; }
}

// /api/v1/auth/email/verify and /api/v1/auth/refresh
public sealed class SessionDto
{
    /// <summary>
    /// Empty, not null, when the body omits the field.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
    public int AccessExpiresIn { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
    public int RefreshExpiresIn { get; set; }
    public AccountDto? Account { get; set; }
}
