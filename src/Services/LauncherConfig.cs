namespace JalsaRen.Launcher.Services;

// The launcher's settings from launcher.json. These values are the *defaults*
// for a config that does not set them.
public sealed class LauncherConfig
{
    // When true, the launcher answers its API calls from in-memory replies
    // instead of the real API. Defaults to false so a shipped launcher only ever
    // talks to the real API.
    public bool UseMockApi { get; set; } = false;

    public string? DevGameShieldStub { get; set; }
    public bool DryRunGameLaunch { get; set; }
    public bool DevTools { get; set; }

    /// <summary>
    /// Loopback by default, so a config without this key talks only to a local port.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:5080";

    /// <summary>
    /// Relative; "client" unless the config sets its own.
    /// </summary>
    public string ClientPath { get; set; } = "client";

    public string Language { get; set; } = "auto";
    public bool MinimizeOnLaunch { get; set; } = true;

    // How many game clients may run at once.
    public int MaxClientWindows { get; set; } = 3;

    // When true, launching asks for confirmation while a client is already running.
    public bool CloseRunningClient { get; set; } = true;

    // Base URL of the game client updates. Empty means none is configured.
    public string UpdateBaseUrl { get; set; } =
        "";

    public bool SelfUpdate { get; set; } = true;

    // The launcher's own update channel. Empty means the built-in default.
    public string LauncherUpdateBaseUrl { get; set; } =
        "";

    // The site this launcher belongs to.
    public string SiteUrl { get; set; } = "https://gamesite.example";

    // The install's default theme; see LauncherTheme.Resolve.
    public string Theme { get; set; } = "";
}
