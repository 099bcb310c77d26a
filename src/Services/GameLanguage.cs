namespace JalsaRen.Launcher.Services;

/// <summary>The game client's languages and the exe of each.</summary>
public static class GameLanguage
{
    public static readonly string[] Supported = ["ru", "zh", "ko"];

    /// <summary>One of <see cref="Supported"/> for a code such as "zh-CN" or "ko-KR,ko;q=0.9"; null for anything else.</summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var code = value.Trim().ToLowerInvariant();
        var end = code.IndexOfAny(['-', '_', ',', ';']);
        if (end >= 0) code = code[..end];
        return Array.IndexOf(Supported, code) >= 0 ? code : null;
    }

    public static string ClientExe(string lang) => lang switch
    {
        "zh" => "r2client_zh.exe",
        "ko" => "r2client_ko.exe",
        _ => "r2client.exe",
    };
}
