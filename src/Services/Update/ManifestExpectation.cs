using System.Net.Http;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>A version constraint: at least <paramref name="AtLeast"/>, and strictly newer than <paramref name="NewerThan"/>.</summary>
public sealed record ManifestExpectation(string? AtLeast = null, string? NewerThan = null)
{
    /// <summary>True when <paramref name="version"/> meets both constraints.</summary>
    public bool IsMet(string version) =>
        (string.IsNullOrWhiteSpace(AtLeast) || !ClientVersionWatch.IsNewer(AtLeast, version)) &&
        (string.IsNullOrWhiteSpace(NewerThan) || ClientVersionWatch.IsNewer(version, NewerThan));

    /// <summary>True when no constraint is set.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(AtLeast) && string.IsNullOrWhiteSpace(NewerThan);

    /// <summary>
    /// Lists only the constraints that are set, because OfType drops the nulls. Both set gives
    /// "&gt;= 1.2, &gt; 1.1", and neither gives an empty string.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", new[]
        {
            string.IsNullOrEmpty(AtLeast) ? null : $">= {AtLeast}",
            string.IsNullOrEmpty(NewerThan) ? null : $"> {NewerThan}",
        }.OfType<string>());
}
