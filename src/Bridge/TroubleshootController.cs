using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Troubleshoot;

namespace JalsaRen.Launcher.Bridge;

/// <summary>
/// Troubleshooting: the diagnostics run (diag.run, with diag.progress events), the Microsoft runtime
/// installers after the player's consent (installer.info, installer.run), the restart as administrator
/// (admin.status, admin.restart), the support report zip (report.preview, report.create), and the
/// classified client exits sent to the page as client.problem events.
/// </summary>
public sealed class TroubleshootController : IDisposable
{
    private readonly LauncherCore _core;
    private readonly HttpClient _http = new();
    /// <summary>Follows no redirects itself: <see cref="MsInstallers.DownloadAsync"/> checks every hop.</summary>
    private readonly HttpClient _installerHttp = MsInstallers.CreateHttpClient();
    private BridgeHost? _bridge;
    /// <summary>The last diagnostics run of this session as text, for the support report.</summary>
    private string? _diagnostics;

    public TroubleshootController(LauncherCore core)
    {
        _core = core;
        _core.Game.ClientExitRecorded += OnClientExit;
    }

    private bool DryRun => _core.Config.Config.DryRunGameLaunch;

    public void Register(BridgeHost bridge, CancellationToken ct)
    {
        _bridge = bridge;
        bridge.RegisterAsync("diag.run", async _ =>
        {
            var env = new LiveDiagEnvironment(_core.Config.ClientPath, _core.Config.GameLanguage, _core.Api, _core.ClientMirrorUrls, _http);
            // Off the UI thread: the local checks touch the disk before the first await.
            var report = await Task.Run(() => DiagnosticsRunner.RunAsync(env, id => bridge.Emit("diag.progress", new { id }), ct), ct);
            _diagnostics = DiagText(report);
            Log.Info($"Diagnostics: {report.Summary} ({report.Failed} failed, {report.Warned} warned)");
            return report;
        });
        bridge.Register("installer.info", args =>
        {
            var installer = Find(args);
            return new { id = installer.Id, url = installer.Url, host = new Uri(installer.Url).Host, fileName = installer.FileName, maxBytes = installer.MaxBytes };
        });
        bridge.RegisterAsync("installer.run", async args => await RunInstallerAsync(args, ct));
        bridge.Register("admin.status", _ => new { isAdmin = Elevation.IsAdmin() });
        bridge.Register("admin.restart", _ =>
        {
            if (DryRun)
            {
                Log.Info("[dry-run] NOT restarting as administrator");
                return new { dryRun = true };
            }
            Elevation.StartElevated(Environment.ProcessPath ?? Path.Combine(AppPaths.BaseDir, "JalsaRen.Launcher.exe"),
                Elevation.RestartArgs(Environment.ProcessId));
            Log.Info("Restarting as administrator");
            // Delayed like the install restart, so the answer still reaches the page before the app exits.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(700);
                System.Windows.Application.Current.Shutdown();
            });
            return new { dryRun = false };
        });
        bridge.RegisterAsync("report.preview", async _ =>
        {
            var items = await Task.Run(PlanReport, ct);
            return new { items = items.Select(i => new { id = i.Id, name = i.Entry, size = i.Size }), totalSize = SupportReport.TotalSize(items) };
        });
        bridge.RegisterAsync("report.create", async _ =>
        {
            var path = await Task.Run(() => SupportReport.Create(PlanReport(), SupportReport.ReportsDir, DateTime.Now), ct);
            Log.Info($"Support report created: {path}");
            return new { path };
        });
    }

    /// <summary>
    /// installer.run: refuses with bad_request unless the call carries <c>consent: true</c> (what the consent
    /// view sends); in dry run only logs that nothing was downloaded or run.
    /// </summary>
    internal async Task<object> RunInstallerAsync(JsonElement args, CancellationToken ct)
    {
        var installer = Find(args);
        if (!(args.ValueKind == JsonValueKind.Object && args.TryGetProperty("consent", out var c) && c.ValueKind == JsonValueKind.True))
            throw new LauncherException("bad_request", $"Installer {installer.Id} needs the player's consent");
        if (DryRun)
        {
            Log.Info($"[dry-run] Installer {installer.Id} NOT downloaded/run");
            return new { ok = true, reboot = false, exitCode = 0, dryRun = true };
        }
        try
        {
            var (path, _) = await MsInstallers.PrepareAsync(_installerHttp, installer, null, ct);
            var exitCode = await MsInstallers.RunAsync(path, ct);
            Log.Info($"Installer {installer.Id} exited with {exitCode}");
            return new { ok = MsInstallers.IsSuccess(exitCode), reboot = MsInstallers.NeedsReboot(exitCode), exitCode, dryRun = false };
        }
        finally { MsInstallers.Cleanup(); }
    }

    /// <summary>The self-test's way into the path a real client exit takes.</summary>
    public void SimulateExit(long gameAccountId, int exitCode, TimeSpan lifetime)
        => OnClientExit(new ClientExitInfo(gameAccountId, 0, exitCode, DateTime.UtcNow - lifetime, lifetime,
            GameLanguage.ClientExe(_core.Config.GameLanguage)));

    /// <summary>Classifies a client exit and sends its problem to the page; a clean exit sends nothing.</summary>
    private void OnClientExit(ClientExitInfo info)
    {
        var dir = _core.Config.ClientPath;
        var problem = ClientExitClassifier.Classify(new ClientExit(info.ExitCode, info.Lifetime, info.Exe),
            dir, Path.Combine(dir, "env", "R2Client.log"));
        if (problem is null) return;
        Log.Warn($"Client of game account {info.GameAccountId} exited with 0x{info.ExitCode:X8} after {info.Lifetime.TotalSeconds:0} s: {problem.Code}");
        _bridge?.Emit("client.problem", new { code = problem.Code, facts = problem.Facts });
    }

    /// <summary>The "key: value" lines of system.txt, starting with the launcher's version.</summary>
    public string SystemText(string clientPath)
    {
        var sb = new StringBuilder();
        sb.Append("launcher: ").AppendLine(LauncherCore.AppVersion);
        sb.Append("os: ").AppendLine(RuntimeInformation.OSDescription.Trim());
        sb.Append("architecture: ").AppendLine($"{RuntimeInformation.OSArchitecture} (process {RuntimeInformation.ProcessArchitecture})");
        sb.Append("runtime: ").AppendLine(RuntimeInformation.FrameworkDescription);
        sb.Append("administrator: ").AppendLine(Elevation.IsAdmin() ? "yes" : "no");
        sb.Append("language: ").AppendLine(_core.Config.Language);
        sb.Append("game language: ").AppendLine(_core.Config.GameLanguage);
        sb.Append("client folder: ").AppendLine(clientPath);
        sb.Append("client exe found: ").AppendLine(GameLauncher.ClientExists(clientPath) ? "yes" : "no");
        sb.Append("free disk: ").AppendLine(LiveDiagEnvironment.FreeBytesOf(clientPath) is { } free ? $"{free / 1_048_576} MB" : "-");
        return sb.ToString();
    }

    private IReadOnlyList<ReportItem> PlanReport()
    {
        var clientDir = _core.Config.ClientPath;
        return SupportReport.Plan(AppPaths.LogsDir, clientDir, SystemText(clientDir), _diagnostics, WerReports.Newest());
    }

    private static string DiagText(DiagReport report)
        => $"diagnostics {report.At:yyyy-MM-dd HH:mm:ss}: {report.Summary}\n" + string.Concat(report.Items.Select(i =>
            $"{i.Id}: {i.Status}{(i.Problem is null ? "" : $" ({i.Problem})")} {string.Join(", ", i.Facts.Select(f => $"{f.Key}={f.Value}"))}\n"));

    private static MsInstaller Find(JsonElement args)
    {
        var id = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return MsInstallers.Find(id ?? string.Empty) ?? throw new LauncherException("bad_request", $"Unknown installer '{id}'");
    }

    public void Dispose()
    {
        _core.Game.ClientExitRecorded -= OnClientExit;
        _http.Dispose();
        _installerHttp.Dispose();
    }
}
