/*
 * Wraps two HttpClients that share one message handler and exposes one method per launcher API
 * endpoint. Public endpoints call SendAsync directly with no bearer or a caller-given one; account
 * endpoints go through SendAuthorizedAsync, which takes a token from Tokens and, on a 401,
 * refreshes it and retries exactly once. SendAsync builds the request from a JSON body or a
 * content factory, adds the bearer and Accept-Language, and turns timeouts, network failures,
 * unreadable JSON and non-success statuses into ApiException. Tokens must be assigned before any
 * account call.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalsaRen.Launcher.Services.Routing;

namespace JalsaRen.Launcher.Services.Api;

/// <summary>
/// HTTP client for the launcher API. Serialization: camelCase; responses deserialized
/// case-insensitively. On 401 --- one retry after AccessTokenProvider.RefreshAfterUnauthorizedAsync.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively; one static
    /// instance serves every request and response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly HttpClient _upload; // bug attachments: longer timeout
    /// <summary>
    /// Invoked on every request, so a language change reaches the next call without rebuilding the
    /// client.
    /// </summary>
    private readonly Func<string> _language;

    /// <summary>
    /// Only SendAuthorizedAsync reads this; it throws InvalidOperationException if it is still
    /// null.
    /// </summary>
    public IAccessTokenProvider? Tokens { get; set; }

    public ApiClient(Uri baseAddress, HttpMessageHandler handler, Func<string> language)
    {
        _language = language;
        // This client owns the handler: disposing _http disposes the handler too.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ToString(3) gives major.minor.build, e.g. "1.4.2"; an assembly without a version reports
        // "0.0.0".
        var ver = typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("JalsaRenLauncher/" + ver);
        // Shares the handler but does not own it, so disposing _upload leaves the handler alive
        // for _http; its 3-minute timeout replaces the 20 s one for uploads only.
        _upload = new HttpClient(handler, disposeHandler: false)
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromMinutes(3)
        };
        _upload.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _upload.DefaultRequestHeaders.UserAgent.ParseAdd("JalsaRenLauncher/" + ver);
    }

    /// <summary>Creates a client: mock (in-process stub) or over the network with HTTPS in PROD.</summary>
    public static ApiClient Create(LauncherConfig config, Func<string> language)
    {
        HttpMessageHandler handler;
        Uri baseUri;

        if (config.UseMockApi)
        {
            handler = new MockApiHandler();
            baseUri = new Uri("http://mock.api.invalid/"); // never leaves process
            Log.Warn("API: MOCK mode (useMockApi=true), code is 000000");
        }
        else
        {
            // PooledConnectionLifetime recycles pooled connections every 5 minutes so DNS changes
            // are picked up; ConnectTimeout bounds connection setup within the 20 s request
            // timeout.
            handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(10)
            };
            var url = config.ApiBaseUrl.Trim();
            if (!url.EndsWith('/')) url += "/";
            baseUri = new Uri(url, UriKind.Absolute);
            // A plain-HTTP remote address is only logged, not refused.
            if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
                Log.Warn($"API: {baseUri} is not HTTPS — allowed only for DEV");
        }

        return new ApiClient(baseUri, handler, language);
    }

    // ---- Auth -----------------------------------------------------------

    public Task<EmailStartResult> EmailStartAsync(string email, CancellationToken ct)
        => SendAsync<EmailStartResult>(HttpMethod.Post, "api/v1/auth/email/start",
            new { email, lang = _language() }, bearer: null, ct);

    public Task<SessionDto> EmailVerifyAsync(string email, string code, string deviceId, string deviceName, CancellationToken ct)
        => SendAsync<SessionDto>(HttpMethod.Post, "api/v1/auth/email/verify",
            new { email, code, deviceId, deviceName }, bearer: null, ct);

    /// <summary>
    /// No bearer here; the refresh token travels in the body, so this works when the access token
    /// has expired.
    /// </summary>
    public Task<SessionDto> RefreshAsync(string refreshToken, string deviceId, CancellationToken ct)
        => SendAsync<SessionDto>(HttpMethod.Post, "api/v1/auth/refresh",
            new { refreshToken, deviceId }, bearer: null, ct);

    // ---- Public GET (no bearer) ----------------------------------------
    public Task<LauncherStatusDto> GetStatusAsync(CancellationToken ct)
        => SendAsync<LauncherStatusDto>(HttpMethod.Get, "api/v1/launcher/status", null, null, ct);

    /// <summary>
    /// quiet only drops the success log line; errors are still logged.
    /// </summary>
    public Task<ServersStatusDto> GetServersAsync(CancellationToken ct)
        => SendAsync<ServersStatusDto>(HttpMethod.Get, "api/v1/launcher/servers", null, null, ct, quiet: true);

    public Task<RoutingDto> GetRoutesAsync(CancellationToken ct)
        => SendAsync<RoutingDto>(HttpMethod.Get, "api/v1/launcher/routes", null, null, ct);

    /// <summary>
    /// Uses the given access token directly rather than SendAuthorizedAsync, so a 401 is not
    /// retried; with T = object the response body is never read.
    /// </summary>
    public Task LogoutAsync(string accessToken, string refreshToken, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, "api/v1/auth/logout",
            new { refreshToken }, accessToken, ct);

    // ---- Authorized (with 401-refresh-once) ----------------------------

    private async Task<T> SendAuthorizedAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, bool upload = false)
    {
        // Every account method ends here; the same body object is sent on both attempts, and a
        // content factory is invoked again for the retry because the first request's content is
        // disposed with that request.
        var tokens = Tokens ?? throw new InvalidOperationException("Token provider is not set");
        var token = await tokens.GetAccessTokenAsync(ct).ConfigureAwait(false);
        try
        {
            return await SendAsync<T>(method, path, body, token, ct, upload: upload).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.HttpStatus == 401)
        {
            Log.Info($"API {path}: 401, refreshing session and retrying once");
            // The rejected token is handed over so the provider can refresh the session; a second
            // 401 is not caught and propagates as ApiException.
            token = await tokens.RefreshAfterUnauthorizedAsync(token, ct).ConfigureAwait(false);
            return await SendAsync<T>(method, path, body, token, ct, upload: upload).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Even though T is nullable, SendAsync throws rather than return null for a JSON null body.
    /// </summary>
    public Task<AccountDto?> GetMeAsync(CancellationToken ct)
        => SendAuthorizedAsync<AccountDto?>(HttpMethod.Get, "api/v1/me", null, ct);

    /// <summary>
    /// TicketBody serializes as camelCase gameAccountId, lang, clientVersion and route, and every
    /// null member is left out of the JSON instead of being written as null.
    /// </summary>
    public Task<TicketDto> GetTicketAsync(long? gameAccountId, string gameLanguage, CancellationToken ct, string? clientVersion = null, string? route = null)
        => SendAuthorizedAsync<TicketDto>(HttpMethod.Post, "api/v1/game/ticket",
            new TicketBody(gameAccountId, gameLanguage, clientVersion, route), ct);

    public Task<BalanceDto> GetBalanceAsync(CancellationToken ct)
        => SendAuthorizedAsync<BalanceDto>(HttpMethod.Get, "api/v1/account/balance", null, ct);

    public Task<TopupCreatedDto> TopupCreateAsync(long coins, string method, bool sandbox, CancellationToken ct)
        => SendAuthorizedAsync<TopupCreatedDto>(HttpMethod.Post, "api/v1/account/topup/create",
            new { coins, method, sandbox }, ct);

    /// <summary>
    /// Escaping keeps the order reference a single path segment even if it contains '/' or '?'.
    /// </summary>
    public Task<TopupOrderDto> TopupOrderAsync(string orderRef, CancellationToken ct)
        => SendAuthorizedAsync<TopupOrderDto>(HttpMethod.Get,
            $"api/v1/account/topup/orders/{Uri.EscapeDataString(orderRef)}", null, ct);

    // Multi game accounts (v0.4.0) -------------------------------------------

    private sealed record TicketBody(
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? GameAccountId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Lang,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientVersion = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Route = null);

    public Task<GameAccountListDto> GetGameAccountsAsync(CancellationToken ct)
        => SendAuthorizedAsync<GameAccountListDto>(HttpMethod.Get, "api/v1/game/accounts", null, ct);

    /// <summary>
    /// A null label sends {} so the "label" key is absent rather than null.
    /// </summary>
    public Task<GameAccountDto> CreateGameAccountAsync(string? label, CancellationToken ct)
        => SendAuthorizedAsync<GameAccountDto>(HttpMethod.Post, "api/v1/game/accounts",
            label is null ? new { } : new { label }, ct);

    /// <summary>
    /// Invariant culture keeps the id as plain ASCII digits in the path whatever the current
    /// culture.
    /// </summary>
    public Task<GameAccountDto> RenameGameAccountAsync(long id, string label, CancellationToken ct)
        => SendAuthorizedAsync<GameAccountDto>(HttpMethod.Patch,
            $"api/v1/game/accounts/{id.ToString(CultureInfo.InvariantCulture)}",
            new LabelBody(label), ct);

    private sealed record LabelBody(string Label);

    // Support: tickets and bug reports (v0.4.3 unified support center) --------

    /// <summary>The account's support tickets --- the support center's list.</summary>
    public Task<SupportTicketsDto> GetSupportTicketsAsync(CancellationToken ct)
        => SendAuthorizedAsync<SupportTicketsDto>(HttpMethod.Get, "api/v1/support/tickets", null, ct);

    /// <summary>Marks a ticket thread as seen.</summary>
    public Task MarkSupportSeenAsync(long no, CancellationToken ct)
        => SendAuthorizedAsync<object>(HttpMethod.Post,
            $"api/v1/support/tickets/{no.ToString(CultureInfo.InvariantCulture)}/seen", new { }, ct);

    /// <summary>Submit a bug report (content is rebuilt for every attempt).</summary>
    public Task<BugCreatedDto> SubmitBugAsync(Func<HttpContent> content, CancellationToken ct)
        => SendAuthorizedAsync<BugCreatedDto>(HttpMethod.Post, "api/v1/bugs", content, ct, upload: true);

    /// <summary>The account's bug reports.</summary>
    public Task<BugListDto> GetBugsAsync(CancellationToken ct)
        => SendAuthorizedAsync<BugListDto>(HttpMethod.Get, "api/v1/bugs", null, ct);

    /// <summary>Marks a report as seen.</summary>
    public Task MarkBugSeenAsync(int no, CancellationToken ct)
        => SendAuthorizedAsync<object>(HttpMethod.Post,
            $"api/v1/bugs/{no.ToString(CultureInfo.InvariantCulture)}/seen", new { }, ct);

    // ---- Core -----------------------------------------------------------

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? bearer,
        CancellationToken ct, bool quiet = false, bool upload = false)
    {
        // Disposing the request also disposes its content once the send finishes.
        using var request = new HttpRequestMessage(method, path);
        // The factory check comes first so multipart content from SubmitBugAsync is built fresh,
        // not serialized as a JSON object.
        if (body is Func<HttpContent> content)
            request.Content = content();
        else if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(_language()));

        var started = Stopwatch.GetTimestamp();
        HttpResponseMessage response;
        try
        {
            // Uploads use the long-timeout client. A TaskCanceledException while the caller's
            // token is not cancelled means the HttpClient timeout fired; caller cancellation
            // passes through unchanged.
            response = await (upload ? _upload : _http).SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Log.Warn($"API {method} {path}: timeout");
            throw new ApiException("timeout", "Request timed out", 0, innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            // Connection, DNS and TLS failures surface here and become code "network" with status
            // 0.
            Log.Warn($"API {method} {path}: network error: {ex.Message}");
            throw new ApiException("network", ex.Message, 0, innerException: ex);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            var ms = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

            if (response.IsSuccessStatusCode)
            {
                // quiet=true is for frequent, non-essential background polls
                if (!quiet) Log.Info($"API {method} {path}: {status} ({ms} ms)");

                // 204 responses and calls typed as object return default without touching the
                // body.
                if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
                    return default!;

                try
                {
                    // A literal null body yields a null result, reported as server_error; that
                    // ApiException is not a JsonException, so it skips the catch below.
                    var result = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
                    if (result is null)
                        throw new ApiException("server_error", "Empty response", status);
                    return result;
                }
                catch (JsonException ex)
                {
                    Log.Error($"API {method} {path}: bad JSON in {status} response", ex);
                    throw new ApiException("server_error", "Bad response format", status, innerException: ex);
                }
            }

            // Error
            ApiErrorDto? err = null;
            // Reading the error body is best effort: an empty or non-JSON body leaves err null and
            // the status decides the code.
            try { err = await response.Content.ReadFromJsonAsync<ApiErrorDto>(Json, ct).ConfigureAwait(false); }
            catch { }

            var code = string.IsNullOrWhiteSpace(err?.Error) ? CodeFromStatus(status) : err!.Error!;
            // The body's RetryAfterSec wins; otherwise a delta Retry-After header is used, e.g.
            // "Retry-After: 30" gives 30, and a date-form header gives null.
            var retry = err?.RetryAfterSec ?? (int?)response.Headers.RetryAfter?.Delta?.TotalSeconds;
            Log.Warn($"API {method} {path}: {status} {code} ({ms} ms)");
            // The message falls back to the reason phrase and then to the code. serverMessage
            // carries only the server's own message.
            throw new ApiException(code, err?.Message ?? response.ReasonPhrase ?? code, status, retry, err?.AttemptsLeft,
                serverMessage: err?.Message);
        }
    }

    /// <summary>
    /// Arms are tried in order, so 503 maps to game_unavailable before the &gt;= 500 arm; 502 gives
    /// server_error, and 404 or 400 give unknown.
    /// </summary>
    private static string CodeFromStatus(int status) => status switch
    {
        401 => "unauthorized",
        403 => "forbidden",
        429 => "rate_limited",
        413 => "bug_too_large",
        503 => "game_unavailable",
        >= 500 => "server_error",
        _ => "unknown"
    };

    /// <summary>
    /// _upload goes first; _http then disposes the shared handler it owns.
    /// </summary>
    public void Dispose()
    {
        _upload.Dispose();
        _http.Dispose();
    }
}

/// <summary>
/// The initializers apply when the response omits a field: a 6-character code, valid 600 s, resend
/// after 60 s.
/// </summary>
public sealed class EmailStartResult
{
    public bool Sent { get; set; }
    public int CodeLength { get; set; } = 6;
    /// <summary>
    /// The JSON key is "ttlSec" and "resendSec" below, not the property names.
    /// </summary>
    [JsonPropertyName("ttlSec")]
    public int ExpiresInSec { get; set; } = 600;
    [JsonPropertyName("resendSec")]
    public int ResendAfterSec { get; set; } = 60;
}
