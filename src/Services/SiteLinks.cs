namespace JalsaRen.Launcher.Services;

/// <summary>The site's pages the launcher opens by key (site.open), each a path under <c>siteUrl/&lt;language&gt;/</c>.</summary>
public static class SiteLinks
{
    private static readonly Dictionary<string, string> Pages = new(StringComparer.Ordinal)
    {
        ["home"] = "",
        ["account"] = "account",
        ["topup"] = "topup",
        ["support"] = "support",
        ["news"] = "news",
    };

    /// <summary>Null for a key that is not one of the pages.</summary>
    public static string? Url(string siteUrl, string language, string? key) =>
        key is not null && Pages.TryGetValue(key, out var path)
            ? siteUrl.Trim().TrimEnd('/') + "/" + language + "/" + path
            : null;
}
