/*
 * Validates a bug report and packs it into a multipart HTTP body. Check tests the meta and the
 * parts against the form limits and returns the first failing error key, or null when all pass.
 * Build emits a JSON "meta" part first, then one part per BugPart named by its Kind and carrying
 * its file name. Build does no checking of its own.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace JalsaRen.Launcher.Services.Bugs;

/// <summary>Meta of a bug report: part "meta" (application/json).</summary>
public sealed record BugMetaDto(
    string Category,
    string Title,
    string Description,
    string? Steps,
    long? GameAccountId,
    string? GameLang,
    string? LauncherVersion,
    string? ClientVersion,
    string? Os,
    string? Lang);

/// <summary>Multipart part: shot=JPEG/PNG up to 3MB | log=text/plain up to 1.5MB | system=text/plain.</summary>
public sealed record BugPart(string Kind, string FileName, byte[] Data);

/// <summary>
/// Limits of the bug form. Check returns an error key for the UI, or null when the report is valid.
/// </summary>
public static class BugUpload
{
    public const int MaxShots = 5;
    public const int MaxShotBytes = 3 * 1024 * 1024;
    public const int MaxLogBytes = 1536 * 1024;
    public const long MaxTotalBytes = 15L * 1024 * 1024;
    public const int TitleMin = 3, TitleMax = 120;
    public const int TextMin = 3, TextMax = 4000;

    public static readonly string[] Categories =
        ["game", "launcher", "site", "balance", "translation", "other"];

    /// <summary>
    /// Checks run in a fixed order and the first failure wins; e.g. an unknown category with an
    /// empty title returns only "bug_category_required".
    /// </summary>
    public static string? Check(BugMetaDto meta, IReadOnlyList<BugPart> parts)
    {
        if (Array.IndexOf(Categories, meta.Category) < 0)
            return "bug_category_required";
        // Lengths count after Trim, so a title of "  ab  " has length 2 and fails TitleMin 3.
        var t = (meta.Title ?? string.Empty).Trim().Length;
        if (t < TitleMin || t > TitleMax)
            return "bug_title_invalid";
        var d = (meta.Description ?? string.Empty).Trim().Length;
        // Steps is optional: null or blank passes, and only the upper bound of 4000 applies to it.
        if (d < TextMin || d > TextMax || (meta.Steps ?? string.Empty).Trim().Length > TextMax)
            return "bug_text_invalid";
        if (parts.Count(p => p.Kind == "shot") > MaxShots)
            return "bug_too_many_shots";
        // Per-part caps cover only the "shot" and "log" kinds; a "system" part counts only toward
        // the 15 MB total, which is summed as long.
        if (parts.Any(p => p.Kind == "shot" && p.Data.Length > MaxShotBytes)
            || parts.Any(p => p.Kind == "log" && p.Data.Length > MaxLogBytes)
            || parts.Sum(p => (long)p.Data.Length) > MaxTotalBytes)
            return "bug_too_large";
        return null;
    }

    public static MultipartFormDataContent Build(BugMetaDto meta, IReadOnlyList<BugPart> parts)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(meta, Json), Encoding.UTF8, "application/json"), "meta" },
        };
        foreach (var p in parts)
        {
            var part = new ByteArrayContent(p.Data);
            // Shots ending in ".png" (any case) are labelled image/png and every other shot
            // image/jpeg; the bytes themselves are not inspected.
            part.Headers.ContentType = p.Kind == "shot"
                ? new MediaTypeHeaderValue(p.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    ? "image/png"
                    : "image/jpeg")
                : new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
            form.Add(part, p.Kind, p.FileName);
        }

        return form;
    }

    /// <summary>
    /// Web defaults write camelCase names, so Category goes out as "category".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
