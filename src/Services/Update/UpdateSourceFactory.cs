using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Selects the update source: a manual override (URL or folder path) or the configured mirrors in order.
/// </summary>
public static class UpdateSourceFactory
{
    public static IUpdateSource Create(string overrideRaw, IEnumerable<UpdateMirror> mirrors, string language, HttpClient http, Action<string> warn)
    {
        // Override: URL = single source (no mirrors), everything else = folder path.
        string raw = (overrideRaw ?? "").Trim();
        if (raw.Length > 0)
        {
            if (Uri.TryCreate(raw, UriKind.Absolute, out Uri u) && u.Scheme is "https" or "http")
                return new HttpUpdateSource(http, raw.EndsWith('/') ? u : new Uri(raw + "/"));
            return new FolderUpdateSource(Environment.ExpandEnvironmentVariables(raw));
        }

        List<UpdateMirror> ordered = UpdateMirror.Prepare(mirrors, language);
        // Null when Prepare leaves no mirrors, so callers must handle a missing source.
        return ordered.Count == 0
            ? null
            : new MirrorUpdateSource(ordered.Select<UpdateMirror, IUpdateSource>(
                m => new HttpUpdateSource(http, new Uri(m.Url))).ToList(), warn);
    }
}
