/*
 * Emulates the launcher's backend in-process as an HttpMessageHandler. SendAsync reads the path
 * and any non-multipart JSON body, waits a simulated latency, then routes the request. Parametric
 * and multipart paths are matched first, then a switch over method and path calls the per-endpoint
 * helpers. Identity comes only from bearer tokens that EncodeToken writes and DecodeToken reads
 * back, so each authenticated endpoint starts with EmailFromBearer and answers 401 on null.
 * Per-e-mail state (pending codes, master states with sub-accounts and a daily counter, top-up
 * orders, bug lists) lives in concurrent dictionaries, and substrings in the e-mail switch on
 * error scenarios.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalsaRen.Launcher.Services.Api;

/// <summary>
/// Mock API for UI testing until the real backend exists, with fake but shape-compatible tokens
/// that only this process understands. Magic code: 000000.
/// Sub-account scenarios in mock mode:
///   banned@...      master banned: create → 403 banned
///   ...bansub...@   sub #2 is banned
///   ...limit...@    already used today's sub-account limit → 429 subaccount_limit
///   offline@...     create/ticket → 503 game_unavailable
/// </summary>
public sealed partial class MockApiHandler : HttpMessageHandler
{
    /// <summary>
    /// The only code that verify accepts; start writes it to the log instead of sending anything.
    /// </summary>
    public const string MockCode = "000000";
    /// <summary>
    /// Lifetime of a pending code. After ExpiresAt, verify answers 410 code_expired.
    /// </summary>
    private const int CodeTtlSec = 600;
    /// <summary>
    /// Minimum gap between two start calls for one e-mail. A call inside this window gets 429 with
    /// the seconds still to wait.
    /// </summary>
    private const int ResendSec = 60;
    /// <summary>
    /// Wrong guesses allowed per pending code. When the count reaches zero, the entry is removed
    /// and the client must call start again.
    /// </summary>
    private const int MaxAttempts = 5;
    /// <summary>
    /// Access token lifetime, used both for the expiry field inside the token and for
    /// accessExpiresIn in the session payload.
    /// </summary>
    private const int AccessTtlSec = 900;
    /// <summary>Daily limit of sub-accounts per UTC day.</summary>
    public const int CreateLimitPerDay = 10;

    /// <summary>
    /// Pending codes keyed by normalized e-mail. Start overwrites an entry; verify removes it on
    /// success or when attempts run out.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingCode> _codes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Master state per e-mail. Master creates it on first use and it lives as long as the handler
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, MasterState> _masters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Top-up orders keyed by the orderRef that TopupCreate generates, compared exactly.
    /// </summary>
    private readonly ConcurrentDictionary<string, MockOrder> _topups = new(StringComparer.Ordinal);

    /// <summary>
    /// Bug reports per e-mail. Each list is locked on itself whenever it is read or changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<MockBug>> _bugs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last bug number issued. It is shared by all e-mails and bumped with Interlocked.Increment,
    /// so the first report gets 101.
    /// </summary>
    private int _bugNo = 100;

    // Emulated server world state for the UI (GET /launcher/status, /launcher/servers).
    public static string WorldState { get; set; } = "online"; // online | saving | restarting | maintenance
    /// <summary>
    /// Used both to read request bodies and to write responses. Null members are dropped, so for
    /// example Error omits retryAfter and attemptsLeft unless they are given.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Mutable per-e-mail state. Callers take Sync before touching Accounts, Day, CreatedToday or
    /// SeenTickets.
    /// </summary>
    private sealed class MasterState
    {
        /// <summary>
        /// Lock object for this master. Each handler that changes or lists sub-accounts holds it
        /// for the whole read-modify-respond step.
        /// </summary>
        public readonly object Sync = new();
        /// <summary>
        /// Master seeds this list with two sub-accounts, so it is never empty; later code relies on
        /// that for Max and First.
        /// </summary>
        public readonly List<SubAccount> Accounts = [];
        /// <summary>
        /// UTC date that CreatedToday counts for. RollDay resets the counter when this date
        /// changes.
        /// </summary>
        public DateOnly Day;
        /// <summary>
        /// Sub-accounts created on Day. Creation is refused once this reaches CreateLimitPerDay.
        /// </summary>
        public int CreatedToday;
        /// <summary>
        /// Master-level ban. It blocks create, ticket and top-up, and View reports every
        /// sub-account as banned.
        /// </summary>
        public bool Banned;
        /// <summary>
        /// Support ticket numbers marked read via SupportSeen. SupportTickets uses them to clear
        /// hasNewAnswer.
        /// </summary>
        public readonly HashSet<long> SeenTickets = [];
    }

    /// <summary>
    /// One game sub-account. Id is AccountId of the master times 100 plus Number.
    /// </summary>
    private sealed class SubAccount
    {
        /// <summary>
        /// Id is the external identifier used by rename and ticket; Number is the position shown to
        /// the user.
        /// </summary>
        public long Id;
        public int Number;
        public string? Label;
        public DateTimeOffset CreatedAt;
        /// <summary>
        /// Null until a game ticket is issued for this account.
        /// </summary>
        public DateTimeOffset? LastPlayedAt;
        /// <summary>
        /// The account's own ban. View ORs in the master ban; the ticket endpoint checks this flag
        /// directly.
        /// </summary>
        public bool Banned;
    }

    /// <summary>
    /// A code issued by start. Only ExpiresAt and AttemptsLeft are checked by verify; SentAt drives
    /// the resend throttle.
    /// </summary>
    private sealed class PendingCode
    {
        public DateTimeOffset SentAt;
        public DateTimeOffset ExpiresAt;
        public int AttemptsLeft = MaxAttempts;
    }

    /// <summary>
    /// Stored bug report. SeenAt is its only mutable member: BugSeen sets it and BugList compares
    /// it with the simulated reply time.
    /// </summary>
    private sealed record MockBug(int No, DateTimeOffset CreatedAt, string Category, string Title,
        string Description, string? Steps, int Shots, int Logs, long Bytes)
    { public DateTimeOffset? SeenAt { get; set; } }

    /// <summary>
    /// Builds a login session for an e-mail. The access token (kind mockat) and refresh token (kind
    /// mockrt) differ in kind, so DecodeToken will not accept one in place of the other. The
    /// refresh token expires in 30 days, so refreshExpiresIn is 30 × 86400 = 2,592,000 seconds.
    /// </summary>
    private static object NewSession(string email, bool createdNow)
    {
        var expiresIn = DateTimeOffset.UtcNow.AddSeconds(AccessTtlSec);
        return new
        {
            accessToken = EncodeToken("mockat", email, expiresIn),
            accessExpiresIn = AccessTtlSec,
            refreshToken = EncodeToken("mockrt", email, DateTimeOffset.UtcNow.AddDays(30)),
            refreshExpiresIn = 30 * 86400,
            account = Account(email, createdNow)
        };
    }

    /// <summary>
    /// Account block embedded in sessions. createdNow is true after verify and false after refresh.
    /// </summary>
    private static object Account(string email, bool createdNow) => new
    {
        id = AccountId(email),
        email,
        createdNow,
    };

    /// <summary>
    /// Reads the first two hash bytes as a UInt16 (0–65535), takes it modulo 9000 and adds 1000,
    /// giving 1000–9999. For example, 12345 % 9000 = 3345, so the id is 4345. The e-mail is hashed
    /// as passed in, so callers must pass the same normalized form to get the same id.
    /// </summary>
    private static long AccountId(string email)
    {
        // Stable 4-digit account id derived from the e-mail hash.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(email));
        return 1000 + (BitConverter.ToUInt16(h, 0) % 9000);
    }

    // Stable game login derived from email+number: identical input — identical login,
    // separate namespace from AccountId.
    public static string GameLoginFor(string email, int number)
    {
        // Trimming and lowercasing make case and spacing variants of one e-mail yield the same
        // login. The "#number" suffix keeps each sub-account distinct.
        var seed = $"{email.Trim().ToLowerInvariant()}#{number}";
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // The result is "o" followed by the first 11 lowercase hex digits of the hash: 12
        // characters in all.
        return "o" + Convert.ToHexString(h)[..11].ToLowerInvariant();
    }

    /// <summary>
    /// Lazily creates a master's state with sub-accounts 1 and 2. ConcurrentDictionary.GetOrAdd may
    /// run the factory more than once under contention, but only one result is stored and returned
    /// to every caller.
    /// </summary>
    private MasterState Master(string email) => _masters.GetOrAdd(email, e =>
    {
        // Local part is everything before the first '@'. The bansub and limit scenarios are
        // matched only there, while banned@ is matched as a prefix of the whole address.
        var local = e[..e.IndexOf('@')];
        var state = new MasterState { Banned = e.StartsWith("banned@", StringComparison.Ordinal) };
        // Sub-account ids are the 4-digit account id times 100 plus the number. For example, 4345
        // gives 434501 and 434502.
        var baseId = AccountId(e) * 100;
        state.Accounts.Add(new SubAccount
        {
            Id = baseId + 1, Number = 1, Label = "Основа",
            CreatedAt = new DateTimeOffset(2026, 10, 20, 12, 0, 0, TimeSpan.Zero)
        });
        state.Accounts.Add(new SubAccount
        {
            Id = baseId + 2, Number = 2, Label = null,
            CreatedAt = new DateTimeOffset(2026, 10, 21, 18, 30, 0, TimeSpan.Zero),
            Banned = local.Contains("bansub", StringComparison.Ordinal)
        });
        // Counter starts on today's UTC date. The limit scenario pre-fills it to the daily limit,
        // so the first create of the day returns 429.
        state.Day = DateOnly.FromDateTime(DateTime.UtcNow);
        state.CreatedToday = local.Contains("limit", StringComparison.Ordinal) ? CreateLimitPerDay : 0;
        return state;
    });

    /// <summary>
    /// Response shape of one sub-account. banned is true if either the sub-account or its master is
    /// banned.
    /// </summary>
    private static object View(MasterState master, SubAccount a) => new
    {
        id = a.Id,
        number = a.Number,
        label = a.Label,
        createdAt = a.CreatedAt,
        lastPlayedAt = a.LastPlayedAt,
        banned = a.Banned || master.Banned
    };

    /// <summary>UTC day rollover — the counter resets at midnight (product decision).</summary>
    private static void RollDay(MasterState master, DateTimeOffset now)
    {
        // Compares UTC dates only. A counter from yesterday is zeroed on the first call after
        // midnight; a same-day call leaves it alone.
        var day = DateOnly.FromDateTime(now.UtcDateTime);
        if (master.Day == day)
            return;
        master.Day = day;
        master.CreatedToday = 0;
    }

    /// <summary>
    /// Start of the next UTC day. For example, at 23:59:30 UTC it is 30 seconds away.
    /// </summary>
    private static DateTimeOffset NextUtcMidnight(DateTimeOffset now)
        => new(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero);

    /// <summary>Product rules: 1-24 characters, allowed letters (any alphabet), digits, space and "-_." (no other symbols, no emoji).</summary>
    private static bool TryLabel(JsonElement value, out string? label)
    {
        label = null;
        if (value.ValueKind != JsonValueKind.String)
            return false;
        var text = value.GetString()!.Trim();
        if (text.Length is < 1 or > 24)
            return false;
        foreach (var ch in text)
            if (!(char.IsLetter(ch) || char.IsDigit(ch) || ch is ' ' or '-' or '_' or '.'))
                return false;
        label = text;
        return true;
    }

    // PATCH /game/accounts/{id} — rename an existing sub-account.
    private HttpResponseMessage RenameAccount(HttpRequestMessage request, JsonElement body, long id)
    {
        // The label property must be present, but may be JSON null, which clears the label. Any
        // other value goes through TryLabel.
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("label", out var lab))
            return Error(HttpStatusCode.BadRequest, "invalid_label", "Field 'label' is required");
        string? label = null;
        if (lab.ValueKind != JsonValueKind.Null && !TryLabel(lab, out label))
            return Error(HttpStatusCode.BadRequest, "invalid_label",
                "Label: 1-24 letters, digits, space, - _ .");
        var master = Master(me);
        lock (master.Sync)
        {
            // Only the caller's own sub-accounts are searched, so an id that belongs to another
            // e-mail gets 404.
            var a = master.Accounts.FirstOrDefault(a => a.Id == id);
            if (a is null) return Error(HttpStatusCode.NotFound, "not_found", "Game account not found");
            a.Label = label; // null resets the label
            return Ok(HttpStatusCode.OK, View(master, a));
        }
    }

    /// <summary>
    /// Fake balance. Each account gets shared 1000; sub #1 also has own 250, so total = 1000 + 250
    /// = 1250 and sub #1's effective balance is 1250. The nobalance scenario makes every figure 0;
    /// billingerr returns 503 first.
    /// </summary>
    private HttpResponseMessage Balance(HttpRequestMessage request)
    {
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        if (me.Contains("billingerr", StringComparison.Ordinal))
            return Error(HttpStatusCode.ServiceUnavailable, "billing_unavailable", "Billing unavailable");
        var empty = me.Contains("nobalance", StringComparison.Ordinal);
        var shared = empty ? 0 : 1000;
        var master = Master(me);
        lock (master.Sync)
        {
            // The lambda reads the captured shared and empty values; items are ordered by number
            // so the totals line up with the list.
            var items = master.Accounts.OrderBy(a => a.Number).Select(a =>
            {
                var own = !empty && a.Number == 1 ? 250 : 0; // sub #1 has some earnings
                return new { id = a.Id, number = a.Number, label = a.Label, own, effective = shared + own };
            }).ToArray();
            return Ok(HttpStatusCode.OK, new { currency = "coin", scale = 1,
                total = shared + items.Sum(a => a.own), shared, accounts = items });
        }
    }

    // POST /account/topup/create — the launcher only opens the payment form returned here.
    // Mock: amount limits per payment method, no real payment form.
    private HttpResponseMessage TopupCreate(HttpRequestMessage request, JsonElement body)
    {
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        if (me.Contains("topupclosed", StringComparison.Ordinal))
            return Error(HttpStatusCode.ServiceUnavailable, "topup_closed", "Top-up is closed");
        // A ban is detected either by the banned@ substring or by the master's flag, so the bansub
        // scenario alone does not block top-ups.
        if (me.Contains("banned@", StringComparison.Ordinal) || Master(me).Banned)
            return Error(HttpStatusCode.Forbidden, "banned", "Account is banned");
        // coins falls back to 0 when it is missing or not an integer, and then fails the minimum
        // check below.
        var coins = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("coins", out var c)
            && c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var v) ? v : 0;
        var method = Str(body, "method") ?? "";
        // Per-method currency and minimum coins. An unknown or missing method maps to an empty
        // currency and a 400.
        var (ccy, minCoins) = method switch
        {
            "sbp" => ("RUB", 100L),
            "card_ru" => ("RUB", 100L),
            "crypto" => ("RUB", 1000L),
            "card_eur" => ("EUR", 400L),
            _ => ("", 0L)
        };
        if (ccy == "") return Error(HttpStatusCode.BadRequest, "invalid_method", "Unknown method");
        if (coins < minCoins || coins > 100000)
            return Error(HttpStatusCode.BadRequest, "invalid_amount", "Amount out of range");
        // RUB pays 100 minor units per coin. EUR pays coins×100/90 with integer division, so 400
        // coins gives 444 cents (below 500, rejected) and 450 coins gives 500. At the top end,
        // 54000 coins gives 60000 cents and 54001 gives 60001, which is rejected.
        var pay = ccy == "EUR" ? coins * 100 / 90 : coins * 100L;
        if (ccy == "EUR" && (pay < 500 || pay > 60000))
            return Error(HttpStatusCode.BadRequest, "invalid_amount", "Amount out of range");
        // "N" format is 32 hex digits, which fits the character set TopupOrderPathRx accepts.
        var orderRef = "top-mock-" + Guid.NewGuid().ToString("N");
        _topups[orderRef] = new MockOrder { Coins = coins, Method = method, Currency = ccy,
            PayMinor = pay, CreatedAt = DateTimeOffset.UtcNow };
        var widgetUrl = "https://checkout.payhot.example/" + orderRef;
        return Ok(HttpStatusCode.OK, new { orderRef, widgetUrl, payAmountMinor = pay, payCurrency = ccy });
    }

    // GET /account/topup/orders/{id} — polling order status. Mock: pending on the first poll → succeeded (or failed for topupfail).
    private HttpResponseMessage TopupOrder(HttpRequestMessage request, string orderRef)
    {
        if (EmailFromBearer(request) is null)
            return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        if (!_topups.TryGetValue(orderRef, out var o))
            return Error(HttpStatusCode.NotFound, "not_found", "Order not found");
        // Each poll increments the counter. The first poll (Polls = 1) reports pending; every
        // later poll reports the final status.
        o.Polls++;
        var me = EmailFromBearer(request)!;
        // The final status depends on the e-mail of the poller: topupfail gives failed, anything
        // else gives succeeded with paidAt set to the current time.
        var status = o.Polls < 2 ? "pending" : me.Contains("topupfail", StringComparison.Ordinal) ? "failed" : "succeeded";
        return Ok(HttpStatusCode.OK, new { orderRef, status, o.Coins, o.Method, o.Currency, o.PayMinor,
            createdAt = o.CreatedAt, paidAt = status == "succeeded" ? DateTimeOffset.UtcNow : (DateTimeOffset?)null });
    }

    private sealed class MockOrder
    {
        public long Coins, PayMinor;
        public string Method = "", Currency = "RUB";
        public int Polls;
        public DateTimeOffset CreatedAt;
    }

    /// <summary>
    /// Accepts a multipart bug report. Scenario checks run before the body is read. Parts are read
    /// in order, and the first invalid part ends the request with 400.
    /// </summary>
    private async Task<HttpResponseMessage> BugSubmitAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        // Mock triggers: bugerr → 503, buglimit → 429 bug_limit.
        if (me.Contains("bugerr", StringComparison.Ordinal))
            return Error(HttpStatusCode.ServiceUnavailable, "bug_unavailable", "Bug reports are not accepted now");
        if (me.Contains("buglimit", StringComparison.Ordinal))
            return Error(HttpStatusCode.TooManyRequests, "bug_limit", "Too many reports", retryAfter: 1800);
        // SendAsync left multipart content unread, so the parts are read here.
        if (request.Content is not MultipartFormDataContent parts)
            return Error(HttpStatusCode.BadRequest, "bad_request", "multipart expected");
        JsonElement meta = default;
        int shots = 0, logs = 0;
        long bytes = 0;
        foreach (var part in parts)
        {
            // The part name may be quoted in Content-Disposition, hence the Trim of quote
            // characters.
            var name = part.Headers.ContentDisposition?.Name?.Trim('"');
            var data = await part.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // If no meta part arrives, meta stays an undefined element, Str returns null for every
            // field, and the title check below fails.
            if (name == "meta") meta = JsonSerializer.Deserialize<JsonElement>(data, Json);
            else if (name == "shot")
            {
                shots++; bytes += data.Length;
                // Each screenshot must start with the JPEG start-of-image marker FF D8. Its size
                // is counted before the check.
                if (data.Length < 3 || data[0] != 0xFF || data[1] != 0xD8)
                    return Error(HttpStatusCode.BadRequest, "bug_file_invalid", "Not a JPEG");
            }
            else if (name == "log") { logs++; bytes += data.Length; }
            else return Error(HttpStatusCode.BadRequest, "bug_file_invalid", "Unknown part");
        }
        var title = Str(meta, "title") ?? string.Empty;
        if (title.Trim().Length < 3)
            return Error(HttpStatusCode.BadRequest, "bug_title_invalid", "Title");
        // At most 5 screenshots and 16 MiB of screenshots plus logs; the meta part is not counted.
        if (shots > 5 || bytes > 16 * 1024 * 1024)
            return Error(HttpStatusCode.RequestEntityTooLarge, "bug_too_large", "Too large");
        var list = _bugs.GetOrAdd(me, _ => []);
        MockBug bug;
        lock (list)
        {
            // The number is drawn inside the list lock, so reports in one list are added in number
            // order.
            bug = new MockBug(Interlocked.Increment(ref _bugNo), DateTimeOffset.UtcNow,
                Str(meta, "category") ?? "other", title.Trim(), Str(meta, "description") ?? string.Empty,
                Str(meta, "steps"), shots, logs, bytes);
            list.Add(bug);
        }
        // gameAccountId is logged as raw JSON text, or "-" if absent.
        Log.Info($"[mock-api] bug #{bug.No}: {bug.Category}, {shots} shots, {logs} logs, {bytes / 1024} KB, game account " +
            (meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("gameAccountId", out var g) ? g.ToString() : "-"));
        return Ok(HttpStatusCode.Created, new { ticketNo = bug.No, status = "new", createdAt = bug.CreatedAt });
    }

    // GET /bugs — mock staff replies after 8 s, fix note after 20 s. Newest reports first.
    private HttpResponseMessage BugList(HttpRequestMessage request)
    {
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        if (me.Contains("bugerr", StringComparison.Ordinal))
            return Error(HttpStatusCode.ServiceUnavailable, "bug_unavailable", "Bug reports are not available");
        var now = DateTimeOffset.UtcNow;
        var list = _bugs.GetOrAdd(me, _ => []);
        lock (list)
        {
            var items = list.OrderByDescending(b => b.No).Select(b =>
            {
                var age = (now - b.CreatedAt).TotalSeconds;
                var st = age > 20 ? "fixed" : age > 8 ? "in_progress" : "new";
                var replyAt = age > 20 ? b.CreatedAt.AddSeconds(20) : age > 8 ? b.CreatedAt.AddSeconds(8) : (DateTimeOffset?)null;
                var note = age > 20 ? "Спасибо! Исправили, выйдет в ближайшем обновлении. / 谢谢！已修复。 / 감사합니다! 수정했습니다." : null;
                var updatedAt = note is null ? (DateTimeOffset?)null : b.CreatedAt.AddSeconds(20);
                var hasNew = replyAt is { } r && (b.SeenAt is not { } s || s < r);
                return new
                {
                    b.No, b.CreatedAt, b.Category, b.Title, b.Description, b.Steps,
                    status = st, staffNote = note, updatedAt, now,
                    hasNewReply = hasNew, attachmentsCount = b.Shots, logsCount = b.Logs
                };
            }).ToList();
            // unseenCount counts the reports flagged hasNewReply in this listing.
            return Ok(HttpStatusCode.OK, new { items, unseenCount = items.Count(i => i.hasNewReply) });
        }
    }

    /// <summary>
    /// Marks one of the caller's reports as seen now and answers 204. A number from another
    /// e-mail's list gives 404.
    /// </summary>
    private HttpResponseMessage BugSeen(HttpRequestMessage request, int no)
    {
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        var list = _bugs.GetOrAdd(me, _ => []);
        lock (list)
        {
            var bug = list.FirstOrDefault(b => b.No == no);
            if (bug is null) return Error(HttpStatusCode.NotFound, "bug_not_found", "Not found");
            bug.SeenAt = DateTimeOffset.UtcNow;
        }
        return new(HttpStatusCode.NoContent);
    }

    /// <summary>
    /// Routes a request. The order matters: parametric and multipart paths are tested before the
    /// switch, because the switch only matches exact path strings.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Trailing slashes are removed so "/x/" and "/x" route alike.
        var path = request.RequestUri!.AbsolutePath.TrimEnd('/');
        // Multipart bodies are left unread for BugSubmitAsync; requests with no content get an
        // undefined element, which Str treats as having no fields.
        JsonElement body = request.Content is null or MultipartContent
            ? default
            : await request.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
        // The e-mail from the body is trimmed and lowercased before it is used as a key for codes
        // and sessions.
        var email = Str(body, "email")?.Trim().ToLowerInvariant();
        // slow@ gets a long delay to exercise pending requests in the UI.
        await Task.Delay((email ?? EmailFromBearer(request) ?? string.Empty).StartsWith("slow@", StringComparison.Ordinal) ? 3000 : Random.Shared.Next(250, 650), ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;

        // PATCH game/accounts/{id} — rename. Before the main switch: path has parametric id
        if (HttpMethod.Patch.Equals(request.Method))
        {
            // The id group is digits only, so long.Parse succeeds unless the value exceeds the
            // range of long.
            var patch = AccountPathRx().Match(path);
            if (patch.Success)
                return RenameAccount(request, body, long.Parse(patch.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        // POST /bugs/{no}/seen — parametric path, before the main switch (like topup orders)
        if (HttpMethod.Post.Equals(request.Method))
        {
            // Seen markers for bug reports and support tickets use separate patterns, so a number
            // never reaches the wrong handler.
            var seen = BugSeenPathRx().Match(path);
            if (seen.Success)
                return BugSeen(request, int.Parse(seen.Groups[1].Value, CultureInfo.InvariantCulture));
        }
        // Bug reports POST /bugs is handled outside the main switch (different body type: multipart)
        if (HttpMethod.Post.Equals(request.Method) && path == "/api/v1/bugs")
            return await BugSubmitAsync(request, ct).ConfigureAwait(false);
        // GET /bugs lists reports; the POST to the same path is handled just above.
        if (HttpMethod.Get.Equals(request.Method) && path == "/api/v1/bugs")
            return BugList(request);

        // POST /support/tickets/{no}/seen — same: parametric path
        if (HttpMethod.Post.Equals(request.Method))
        {
            var seen = SupportSeenPathRx().Match(path);
            if (seen.Success)
                return SupportSeen(request, long.Parse(seen.Groups[1].Value, CultureInfo.InvariantCulture));
        }
        // top-up create
        if (HttpMethod.Post.Equals(request.Method) && path == "/api/v1/account/topup/create")
            return TopupCreate(request, body);
        // top-up polling — parametric path, before the main switch: /api/v1/account/topup/orders/{id}
        if (HttpMethod.Get.Equals(request.Method))
        {
            // Only GET requests can match the order-polling pattern; the captured ref is looked up
            // exactly as written.
            var ord = TopupOrderPathRx().Match(path);
            if (ord.Success)
                return TopupOrder(request, ord.Groups[1].Value);
        }
        // Exact-match dispatch on the method name and trimmed path; anything unmatched falls to
        // the 404 default.
        switch (request.Method.Method, path)
        {
            case ("POST", "/api/v1/auth/email/start"):
            {
                // The address must pass EmailRx before a code is issued.
                if (email is null || !EmailRx().IsMatch(email))
                    return Error(HttpStatusCode.BadRequest, "invalid_email", "Invalid e-mail");
                // Resend throttle. For example, a second start 15 s after the first gives wait =
                // 60 − 15 = 45, returned in both the message and retryAfter.
                if (_codes.TryGetValue(email, out var pending) && (now - pending.SentAt).TotalSeconds < ResendSec)
                {
                    var wait = ResendSec - (int)(now - pending.SentAt).TotalSeconds;
                    return Error(HttpStatusCode.TooManyRequests, "rate_limited", $"Retry in {wait} s",
                        retryAfter: wait);
                }
                // A new code replaces any older one, which also restores the full attempt count.
                _codes[email] = new PendingCode { SentAt = now, ExpiresAt = now.AddSeconds(CodeTtlSec) };
                Log.Info($"[mock-api] code for {Mask.Email(email)} is {MockCode}");
                return Ok(HttpStatusCode.Accepted, new { sent = true, codeLength = 6, ttlSec = CodeTtlSec, resendSec = ResendSec });
            }
            case ("POST", "/api/v1/auth/email/verify"):
            {
                if (email is null || !EmailRx().IsMatch(email))
                    return Error(HttpStatusCode.BadRequest, "invalid_email", "Invalid e-mail");
                // A missing and an expired code both answer 410, so the client must call start
                // again.
                if (!_codes.TryGetValue(email, out var pending) || pending.ExpiresAt < now)
                    return Error(HttpStatusCode.Gone, "code_expired", "Code expired");
                if (pending.AttemptsLeft <= 0)
                    return Error(HttpStatusCode.TooManyRequests, "too_many_attempts", "Too many attempts");
                // The first four wrong codes return 400 with attemptsLeft 4, 3, 2, 1. The fifth
                // drops the entry and returns 429, so later tries get 410.
                if (Str(body, "code") != MockCode)
                {
                    pending.AttemptsLeft--;
                    if (pending.AttemptsLeft <= 0)
                    {
                        _codes.TryRemove(email, out _);
                        return Error(HttpStatusCode.TooManyRequests, "too_many_attempts", "Too many attempts");
                    }
                    return Error(HttpStatusCode.BadRequest, "invalid_code", "Invalid code", attemptsLeft: pending.AttemptsLeft);
                }
                // Removing the code on success stops it from being reused; createdNow is always
                // true on this path.
                _codes.TryRemove(email, out _);
                return Ok(HttpStatusCode.OK, NewSession(email, true));
            }
            case ("POST", "/api/v1/auth/refresh"):
                // Any unexpired mockrt token yields a new session with createdNow false. No issued
                // tokens are recorded, so logout just answers 204 and tokens stay decodable until
                // they expire.
                return DecodeToken(Str(body, "refreshToken"), "mockrt") is { } rtEmail
                    ? Ok(HttpStatusCode.OK, NewSession(rtEmail, false))
                    : Error(HttpStatusCode.Unauthorized, "invalid_refresh", "Session expired");
            case ("POST", "/api/v1/auth/logout"):
                return new(HttpStatusCode.NoContent);
            case ("GET", "/api/v1/me"):
            {
                var me = EmailFromBearer(request);
                if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
                // Counting sub-accounts creates the master state if this e-mail has none yet.
                var master = Master(me);
                int count;
                lock (master.Sync) { count = master.Accounts.Count; }
                return Ok(HttpStatusCode.OK, new { accountId = AccountId(me), email = me, createdAt = "2026-10-20T12:00:00Z",
                    gameAccounts = count });
            }
            case ("GET", "/api/v1/game/accounts"):
            {
                var me = EmailFromBearer(request);
                if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
                var master = Master(me);
                /* Roll the day over before rendering: after midnight the counter is already 0 even without creation. */
                lock (master.Sync) { RollDay(master, now); return Ok(HttpStatusCode.OK, new { accounts = master.Accounts.OrderBy(a => a.Number).Select(a => View(master, a)).ToArray(), createdToday = master.CreatedToday, createLimitPerDay = CreateLimitPerDay }); }
            }
            case ("POST", "/api/v1/game/accounts"):
            {
                var me = EmailFromBearer(request);
                if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
                var master = Master(me);
                // The ban is checked before the offline scenario, so a banned offline@ address
                // gets 403.
                if (master.Banned)
                    return Error(HttpStatusCode.Forbidden, "banned", "Account is banned");
                if (me.StartsWith("offline@", StringComparison.Ordinal))
                    return Error(HttpStatusCode.ServiceUnavailable, "game_unavailable", "Game server unavailable");
                string? label = null;
                // Label is optional when creating, unlike rename: a missing or null label creates
                // an unnamed account.
                if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("label", out var lab)
                    && lab.ValueKind != JsonValueKind.Null && !TryLabel(lab, out label))
                    return Error(HttpStatusCode.BadRequest, "invalid_label", "Label: 1-24 letters, digits, space, - _ .");
                lock (master.Sync)
                {
                    RollDay(master, now);
                    if (master.CreatedToday >= CreateLimitPerDay)
                    {
                        // Retry-after is the seconds until the next UTC midnight, rounded up so
                        // the client never retries early.
                        var retry = (int)Math.Ceiling((NextUtcMidnight(now) - now).TotalSeconds);
                        return Error(HttpStatusCode.TooManyRequests, "subaccount_limit",
                            $"Daily limit of {CreateLimitPerDay} reached", retryAfter: retry);
                    }
                    // The next number is one above the highest, so a master seeded with 1 and 2
                    // gets 3 next.
                    var number = master.Accounts.Max(a => a.Number) + 1;
                    var acc = new SubAccount
                    {
                        Id = AccountId(me) * 100 + number, Number = number,
                        Label = label, CreatedAt = now
                    };
                    master.Accounts.Add(acc);
                    master.CreatedToday++;
                    Log.Info($"[mock-api] subaccount #{number} created for {Mask.Email(me)}");
                    return Ok(HttpStatusCode.Created, View(master, acc));
                }
            }
            case ("POST", "/api/v1/game/ticket"):
            {
                var me = EmailFromBearer(request);
                if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
                var master = Master(me);
                if (master.Banned)
                    return Error(HttpStatusCode.Forbidden, "banned", "Account is banned");
                if (me.StartsWith("offline@", StringComparison.Ordinal))
                    return Error(HttpStatusCode.ServiceUnavailable, "game_unavailable", "Game server unavailable");
                // gameAccountId is used only when it is a JSON number. Otherwise the
                // lowest-numbered sub-account is chosen.
                long? id = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("gameAccountId", out var g)
                    && g.ValueKind == JsonValueKind.Number ? g.GetInt64() : null;
                lock (master.Sync)
                {
                    var acc = id is { } i ? master.Accounts.FirstOrDefault(a => a.Id == i)
                        : master.Accounts.OrderBy(a => a.Number).First(); // gameAccountId not specified — sub #1
                    if (acc is null)
                        return Error(HttpStatusCode.NotFound, "not_found", "Game account not found");
                    // Only the sub-account's own ban is checked here; a master ban was already
                    // rejected above.
                    if (acc.Banned)
                        return Error(HttpStatusCode.Forbidden, "banned", "Game account is banned");
                    // Issuing a ticket counts as playing, so View shows lastPlayedAt from now on.
                    acc.LastPlayedAt = now;
                    var lang = Str(body, "lang");
                    Log.Info($"[mock-api] ticket for {Mask.Email(me)} #{acc.Number}, game language {lang ?? "-"}");
                    // The ticket is 20 random characters with a 300-second ttl; gameLogin comes
                    // from the master e-mail and sub-account number.
                    return Ok(HttpStatusCode.OK, new { gameAccountId = acc.Id,
                        gameLogin = GameLoginFor(me, acc.Number), ticket = NewTicket(), ttlSec = 300 });
                }
            }
            case ("GET", "/api/v1/support/tickets"):
                return SupportTickets(request);
            case ("GET", "/api/v1/account/balance"):
                return Balance(request);
            case ("GET", "/api/v1/launcher/status"):
                // Status reads the static WorldState on each call, so a change takes effect on the
                // next request.
                return Ok(HttpStatusCode.OK, Status());
            case ("GET", "/api/v1/launcher/routes"):
                // R2O_MOCK_ROUTE_HOST, when set, replaces the relay's outside host and the server address.
                return Ok(HttpStatusCode.OK, new
                {
                    routes = new object[]
                    {
                        new { id = "direct", direct = true, name = new { ru = "Прямое подключение", zh = "直接连接", ko = "직접 연결" }, region = "", host = "127.0.0.1", channelPort = 11004, fieldPort = 11005, probePort = 0, extraMs = 0 },
                        new { id = "msk", direct = false, name = new { ru = "Москва", zh = "莫斯科", ko = "모스크바" }, region = "ru", host = "127.0.0.1", channelPort = 21004, fieldPort = 21005, probePort = 9, extraMs = 45 },
                        new { id = "hk", direct = false, name = new { ru = "Гонконг", zh = "香港", ko = "홍콩" }, region = "cn", host = Environment.GetEnvironmentVariable("R2O_MOCK_ROUTE_HOST") ?? "198.51.100.7", channelPort = 11004, fieldPort = 11005, probePort = 11003, extraMs = 160 }
                    },
                    serverIps = new[] { Environment.GetEnvironmentVariable("R2O_MOCK_ROUTE_HOST") ?? "192.0.2.10" },
                    channelPort = 11004,
                    fieldPort = 11005,
                    autoMarginMs = 15,
                    @default = "auto"
                });
            // updatedAt is formatted from the UTC time taken after the latency delay.
            case ("GET", "/api/v1/launcher/servers"):
                return Ok(HttpStatusCode.OK, new { servers = Servers(), maintenance = Maintenance(), updatedAt = now.ToString("yyyy-MM-ddTHH:mm:ssZ") });
            default:
                return Error(HttpStatusCode.NotFound, "not_found", $"No mock for {request.Method} {path}");
        }
    }

    /// <summary>
    /// Single demo server. WorldState restarting is reported as offline in status; traffic always
    /// carries the raw state.
    /// </summary>
    private static object[] Servers() => new object[]
    {
        new
        {
            id = 1189,
            name = new { ru = "Исток", zh = "起源", ko = "기원" },
            // restarting is shown as offline
            status = WorldState == "restarting" ? "offline" : WorldState,
            traffic = WorldState,
            rate = "low"
        }
    };

    // Maintenance — active only in the "maintenance" world state.
    private static object Maintenance() => WorldState == "maintenance"
        ? new { active = true, title = new { ru = "Плановые работы", zh = "计划维护", ko = "정기 점검" } }
        : new { active = false, title = new { ru = "", zh = "", ko = "" } };

    /// <summary>
    /// Launcher home payload. launcher.version comes from an environment variable and is left out
    /// when that variable is unset, because Json drops nulls. min defaults to launcherVersion.
    /// </summary>
    private static object Status() => new
    {
        online = Servers(),
        maintenance = Maintenance(),
        news = new[]
        {
            new
            {
                id = 3,
                date = "2026-10-22",
                title = new { ru = "Открыт приём заявок на ЗБТ", zh = "封闭测试报名开启", ko = "비공개 테스트 신청 접수 시작" },
                text = new { ru = "Войдите в лаунчер по e-mail — аккаунт создаётся автоматически. Первые волны приглашений уже в пути.", zh = "使用邮箱登录启动器即可自动创建账号，首批测试邀请即将发出。", ko = "이메일로 런처에 로그인하면 계정이 자동으로 만들어집니다. 첫 초대장이 곧 발송됩니다." },
                url = (string?)"https://jalsaren.com/ru/start/",
                img = (string?)"https://dl.jalsaren.com/news/demo-2.webp",
                type = "event",
                pin = true
            },
            new
            {
                id = 2,
                date = "2026-10-20",
                title = new { ru = "Классическая версия 17.03", zh = "经典 17.03 版本", ko = "클래식 17.03 버전" },
                text = new { ru = "Сервер собран на клиенте 17.03 — с привычным балансом, локациями и осадами.", zh = "服务器基于 17.03 客户端打造，保留熟悉的平衡、地图与攻城玩法。", ko = "17.03 클라이언트를 기반으로 익숙한 밸런스, 지역, 공성전을 그대로 즐길 수 있습니다." },
                url = (string?)null,
                img = (string?)"https://dl.jalsaren.com/news/demo-1.webp",
                type = "patch",
                pin = false
            },
            new
            {
                id = 1,
                date = "2026-10-18",
                title = new { ru = "Один мир для России, Китая и Кореи", zh = "中俄韩同服", ko = "러시아, 중국, 한국이 하나의 서버에서" },
                text = new { ru = "Интерфейс лаунчера и игры — на русском, китайском и корейском. Выберите язык в правом верхнем углу.", zh = "启动器与游戏界面支持俄语、中文和韩语，可在右上角切换语言。", ko = "런처와 게임 인터페이스는 러시아어, 중국어, 한국어를 지원합니다. 오른쪽 위에서 언어를 선택하세요." },
                url = (string?)null,
                img = (string?)null,
                type = "news",
                pin = false
            }
        },
        launcherVersion = "0.1.0",
        launcher = new
        {
            version = Environment.GetEnvironmentVariable("R2O_MOCK_LAUNCHER_VERSION"),
            min = Environment.GetEnvironmentVariable("R2O_MOCK_LAUNCHER_MIN") ?? "0.1.0",
            notes = Array.Empty<object>()
        }
    };

    /// <summary>
    /// Serializes any payload with the shared options, so null members never appear in success
    /// bodies either.
    /// </summary>
    private static HttpResponseMessage Ok(HttpStatusCode status, object payload) =>
        new(status) { Content = JsonContent.Create(payload, options: Json) };

    /// <summary>
    /// Error body with a machine code and a message. retryAfter and attemptsLeft are written only
    /// when passed.
    /// </summary>
    private static HttpResponseMessage Error(HttpStatusCode status, string code, string message,
        int? retryAfter = null, int? attemptsLeft = null) =>
        new(status)
        {
            Content = JsonContent.Create(new { code, message, retryAfter, attemptsLeft }, options: Json)
        };

    // Tokens are fake but not trivially guessable: kind.base64url(email).exp.nonce.
    // The mock reads the email only from these tokens, never from a token of the real API.
    private static string EncodeToken(string kind, string email, DateTimeOffset expires) =>
        string.Join('.', kind, B64(Encoding.UTF8.GetBytes(email)), expires.ToUnixTimeSeconds().ToString(), B64(RandomNumberGenerator.GetBytes(12)));

    /// <summary>
    /// Returns the e-mail only if the token has exactly four dot-separated parts, the expected
    /// kind, a numeric expiry that has not passed, and a valid base64url e-mail segment. Any other
    /// input, including null, returns null.
    /// </summary>
    private static string? DecodeToken(string? token, string kind)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 4 } || parts[0] != kind || !long.TryParse(parts[2], out var exp))
            return null;
        if (DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow)
            return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(Unb64(parts[1]))); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Only the exact scheme string "Bearer" with a mockat token identifies a caller; every other
    /// header yields null, which handlers turn into 401.
    /// </summary>
    private static string? EmailFromBearer(HttpRequestMessage request)
    {
        var auth = request.Headers.Authorization;
        return auth is { Scheme: "Bearer" } ? DecodeToken(auth.Parameter, "mockat") : null;
    }

    /// <summary>
    /// Base64url without padding, so the token's dots and the URL stay unambiguous.
    /// </summary>
    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Unb64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of 4. For example, length 6 gets (4 − 2) % 4 = 2 '=' to
        // reach 8; length 8 gets (4 − 0) % 4 = 0.
        return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
    }

    /// <summary>
    /// Reads a string property. It returns null for non-object bodies, missing properties and
    /// non-string values alike.
    /// </summary>
    private static string? Str(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // GET /support/tickets — four demo tickets per account; timestamps are relative to the request time.
    private HttpResponseMessage SupportTickets(HttpRequestMessage request)
    {
        // Four fixed demo tickets. Creation and answer times are now minus fixed offsets, so they
        // age along with the request time.
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        if (me.Contains("supporterr", StringComparison.Ordinal))
            return Error(HttpStatusCode.ServiceUnavailable, "game_unavailable", "Game server unavailable");
        // Language comes from the first Accept-Language value through GameLanguage.Normalize, with
        // ru as the fallback. L picks the zh or ko text, otherwise ru.
        var lang = GameLanguage.Normalize(request.Headers.AcceptLanguage.FirstOrDefault()?.Value) ?? "ru";
        string L(string ru, string zh, string ko) => lang switch { "zh" => zh, "ko" => ko, _ => ru };
        var master = Master(me);
        var items = new List<object>();
        var unseen = 0;
        // The nosupport scenario returns an empty list with unseenCount 0.
        if (!me.Contains("nosupport", StringComparison.Ordinal))
        {
            var now = DateTimeOffset.UtcNow;
            lock (master.Sync)
            {
                var a1 = master.Accounts.OrderBy(a => a.Number).First();
                // The first ticket is shown under sub-account 2, falling back to sub-account 1 if
                // there is no second account.
                var a2 = master.Accounts.OrderBy(a => a.Number).Skip(1).FirstOrDefault() ?? a1;
                // Tuple fields in order: number, sub-account, sender nickname, kind, status, age,
                // body, answer text or null, answer age.
                foreach (var t in new[]
                {
                    (2774L, a2, "ArcherTwo", "bug", "waiting", TimeSpan.FromHours(2),
                        L("Персонаж застрял в стене у входа в Мёртвый лес после телепорта. Координаты не успел посмотреть — помогите, пожалуйста.",
                          "传送后角色卡在了死亡森林入口的墙里，没来得及看坐标，请帮忙处理。",
                          "텔레포트 후 캐릭터가 죽음의 숲 입구 벽에 끼었습니다. 좌표는 확인하지 못했어요. 도와주세요."),
                        (string?)null, TimeSpan.Zero),
                    (2771L, a1, "GiftDev", "question", "answered", TimeSpan.FromHours(20),
                        L("Подскажите, как получить предмет из «Хранилища подарков»? Окно открывается, но кнопка «Получить» неактивна.",
                          "请问如何领取礼物仓库里的物品？窗口能打开，但“领取”按钮是灰色的。",
                          "선물 보관함에서 아이템을 받으려면 어떻게 해야 하나요? 창은 열리는데 “받기” 버튼이 비활성화되어 있어요."),
                        L("Здравствуйте! Кнопка «Получить» становится активной, когда в инвентаре есть свободное место. Освободите хотя бы одну ячейку и попробуйте ещё раз. Если не поможет — напишите нам снова.",
                          "您好！背包有空格时“领取”按钮才可用。请先腾出至少一个格子再试一次；如果仍不行，请再次联系我们。",
                          "안녕하세요! 인벤토리에 빈 칸이 있어야 “받기” 버튼이 활성화됩니다. 칸을 하나 이상 비운 뒤 다시 시도해 주세요. 그래도 안 되면 다시 문의해 주세요."),
                        TimeSpan.FromMinutes(25)),
                    (2766L, a1, "GiftDev", "report", "closed", TimeSpan.FromDays(3),
                        L("Игрок BotX в подземелье стоит на месте и автоматически бьёт монстров — похоже на бота.",
                          "玩家 BotX 在地下城里站着不动，一直自动打怪，疑似外挂。",
                          "던전에서 BotX 플레이어가 가만히 서서 자동으로 몬스터를 사냥하고 있습니다. 봇으로 의심됩니다."),
                        L("Спасибо за сообщение! Мы проверили игрока и приняли меры. Благодарим, что помогаете сделать игру честнее.",
                          "感谢您的举报！我们已核实并处理。谢谢您帮助维护公平的游戏环境。",
                          "신고해 주셔서 감사합니다! 확인 후 조치를 취했습니다. 공정한 게임 환경을 만드는 데 도움을 주셔서 감사합니다."),
                        TimeSpan.FromDays(2.8)),
                    (2760L, a1, "GiftDev", "question", "closed", TimeSpan.FromDays(6),
                        L("Вопрос по гильдиям: как создать гильдию?",
                          "请问怎样创建公会？",
                          "길드는 어떻게 만드나요?"),
                        (string?)null, TimeSpan.Zero)
                })
                {
                    var hasAnswer = t.Item8 is not null;
                    // Only a ticket with an answer and status answered can be unseen, so just 2771
                    // counts here: unseenCount is 1 until SupportSeen records it, then 0.
                    var unseenHere = hasAnswer && t.Item5 == "answered" && !master.SeenTickets.Contains(t.Item1);
                    if (unseenHere) unseen++;
                    items.Add(new
                    {
                        no = t.Item1,
                        createdAt = now - t.Item6,
                        account = new { id = t.Item2.Id, number = t.Item2.Number, label = t.Item2.Label },
                        senderNickname = t.Item3,
                        kind = t.Item4,
                        kindLabel = t.Item4 == "bug" ? L("Ошибка в игре", "报告错误", "버그 신고")
                                   : t.Item4 == "report" ? L("Жалоба на игрока", "举报玩家", "플레이어 신고")
                                   : L("Вопрос", "咨询问题", "문의"),
                        status = t.Item5,
                        statusLabel = t.Item5 == "waiting" ? L("Ожидает ответа", "等待回复", "답변 대기")
                                   : t.Item5 == "answered" ? L("Есть ответ", "已有回复", "답변 완료")
                                   : L("Закрыто", "已关闭", "종료"),
                        body = t.Item7,
                        answer = hasAnswer ? new { text = t.Item8!, at = now - t.Item9 } : null,
                        hasNewAnswer = unseenHere,
                    });
                }
            }
        }
        return Ok(HttpStatusCode.OK, new { items, unseenCount = unseen });
    }

    // POST /support/tickets/{no}/seen — marks a demo ticket as read for this account.
    private HttpResponseMessage SupportSeen(HttpRequestMessage request, long no)
    {
        var me = EmailFromBearer(request);
        if (me is null) return Error(HttpStatusCode.Unauthorized, "unauthorized", "Unauthorized");
        // Only the four demo numbers can be marked, and none can for nosupport addresses; repeated
        // calls are harmless because SeenTickets is a set.
        if (no is not (2774L or 2771L or 2766L or 2760L) || me.Contains("nosupport", StringComparison.Ordinal))
            return Error(HttpStatusCode.NotFound, "ticket_not_found", "Ticket not found"); // endpoint requires existing ticket
        var master = Master(me);
        lock (master.Sync) { master.SeenTickets.Add(no); }
        return new(HttpStatusCode.NoContent);
    }

    /// <summary>
    /// RandomNumberGenerator.GetString picks each of the 20 characters uniformly from the 62
    /// letters and digits.
    /// </summary>
    private static string NewTicket() => RandomNumberGenerator.GetString(
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 20);

    /// <summary>
    /// Local part of 1–64 characters without '@' or whitespace, then a domain with at least one dot
    /// and a final label of at least two characters.
    /// </summary>
    [GeneratedRegex("^[^@\\s]{1,64}@[^@\\s]+\\.[^@\\s]{2,}$")]
    private static partial Regex EmailRx();

    /// <summary>
    /// The id is digits only, so the path cannot capture a sign or a non-numeric id.
    /// </summary>
    [GeneratedRegex(@"^/api/v1/game/accounts/(\d+)$")]
    private static partial Regex AccountPathRx();
    [GeneratedRegex(@"^/api/v1/support/tickets/(\d+)/seen$")]
    private static partial Regex SupportSeenPathRx();
    [GeneratedRegex(@"^/api/v1/bugs/(\d+)/seen$")]
    private static partial Regex BugSeenPathRx();
    /// <summary>
    /// Accepts letters, digits and hyphens, which covers refs made from the fixed prefix plus 32
    /// hex digits.
    /// </summary>
    [GeneratedRegex(@"^/api/v1/account/topup/orders/([A-Za-z0-9\-]+)$")]
    private static partial Regex TopupOrderPathRx();

}
