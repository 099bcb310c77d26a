/*
 * Tests AuthService over the in-process mock API, joined as LauncherCore joins it: email-code
 * sign-in, storing and resuming the session, listing game accounts, signing out, and the failure
 * paths of a wrong code and a refused refresh. Each test builds new services, and every
 * SessionStore works on the same session.bin, so a fresh AuthService can resume only what an
 * earlier one saved.
 */
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Api;

namespace JalsaRen.Launcher.Tests;

/// <summary>Sign-in against the in-process mock API, joined as LauncherCore joins it. One class: the tests share session.bin.</summary>
public class AuthTests
{
    /// <summary>
    /// Returns the ApiClient through the out parameter, so a test can call the same API client the
    /// service signs in with.
    /// </summary>
    private static AuthService NewAuth(out ApiClient api)
    {
        api = ApiClient.Create(new LauncherConfig { UseMockApi = true }, () => "ru");
        return new AuthService(api, new SessionStore());
    }

    [Fact]
    public async Task EmailCodeSignInIsStoredResumedAndSignedOut()
    {
        var auth = NewAuth(out _);
        var start = await auth.StartEmailAsync("player@example.com", default);
        Assert.Equal((600, 60), (start.ExpiresInSec, start.ResendAfterSec));
        var account = await auth.VerifyEmailAsync("player@example.com", MockApiHandler.MockCode, default);
        Assert.Equal("player@example.com", auth.Account?.Email);
        Assert.True(auth.HasStoredSession);

        // An expired access token is refreshed on resume.
        var store = new SessionStore();
        // Keeps the stored record but moves its access expiry one minute into the past, so
        // ResumeAsync has to refresh instead of reusing the token.
        store.Save(store.Load()! with { AccessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        var again = NewAuth(out var api);
        var resumed = await again.ResumeAsync(default);
        // The null-conditional reads turn a failed resume into nulls, so the tuple comparison
        // fails instead of throwing.
        Assert.Equal((account.Id, false, 2), (resumed?.Account.Id, resumed?.NeedsVerify, resumed?.Account.GameAccountCount));

        var list = await api.GetGameAccountsAsync(default);
        // Mock game account ids are the account id times 100 plus 1 and 2; account 3 would give
        // 301 and 302, matching the count of 2 above.
        Assert.Equal([account.Id * 100 + 1, account.Id * 100 + 2], list.Items.Select(a => a.Id));

        await again.LogoutAsync(default);
        Assert.False(again.HasStoredSession);
        // After logout, a new service has nothing left to resume.
        Assert.Null(await NewAuth(out _).ResumeAsync(default));
    }

    [Fact]
    public async Task WrongCodeAndRefusedRefreshFail()
    {
        var auth = NewAuth(out _);
        await auth.StartEmailAsync("wrong@example.com", default);
        // A wrong code is rejected with invalid_code and 4 attempts left.
        var ex = await Assert.ThrowsAsync<ApiException>(() => auth.VerifyEmailAsync("wrong@example.com", "111111", default));
        Assert.Equal(("invalid_code", 4), (ex.Code, ex.AttemptsLeft));

        var past = DateTimeOffset.UtcNow.AddMinutes(-1);
        // The access token is already expired, but the refresh expiry is a day ahead, so resume
        // tries a refresh with the token "refused" and gets it turned down.
        new SessionStore().Save(new StoredSession("old", past, "refused", past.AddDays(1), new AccountDto { Id = 1 }));
        var expired = false;
        // Subscribed before ResumeAsync so the flag shows that the event fired during the resume.
        auth.SessionExpired += () => expired = true;
        Assert.Null(await auth.ResumeAsync(default));
        Assert.True(expired);
        Assert.False(auth.HasStoredSession);
    }
}
