using System.Globalization;
using System.Linq;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>Watches the published manifest for a client version newer than the one known for the running session.</summary>
public sealed class ClientVersionWatch
{
    private readonly object _sync = new();
    private string? _version;
    private string? _signature;
    private string? _seen;
    private string? _newer;

    public string? Version {
        get { lock (_sync) return _version; }
    }

    public string? Newer {
        get { lock (_sync) return _newer; }
    }

    public void SetKnown(string version, string signature)
    {
        lock (_sync) {
            _version = version;
            // The current manifest's signature starts as seen, so the first poll skips downloading
            // a manifest that is already known.
            _signature = _seen = signature.Trim();
            _newer = null;
        }
    }

    public void Reset()
    {
        lock (_sync) {
            _version = null;
            _signature = null;
            _seen = null;
            _newer = null;
        }
    }

    /// <summary>Fetches the manifest signature and, when it changed, fetches and verifies the manifest. Never installs anything.</summary>
    public async Task<string?> PollAsync(IUpdateSource source, string publicKeySpkiBase64, CancellationToken ct)
    {
        // Read the state under the lock and release it before awaiting, because a lock cannot be
        // held across an await.
        string known;
        string knownSig;
        string? seen;
        lock (_sync) {
            if (_version is null) return null;
            known = _version;
            knownSig = _signature ?? "";
            seen = _seen;
        }

        var sig = System.Text.Encoding.ASCII.GetString(await source.GetBytesAsync(ClientUpdater.SignatureName, ct)).Trim();
        // An empty, known or already checked signature skips the manifest download.
        if (sig.Length == 0 || sig == knownSig || sig == seen) return Newer;

        byte[] bytes = await source.GetBytesAsync(ClientUpdater.ManifestName, ct);
        ClientManifest m;
        try { m = ClientManifest.ParseVerified(bytes, sig, publicKeySpkiBase64); }
        catch (UpdateException e) when (e.Code == "manifest_signature") {
            return Newer; // A publish still in flight; keep it unseen so the next tick retries.
        }

        lock (_sync) {
            if (_version != known) return _newer; // Relaunched meanwhile.
            _seen = sig;
            // A later manifest that is not newer leaves an earlier finding in place. Only SetKnown
            // or Reset clears it.
            if (IsNewer(m.Version, known)) _newer = m.Version;
            return _newer;
        }
    }

    /// <summary>Numeric per-component compare; an empty current version counts as older than any candidate.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (string.IsNullOrWhiteSpace(current)) return true;
        var a = candidate.Trim().Split('.');
        var b = current.Trim().Split('.');
        // At most 20 digits per component keeps decimal.Parse from overflowing. Examples: "1.10"
        // is newer than "1.9"; "1.2" against "1.2.0" is equal, because missing parts count as 0.
        if (a.All(s => s.Length > 0 && s.Length <= 20 && s.All(char.IsAsciiDigit))
            && b.All(s => s.Length > 0 && s.Length <= 20 && s.All(char.IsAsciiDigit))) {
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++) {
                var x = i < a.Length ? decimal.Parse(a[i], CultureInfo.InvariantCulture) : 0m;
                var y = i < b.Length ? decimal.Parse(b[i], CultureInfo.InvariantCulture) : 0m;
                if (x != y) return x > y;
            }
            return false;
        }
        // If any component is not purely digits, plain ordinal text order decides.
        return string.CompareOrdinal(candidate.Trim(), current.Trim()) > 0;
    }
}
