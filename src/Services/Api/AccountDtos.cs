using System.Collections.Generic;

namespace JalsaRen.Launcher.Services.Api;

// /api/v1/me
public sealed class AccountDto
{
    public string Email { get; set; } = string.Empty;
    public long Id { get; set; }
    public bool CreatedNow { get; set; }
    public System.DateTimeOffset? CreatedAt { get; set; }
    /// <summary>
    /// Null when the response omits the field.
    /// </summary>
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
    public List<GameAccountDto> Items { get; set; } = new();
    public int CreatedToday { get; set; }
    /// <summary>
    /// Defaults to 10 when the response omits it, so CreatedToday always has a limit to compare
    /// against.
    /// </summary>
    public int CreateLimitPerDay { get; set; } = 10;
}
