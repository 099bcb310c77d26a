/*
 * Starts the launcher as a WPF application that allows one running instance per data folder and
 * runs the self-update protocol before any window exists. OnStartup sets up logging and exception
 * handlers, parses the arguments and takes a named mutex. A second process for the same folder
 * only signals a named auto-reset event, which makes the first instance surface its window, and
 * then exits. Otherwise it loads the config, lets HandleSelfUpdateAtStartup roll back or install a
 * staged update, and then builds LauncherCore and MainWindow. Every handover to another process
 * releases the instance mutex before the new process starts, because the new process tries to take
 * that same mutex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using JalsaRen.Launcher.Bridge;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher;

public partial class App : Application
{
    // One instance per data folder — several folders can run side by side.
    private static readonly string InstanceSuffix = Environment.GetEnvironmentVariable("R2O_DATA_DIR") is { Length: > 0 } dir
        ? "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dir).ToLowerInvariant()))).AsSpan(0, 8).ToString()
        : string.Empty;

    /// <summary>
    /// The suffix is the first 8 hex characters of a SHA-256 of the lowercased full path of
    /// R2O_DATA_DIR, so different spellings of one folder share a name. When the variable is unset
    /// or empty, the suffix is empty and one shared name is used.
    /// </summary>
    private static readonly string InstanceMutexName = "Local\\JalsaRen.Launcher.Instance" + InstanceSuffix;
    /// <summary>
    /// The event carries the same suffix, so only instances of the same folder can activate each
    /// other.
    /// </summary>
    private static readonly string ActivateEventName = "Local\\JalsaRen.Launcher.Activate" + InstanceSuffix;

    private Mutex? _instanceMutex;
    private EventWaitHandle? _activateEvent;
    private RegisteredWaitHandle? _activateWait;
    /// <summary>
    /// Set once RestartIntoUpdateAsync has begun and never cleared, so a second request to restart
    /// is ignored.
    /// </summary>
    private bool _restarting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppPaths.EnsureDataDir();
        Log.Cleanup();
        Log.Info($"==== R2: Origin launcher {LauncherCore.AppVersion} start (pid {Environment.ProcessId}){(e.Args.Length > 0 ? " args: " + string.Join(' ', e.Args) : "")} ====");

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("Unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            // Marking the exception observed means it is only logged and goes no further.
            args.SetObserved();
        };

        // --wait-pid <pid>: wait for the previous launcher process to exit first.
        if (Services.Troubleshoot.Elevation.ParseWaitPid(e.Args) is { } waitPid)
        {
            Log.Info($"Waiting for the previous launcher (pid {waitPid}) to exit");
            // Waits at most 20 seconds, and startup then continues either way.
            Services.Troubleshoot.Elevation.WaitForExit(waitPid, TimeSpan.FromSeconds(20));
        }

        var selfTestDir = ParseSelfTest(e.Args);
        var afterUpdate = HasArg(e.Args, "--after-update");
        var rolledBack = HasArg(e.Args, "--rolled-back");

        // With initial ownership requested, createdNew is false when another process already holds
        // this name, and this process then does not own the mutex.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);
        _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);

        // A self-test run skips this check, so it can start next to a running instance.
        if (!createdNew && selfTestDir is null)
        {
            // Another instance owns this folder — bring it forward and close.
            Log.Info("Another instance is running — activating it");
            _activateEvent.Set();
            Shutdown();
            return;
        }

        var config = new ConfigService();
        config.Load();

        // A self-test may only run against the mock API with game launch as a dry run, and it
        // exits with code 2 otherwise.
        if (selfTestDir is not null && (!config.Config.UseMockApi || !config.Config.DryRunGameLaunch))
        {
            Log.Error("--selftest requires useMockApi=true and dryRunGameLaunch=true", null);
            Shutdown(2);
            return;
        }

        // In self-test mode there is no updater, so the whole self-update protocol is skipped.
        var updater = selfTestDir is null ? SelfUpdateRunner.Create(config) : null;
        if (updater is not null && HandleSelfUpdateAtStartup(updater, afterUpdate, config.Language))
            return;

        var core = new LauncherCore(config, updater);
        if (ParseValue(e.Args, "--installed-from") is { } source)
        {
            // First start after a portable install: remember where we were started from
            // and clean the previous copy — in the background.
            core.InstalledFrom = source;
            Log.Info($"Installed from {source} into {AppPaths.BaseDir}");
            // The task is not awaited, so removing the old copy never delays the window.
            _ = Task.Run(() => SelfInstaller.CleanupOldCopy(source, AppPaths.BaseDir));
        }
        var window = new MainWindow(core, selfTestDir, afterUpdate || rolledBack);
        MainWindow = window;

        // Another instance for this folder asks to be activated — surface this window.
        _activateWait = ThreadPool.RegisterWaitForSingleObject(_activateEvent, (_, _) =>
            Dispatcher.InvokeAsync(window.ActivateFromOtherInstance), null, Timeout.Infinite, false);

        window.Show();
    }

    /// <summary>
    /// Startup protocol: roll back if the new version did not start twice, discard interrupted
    /// replacements, clean up old files, start an already downloaded update. Returns
    /// <c>true</c> when the process was handed over to another one and this one exits.
    /// </summary>
    private bool HandleSelfUpdateAtStartup(SelfUpdater updater, bool afterUpdate, string language)
    {
        UpdateSplash? splash = null;
        try
        {
            // Any decision not listed here falls through to cleanup and to the search for a staged
            // update.
            switch (updater.OnStartup())
            {
                case StartupDecision.Rollback:
                    Log.Warn($"Self-update: {LauncherCore.AppVersion} did not start {SelfUpdater.MaxUnconfirmedStarts} times — rolling back");
                    SelfUpdateRunner.PreloadAssemblies();
                    // A null result means nothing was rolled back, and the current version simply
                    // keeps running.
                    if (updater.Rollback("did_not_start", markBad: true) is null)
                        return false;
                    // If the handle stayed open, the started process would find the mutex already
                    // existing, treat itself as a second instance and exit.
                    ReleaseInstanceMutex();
                    SelfUpdateRunner.Start(updater.ExePath, ["--rolled-back", LauncherCore.AppVersion]).Dispose();
                    Shutdown();
                    return true;

                case StartupDecision.Interrupted:
                    Log.Warn("Self-update: previous replacement was interrupted — restoring files");
                    updater.Rollback("interrupted", markBad: false);
                    break;

                case StartupDecision.PendingConfirm:
                    Log.Info("Self-update: first start of the new version — waiting for the interface");
                    // Returning here skips cleanup and the staged-update search until the new
                    // version is confirmed.
                    return false;
            }

            if (updater.CleanupOld() > 0)
                SelfUpdateRunner.ScheduleCleanup(updater);

            // An update that was just applied must not immediately install again —
            // the next check handles the following version.
            if (afterUpdate)
                return false;

            var staged = updater.FindReady();
            if (staged is null)
                return false;

            Log.Info($"Self-update: installing downloaded {staged.Version} at startup");
            // No main window exists yet, so closing the splash must not end the application, and
            // only an explicit Shutdown does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            splash = new UpdateSplash(language);
            splash.Show();
            SelfUpdateRunner.PreloadAssemblies();
            var applied = updater.Apply(staged);
            ReleaseInstanceMutex();
            // Not awaited: OnStartup returns and the dispatcher keeps the splash alive while the
            // handover runs.
            _ = RunNewVersionAndExitAsync(updater, applied);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Self-update at startup failed — starting the current version", ex);
            splash?.Close();
            // Restores the normal mode so the main window created next decides when the
            // application ends.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            return false;
        }
    }

    /// <summary>
    /// In-session restart after the background download; the window first releases
    /// its WebView, then the new version is started.
    /// </summary>
    public async Task RestartIntoUpdateAsync(SelfUpdater updater, AppliedUpdate applied)
    {
        if (_restarting)
            return;
        _restarting = true;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The window's WebView is released before the mutex and before the new version starts.
        if (MainWindow is MainWindow window)
            await window.ReleaseBrowserAsync();
        ReleaseInstanceMutex();
        await RunNewVersionAndExitAsync(updater, applied);
    }

    private async Task RunNewVersionAndExitAsync(SelfUpdater updater, AppliedUpdate applied)
    {
        try
        {
            // A failure here is only logged, and the process still hands over and exits below.
            await SelfUpdateRunner.RunNewVersionAsync(updater, applied);
        }
        catch (Exception ex)
        {
            Log.Error("Self-update: restart failed", ex);
        }

        Log.Info($"Self-update: process {Environment.ProcessId} hands over and exits");
        // Safety net: if WPF shutdown hangs, leave anyway.
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => Environment.Exit(0), TaskScheduler.Default);
        try
        {
            Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error("Self-update: shutdown failed — exiting", ex);
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// ReleaseMutex throws ApplicationException when the calling thread does not own the mutex, for
    /// example when createdNew was false. That exception is ignored, and the handle is still
    /// disposed and cleared, so later calls such as the one in OnExit do nothing.
    /// </summary>
    private void ReleaseInstanceMutex()
    {
        if (_instanceMutex is null)
            return;
        try
        {
            _instanceMutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }
        _instanceMutex.Dispose();
        _instanceMutex = null;
    }

    /// <summary>
    /// Exact whole-argument match that ignores case, so --AFTER-UPDATE also counts.
    /// </summary>
    private static bool HasArg(string[] args, string name) =>
        Array.Exists(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Value of a <c>--flag value</c> pair (the value must not be empty).</summary>
    private static string? ParseValue(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        // For ["--installed-from", "C:\\old"] this returns "C:\\old". If the flag is last or
        // followed by "", it returns null. The next argument is taken as it stands, even when it
        // is another flag.
        return index >= 0 && index + 1 < args.Length && args[index + 1].Length > 0 ? args[index + 1] : null;
    }

    private static string? ParseSelfTest(string[] args)
    {
        var index = Array.FindIndex(args, a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return null;
        // When --selftest is the last argument, a "selftest" folder under the data directory is
        // used. The folder is created if missing and returned as a full path.
        var dir = index + 1 < args.Length ? args[index + 1] : Path.Combine(AppPaths.DataDir, "selftest");
        Directory.CreateDirectory(dir);
        return Path.GetFullPath(dir);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("UI thread exception", e.Exception);
        // Marking the exception handled keeps the dispatcher, and so the window, running after the
        // error is logged.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is unregistered before the event is disposed so that no callback can fire on a
        // closed handle.
        _activateWait?.Unregister(null);
        _activateEvent?.Dispose();
        ReleaseInstanceMutex();
        Log.Info($"==== launcher exit ({e.ApplicationExitCode}) ====");
        base.OnExit(e);
    }
}
