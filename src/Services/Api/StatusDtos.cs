using System.Text.Json.Serialization;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Services.Api;

// /api/v1/launcher/status
public sealed class LauncherStatusDto
{
    /// <summary>
    /// The server list arrives under the JSON key "online", not "servers".
    /// </summary>
    [JsonPropertyName("online")]
    public List<ServerDto> Servers { get; set; } = new();
    /// <summary>
    /// Starts as a new block, so a body without "maintenance" reads as not active.
    /// </summary>
    public MaintenanceDto Maintenance { get; set; } = new();
    public List<NewsItemDto> News { get; set; } = new();
    /// <summary>The top-level minimum, read when the launcher block has none.</summary>
    [JsonPropertyName("launcherVersion")]
    public string? MinLauncherVersion { get; set; }
    /// <summary>
    /// Null when the status has no launcher block; the top-level minimum is read then.
    /// </summary>
    public LauncherInfoDto? Launcher { get; set; }
    public ClientInfoDto? Client { get; set; }
}

public sealed class LauncherInfoDto
{
    /// <summary>The latest launcher version; null when none is announced.</summary>
    public string? Version { get; set; }
    /// <summary>
    /// Read from the JSON key "min".
    /// </summary>
    [JsonPropertyName("min")]
    public string? MinVersion { get; set; }
    public List<UpdateMirror>? Mirrors { get; set; }
}

public sealed class ClientInfoDto
{
    public List<UpdateMirror>? Mirrors { get; set; }
    /// <summary>The game languages offered for the next launch.</summary>
    public List<string>? Languages { get; set; }
}

public sealed class ServerDto
{
    public long Id { get; set; }
    public LocalizedText Name { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// The wire names differ: "traffic" fills Effective and "rate" fills Load.
    /// </summary>
    [JsonPropertyName("traffic")]
    public string? Effective { get; set; }
    [JsonPropertyName("rate")]
    public string? Load { get; set; }
}

public sealed class MaintenanceDto
{
    public bool Active { get; set; }
    public LocalizedText? Title { get; set; }
}

public sealed class NewsItemDto
{
    public long Id { get; set; }
    public string Date { get; set; } = string.Empty;
    public LocalizedText Title { get; set; } = new();
    public LocalizedText Text { get; set; } = new();
    public string? Url { get; set; }
    public string? Img { get; set; }
    public string? Type { get; set; }
    public bool Pin { get; set; }
}

// /api/v1/launcher/servers
public sealed class ServersStatusDto
{
    public List<ServerDto> Servers { get; set; } = new();
    public MaintenanceDto Maintenance { get; set; } = new();
    /// <summary>
    /// Read from "updatedAt"; null when the body omits it.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset? CheckedAt { get; set; }
}
