using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using JalsaRen.Launcher.Bridge;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher.Tests;

/// <summary>
/// A LauncherCore over the mock API in dry run, with a temp client folder. Attached, its commands
/// are called by name as the page sends them, through the handler table of a BridgeHost made
/// without a WebView; a command that emits (through WPF's dispatcher) can't run attached, so
/// those go through the core's own members without Attach.
/// </summary>
internal sealed class BridgeHarness : IWindowHost, IDisposable
{
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers = new(StringComparer.Ordinal);

    public LauncherCore Core { get; }
    public string ClientDir { get; } = TestEnv.TempDir("client");

    public BridgeHarness(bool attach = true, string extraConfig = "")
    {
        File.WriteAllText(AppPaths.ConfigFile,
            $$"""{ "useMockApi": true, "dryRunGameLaunch": true, "selfUpdate": false, "updateBaseUrl": "", "clientPath": {{JsonSerializer.Serialize(ClientDir)}} {{extraConfig}} }""");
        var config = new ConfigService();
        config.Load();
        File.Delete(AppPaths.ConfigFile);
        config.UpdateUser(u => { u.ClientPath = null; u.GameLanguage = null; u.Language = "ru"; u.Route = "direct"; });
        Core = new LauncherCore(config);
        if (!attach) return;
        var bridge = (BridgeHost)RuntimeHelpers.GetUninitializedObject(typeof(BridgeHost));
        typeof(BridgeHost).GetField("_handlers", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(bridge, _handlers);
        Core.Attach(bridge, this);
    }

    public async Task SignInAsync(string email = "player@example.com")
    {
        await Core.Auth.StartEmailAsync(email, CancellationToken.None);
        await Core.Auth.VerifyEmailAsync(email, "000000", CancellationToken.None);
    }

    /// <summary>The command's answer as the page would read it.</summary>
    public async Task<JsonElement> Call(string cmd, string args = "{}")
        => JsonSerializer.SerializeToElement(await _handlers[cmd](JsonDocument.Parse(args).RootElement), BridgeHost.Json);

    /// <summary>The error code the page would get.</summary>
    public async Task<string> Fails(string cmd, string args = "{}")
        => BridgeHost.ToError(await Assert.ThrowsAnyAsync<Exception>(() => Call(cmd, args))).Code;

    public void Dispose() => Core.Dispose();

    public string? PickFolder(string? title, string? initialDir) => null;
    public bool Notify(string title, string body, string tag) => false;
    public void Minimize() { }
    public void CloseWindow() { }
    public void BeginDrag() { }
    public void BeginResize(string edge) { }
    public void RestoreAfterGame() { }
}
