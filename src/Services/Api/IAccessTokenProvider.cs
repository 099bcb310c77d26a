namespace JalsaRen.Launcher.Services.Api;

/// <summary>Gives ApiClient the bearer for authorized calls.</summary>
public interface IAccessTokenProvider
{
    /// <summary>A valid access token, refreshed first when it has expired.</summary>
    Task<string> GetAccessTokenAsync(CancellationToken ct);

    /// <summary>A new access token after the server refused <paramref name="rejectedToken"/> with 401.</summary>
    Task<string> RefreshAfterUnauthorizedAsync(string rejectedToken, CancellationToken ct);
}
