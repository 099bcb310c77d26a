using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// IPC between the HTML/JS page (ui/js/bridge.js) and the native launcher.
///
/// Protocol (one-way each direction via WebView2 messaging):
///   JS → .NET:  { id:number, cmd:string, args?:object }
///   .NET → JS:  response  { id, ok:true,  data:any }
///               error     { id, ok:false, error:{ code, message,
///                           retryAfterSec, attemptsLeft, serverMessage } }
///               events    { evt:string, data:any }   // no `id`
///
/// Error codes cross the bridge with a fixed prefix so the renderer can
/// map them to translated strings: API and launcher errors keep their own
/// code, update failures are prefixed 'update_', and the bridge itself adds
/// 'cancelled', 'unknown_command' and 'unknown'.
///
/// INBOUND REJECTION (the security gate): messages whose source origin is
/// not the trusted app origin are dropped without a response.
/// </summary>
public sealed class BridgeHost
{
    private readonly CoreWebView2 _core;
    private readonly string _trustedOrigin;
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Web defaults give camelCase keys, and Never keeps null fields in the output, so the renderer
    /// always sees every error key.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public BridgeHost(CoreWebView2 core, string trustedOrigin)
    {
        _core = core;
        _trustedOrigin = trustedOrigin.TrimEnd('/') + "/";
        _core.WebMessageReceived += OnWebMessageReceived;
    }

    /// <summary>
    /// Registering a name again replaces the earlier handler. Names match case-sensitively.
    /// </summary>
    public void RegisterAsync(string cmd, Func<JsonElement, Task<object?>> handler)
        => _handlers[cmd] = handler;

    /// <summary>Synchronous helper for handlers that need no async work.</summary>
    public void Register(string cmd, Func<JsonElement, object?> handler)
        => _handlers[cmd] = args => Task.FromResult(handler(args));

    /// <summary>Native → JS event (no correlation id).</summary>
    public void Emit(string evt, object? data = null)
    {
        var json = JsonSerializer.Serialize(new { evt, data }, Json);
        Post(json);
    }

    private void Post(string json)
    {
        // WebView2 must be called on the UI thread. Without a dispatcher, for example during
        // shutdown, the message is dropped.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null) return;
        if (d.CheckAccess()) PostNow(json);
        else d.InvokeAsync(() => PostNow(json));
    }

    private void PostNow(string json)
    {
        try { _core.PostWebMessageAsJson(json); }
        catch (Exception ex)
        {
            Log.Warn("Bridge: post failed: " + ex.Message);
        }
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Trust gate: only the embedded app origin may issue native commands.
        if (!e.Source.StartsWith(_trustedOrigin, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn("Bridge: message from untrusted source " + e.Source + " ignored");
            return;
        }

        JsonElement id = default;
        string? cmd = null;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A string message ({type:'accel'}) is the window's own, not a command.
            if (root.ValueKind != JsonValueKind.Object) return;
            // The document is disposed when the try block ends, so anything used after that,
            // including in the catch, must be cloned first.
            if (root.TryGetProperty("id", out var idEl)) id = idEl.Clone();
            cmd = root.TryGetProperty("cmd", out var cmdEl) ? cmdEl.GetString() : null;
            // When args is absent, the handler receives a default element whose ValueKind is
            // Undefined.
            var args = root.TryGetProperty("args", out var argsEl)
                ? argsEl.Clone()
                : default;

            // A missing or non-string cmd is also reported as unknown_command.
            if (cmd is null || !_handlers.TryGetValue(cmd, out var handler))
                throw new LauncherException("unknown_command", "Unknown command '" + cmd + "'");

            var data = await handler(args);
            // Messages without an id are fire-and-forget and get no response, on success or
            // failure.
            if (id.ValueKind != JsonValueKind.Undefined)
                Post(JsonSerializer.Serialize(new { id, ok = true, data }, Json));
        }
        catch (Exception ex)
        {
            var err = ToError(ex);
            // Launcher exceptions are expected states and log at Info;
            // Error is reserved for real faults.
            if (ex is LauncherException)
                Log.Info("Bridge: " + cmd + " -> " + err.Code);
            else
                Log.Error("Bridge: " + cmd + " failed", ex);
            if (id.ValueKind != JsonValueKind.Undefined)
                Post(JsonSerializer.Serialize(
                    new { id, ok = false, error = err }, Json));
        }
    }

    /// <summary>Map any exception into the wire error contract.</summary>
    internal static BridgeError ToError(Exception ex) => ex switch
    {
        ApiException a => new BridgeError(a.Code, a.Message, a.RetryAfterSec, a.AttemptsLeft, a.ServerMessage),
        LauncherException l => new BridgeError(l.Code, l.Message, null, null),
        UpdateException u => new BridgeError("update_" + u.Code, u.Message, null, null),
        OperationCanceledException => new BridgeError("cancelled", "Cancelled", null, null),
        _ => new BridgeError("unknown", ex.Message, null, null),
    };

    /// <summary>
    /// Only API errors fill the retry, attempts and server fields.
    /// </summary>
    internal sealed record BridgeError(
        string Code, string Message,
        int? RetryAfterSec, int? AttemptsLeft,
        string? ServerMessage = null);
}
