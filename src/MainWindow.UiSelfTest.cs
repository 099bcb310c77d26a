/*
 * Self-test steps that drive the launcher's WebView2 page by running JavaScript in the core
 * webview, then waiting until a JavaScript condition holds within a time limit. UiSelfTest clicks
 * page controls and waits on the body's screen marker or on element states. ThemeSelfTest compares
 * the configured theme with an expected one and writes a saved theme back. InstallTest calls
 * bridge methods, checks their JSON replies and the files on disk, and throws
 * InvalidOperationException on any mismatch; its move step resets the user config and game folder
 * in a finally block whether it passes or not.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using JalsaRen.Launcher.Bridge;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window, IWindowHost
{
    private sealed partial class UiSelfTest
    {
        internal async Task LogoutAsync()
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-logout').click()");
            await run.window.driver.WaitJs("document.body.dataset.screen === 'login'", 10000);
            // Extra half-second pause after the login marker appears, before the next step runs.
            await Task.Delay(500);
        }

        internal async Task SubaccountLimitAsync()
        {
            await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
            await run.window.driver.WaitJs("document.getElementById('acc-new-btn').disabled === true", 5000);
            // window.__t is cleared first so a value from an earlier call cannot satisfy the wait;
            // a rejection records the code and whether retryAfterSec is positive, e.g.
            // 'subaccount_limit:true'.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('game.accounts.create', {}).then(() => window.__t = 'ok', e => window.__t = e.code + ':' + (e.retryAfterSec > 0))");
            await run.window.driver.WaitJs("window.__t === 'subaccount_limit:true'", 5000);
        }

        internal async Task SwitchAccountAsync()
        {
            // Clicks the second row (index 1), so the list needs at least two accounts.
            await core.ExecuteScriptAsync("document.querySelectorAll('#acc-list .acc-row')[1].querySelector('.acc-row-main').click()");
            await run.window.driver.WaitJs("document.getElementById('btn-play').disabled === true", 5000);
            // Reopens the account menu after the switch and waits until its popup is visible.
            await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
            await run.window.driver.WaitJs("!document.getElementById('acc-pop').hidden", 3000);
        }

        internal async Task LogoutFromAccountMenuAsync()
        {
            await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
            // Logout is clicked right after opening the menu, with no wait for the popup in
            // between.
            await core.ExecuteScriptAsync("document.getElementById('btn-logout').click()");
            await run.window.driver.WaitJs("document.body.dataset.screen === 'login'", 10000);
        }

        internal async Task SwitchToKoreanAsync()
        {
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ko\"]').click()");
            // Both conditions are required, so the wait ends only once the Korean text is actually
            // rendered in the button.
            await run.window.driver.WaitJs("document.documentElement.lang === 'ko' && document.getElementById('btn-get-code').textContent.trim().length > 0", 5000);
            await Task.Delay(500);
        }

        internal async Task MinimizeAndRestoreAsync()
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-minimize').click()");
            await WaitUntil(run.window.isMinimized, 3000);
            // Restores and activates the window so the steps that follow run in a visible, focused
            // window.
            run.window.driver.WindowState = WindowState.Normal;
            run.window.driver.Activate();
            await Task.Delay(500);
        }
    }

    private sealed class ThemeSelfTest
    {
        /// <summary>
        /// Theme name the config is expected to hold.
        /// </summary>
        public string next;

        /// <summary>
        /// Theme value that RestoreTheme writes back.
        /// </summary>
        public string savedTheme;

        public UiSelfTest scope;

        internal bool IsThemeApplied()
        {
            // Plain string equality, so a case difference counts as not applied.
            return scope.run.window.driver._core.Config.Theme == next;
        }

        internal void RestoreTheme(UserSettings u)
        {
            u.Theme = savedTheme;
        }
    }

    private sealed partial class InstallTest
    {
        public CoreWebView2 core;

        public MainWindow owner;

        public string statusJson;

        public string dir;

        public string target;

        internal async Task CheckInstallStatusAsync()
        {
            // The raw reply stays in statusJson after the method returns.
            statusJson = await EvalJson("Bridge.call('install.status')");
            using JsonDocument status = JsonDocument.Parse(statusJson);
            // GetProperty throws if the key is absent; GetString gives null for a JSON null.
            string mode = status.RootElement.GetProperty("mode").GetString();
            string location = status.RootElement.GetProperty("location").GetString();
            if (mode != "install")
            {
                throw new InvalidOperationException("mode=" + mode + " location=" + location);
            }

            // GetBoolean throws if "auto" is not a JSON boolean.
            if (status.RootElement.GetProperty("auto").GetBoolean())
            {
                throw new InvalidOperationException("auto must be false in the self-test");
            }

            // Passes when the overlay element is missing or hidden.
            await owner.WaitJs("!document.getElementById('inst-overlay') || document.getElementById('inst-overlay').hidden", 2000);
        }

        internal async Task MoveOldClientAsync()
        {
            string old = Path.Combine(dir, "old_desktop", "client");
            // Removes any earlier fake tree so each run starts from the same files.
            if (Directory.Exists(Path.Combine(dir, "old_desktop")))
            {
                Directory.Delete(Path.Combine(dir, "old_desktop"), recursive: true);
            }

            Directory.CreateDirectory(Path.Combine(old, "env"));
            File.WriteAllText(Path.Combine(old, "r2client.exe"), "fake");
            File.WriteAllText(Path.Combine(old, "env", "R2.cfg"), "x");
            string gameDir = Path.Combine(AppPaths.BaseDir, "client");
            // Clearing the game folder means the exe check after the move proves it was copied by
            // this call.
            if (Directory.Exists(gameDir))
            {
                Directory.Delete(gameDir, recursive: true);
            }

            try
            {
                // JsonSerializer.Serialize quotes and escapes the path so it forms a valid
                // JavaScript string literal.
                string response = await EvalJson("Bridge.call('install.moveClient', { dir: " + JsonSerializer.Serialize(old) + ", action: 'move' })");
                // Substring test, so the reply must contain exactly "moved":true in compact form.
                if (!response.Contains("\"moved\":true"))
                {
                    throw new InvalidOperationException(response);
                }

                if (!File.Exists(Path.Combine(gameDir, "r2client.exe")) || Directory.Exists(old))
                {
                    throw new InvalidOperationException("game was not moved");
                }

                response = await EvalJson("Bridge.call('install.moveClient', { dir: " + JsonSerializer.Serialize(old) + ", action: 'decline' })");
                // The null-conditional with != true treats a null DeclinedClientDirs as a failure;
                // the path is compared in its normalized form.
                if (!response.Contains("\"declined\":true") || owner._core.Config.User.DeclinedClientDirs?.Contains(InstallLocation.Normalize(old)) != true)
                {
                    throw new InvalidOperationException("decline not remembered: " + response);
                }
            }
            finally
            {
                // Resets the client path to the fake client folder and clears declined folders, so
                // later steps see the same state after a pass or a failure.
                owner._core.Config.UpdateUser(u =>
                {
                    u.ClientPath = owner._fakeClientDir;
                    u.DeclinedClientDirs = null;
                });
                if (Directory.Exists(gameDir))
                {
                    Directory.Delete(gameDir, recursive: true);
                }
            }
        }
    }
}
