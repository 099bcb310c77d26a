/*
 * Plain data classes that System.Text.Json fills from the launcher API's responses; ApiClient
 * reads them with web defaults, so camelCase JSON keys match these PascalCase properties without
 * attributes, and the explicit JsonPropertyName attributes are only for keys that differ from the
 * property name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalsaRen.Launcher.Services.Api;

// /api/v1/me
public sealed class AccountDto
{
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Filled either from an "id" key or through the write-only AccountId below; if one payload
    /// carried both keys, whichever the reader meets last wins.
    /// </summary>
    public long Id { get; set; }
    /// <summary>/me sends the id as accountId; the session's account sends it as id.</summary>
    [JsonPropertyName("accountId")]
    public long AccountId { set => Id = value; }
    public bool CreatedNow { get; set; }
    public System.DateTimeOffset? CreatedAt { get; set; }
    /// <summary>
    /// Maps the "gameAccounts" key to a count; nullable, so a response without the key leaves it
    /// null rather than 0.
    /// </summary>
    [JsonPropertyName("gameAccounts")]
    public int? GameAccountCount { get; set; }
}

// /api/v1/game/accounts (v0.4.0: multiple game accounts for an account)
public sealed class GameAccountDto
{
    public long Id { get; set; }
    public int Number { get; set; }
    public string? Label { get; set; }
    public System.DateTimeOffset? CreatedAt { get; set; }
    public System.DateTimeOffset? LastPlayedAt { get; set; }
    public bool Banned { get; set; }
}

public sealed class GameAccountListDto
{
    /// <summary>
    /// The JSON key is "accounts"; the list starts empty, so a response that omits it still yields
    /// an empty list rather than null.
    /// </summary>
    [JsonPropertyName("accounts")]
    public List<GameAccountDto> Items { get; set; } = new();
    public int CreatedToday { get; set; }
    /// <summary>
    /// Keeps 10 when the response omits the field; CreatedToday stays 0 in the same case.
    /// </summary>
    public int CreateLimitPerDay { get; set; } = 10;
}

// /api/v1/game/ticket
public sealed class TicketDto
{
    public long GameAccountId { get; set; }
    public string GameLogin { get; set; } = string.Empty;
    public string Ticket { get; set; } = string.Empty;
    /// <summary>
    /// Lifetime of the ticket in seconds, as the server sends it.
    /// </summary>
    public int TtlSec { get; set; }
}

// /api/v1/account/balance
public sealed class BalanceDto
{
    public string Currency { get; set; } = string.Empty;
    /// <summary>
    /// Total, Shared and each account's Own and Effective are whole numbers; Scale is carried
    /// alongside them and nothing here applies it.
    /// </summary>
    public int Scale { get; set; }
    public long Total { get; set; }
    public long Shared { get; set; }
    public List<BalanceAccountDto> Accounts { get; set; } = new();
}

public sealed class BalanceAccountDto
{
    public long Id { get; set; }
    public int Number { get; set; }
    public string? Label { get; set; }
    public long Own { get; set; }
    public long Effective { get; set; }
}

// /api/v1/account/topup/create
public sealed class TopupCreatedDto
{
    public string OrderRef { get; set; } = string.Empty;
    public string WidgetUrl { get; set; } = string.Empty;
    public long PayAmountMinor { get; set; }
    public string PayCurrency { get; set; } = string.Empty;
}

// /api/v1/account/topup/orders/{orderRef}
public sealed class TopupOrderDto
{
    public string OrderRef { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long Coins { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public long PayMinor { get; set; }
    public System.DateTimeOffset? CreatedAt { get; set; }
    public System.DateTimeOffset? PaidAt { get; set; }
}
