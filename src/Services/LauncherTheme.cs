using System.Text.Json.Nodes;

namespace JalsaRen.Launcher.Services;

// The launcher's four visual themes. The ids are the site's design tokens, so one
// id means the same palette in the launcher and on the site. Pure: the window and
// the UI only carry the value.
public static class LauncherTheme
{
    public const string Default = "night";
    public static readonly string[] All = { "night", "steel", "azure", "bronze" };

    // A hand-edited value can be any case; an unrecognised id comes back as null so
    // the caller falls through to the next choice.
    public static string? Normalize(string? value)
    {
        // Null is treated as empty, and trim plus lower-case makes " Steel " read as "steel".
        var id = (value ?? string.Empty).Trim().ToLowerInvariant();
        return Array.IndexOf(All, id) < 0 ? null : id;
    }

    // The user's pick (settings.json) first, then the install's config default,
    // then the default look.
    public static string Resolve(string? user, string? config) =>
        Normalize(user) ?? Normalize(config) ?? Default;

    // The window's own colour -- what shows before the page paints, which with the
    // transparency removed is the only thing ever seen of the corners -- and the
    // exit fade's target. Solid, like the site's card and modal surfaces.
    public static (byte R, byte G, byte B) WindowBackground(string? theme) =>
        (Normalize(theme) ?? Default) switch
        {
            "steel" => (0x0a, 0x0f, 0x17),
            "azure" => (0x03, 0x09, 0x18),
            "bronze" => (0x0a, 0x08, 0x06),
            _ => (0x04, 0x07, 0x0d),
        };
}
