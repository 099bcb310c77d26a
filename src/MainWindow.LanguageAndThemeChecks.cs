/*
 * Builds an ordered list of asynchronous self-check steps that drive the launcher's web page
 * through WebView2 scripts, then poll page or host state with WaitJs or WaitUntil until an
 * expected condition holds within a timeout. Bridge steps reset window.__t, store a result or
 * error code in it, and wait for a specific value. The steps depend on array order: later ones
 * assume the Chinese language chosen earlier and the settings screen opened before the theme and
 * options steps. The theme step changes shared config and puts it back in finally.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using JalsaRen.Launcher.Bridge;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window, IWindowHost
{
    /// <summary>Self-check steps against the live page: account rename errors, game language
    /// selection and its effect on the game start, settings/options screens, and theme cycling.</summary>
    private Func<Task>[] LanguageAndThemeChecks(CoreWebView2 core, string theme) =>
    [
        async () =>
        {
            // An id of 999999 is expected to match no account, so the call must reject with the
            // code not_found rather than resolve.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('game.accounts.rename', {id: 999999, label: 'x'}).then(() => window.__t = 'ok', e => window.__t = e.code)");
            await WaitJs("window.__t === 'not_found'", 5000);
        },
        async () =>
        {
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.get').then((s) => window.__t = s.gameLanguage + ':' + s.gameLanguageChosen + ':' + s.resolvedLanguage, (e) => window.__t = e.code)");
            // Before any choice, game language, chosen flag and resolved language must read ru,
            // false and ru, joined by colons.
            await WaitJs("window.__t === 'ru:false:ru'", 5000);
        },
        async () =>
        {
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"zh\"]').click()");
            await WaitJs("document.documentElement.lang === 'zh-CN'", 5000);
            await Task.Delay(700);
        },
        async () =>
        {
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.get').then((s) => window.__t = s.gameLanguage + ':' + s.gameLanguageChosen, (e) => window.__t = e.code)");
            // Switching the launcher UI to zh is expected to move the game language to zh while
            // gameLanguageChosen stays false.
            await WaitJs("window.__t === 'zh:false'", 5000);
        },
        async () =>
        {
            await WaitJs("document.getElementById('btn-play').dataset.state === 'ready'", 9000);
            // Log lines are captured before the click so ApiTicketWithLanguage can look only at
            // entries added by this start.
            var logLinesBefore = LogLines();
            await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
            await WaitJs("document.getElementById('btn-play').dataset.state === 'started'", 15000);
            var start = LastDryRunStart();
            // The start command must name the zh client, anchored by the preceding path separator
            // and the closing quote.
            if (!start.Contains("\\r2client_zh.exe\"", StringComparison.Ordinal))
                throw new InvalidOperationException("expected r2client_zh.exe in: " + start.Trim());
            if (!ApiTicketWithLanguage("zh", logLinesBefore))
                throw new InvalidOperationException("API was not told game language zh");
        },
        async () =>
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-settings').click()");
            await WaitJs("document.body.dataset.screen === 'settings'", 5000);
            await Task.Delay(500);
        },
        async () =>
        {
            // Picks the theme after the current one, wrapping around; with three themes and the
            // current at index 2, (2 + 1) % 3 gives 0. A theme missing from All gives -1 + 1, so
            // index 0.
            var next = LauncherTheme.All[(Array.IndexOf(LauncherTheme.All, theme) + 1) % LauncherTheme.All.Length];
            // The stored user theme is captured so the finally block can restore it even if a wait
            // fails.
            var savedTheme = _core.Config.User.Theme;
            try
            {
                // The Ctrl+Shift+T shortcut cycles the theme; both the page and the host config
                // must then report next.
                await core.ExecuteScriptAsync("document.dispatchEvent(new KeyboardEvent('keydown', { code: 'KeyT', key: 'T', ctrlKey: true, shiftKey: true, bubbles: true }))");
                await WaitJs($"window.Theme.current() === '{next}' && document.documentElement.dataset.theme === '{next}'", 3000);
                await WaitUntil(() => _core.Config.Theme == next, 3000);
            }
            finally
            {
                await core.ExecuteScriptAsync("window.Theme.set('" + theme + "')");
                await WaitUntil(() => _core.Config.Theme == theme, 3000);
                // The user config is only rewritten when restoring through the page left it
                // different from the saved value.
                if (_core.Config.User.Theme != savedTheme)
                    _core.Config.UpdateUser(user => user.Theme = savedTheme);
            }
            await WaitJs("window.Theme.current() === '" + theme + "'", 3000);
        },
        async () =>
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-game-options').click()");
            await WaitJs("document.getElementById('toast').classList.contains('is-visible')", 5000);
            await Task.Delay(300);
        },
        async () =>
        {
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('game.options', {}).then((r) => window.__t = 'ok:' + r.dryRun, (e) => window.__t = e.code)");
            // Both a dry-run success and the options_not_found error count as passing.
            await WaitJs("window.__t === 'ok:true' || window.__t === 'options_not_found'", 5000);
        },
    ];
}
