namespace JalsaRen.Launcher.Services;

/// <summary>An API call that failed: the server's error code, or timeout / network / server_error.</summary>
public class ApiException(
    string code, string message, int httpStatus, int? retryAfterSec = null, int? attemptsLeft = null,
    string? serverMessage = null, Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;
    public int HttpStatus { get; } = httpStatus;
    public int? RetryAfterSec { get; } = retryAfterSec;
    public int? AttemptsLeft { get; } = attemptsLeft;
    /// <summary>The server's own words for the player, when it sent any.</summary>
    public string? ServerMessage { get; } = serverMessage;
}
