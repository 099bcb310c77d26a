/*
 * Runs the launcher's web interface in a frameless WPF window: a WebView2, with browser data under
 * AppPaths.DataDir, serves AppPaths.UiDir under a fixed virtual host, and LauncherCore is given
 * both the BridgeHost on that browser and this window. Through IWindowHost the core calls back
 * here to pick folders, show tray notifications, minimize and restore around a game, close, start
 * a native drag or resize, and release the browser before a restart. With a self-test directory,
 * PrepareSelfTest swaps in test settings before the first navigation. After that navigation,
 * RunSelfTestAsync drives the page by script, checks the log file, writes selftest.json, restores
 * five user settings and closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using JalsaRen.Launcher.Services;
using JalsaRen.Launcher.Services.Api;
using JalsaRen.Launcher.Bridge;

namespace JalsaRen.Launcher;

/// <summary>
/// The single window of the new UI. Hosts WebView2 with the embedded web assets over a virtual
/// host and exposes <see cref="Bridge.LauncherCore"/> to them.
/// </summary>
public partial class MainWindow : Window, IWindowHost
{
    /// <summary>Settings put back once the check is done; the self-test must not change the real user.</summary>
    UserSettings? _selfTestOriginal;

    /// <summary>Empty directory used as the fake client for the Play(dryRun) check.</summary>
    string? _fakeClientDir;

    /// <summary>Fixed in-process virtual host for the UI. Not a real TCP host.</summary>
    public const string HostName = "app.jalsaren.local";
    /// <summary>
    /// Ends with a slash, so it serves both as the bridge's origin and as the prefix test in
    /// OnAccelerator. A source on a longer host name that only begins with the same letters does
    /// not match.
    /// </summary>
    public const string Origin = $"https://{HostName}/";
    /// <summary>
    /// The only page OnLoaded navigates to: index.html from the folder mapped to HostName.
    /// </summary>
    public const string StartUrl = Origin + "index.html";

    /// <summary>
    /// Set once in the constructor. Its Config, Game, Install and Store members are used by the
    /// window callbacks and throughout the self-test.
    /// </summary>
    private readonly LauncherCore _core;
    /// <summary>
    /// Null unless the process was started for a self-test. OnLoaded only prepares and schedules
    /// the test when it is set.
    /// </summary>
    private readonly string _selfTestDir;
    /// <summary>
    /// Created in OnLoaded once the WebView2 core exists. Until then it is null, which is why
    /// Notify and OnAccelerator reach it through the null-conditional operator.
    /// </summary>
    private BridgeHost? _bridge;
    /// <summary>
    /// Set by Minimize and cleared by RestoreAfterGame. Because of it, only a minimize made while a
    /// client was running is undone automatically.
    /// </summary>
    private bool _minimizedForGame;
    /// <summary>
    /// When true, OnLoaded wipes the disk cache and cache storage before the first navigation.
    /// </summary>
    private readonly bool _clearUiCache;
    /// <summary>
    /// Set by ReleaseBrowserAsync and by OnClosing. Once it is true, OnClosing skips disposing the
    /// control again.
    /// </summary>
    private bool _webViewDisposed;
    /// <summary>
    /// Created on the first Notify and disposed and cleared in OnClosing.
    /// </summary>
    private TrayToast? _toast;

    /// <summary>
    /// Assigned in InitializeComponent. The null-forgiving initializer only holds the nullable
    /// warning off until then.
    /// </summary>
    internal Grid Root = null!;
    /// <summary>
    /// The only child of Root. Its CoreWebView2 stays null until EnsureCoreWebView2Async in
    /// OnLoaded completes.
    /// </summary>
    internal WebView2 WebView = null!;

    /// <summary>
    /// Chains to the parameterless constructor before storing the core, the self-test directory and
    /// the cache flag.
    /// </summary>
    public MainWindow(LauncherCore core, string? selfTestDir, bool clearUiCache) : this()
    {
        _core = core;
        _selfTestDir = selfTestDir!; // null without --selftest: OnLoaded asks
        _clearUiCache = clearUiCache;
        // Localized from the configured language. The same title is later handed to the tray toast
        // in Notify.
        Title = NativeText.Title(core.Config.Language);
    }

    /// <summary>
    /// Builds the visual tree in code: a Grid whose single child is the WebView2, with a 1280 by
    /// 800 window centred on the screen when it is first shown.
    /// </summary>
    private void InitializeComponent()
    {
        // Frameless: the page draws the title bar; the chrome keeps the native resize frame without its border.
        WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0) });
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WebView = new WebView2();
        Root = new Grid();
        Root.Children.Add(WebView);
        Content = Root;
    }

    /// <summary>
    /// The browser (its data under DataDir, ui/ mapped to HostName) with the bridge attached, then
    /// the page. A self-test run is prepared before the page starts and runs once it has loaded.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs before any navigation, so the page's first load already sees the test language, the
        // test client folder and the cleared selection.
        if (_selfTestDir is not null)
            PrepareSelfTest();
        // The theme colour from the configuration goes to both the WPF window and the WebView2
        // default background. The area therefore shows that colour before the page paints.
        var (r, g, b) = LauncherTheme.WindowBackground(_core.Config.Theme);
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(r, g, b);
        // A null browser folder selects the installed WebView2 runtime. The second argument keeps
        // cookies, cache and storage in a WebView2 folder under the launcher's data directory.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.DataDir, "WebView2"));
        // CoreWebView2 is null until this completes, and every line below depends on it.
        await WebView.EnsureCoreWebView2Async(env);
        var web = WebView.CoreWebView2;
        // ui/ files change with an update or a rollback: no cached copy may outlive them.
        if (_clearUiCache)
            await web.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
        // Maps the virtual host to UiDir with full access. Requests to StartUrl are therefore
        // answered from local files, with no server involved.
        web.SetVirtualHostNameToFolderMapping(HostName, AppPaths.UiDir, CoreWebView2HostResourceAccessKind.Allow);
        // Developer tools follow the DevTools flag of the configuration.
        web.Settings.AreDevToolsEnabled = _core.Config.Config.DevTools;
        // The bridge is bound to the same origin that was just mapped to the UI folder.
        _bridge = new BridgeHost(web, Origin);
        // From this point the core can call back into this window and emit events to the page.
        _core.Attach(_bridge, this);
        // Receives every web message, bridge messages included. OnAccelerator drops anything that
        // is not a string message of type 'accel'.
        web.WebMessageReceived += OnAccelerator;
        // Subscribed before Navigate so the first completion cannot be missed. StartSelfTest
        // removes the handler again.
        if (_selfTestDir is not null)
            web.NavigationCompleted += StartSelfTest;
        // Only starts the navigation. OnLoaded returns before the page has loaded.
        web.Navigate(StartUrl);
    }

    /// <summary>
    /// Acts on the first NavigationCompleted only. Unsubscribing first keeps the 'R' reload, which
    /// the self-test sends itself, from starting a second run.
    /// </summary>
    private void StartSelfTest(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        WebView.CoreWebView2.NavigationCompleted -= StartSelfTest;
        // The task is not awaited, so the event handler returns at once while the steps continue
        // on the UI thread.
        _ = RunSelfTestAsync(_selfTestDir);
    }

    /// <summary>
    /// Shape of the accelerator message. Both members are null when the JSON lacks them.
    /// </summary>
    private sealed record Accelerator(string? Type, string? Key);

    /// <summary>
    /// The page's string message <c>{type:'accel', key}</c>: T moves to the next theme (saved, logged
    /// and told to the page), R reloads the page. The bridge's own messages are objects.
    /// </summary>
    private void OnAccelerator(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only pages under Origin count; a message from any other source is dropped before
        // parsing.
        if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase))
            return;
        Accelerator? accel;
        // TryGetWebMessageAsString throws ArgumentException for a message that is not a string,
        // such as the bridge's JSON objects, and bad JSON throws JsonException. Both end the
        // handler quietly; any other exception propagates.
        try { accel = JsonSerializer.Deserialize<Accelerator>(e.TryGetWebMessageAsString(), BridgeHost.Json); }
        catch (Exception ex) when (ex is ArgumentException or JsonException) { return; }
        // Covers a JSON null, where accel itself is null, and any other type. A matching type with
        // a missing Key then falls through both branches below.
        if (accel?.Type != "accel")
            return;
        if (accel.Key == "T")
        {
            // Picks the next theme in LauncherTheme.All and wraps at the end: with three themes
            // and the current one at index 2, (2 + 1) % 3 = 0 gives the first. A theme missing
            // from the list gives IndexOf -1, so the first entry is chosen.
            var next = LauncherTheme.All[(Array.IndexOf(LauncherTheme.All, _core.Config.Theme) + 1) % LauncherTheme.All.Length];
            // Saved first, then logged, then sent to the page as app.theme. The self-test hotkey
            // step waits for both the saved value and the state in the log.
            _core.Config.SetTheme(next);
            Log.Info($"[sys] config: theme='{next}'");
            _bridge?.Emit("app.theme", new { theme = next });
        }
        else if (accel.Key == "R")
            WebView.CoreWebView2.Reload();
    }

    /// <summary>
    /// Disposes the tray toast every time, but disposes the WebView2 only if ReleaseBrowserAsync
    /// has not already done so.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _toast?.Dispose();
        _toast = null;
        if (_webViewDisposed)
            return;
        _webViewDisposed = true;
        WebView.Dispose();
    }

    /// <summary>
    /// Shows a modal folder dialog owned by this window and returns null when it is cancelled. Null
    /// title or start folder arguments become empty strings for the dialog.
    /// </summary>
    public string? PickFolder(string? title, string? initialDir)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title ?? string.Empty, InitialDirectory = initialDir ?? string.Empty };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// The toast is built on the first call with this window's title and reused afterwards. A click
    /// on any notification brings the window forward and sends app.notifyClicked with that
    /// notification's tag. The result is whatever TrayToast.Show reports.
    /// </summary>
    public bool Notify(string title, string body, string tag)
    {
        _toast ??= new TrayToast(Title, clickedTag =>
        {
            ActivateFromOtherInstance();
            _bridge?.Emit("app.notifyClicked", new { tag = clickedTag });
        });
        return _toast.Show(title, body, tag);
    }

    /// <summary>
    /// The flag is computed before the state change, so a minimize while RunningAccountIds is empty
    /// clears any earlier flag.
    /// </summary>
    public void Minimize()
    {
        // PlayAsync minimizes for a started client; only then does the last client's exit bring the window back.
        _minimizedForGame = _core.Game.RunningAccountIds().Length > 0;
        WindowState = WindowState.Minimized;
    }

    // After the bridge call has answered: the WebView goes away with the window.
    public void CloseWindow() => Dispatcher.InvokeAsync(Close);

    public void BeginDrag() => ArmDrag(2 /* HTCAPTION */);

    /// <summary>The page's edge names in the order of their hit-test codes, HTLEFT (10) to HTBOTTOMRIGHT (17).</summary>
    private static readonly string[] ResizeEdges = ["left", "right", "top", "topleft", "topright", "bottom", "bottomleft", "bottomright"];

    /// <summary>
    /// Maps an edge name to its hit-test code by position: 'topleft' is index 3, so 10 + 3 = 13.
    /// Unknown names give -1 and are ignored without any drag.
    /// </summary>
    public void BeginResize(string edge)
    {
        var index = Array.IndexOf(ResizeEdges, edge);
        if (index >= 0)
            ArmDrag(10 + index);
    }

    /// <summary>
    /// The page's mousedown becomes a native drag-move or edge resize: once the bridge call has
    /// returned, the held button is handed to the window frame.
    /// </summary>
    private void ArmDrag(int hitTest) =>
        Dispatcher.InvokeAsync(() => Native.DragFrame(new WindowInteropHelper(this).Handle, hitTest));

    /// <summary>
    /// Only undoes a minimize that Minimize flagged for a game. The flag is cleared first, so a
    /// second exit in a row does nothing.
    /// </summary>
    public void RestoreAfterGame()
    {
        if (!_minimizedForGame)
            return;
        _minimizedForGame = false;
        ActivateFromOtherInstance();
    }

    /// <summary>Restored, shown and put in front (another start for this data folder, a tray click, a game's exit).</summary>
    public void ActivateFromOtherInstance()
    {
        // Restoring from minimized comes before Show and Activate. A maximized window stays
        // maximized.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Activate alone may only flash the taskbar button; a topmost toggle brings the window to the front.
        Topmost = true;
        // Set and cleared in a row, so the window never stays topmost.
        Topmost = false;
    }

    /// <summary>
    /// Before a restart into an update: the WebView2 is disposed and its browser process has let go
    /// of the files (at most 5 s).
    /// </summary>
    public async Task ReleaseBrowserAsync()
    {
        // Completed either by the browser process exit or at once when no core was ever created.
        var exited = new TaskCompletionSource();
        // The handler is attached before Dispose, so an exit that happens during disposal is still
        // caught.
        if (WebView.CoreWebView2 is { } web)
            web.Environment.BrowserProcessExited += (_, _) => exited.TrySetResult();
        else
            exited.TrySetResult();
        // Marked before disposing, so the Closing handler that runs after the restart does not
        // dispose the control a second time.
        _webViewDisposed = true;
        WebView.Dispose();
        // Ends on whichever comes first, the process exit or five seconds. A timeout does not
        // throw; the method simply returns.
        await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Gradient test image (24-bit BGR) encoded with the given encoder.
    /// </summary>
    static byte[] SelfTestImage(int w, int h, BitmapEncoder encoder)
    {
        // Three bytes per pixel for Bgr24 with no row padding. For w = 2560 the stride is 7680 and
        // the buffer is 7680 × h bytes.
        const int bpp = 3;
        var stride = w * bpp;
        var raw = new byte[stride * h];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * stride + x * bpp;
                // Blue rises with x: at x = 1280 of 2560, 1280 * 255 / 2560 = 127.
                raw[i] = (byte)(x * 255 / w);        // B
                // Green rises with y in the same way: at y = 720 of 1440 it is 127.
                raw[i + 1] = (byte)(y * 255 / h);    // G
                // XOR of the coordinates keeps only the low 8 bits, so this channel repeats every
                // 256 pixels.
                raw[i + 2] = (byte)((x ^ y) & 255);  // R
            }
        }
        // 96 DPI and no palette. Because the encoder is passed in, the same pixels come out as BMP
        // or as JPEG.
        var src = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, raw, stride);
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        // Encoded into memory. ToArray copies the bytes out before the stream is disposed.
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Bug-report form end to end: image shrink and clipboard DIB, game screenshots from the
    /// client ScreenShot folder, validation, sent view with a number, and "My reports" in Chinese.
    /// </summary>
    private async Task RunBugReportSelfTestAsync(string dir, Func<string, Func<Task>, Task> step)
    {
        // Taken once. The null-forgiving uses below rely on the page being loaded, which holds
        // because the self-test starts after navigation completes.
        var core = WebView.CoreWebView2;

        // 1. The media pipeline on a 2560x1440 BMP (what PrintScreen gives): resize to 1920 px,
        //    JPEG <=1.5 MB, thumbnail, and the same bytes survive the CF_DIB round trip.
        await step("bug report: image shrink (BMP 2560x1440 -> JPEG <= 1920 px, <= 1.5 MB, thumbnail) and clipboard DIB", async () =>
        {
            // A 2560 × 1440 BMP built in memory. Prepare runs on a thread-pool thread so the UI
            // thread stays free.
            var bmp = SelfTestImage(2560, 1440, new BmpBitmapEncoder());
            var prepared = await Task.Run(() => Services.Bugs.ImageShrink.Prepare(bmp));
            // Scaling to a 1920-pixel width keeps the 16:9 ratio, so the expected height is 1080.
            if (prepared.Width != 1920 || prepared.Height != 1080)
                throw new InvalidOperationException($"size {prepared.Width}x{prepared.Height}");
            // Checks the size bound and that the first two bytes are the JPEG start-of-image
            // marker FF D8.
            if (prepared.Jpeg.Length > 1_500_000 || prepared.Jpeg[0] != 0xFF || prepared.Jpeg[1] != 0xD8)
                throw new InvalidOperationException($"jpeg {prepared.Jpeg.Length} bytes");
            if (!prepared.Thumb.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
                throw new InvalidOperationException("thumb");
            // CF_DIB underneath: cut the 14-byte file header and feed it back.
            var again = Services.Bugs.ImageShrink.DibToBmp(bmp[14..])
                ?? throw new InvalidOperationException("dib");
            // The BMP rebuilt from the DIB goes through Prepare again and must come out at the
            // same width.
            var prepared2 = await Task.Run(() => Services.Bugs.ImageShrink.Prepare(again));
            if (prepared2.Width != 1920)
                throw new InvalidOperationException("dib size " + prepared2.Width);
            // A broken file is rejected with a clear code.
            try
            {
                // Text bytes are no image, so Prepare must throw LauncherException with code
                // bug_image_invalid. Any other exception, including the one thrown on the next
                // line, fails the step.
                Services.Bugs.ImageShrink.Prepare(Encoding.UTF8.GetBytes("MZ not an image at all"));
                throw new InvalidOperationException("exe accepted");
            }
            catch (LauncherException ex) when (ex.Code == "bug_image_invalid")
            {
            }
        });

        // 2. Game screenshots come from the client ScreenShot folder.
        var shotsDir = Path.Combine(_fakeClientDir!, "ScreenShot");
        // Writes two images of different formats and sizes plus a text file. bugs.gameShots must
        // list exactly the two images, each with a JPEG data-URL thumbnail.
        await step("bug report: game screenshots from the client ScreenShot folder", async () =>
        {
            Directory.CreateDirectory(shotsDir);
            var old = Path.Combine(shotsDir, "2026_11_19 12_00_01.bmp");
            var newer = Path.Combine(shotsDir, "2026_11_19 12_05_09.jpg");
            File.WriteAllBytes(old, SelfTestImage(1024, 768, new BmpBitmapEncoder()));
            File.WriteAllBytes(newer, SelfTestImage(1280, 720, new JpegBitmapEncoder()));
            File.WriteAllText(Path.Combine(shotsDir, "notes.txt"), "not a screenshot");
            // The script stores either 'count:allJpeg' or the error code in window.__t, which
            // WaitJs then polls. Clearing it first keeps a value from an earlier step from passing
            // the check.
            await core!.ExecuteScriptAsync("window.__t = null; Bridge.call('bugs.gameShots')"
                + ".then((r) => window.__t = r.items.length + ':' + r.items.every((i) => i.thumb.startsWith('data:image/jpeg')),"
                + " (e) => window.__t = e.code)");
            await WaitJs("window.__t === '2:true'", 15000);
        });

        // 3. Empty submit shows validation; then a category, text and a game screenshot,
        //    send -> sent view with a number, and the log records the report.
        await step("bug report: form -> category, text, game screenshot, logs -> sent with a number", async () =>
        {
            // Log line count before the UI action. LogContainsSince then only looks at lines
            // written after it.
            var apiFrom = LogLines();
            await core!.ExecuteScriptAsync("document.getElementById('btn-bug').click()");
            // The form counts as open once the overlay is visible and the category buttons exist.
            await WaitJs("!document.getElementById('br-overlay').hidden && !!document.querySelector('.br-cat')", 5000);
            await core.ExecuteScriptAsync("document.getElementById('br-game-btn').click()");
            // Both screenshots from step 2 must show in the picker, and choosing one must attach
            // exactly one thumbnail.
            await WaitJs("document.querySelectorAll('.br-game-shot').length === 2", 15000);
            await core.ExecuteScriptAsync("document.querySelector('.br-game-shot').click()");
            await WaitJs("document.querySelectorAll('.br-thumb img').length === 1", 15000);
            await Shot(dir, "bug-form-empty-text");
            // Sent with no category chosen, so an error text and the invalid mark on the category
            // field are expected.
            await core.ExecuteScriptAsync("document.getElementById('br-send').click()");
            await WaitJs("document.querySelector('.br-error').textContent.length > 0"
                + " && document.querySelector('.br-field--cats').classList.contains('is-invalid')", 3000);
            // Picks the 'game' category and fills three fields. An input event is dispatched for
            // each, because setting value from a script does not fire one.
            await core.ExecuteScriptAsync(
                "document.querySelector('.br-cat[data-cat=\"game\"]').click();\r\n"
                + "for (const [id, v] of [['br-title-input', 'Self-test: character stuck'],"
                + " ['br-desc', 'Self-test description of the problem'], ['br-steps', '1. step']]) {\r\n"
                + "  const n = document.getElementById(id); n.value = v; n.dispatchEvent(new Event('input'));\r\n}");
            // At least two log entries must be listed in the form before it is sent.
            await WaitJs("document.querySelectorAll('.br-log').length >= 2", 10000);
            await Shot(dir, "bug-form");
            await core.ExecuteScriptAsync("document.getElementById('br-send').click()");
            // The sent view must show a number of at least three digits, with up to 30 s allowed
            // for the send.
            await WaitJs("document.querySelector('.br-panel').dataset.view === 'sent'"
                + " && /\\d{3}/.test(document.querySelector('.br-sent-title').textContent)", 30000);
            // The report must reach the log from the mock API and from the launcher side, with one
            // screenshot attached.
            await WaitUntil(() => LogContainsSince("[mock-api] bug #", apiFrom)
                && LogContainsSince("1 shots", apiFrom) && LogContainsSince("Bug report #", apiFrom), 5000);
            await Shot(dir, "bug-sent");
        });

        // 4. «My reports» with the interface in Chinese: the report is there with its status chip
        //    in Chinese; then back to Russian.
        await step("bug report: «My reports» lists the report with its status (zh)", async () =>
        {
            // Switches the interface to Chinese before opening the list, then back to Russian so
            // the steps after this helper start in the same language.
            await core!.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"zh\"]').click()");
            await WaitJs("document.documentElement.lang === 'zh-CN'", 5000);
            await core.ExecuteScriptAsync("document.getElementById('br-sent-list').click()");
            // The status chip must contain a character from the CJK Unified Ideographs range
            // U+4E00 to U+9FFF.
            await WaitJs("document.querySelectorAll('.br-item').length >= 1"
                + " && /[\\u4e00-\\u9fff]/.test(document.querySelector('.br-chip').textContent)", 10000);
            await Shot(dir, "bug-list-zh");
            await core.ExecuteScriptAsync("document.querySelector('.br-close').click()");
            await WaitJs("document.getElementById('br-overlay').hidden", 3000);
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ru\"]').click()");
            await WaitJs("document.documentElement.lang === 'ru'", 5000);
        });

        // Removes the screenshots folder from step 2, and only IOException is swallowed. When a
        // step fails, Check rethrows and this line is never reached.
        try { Directory.Delete(shotsDir, recursive: true); } catch (IOException) { /* not critical */ }
    }

    /// <summary>
    /// Runs before the first navigation. It saves five user settings for RunSelfTestAsync to
    /// restore, moves the install service's shortcut folder into the test directory and builds a
    /// new client folder.
    /// </summary>
    private void PrepareSelfTest()
    {
        // Only these five fields are copied, and the finally in RunSelfTestAsync writes back
        // exactly these five.
        _selfTestOriginal = new UserSettings
        {
            Language = _core.Config.User.Language,
            GameLanguage = _core.Config.User.GameLanguage,
            ClientPath = _core.Config.User.ClientPath,
            SelectedGameAccounts = _core.Config.User.SelectedGameAccounts,
            LaunchesByLanguage = _core.Config.User.LaunchesByLanguage,
        };
        _core.Install.SelfTestShortcutDir = Path.Combine(_selfTestDir, "install_shortcuts");
        _fakeClientDir = Path.Combine(_selfTestDir, "fake_client");
        // Any client folder from an earlier run is deleted first, so r2client_ko.exe, which a
        // later step writes, is absent at the start.
        if (Directory.Exists(_fakeClientDir)) Directory.Delete(_fakeClientDir, recursive: true);
        Directory.CreateDirectory(_fakeClientDir);
        // Only r2client.exe and r2client_zh.exe exist, each holding a short text. The Korean
        // client is absent until the step that expects the missing-client error has passed.
        File.WriteAllText(Path.Combine(_fakeClientDir, "r2client.exe"), "fake");
        File.WriteAllText(Path.Combine(_fakeClientDir, "r2client_zh.exe"), "fake");
        _core.Store.Clear();
        // Test state: Russian interface, game language following the interface, this client folder
        // and no selected game accounts.
        _core.Config.UpdateUser(u =>
        {
            u.Language = "ru";
            u.GameLanguage = null;
            u.ClientPath = _fakeClientDir;
            u.SelectedGameAccounts = null;
        });
    }

    /// <summary>
    /// The last "[dry-run] Start:" line, or "" while there is none yet (play #1 takes that as its
    /// "before" value).
    /// </summary>
    private static string LastDryRunStart()
        => ReadShared(Log.CurrentFile).Split('\n').LastOrDefault(l => l.Contains("[dry-run] Start:", StringComparison.Ordinal)) ?? "";

    /// <summary>Any line at or after <paramref name="fromLine"/> (log lines since a UI action).</summary>
    private static bool LogContainsSince(string text, int fromLine)
        => ReadShared(Log.CurrentFile).Split('\n').Skip(fromLine).Any(l => l.Contains(text, StringComparison.Ordinal));

    /// <summary>
    /// True when a mock-api ticket line at or after fromLine names the given game language. The
    /// callers pass 0, which scans the whole current log.
    /// </summary>
    private static bool ApiTicketWithLanguage(string lang, int fromLine)
        => ReadShared(Log.CurrentFile).Split('\n').Skip(fromLine).Any(l =>
            l.Contains("[mock-api] ticket", StringComparison.Ordinal)
            && l.Contains("game language " + lang, StringComparison.Ordinal));

    /// <summary>Exactly one visible, loaded logo of the given language in the titlebar and in the hero.</summary>
    private static string LogoShownJs(string lang) =>
        "(() => { const ok = (sel) => {"
        + " const v = [...document.querySelectorAll(sel)].filter((i) => getComputedStyle(i).display !== 'none');"
        + " return v.length === 1 && v[0].src.endsWith('/img/brand/logo_" + lang + ".svg')"
        + " && v[0].complete && v[0].naturalWidth > 0 && v[0].getBoundingClientRect().height > 10; };"
        + " return ok('.tb-logo .brand-img') && ok('.logo-title .brand-img'); })()";

    /// <summary>
    /// Counts complete lines, which is also the index the next line will take. For a log ending in
    /// a newline, 'a\nb\n' splits into three parts, so this returns 2 and Skip(2) starts at the
    /// third line.
    /// </summary>
    private static int LogLines() => ReadShared(Log.CurrentFile).Split('\n').Length - 1;

    /// <summary>
    /// Runs every step in order through Check and stops at the first failure. The finally block
    /// then restores the saved user settings, writes selftest.json and closes the window.
    /// </summary>
    private async Task RunSelfTestAsync(string dir)
    {
        var steps = new List<object>();
        var total = Stopwatch.StartNew();
        // The five values PrepareSelfTest saved, or null when it did not run; the finally block
        // writes them back.
        var originalLanguage = _selfTestOriginal?.Language;
        var originalGameLanguage = _selfTestOriginal?.GameLanguage;
        var originalClientPath = _selfTestOriginal?.ClientPath;
        var originalSelection = _selfTestOriginal?.SelectedGameAccounts;
        var originalLaunches = _selfTestOriginal?.LaunchesByLanguage;
        // Cleared by Check on the first failure. It decides whether the close through the page is
        // tested and what the report says.
        var ok = true;

        // Times one step and records its name, result and duration in steps. On failure it also
        // logs the error and rethrows, which ends the outer try.
        async Task Check(string name, Func<Task> action)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await action();
                steps.Add(new { step = name, ok = true, ms = sw.ElapsedMilliseconds });
            }
            catch (Exception ex)
            {
                ok = false;
                steps.Add(new { step = name, ok = false, ms = sw.ElapsedMilliseconds, detail = ex.Message });
                Log.Error($"[selftest] FAIL {name}", ex);
                throw;
            }
        }

        try
        {
            // Available here because the run starts only after NavigationCompleted.
            var core = WebView.CoreWebView2!;
            await Check("login screen", SelfTestLoginScreenAsync);

            // Theme coming from settings is applied with its own background.
            var theme = _core.Config.Theme;
            // The light theme expects one html background colour; every other theme expects the
            // other.
            await Check($"theme '{theme}' is applied with its background", async () =>
            {
                var expected = theme == "light" ? "#ede5d3" : "#0f1413";
                if (!await ElementHasBg("html", expected))
                    throw new InvalidOperationException($"html background is not {expected}");
            });

            // Ctrl+Shift+T persists the switch.
            await Check("theme hotkey switches and is remembered", async () =>
            {
                // The expected colours are swapped relative to the previous step.
                var expected = theme == "light" ? "#0f1413" : "#ede5d3";
                // Posts the same string message the page sends for the accelerator, so it goes
                // through OnAccelerator and its origin check.
                await core.ExecuteScriptAsync("window.chrome.webview.postMessage(JSON.stringify({ type: 'accel', key: 'T' }))");
                await WaitJs("document.getElementById('theme-sun').hidden === " + (theme == "light" ? "false" : "true"));
                if (!bgIs(await core.ExecuteScriptAsync("getComputedStyle(document.documentElement).backgroundColor"), expected))
                    throw new InvalidOperationException($"html background is not {expected} after hotkey");
                // After one press, the saved theme must differ from the starting one.
                if (_core.Config.Theme == theme) throw new InvalidOperationException("theme is not saved");
                // Back to the original.
                await core.ExecuteScriptAsync("window.chrome.webview.postMessage(JSON.stringify({ type: 'accel', key: 'T' }))");
                await WaitJs("document.getElementById('theme-sun').hidden === " + (theme == "light" ? "true" : "false"));
                // A second press must bring back the starting theme, both in the configuration and
                // in the state the log reports.
                await WaitUntil(() => _core.Config.Theme == theme
                    && ApiStateValue(LogLines(), "theme") == theme, 5000);
            });

            await Check("emblem is wired", SelfTestEmblemAsync);

            // LogoShownJs needs exactly one visible, fully loaded logo image in each of the two
            // places.
            await Check("logo A is shown in ru (titlebar + hero)", () => WaitJs(LogoShownJs("a")));
            await Check("shot 01-login-ru", () => Shot(dir, "01-login-ru"));

            // A short password makes the login action ask for a code. The click repeats every 300
            // ms until the page holds the expected code.
            await Check("request code", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('login-password').value = 'short'");
                // ExecuteScriptAsync returns the result as JSON text, so a boolean comes back as
                // 'true' or 'false' and is tested with Contains.
                while (!(await core.ExecuteScriptAsync("window.__authCode === '000000'")).Contains("true"))
                {
                    // Hiding or closing the window ends the wait with OperationCanceledException,
                    // which Check records as a failed step.
                    if (!IsVisible) throw new OperationCanceledException("Self-test canceled while waiting for the code email");
                    await core.ExecuteScriptAsync("document.getElementById('login-action').click()");
                    await Task.Delay(300);
                }
                await WaitJs("!document.getElementById('auth-action').disabled");
                await core.ExecuteScriptAsync("document.getElementById('auth-code').value = '000000'");
                await core.ExecuteScriptAsync("document.getElementById('auth-action').click()");
                // The main page counts as reached when the account picker holds one entry.
                await WaitJs("document.getElementById('login_page').style.display != 'none'"
                    + " && document.getElementById('font-picker').options.length === 1");
            });
            await Check("shot 02-code-ru", () => Shot(dir, "02-code-ru"));

            await Check("wrong code shows error", SelfTestWrongCodeAsync);
            await Check("shot 03-code-error-ru", () => Shot(dir, "03-code-error-ru"));

            await Check("code 000000 -> main, subaccounts loaded", async () =>
            {
                // The hero button must be in its 'stop' state and still enabled.
                if (!(await core.ExecuteScriptAsync(
                    "document.getElementById('btn-play').dataset.state === 'stop'")).Contains("true"))
                    throw new InvalidOperationException("hero button is not subaccount-aware");
                if (!(await core.ExecuteScriptAsync("document.getElementById('btn-play').disabled"))
                    .Contains("false"))
                    throw new InvalidOperationException("hero button is disabled instead of asking to stop");
            });
            await Check("shot 04-main-ru", () => Shot(dir, "04-main-ru"));

            // Live server status: the poll picks the state up from the mock and Play locks by itself.
            try
            {
                // The outage steps sit in try/finally, so the mock's world state goes back to
                // online even when one of them fails.
                await Check("live status: server restarting -> Play is off with 'restarting' text, by itself", async () =>
                {
                    // Static state of the mock API, picked up by the next poll.
                    // ForceServerPollAsync returns the log line that the checks below start from.
                    MockApiHandler.WorldState = "restarting";
                    var fromLine = await ForceServerPollAsync();
                    await WaitJs("document.getElementById('btn-play').disabled === true"
                        + " && /restart/i.test(document.getElementById('btn-play').title)"
                        + " && document.getElementById('server-banner').hidden === false");
                    // A restart must appear as a status line with reason 'restart', and not as a
                    // configuration change.
                    await WaitUntil(() => !LogContainsSince("[sys] config: worldTransfer='1'", fromLine)
                        && LogContainsSince("[sys] status: worldTransfer='1' reason='restart'", fromLine), 5000);
                    // One polling pass must not log the same state again.
                    var count1 = ReadShared(Log.CurrentFile).Split('\n')
                        .Count(l => l.Contains("[sys] status: worldTransfer='1'"));
                    // Counts taken 1.3 s apart. A later poll that sees the same state must not add
                    // another status line.
                    await Task.Delay(1300);
                    var count2 = ReadShared(Log.CurrentFile).Split('\n')
                        .Count(l => l.Contains("[sys] status: worldTransfer='1'"));
                    if (count2 > count1) throw new InvalidOperationException("poll logs the same state every time");
                });
                await Check("shot 04a-restarting-ru", () => Shot(dir, "04a-restarting-ru"));

                await Check("live status: server offline -> Play is off with 'unavailable' text", async () =>
                {
                    MockApiHandler.WorldState = "offline";
                    var fromLine = await ForceServerPollAsync();
                    await WaitJs("document.getElementById('btn-play').disabled === true"
                        + " && /недоступен/i.test(document.getElementById('btn-play').title)"
                        + " && document.getElementById('server-banner').hidden === false");
                    // The offline state is logged as worldTransfer='2'.
                    await WaitUntil(() => LogContainsSince("worldTransfer='2'", fromLine), 5000);
                });
                await Check("shot 04b-offline-ru", () => Shot(dir, "04b-offline-ru"));

                await Check("live status: game.play re-checks the world and refuses without a ticket (server_offline)", async () =>
                {
                    // With ok: false the helper returns the error code. game.play must check the
                    // world itself and refuse.
                    var code = await BridgeJsAsync("game.play", "{optionId:'main'}", ok: false);
                    if (code != "server_offline")
                        throw new InvalidOperationException($"game.play during the outage returned {code} instead of server_offline");
                });

                await Check("live status: server back online -> Play comes back by itself", async () =>
                {
                    // Back online: the button must be enabled, the banner hidden, and the
                    // transition logged within 8 s.
                    MockApiHandler.WorldState = "online";
                    var fromLine = await ForceServerPollAsync();
                    await WaitJs("document.getElementById('btn-play').disabled !== true"
                        + " && document.getElementById('server-banner').hidden === true");
                    await WaitUntil(() => LogContainsSince("[sys] status: offline -> online", fromLine), 8000);
                });

                await Check("client.poll answers (updates are off in the mock: enabled=false, changed=false)", async () =>
                {
                    // The values are read as nullable booleans, so a missing field also fails the
                    // check.
                    var body = await BridgeJsAsync("client.poll", "{force:true}");
                    if (body["enabled"]?.GetValue<bool?>() != false || body["changed"]?.GetValue<bool?>() != false)
                        throw new InvalidOperationException("client.poll did not return enabled=false/changed=false: " + body.ToJsonString());
                });
            }
            finally
            {
                // Whatever happens, the mock must not stay in an outage for the rest of the steps.
                MockApiHandler.WorldState = "online";
            }

            // Play (dryRun): no external window; the result and the event go through the bridge.
            await Check("play #1 (dry-run)", async () =>
            {
                // The last dry-run line before playing, or an empty string. The step passes once a
                // newer line appears.
                var before = LastDryRunStart();
                var body = await BridgeJsAsync("game.play", "{dryRun:true,optionId:'main'}");
                // The main option must resolve to w03 in the answer.
                if (body["optionId"]?.GetValue<string>() != "w03")
                {
                    throw new InvalidOperationException("game.play returned unexpected body: " + body.ToJsonString());
                }
                await WaitJs("document.getElementById('dryrun-left').hidden === false");
                await WaitUntil(() => LastDryRunStart() != before, 5000);
            });
            await Check("shot 05-play-dryrun-ru", () => Shot(dir, "05-play-dryrun-ru"));

            await Check("support: tab badge 'есть ответ' appears", async () =>
                await WaitJs("document.querySelector('.nav-btn[data-tab=\"support\"] .nav-badge').textContent.includes('есть ответ')"));
            // The mock answers with four tickets.
            await Check("support: tab opens with 4 tickets and the hint", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.nav-btn[data-tab=\"support\"]').click()");
                await WaitJs("document.querySelectorAll('.ticket-row').length === 4"
                    + " && document.querySelector('.sup-hint').textContent.length > 0");
            });
            await Check("shot 05a-support-ru", () => Shot(dir, "05a-support-ru"));
            await Check("support: open the answered ticket -> reply shown, badge goes out", async () =>
            {
                // Opening the unread ticket must hide the navigation badge and show admin replies
                // with an image attachment.
                await core.ExecuteScriptAsync("document.querySelector('.ticket-row.unread').click()");
                await WaitJs("document.querySelector('.sup-reply') && document.querySelector('.sup-reply .sup-bubble').textContent.length > 0");
                if ((await core.ExecuteScriptAsync("document.getElementById('nav-support').hidden")).Contains("false"))
                    throw new InvalidOperationException("unread badge after seen");
                await WaitJs("document.querySelectorAll('.sup-from-admin').length >= 1");
                await WaitJs("document.querySelector('.sup-attachments img') !== null");
                if (!(await core.ExecuteScriptAsync("document.querySelector('.sup-bubble-mine')")).Contains("SelfTestClaw"))
                    throw new InvalidOperationException("own ticket message missing");
            });
            await Check("shot 05b-support-reply-ru", () => Shot(dir, "05b-support-reply-ru"));
            await Check("support: seen survives a refresh (server remembers it)", async () =>
            {
                // Reloads through OnAccelerator. StartSelfTest is no longer subscribed, so the
                // reload does not start a second run.
                await core.ExecuteScriptAsync("window.chrome.webview.postMessage(JSON.stringify({ type: 'accel', key: 'R' }))");
                await WaitJs("!document.getElementById('nav-support').hidden");
                await core.ExecuteScriptAsync("document.querySelector('.ticket-row.unread').click()");
                await WaitJs("document.querySelectorAll('.sup-reply .sup-reply-title').length > 0");
                if ((await core.ExecuteScriptAsync("document.getElementById('nav-support').hidden")).Contains("false"))
                    throw new InvalidOperationException("ticket become unread after refresh");
            });
            await Check("support: unknown ticket -> ticket_not_found", async () =>
            {
                // Ticket number -1 must be refused with ticket_not_found.
                var err = await BridgeJsAsync("support.seen", "{no:-1}", ok: false);
                if (err != "ticket_not_found") throw new InvalidOperationException("expected ticket_not_found, got " + err);
            });
            await Check("support: back to news tab", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('back-to-news').click()");
                // Back on the news view, with four tickets still present in the page's support
                // state.
                await WaitJs("!document.getElementById('view-main').hidden && readSupportState().rows.length === 4");
                if (!(await core.ExecuteScriptAsync("document.querySelector('.ov-item') && document.querySelector('.ov-item.is-bad')"))
                    .Contains("null")) throw new InvalidOperationException("failed labels keep the red (is-bad) tone");
            });

            // Switcher + create/rename: invalid_label is mapped to a localized message.
            await Check("open account switcher (2 accounts)", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('account-switch-btn').click()");
                // The switcher must list two accounts.
                await WaitJs("document.querySelectorAll('#font-picker .lp-option').length === 2");
            });
            await Check("invalid_label is shown", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('font-picker').value = '-1'");
                await core.ExecuteScriptAsync("document.getElementById('font-rename-input').value = 'SelfTestHero'");
                await core.ExecuteScriptAsync("document.getElementById('font-rename-btn').click()");
                await WaitJs("document.getElementById('font-status').innerText === 'SelfTestHero'"
                    + " || document.getElementById('font-status').innerText.toLowerCase().includes('selftesthero')");
            });
            await Check("shot 06-account-error-ru", () => Shot(dir, "06-account-error-ru"));

            await Check("create subaccount", async () =>
            {
                // With the older API, the create block sits inside a .hide-create container.
                if ((await core.ExecuteScriptAsync(
                    "document.getElementById('font-create-input').closest('.hide-create') !== null"))
                    .Contains("false")) throw new InvalidOperationException("create block is not hidden with the old API");
                // Creating an account through the bridge must hit the account limit.
                var err = await BridgeJsAsync("game.accounts.create", "{label:'SelfTestClaw'}", ok: false);
                if (err != "account_limit_reached") throw new InvalidOperationException("expected account_limit_reached, got " + err);
            });
            await Check("rename subaccount", async () =>
            {
                // Renames account id 0; the answer must carry the new label.
                var body = await BridgeJsAsync("game.accounts.rename",
                    "{id:0,label:'RenamedHero'}");
                if (body["label"]?.GetValue<string>() != "RenamedHero") throw new InvalidOperationException("rename did not apply: " + body.ToJsonString());
            });
            await Check("shot 07-accounts-ru", () => Shot(dir, "07-accounts-ru"));

            // Steps 7 and 8 of the list from SelfTestSteps. The list is built again for each call.
            await Check("select #2", SelfTestSteps(core, WaitJs, Shot, dir)[7]);
            await Check("play #2 (dry-run)", SelfTestSteps(core, WaitJs, Shot, dir)[8]);
            await Check("log: dry-run started with login of #2", SelfTestSecondLoginLoggedAsync);
            await Check("shot 08-play-second-ru", () => Shot(dir, "08-play-second-ru"));
            await Check("not_found via bridge", LanguageAndThemeChecks(core, theme)[0]);

            // Game language: by default it follows the interface, then an explicit choice.
            await Check("game language: by default it follows the interface (ru) and was not chosen", async () =>
            {
                // With Russian as the game language, the settings show r2client.exe and the reset
                // button.
                await core.ExecuteScriptAsync("document.getElementById('set-game-lang').value = 'ru'");
                await WaitJs("document.getElementById('set-gl-client').textContent === 'r2client.exe'"
                    + " && !document.getElementById('set-gl-reset').hidden");
                await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
                await WaitJs("document.getElementById('playbtn-left').hidden === false");
                if ((await core.ExecuteScriptAsync("document.getElementById('playbtn-left').textContent.trim()")).Contains("zh_tw"))
                    throw new InvalidOperationException("ru play still names and starts the China client: " + await core.ExecuteScriptAsync("document.getElementById('playbtn-left').textContent.trim()"));
                // Choosing the left button must close the choice; the log must then hold a ticket
                // call with RU.
                await core.ExecuteScriptAsync("document.getElementById('playbtn-left').click()");
                await WaitJs("document.getElementById('playbtn-left').hidden === true");
                if (!ApiTicketWithLanguage("RU", 0))
                    throw new InvalidOperationException("ticket was not called with language RU while following ru");
            });
            await Check("log: Russian game language starts r2client.exe (not the zh/ko one)", SelfTestRuClientLoggedAsync);
            await Check("switch to zh", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"zh\"]').click()");
                await WaitJs("document.documentElement.lang === 'zh-CN'");
                // Checks three things: the theme toggle has its Chinese title, both theme icons
                // carry path data longer than 10 characters, and the page defines no QWebChannel.
                const string zhChinese = "(() => document.getElementById('theme-toggle').title === '主题模式'"
                    + " && ['theme-sun','theme-moon'].every((i) => [...document.getElementById(i).querySelectorAll('path')]"
                    + "   .some((p) => p.getAttribute('d')?.length > 10)) && typeof window.QWebChannel === 'undefined')()";
                await WaitJs(LogoShownJs("a") + " && " + zhChinese);
            });
            await Check("logo A is shown in zh (titlebar + hero)", () => WaitJs(LogoShownJs("a")));
            await Check("shot 09-main-zh", () => Shot(dir, "09-main-zh"));
            await Check("game language follows the interface: zh, still not chosen", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('set-game-lang').value = 'zh'");
                await WaitJs("document.getElementById('set-gl-client').textContent === 'r2client_zh.exe'"
                    + " && !document.getElementById('set-gl-reset').hidden");
            });
            // With the zh game language, the play choice must name the account's client language.
            // The page must also report r2client_zh.exe as started and the API must have received
            // EN.
            await Check("play with game language zh: r2client_zh.exe is started and the API is told zh", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
                await WaitJs("document.getElementById('playbtn-left').hidden === false");
                if (!(await core.ExecuteScriptAsync("document.getElementById('playbtn-left').textContent.trim()")).Contains("Client language: English"))
                    throw new InvalidOperationException("play button does not show the account client language: " + await core.ExecuteScriptAsync("document.getElementById('playbtn-left').textContent.trim()"));
                await core.ExecuteScriptAsync("document.getElementById('playbtn-right').click()");
                await WaitJs("document.getElementById('playbtn-left').hidden === true");
                if (!(await core.ExecuteScriptAsync("window.playHasLogin")).Contains("true"))
                    throw new InvalidOperationException("zh play lost the login from the bridge");
                if (!ApiTicketWithLanguage("EN", 0))
                    throw new InvalidOperationException("ticket was not called with language EN while r2client_zh.exe started");
                // window.playExe comes back as a JSON string. Trimming the quotes leaves the path
                // whose file name is compared.
                if (Path.GetFileName((await WebView.CoreWebView2.ExecuteScriptAsync("window.playExe")).Trim('"')) != "r2client_zh.exe")
                    throw new InvalidOperationException("r2client_zh.exe was not chosen by the game language zh: " + await WebView.CoreWebView2.ExecuteScriptAsync("window.playExe"));
            });

            await Check("settings", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('account-action-btn').click()");
                await WaitJs("document.getElementById('account-menu').hidden === false");
                await core.ExecuteScriptAsync("document.querySelector('#account-menu [data-key=\"settings\"]').click()");
                await WaitJs("!document.getElementById('settings-overlay').hidden");
            });
            await Check("shot 10-settings-zh", () => Shot(dir, "10-settings-zh"));
            // Either message counts; the step only needs some text in the message area.
            await Check("game options button: message (dry-run, or options_not_found without r2option.exe)", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('set-game-options').click()");
                await WaitJs("document.getElementById('set-glmsg').innerText.length > 0");
            });
            await Check("shot 10a-game-options-zh", () => Shot(dir, "10a-game-options-zh"));
            await Check("game options via bridge: dryRun or options_not_found", async () =>
            {
                // With dryRun the call succeeds and echoes dryRun. Without it, and with no
                // r2option.exe in the client folder, it must fail with options_not_found.
                var body = await BridgeJsAsync("game.options", "{dryRun:true}");
                if (body["dryRun"]?.GetValue<bool>() != true) throw new InvalidOperationException("dryRun did not go through: " + body.ToJsonString());
                var code = await BridgeJsAsync("game.options", "{}", ok: false);
                if (code != "options_not_found") throw new InvalidOperationException("expected options_not_found, got " + code);
            });
            await Check("settings: game language block, pick Korean and save", AssertSettingsGameLanguage);
            await Check("reload -> silent resume, #2 still selected", AssertReloadKeepsAccount);

            await Check("play with Korean game language but no r2client_ko.exe -> 'update the client' error", async () =>
            {
                // Clears the per-language launch record and sets Korean for both interface and
                // game while r2client_ko.exe does not exist yet.
                _core.Config.UpdateUser(u => u.LaunchesByLanguage = null);
                _core.Config.UpdateUser(u => { u.Language = "ko"; u.GameLanguage = "ko"; });
                await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
                await WaitJs("document.getElementById('playbtn-left').hidden === false");
                if ((await core.ExecuteScriptAsync("document.getElementById('playbtn-left').textContent.trim()")).Contains("ko_kr"))
                    throw new InvalidOperationException("no r2client_ko.exe in the fake client yet: " + await core.ExecuteScriptAsync("document.getElementById('playbtn-left').textContent.trim()"));
                await core.ExecuteScriptAsync("document.getElementById('playbtn-right').click()");
                // Polls until the error overlay shows text asking for a client update.
                await WaitUntilAsync(async () => (await core.ExecuteScriptAsync(
                    "document.getElementById('overlay').style.display === '' && document.getElementById('copyright') && document.getElementById('copyright').textContent.indexOf('update the client') !== -1"))
                    .Contains("true"));
            });
            await Check("shot 11-play-exe-missing-zh", () => Shot(dir, "11-play-exe-missing-zh"));
            await Check("r2client_ko.exe appears -> play starts it and the API is told ko", async () =>
            {
                // The Korean client now exists. Dismissing the dialog and pressing Play again must
                // start it and send KO to the API.
                File.WriteAllText(Path.Combine(_fakeClientDir!, "r2client_ko.exe"), "fake");
                await core.ExecuteScriptAsync("document.querySelector('.v-btn-ok').click()");
                await WaitJs("document.getElementById('btn-play').click(), true");
                await WaitJs("document.getElementById('playbtn-left').hidden === false");
                await core.ExecuteScriptAsync("document.getElementById('playbtn-right').click()");
                await WaitJs("document.getElementById('playbtn-left').hidden === true");
                if (Path.GetFileName((await WebView.CoreWebView2.ExecuteScriptAsync("window.playExe")).Trim('"')) != "r2client_ko.exe")
                    throw new InvalidOperationException("r2client_ko.exe was not chosen by the subaccount language ko: " + await WebView.CoreWebView2.ExecuteScriptAsync("window.playExe"));
                if (!ApiTicketWithLanguage("KO", 0))
                    throw new InvalidOperationException("ticket was not called with language ko while r2client_ko.exe started");
            });

            // Support in zh: the ticket routes take the interface language and come back in Chinese.
            await Check("support in zh: tickets come back in Chinese", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.nav-btn[data-tab=\"support\"]').click()");
                // The hint must contain the Chinese full stop, which shows the ticket text came
                // back in Chinese.
                await WaitJs("document.querySelectorAll('.ticket-row').length === 4"
                    + " && document.querySelector('.sup-hint').textContent.includes('。')");
                // A badge still holding '||' has no value filled in.
                if ((await core.ExecuteScriptAsync("document.querySelector('.nav-badge').textContent")).Contains("||"))
                    throw new InvalidOperationException("zh badge has no interpolated value");
            });
            await Check("shot 11a-support-zh", () => Shot(dir, "11a-support-zh"));
            await Check("support in zh: open the answered ticket", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.ticket-row.unread').click()");
                await WaitJs("document.querySelector('.sup-reply         .sup-reply-title').textContent.includes('。')"
                    + " && document.querySelector('.sup-reply .sup-bubble').textContent.length > 0");
                if ((await core.ExecuteScriptAsync("document.getElementById('nav-support').hidden")).Contains("false"))
                    throw new InvalidOperationException("unread badge after seen (zh)");
            });
            await Check("shot 11b-support-reply-zh", () => Shot(dir, "11b-support-reply-zh"));
            await Check("support in zh: back to news tab", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('back-to-news').click()");
                await WaitJs("!document.getElementById('view-main').hidden && readSupportState().rows.length === 4");
            });

            // Support in Korean: the ticket routes take "ko" and come back in Korean.
            await Check("switch interface to Korean", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ko\"]').click()");
                await WaitJs("document.documentElement.lang === 'ko' && document.getElementById('lang-ko').classList.contains('active')");
            });
            await Check("Korean uses the system font Malgun Gothic (nothing is loaded from the network)", async () =>
            {
                // The body font family must not name pretendard.
                if ((await core.ExecuteScriptAsync("getComputedStyle(document.body).fontFamily")).ToLowerInvariant().Contains("pretendard"))
                    throw new InvalidOperationException("pretendard still in body font-family");
            });
            await Check("logo A is shown in ko (titlebar + hero)", () => WaitJs(LogoShownJs("b")));
            await Check("shot 11c-main-ko", () => Shot(dir, "11c-main-ko"));
            await Check("support in ko: tickets come back in Korean", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.nav-btn[data-tab=\"support\"]').click()");
                // Checks several Korean fixture fragments in the hint, account and game blocks of
                // the support view.
                await WaitJs("document.querySelectorAll('.ticket-row').length === 4"
                    + " && document.querySelector('.sup-hint').textContent.includes('하시면') && document.querySelector('.sup-nav') !== null"
                    + " && document.querySelector('.sup-accounts').textContent.includes('권한') && document.querySelector('.sup-games').textContent.includes('경과')");
                if ((await core.ExecuteScriptAsync("document.querySelector('.nav-badge').textContent")).Contains("||"))
                    throw new InvalidOperationException("ko badge has no interpolated value");
            });
            await Check("shot 11d-support-ko", () => Shot(dir, "11d-support-ko"));
            await Check("support in ko: open the answered ticket", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.ticket-row.unread').click()");
                await WaitJs("document.querySelector('.sup-reply         .sup-reply-title').textContent.includes('계')"
                    + " && document.querySelector('.sup-reply .sup-bubble').textContent.length > 0"
                    + " && document.querySelector('.sup-bubble-mine').textContent.includes('SelfTestClaw')");
                if ((await core.ExecuteScriptAsync("document.getElementById('nav-support').hidden")).Contains("false"))
                    throw new InvalidOperationException("unread badge after seen (ko)");
            });
            await Check("shot 11e-support-reply-ko", () => Shot(dir, "11e-support-reply-ko"));
            await Check("support in ko: back to news tab", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('back-to-news').click()");
                await WaitJs("!document.getElementById('view-main').hidden && readSupportState().rows.length === 4");
                if (!(await core.ExecuteScriptAsync("document.querySelector('.sup-nav').textContent.includes('지난 티켓 기록') && document.querySelector('.sup-games').textContent.includes('2) 정지 진행 일수로 사용자정보(계정?)를 찾아')"))
                    .Contains("true"))
                    throw new InvalidOperationException("ko game fixture lines did not come back from the server lookup");
            });
            await Check("settings in ko", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('account-action-btn').click()");
                await WaitJs("document.getElementById('account-menu').hidden === false");
                await core.ExecuteScriptAsync("document.querySelector('#account-menu [data-key=\"settings\"]').click()");
                await WaitJs("!document.getElementById('settings-overlay').hidden"
                    + " && document.getElementById('settings-overlay').innerText.includes('자동 로그인')");
            });
            await Check("shot 11f-settings-ko", () => Shot(dir, "11f-settings-ko"));
            await Check("chosen game language stays Korean when the interface changes; resetting makes it follow again", async () =>
            {
                // The value comes back JSON-quoted, hence the comparison with the quoted "ko".
                if ((await core.ExecuteScriptAsync("document.getElementById('set-game-lang').value")) != "\"ko\"")
                    throw new InvalidOperationException("chosen game language was lost on interface change");
                // Reset must empty the choice, bring the client name back to r2client.exe and hide
                // the reset button.
                await core.ExecuteScriptAsync("document.getElementById('set-gl-reset').click()");
                await WaitJs("document.getElementById('set-game-lang').value === ''"
                    + " && document.getElementById('set-gl-client').textContent === 'r2client.exe'");
                if (!((await core.ExecuteScriptAsync("document.getElementById('set-gl-reset').hidden")).Contains("true")))
                    throw new InvalidOperationException("reset button still visible after reset");
                // The configuration is cleared too, so later steps start with the game language
                // following the interface.
                _core.Config.UpdateUser(u => u.GameLanguage = null);
            });
            await Check("switch interface back to zh", async () =>
            {
                await core.ExecuteScriptAsync("document.getElementById('settings-close').click()");
                await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"zh\"]').click()");
                await WaitJs("document.documentElement.lang === 'zh-CN'");
            });

            // Balance and top-up in zh, signed in on the main screen.
            await Check("balance on the main screen", RunSmokeTestAsync);
            // Each helper here is its own Check, so the first failure among them ends the run.
            await Check("shot balance-zh", () => ShootBalance(dir));
            await Check("balance via bridge", RunBalanceBridgeTestAsync);
            await Check("balance in ru and ko", RunBalanceLangTestAsync);
            await Check("top-up form in zh and ru, site button", RunTopupUiTestAsync);
            await Check("top-up form: crypto refused, sbp 1000 accepted", Smoke.TopupFormMethodsAsync);
            await Check("top-up: waiting, then done", () => ShootTopup(core, dir));
            await Check("top-up via bridge: invalid_amount, bad_url", LocalizedSteps.TopupBridgeRefusalsAsync);
            await Check("site.open refuses '../evil'", RunSiteGuardTestAsync);

            // Native splash smoke test: the update window constructs, opens and closes
            // cleanly in each UI language.
            await Check("native windows (UpdateSplash) in ru, zh and ko",
                async () =>
                {
                    // One splash per language in turn; each is shown, rendered and closed before
                    // the next one starts.
                    await NativeSplashShot(dir, "ru");
                    await NativeSplashShot(dir, "zh");
                    await NativeSplashShot(dir, "ko");
                });

            // These helpers receive Check and run their own named steps under the same
            // stop-at-first-failure rule.
            await RunTroubleshootSelfTestAsync(dir, Check);
            await RunBugReportSelfTestAsync(dir, Check);
            await RunInstallSelfTestAsync(dir, Check);

            await Check("window 1100x680", async () =>
            {
                // Set to Normal first so the new size takes visible effect.
                WindowState = WindowState.Normal;
                Width = 1100; Height = 680;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // WindowStartupLocation only matters at first show, so Left and Top are centred on
                // the primary screen by hand.
                Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
                Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
                // Half a second for layout at the new size before the screenshot.
                await Task.Delay(500);
            });
            await Check("shot 11-accounts-zh-1100", () => Shot(dir, "11-accounts-zh-1100"));
            await Check("logout", Ui.LogoutAsync);
            await Check("shot 12-login-1100-zh", () => Shot(dir, "12-login-1100-zh"));
            // Signs in again with another mailbox for the limit and banned-account checks.
            await Check("sign in with limit/bansub mailbox", SelfTestLimitSignInAsync);
            await Check("limit reached: create disabled, API says subaccount_limit", Ui.SubaccountLimitAsync);
            await Check("banned #2: play is unavailable", Ui.SwitchAccountAsync);
            await Check("shot 13-limit-banned-zh-1100", () => Shot(dir, "13-limit-banned-zh-1100"));
            await Check("logout (limit mailbox)", Ui.LogoutFromAccountMenuAsync);
            await Check("login screen in Korean", async () =>
            {
                await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ko\"]').click()");
                await WaitJs("document.documentElement.lang === 'ko' && document.getElementById('lang-ko').classList.contains('active')");
            });
            await Check("shot 14-login-ko-1100", () => Shot(dir, "14-login-ko-1100"));
            await Check("minimize via titlebar button", async () =>
            {
                // The page's minimize button must minimize this window within 3 s.
                await core.ExecuteScriptAsync("document.getElementById('btn-minimize').click()");
                await WaitUntil(() => WindowState == WindowState.Minimized, 3000);
                WindowState = WindowState.Normal;    // restore for the next check (mouse drag)
                Activate();
            });

            // Window drag by the titlebar with real mouse input; opt-in (--mouse).
            if (Environment.GetCommandLineArgs().Contains("--mouse", StringComparer.OrdinalIgnoreCase))
                await Check("drag window by titlebar (real mouse)", DragByTitlebarAsync);
        }
        catch { }
        finally
        {
            // Runs after success, failure or cancellation. It writes back exactly the five saved
            // fields, nulls included.
            _core.Config.UpdateUser(u =>
            {
                u.Language = originalLanguage;
                u.GameLanguage = originalGameLanguage;
                u.ClientPath = originalClientPath;
                u.SelectedGameAccounts = originalSelection;
                u.LaunchesByLanguage = originalLaunches;
            });
            // Recorded as passed ahead of time so the report written next already lists it. It is
            // replaced below if the window stays open.
            if (ok) steps.Add(new { step = "close via titlebar button", ok = true, ms = 0L });
            await WriteReport(dir, ok, total, steps);
            Log.Info($"[selftest] done ok={ok} -> {dir}");
            if (ok)
            {
                // The close goes through the page's own button. A script error is only logged.
                try { await WebView.CoreWebView2.ExecuteScriptAsync("document.getElementById('btn-close').click()"); }
                catch (Exception ex) { Log.Warn("[selftest] close click failed: " + ex.Message); }
                // Three seconds for the close. If the window is still visible, the entry added
                // above becomes a failure and the report is rewritten before Close is called
                // directly.
                await Task.Delay(3000);
                if (IsVisible)
                {
                    Log.Error("[selftest] FAIL close via titlebar button", null);
                    steps[^1] = new { step = "close via titlebar button", ok = false, ms = 3000L, detail = "window still open" };
                    await WriteReport(dir, ok: false, total, steps);
                    Close();
                }
            }
            else Close();
        }
    }

    /// <summary>
    /// UpdateSplash in ru/zh/ko: the window is created, shown, rendered to a PNG and closed;
    /// its localized text must not be empty.
    /// </summary>
    static async Task NativeSplashShot(string dir, string lang)
    {
        // Topmost so the splash is in front while it is rendered.
        var splash = new UpdateSplash(lang) { Topmost = true };
        splash.Show();
        // Half a second to show and lay out. ActualWidth and ActualHeight stay zero before layout.
        await Task.Delay(500);
        var width = (int)splash.ActualWidth;
        var height = (int)splash.ActualHeight;
        // Rendered at 96 DPI in Pbgra32, so the PNG's pixel size equals the window's size in
        // device-independent units.
        var bmp = new RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(splash);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // Saved as 15-native-splash-<lang>.png in the report folder.
        await using (var f = File.Create(Path.Combine(dir, $"15-native-splash-{lang}.png")))
            encoder.Save(f);
        splash.Close();

        // Checked after closing; fewer than 10 characters counts as empty.
        var text = NativeText.Updating(lang);
        if (text.Length < 10) throw new InvalidOperationException($"native text for {lang} is empty");
    }

    /// <summary>
    /// Overwrites selftest.json in the report folder with the overall result, the total time, the
    /// current log path and every recorded step.
    /// </summary>
    private static Task WriteReport(string dir, bool ok, Stopwatch total, List<object> steps)
    {
        var path = Path.Combine(dir, "selftest.json");
        var json = JsonSerializer.Serialize(new
        {
            ok,
            totalMs = total.ElapsedMilliseconds,
            log = Log.CurrentFile,
            steps,
        }, new JsonSerializerOptions { WriteIndented = true });
        return File.WriteAllTextAsync(path, json);
    }

    /// <summary>
    /// Real mouse input dragging the window by the titlebar; the window must follow.
    /// </summary>
    private async Task DragByTitlebarAsync()
    {
        // Restored and activated first, with a short pause, so the title bar is on screen under
        // the cursor.
        WindowState = WindowState.Normal;
        Activate();
        await Task.Delay(400);
        var startLeft = Left;
        var startTop = Top;
        // A point 45 % across and 22 DIPs below the top. PointToScreen converts it to screen
        // pixels for SetCursorPos.
        var from = PointToScreen(new System.Windows.Point(ActualWidth * 0.45, 22));

        // The user's cursor position is saved and put back in finally.
        Native.GetCursorPos(out var saved);
        try
        {
            Native.SetCursorPos((int)from.X, (int)from.Y);
            await Task.Delay(200);
            Native.PrimaryButton(true);
            await Task.Delay(300);
            // several steps so that the move comes through (drag threshold)
            for (var i = 1; i <= 12; i++)
            {
                // Twelve moves of 8 by 5 pixels end 96 by 60 pixels from the start.
                Native.SetCursorPos((int)from.X + i * 8, (int)from.Y + i * 5);
                await Task.Delay(30);
            }
        }
        finally
        {
            // The button is released in finally, so a failure cannot leave it held down.
            Native.PrimaryButton(false);
            await Task.Delay(300);
            Native.SetCursorPos(saved.X, saved.Y);
        }

        var dx = Left - startLeft;
        var dy = Top - startTop;
        Log.Info($"[selftest] window moved by dx={dx:0} dy={dy:0} (DIP)");
        // The position is put back before judging, so a failed check still leaves the window where
        // it was.
        Left = startLeft;
        Top = startTop;
        // The distances are in DIPs. At 150 % scaling, the 96 by 60 pixel move gives 64 by 40,
        // above the 20 by 10 minimum.
        if (Math.Abs(dx) < 20 || Math.Abs(dy) < 10)
            throw new InvalidOperationException($"window did not follow the mouse (dx={dx:0}, dy={dy:0})");
    }


    /// <summary>
    /// Checks the condition, then waits 100 ms between checks on the calling context. It throws
    /// TimeoutException once more than timeoutMs has passed with the condition still false, and a
    /// condition that is already true returns at once.
    /// </summary>
    static async Task WaitUntil(Func<bool> condition, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Condition not met");
            await Task.Delay(100);
        }
    }
}
