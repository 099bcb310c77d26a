/*
 * Scripted UI steps that drive the launcher's web page for a capture run. Each step runs
 * JavaScript through core.ExecuteScriptAsync, usually a click or a Bridge call, then blocks on
 * run.capture.driver.WaitJs until a page condition holds or its millisecond timeout passes. Some
 * steps add a fixed delay afterwards. Steps rely on earlier page state: ExpandSupportReply
 * searches the list that OpenSupportTab waits for, and VerifyGameLanguageSettings ends by
 * returning to the 'main' screen.
 */
using JalsaRen.Launcher.Bridge;

namespace JalsaRen.Launcher;

public partial class MainWindow : IWindowHost
{
    private sealed partial class CaptureSteps
    {
        internal async Task OpenSupportTab()
        {
            await core.ExecuteScriptAsync("document.getElementById('tab-support').click()");
            // Two separate waits: first for exactly four items, then for one whose text holds the
            // given string, so both the count and the content have loaded.
            await run.capture.driver.WaitJs("document.querySelectorAll('#support-list .sup-item').length === 4", 8000);
            await run.capture.driver.WaitJs("[...document.querySelectorAll('#support-list .sup-item')].some((n) => n.textContent.includes('길드'))", 3000);
            await Task.Delay(500);
        }

        internal async Task ExpandSupportReply()
        {
            // The click runs only when no reply block exists yet. If no item contains '2771', find
            // returns undefined and the script throws.
            await core.ExecuteScriptAsync("if (!document.querySelector('#support-list .sup-block--reply')) [...document.querySelectorAll('#support-list .sup-item')].find((n) => n.textContent.includes('2771')).querySelector('.sup-head').click()");
            await run.capture.driver.WaitJs("!!document.querySelector('#support-list .sup-block--reply')", 5000);
            await Task.Delay(1000);
        }

        internal async Task OpenSettings()
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-settings').click()");
            await run.capture.driver.WaitJs("document.body.dataset.screen === 'settings'", 5000);
            await run.capture.driver.WaitJs("document.querySelector('#set-game-language [data-value=\"ko\"]').getAttribute('aria-checked') === 'true'", 3000);
            await Task.Delay(500);
        }

        internal async Task VerifyGameLanguageSettings()
        {
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ru\"]').click()");
            await run.capture.driver.WaitJs("document.documentElement.lang === 'ru'", 5000);
            // window.__t is reset to null first so the following wait cannot match a value left by
            // an earlier call. A rejection stores the error code, so the wait fails instead of
            // passing.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.get').then((s) => window.__t = s.gameLanguage + ':' + s.gameLanguageChosen + ':' + s.resolvedLanguage, (e) => window.__t = e.code)");
            // Expected: stored 'ko', chosen true, resolved 'ru', which matches the interface
            // language picked just before.
            await run.capture.driver.WaitJs("window.__t === 'ko:true:ru'", 5000);
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.set', {gameLanguage: null}).then((s) => window.__t = s.gameLanguage + ':' + s.gameLanguageChosen, (e) => window.__t = e.code)");
            // After clearing with null, gameLanguage reports the interface language 'ru' and
            // chosen becomes false.
            await run.capture.driver.WaitJs("window.__t === 'ru:false'", 5000);
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.set', {gameLanguage: 'fr'}).then(() => window.__t = 'ok', (e) => window.__t = e.code)");
            // 'fr' must be rejected with the error code bad_language, not accepted.
            await run.capture.driver.WaitJs("window.__t === 'bad_language'", 5000);
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ko\"]').click()");
            await run.capture.driver.WaitJs("document.documentElement.lang === 'ko'", 5000);
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.get').then((s) => window.__t = s.gameLanguage + ':' + s.gameLanguageChosen, (e) => window.__t = e.code)");
            // With no chosen language, gameLanguage follows the interface back to 'ko'.
            await run.capture.driver.WaitJs("window.__t === 'ko:false'", 5000);
            await core.ExecuteScriptAsync("document.getElementById('settings-back').click()");
            await run.capture.driver.WaitJs("document.body.dataset.screen === 'main'", 5000);
        }

        internal async Task SwitchToChinese()
        {
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"zh\"]').click()");
            // The 'zh' switch sets the document lang to 'zh-CN', not 'zh'.
            await run.capture.driver.WaitJs("document.documentElement.lang === 'zh-CN'", 5000);
            await Task.Delay(500);
        }

        internal async Task CaptureAccountsChinese()
        {
            await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
            await run.capture.driver.WaitJs("document.querySelectorAll('#acc-list .acc-row').length === 3", 5000);
            await run.capture.driver.Shot(run.capture.dir, "11-accounts-zh-1100");
            // The same element is clicked a second time after the screenshot is taken.
            await core.ExecuteScriptAsync("document.getElementById('acc-current').click()");
        }
    }
}
