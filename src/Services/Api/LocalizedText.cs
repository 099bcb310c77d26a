namespace JalsaRen.Launcher.Services.Api;

/// <summary>A text the server sends in each interface language, as <c>{ru, zh, ko}</c>.</summary>
public sealed class LocalizedText
{
    public string? Ru { get; set; }
    public string? Zh { get; set; }
    public string? Ko { get; set; }
}
