using System.Text.Json;

namespace JalsaRen.Launcher.Services.Api;

/// <summary>The tokens and account of the signed-in session, with the expiry of each token.</summary>
public sealed record StoredSession(
    string AccessToken, DateTimeOffset AccessExpiresAt,
    string RefreshToken, DateTimeOffset RefreshExpiresAt,
    AccountDto Account);

/// <summary>
/// Keeps the session in DataDir/session.bin and this install's device id in DataDir/device.id.
/// Neither file goes into a support report.
/// </summary>
public sealed class SessionStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _sync = new();

    private static string SessionFile => Path.Combine(AppPaths.DataDir, "session.bin");
    private static string DeviceFile => Path.Combine(AppPaths.DataDir, "device.id");

    /// <summary>The stored session; null when there is none or it can't be read.</summary>
    public StoredSession? Load()
    {
        lock (_sync)
        {
            if (!File.Exists(SessionFile)) return null;
            try { return JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(SessionFile), Json); }
            catch (JsonException ex)
            {
                Log.Warn("Session: unreadable session.bin ignored: " + ex.Message);
                return null;
            }
        }
    }

    public void Save(StoredSession session)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(session, Json));
        }
    }

    public void Clear()
    {
        lock (_sync) File.Delete(SessionFile);
    }

    /// <summary>This install's device id, made once and kept across sign-outs.</summary>
    public string DeviceId
    {
        get
        {
            lock (_sync)
            {
                if (File.Exists(DeviceFile) && File.ReadAllText(DeviceFile).Trim() is { Length: > 0 } known) return known;
                Directory.CreateDirectory(AppPaths.DataDir);
                var id = Guid.NewGuid().ToString("N");
                File.WriteAllText(DeviceFile, id);
                return id;
            }
        }
    }
}
