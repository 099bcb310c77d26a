namespace JalsaRen.Launcher.Services.Api;

/// <summary>
/// E-mail sign-in and the session behind every authorized API call: keeps the tokens in the
/// SessionStore, refreshes an expired access token, and forgets a session the server refuses.
/// </summary>
public sealed class AuthService : IAccessTokenProvider
{
    /// <summary>An access token this close to its expiry is refreshed before use.</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(30);

    private readonly ApiClient _api;
    private readonly SessionStore _store;
    // One refresh at a time: concurrent calls wait and then use the refreshed token.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoredSession? _session;

    public AuthService(ApiClient api, SessionStore store)
    {
        _api = api;
        _store = store;
        api.Tokens = this;
    }

    /// <summary>Raised when the server refused the refresh token and the session was forgotten.</summary>
    public event Action? SessionExpired;

    /// <summary>The signed-in account; null before a sign-in or a resume.</summary>
    public AccountDto? Account => _session?.Account;

    public bool HasStoredSession => _store.Load() is not null;

    /// <summary>
    /// Takes up the stored session and checks it with /me. Null when there is no usable session;
    /// NeedsVerify when the server could not be asked and the stored account stands unchecked.
    /// </summary>
    public async Task<(AccountDto Account, bool NeedsVerify)?> ResumeAsync(CancellationToken ct)
    {
        _session = _store.Load();
        if (_session is null) return null;
        if (_session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
        {
            Forget();
            return null;
        }
        try { return (await RefreshAccountAsync(ct), false); }
        catch (ApiException ex) when (_session is { } kept)
        {
            Log.Warn($"Session: resumed without a check ({ex.Code})");
            return (kept.Account, true);
        }
        // A refused refresh has already forgotten the session.
        catch (ApiException) { return null; }
    }

    public Task<EmailStartResult> StartEmailAsync(string email, CancellationToken ct)
        => _api.EmailStartAsync(email, ct);

    public async Task<AccountDto> VerifyEmailAsync(string email, string code, CancellationToken ct)
    {
        var session = await _api.EmailVerifyAsync(email, code, _store.DeviceId, Environment.MachineName, ct);
        Keep(session, null);
        Log.Info($"Signed in as {Mask.Email(email)}");
        return _session!.Account;
    }

    /// <summary>Tells the server, then forgets the session even when that call fails.</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        var s = _session ?? _store.Load();
        try
        {
            if (s is not null) await _api.LogoutAsync(s.AccessToken, s.RefreshToken, ct);
        }
        catch (ApiException ex) { Log.Warn($"Logout: {ex.Code}, session forgotten anyway"); }
        finally { Forget(); }
        Log.Info("Signed out");
    }

    /// <summary>The account from /me; kept with the session.</summary>
    public async Task<AccountDto> RefreshAccountAsync(CancellationToken ct)
    {
        var me = (await _api.GetMeAsync(ct))!;
        if (_session is { } s) _store.Save(_session = s with { Account = me });
        return me;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var s = _session ?? throw new LauncherException("unauthorized", "Not signed in");
            return s.AccessExpiresAt - Margin > DateTimeOffset.UtcNow ? s.AccessToken : await RefreshAsync(s, ct);
        }
        finally { _gate.Release(); }
    }

    public async Task<string> RefreshAfterUnauthorizedAsync(string rejectedToken, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var s = _session ?? throw new LauncherException("unauthorized", "Not signed in");
            // Another call may have refreshed already; its token is used as it is.
            return s.AccessToken != rejectedToken ? s.AccessToken : await RefreshAsync(s, ct);
        }
        finally { _gate.Release(); }
    }

    private async Task<string> RefreshAsync(StoredSession s, CancellationToken ct)
    {
        try
        {
            Keep(await _api.RefreshAsync(s.RefreshToken, _store.DeviceId, ct), s.Account);
            return _session!.AccessToken;
        }
        catch (ApiException ex) when (ex.HttpStatus is 400 or 401 or 403)
        {
            Log.Warn($"Session: refresh refused ({ex.Code}), signed out");
            Forget();
            SessionExpired?.Invoke();
            throw;
        }
    }

    private void Keep(SessionDto dto, AccountDto? account)
    {
        var now = DateTimeOffset.UtcNow;
        _session = new StoredSession(dto.AccessToken, now.AddSeconds(dto.AccessExpiresIn),
            dto.RefreshToken, now.AddSeconds(dto.RefreshExpiresIn), dto.Account ?? account ?? new AccountDto());
        _store.Save(_session);
    }

    private void Forget()
    {
        _session = null;
        _store.Clear();
    }
}
