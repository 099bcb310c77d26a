/*
 * Self-checks for the launcher's WebView2 page. Each method injects script through core, then
 * polls a JavaScript condition with WaitJs until a timeout in milliseconds. Shot saves screenshots
 * into dir. Tests that change the language end by switching back to zh, so later checks start from
 * that language.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using JalsaRen.Launcher.Bridge;

namespace JalsaRen.Launcher;

public partial class MainWindow : IWindowHost
{
    private async Task RunTroubleshootSelfTestAsync()
    {
        // An unknown code is used to check that the problem panel still shows the raw code and at
        // least three steps.
        await core.ExecuteScriptAsync("Troubleshoot.show('no_such_code_xyz', null)");
        await WaitPanel("problem");
        await WaitJs(
            "document.querySelector('.ts-code').textContent.includes('no_such_code_xyz') && document.querySelectorAll('.ts-step').length >= 3",
            3000);
        await AssertTsWebView2State();
    }

    private async Task RunSmokeTestAsync()
    {
        await WaitJs("document.body.dataset.screen === 'main'", 5000);
        await WaitJs("document.getElementById('balance').dataset.state === 'ok'", 8000);
        // Non-digits are stripped before comparing, so "1 000" or a currency label still gives
        // 1000; these figures match the shared and total values in the bridge test.
        await WaitJs(
            "document.querySelector('#balance .bal-num').textContent.replace(/\\D/g, '') === '1000'", 3000);
        await WaitJs(
            "document.querySelector('#balance .bal-sub').textContent.replace(/\\D/g, '').includes('1250')", 3000);
        await WaitJs(
            "!document.getElementById('btn-topup').disabled && !!document.getElementById('btn-site')", 3000);
    }

    private async Task RunBalanceBridgeTestAsync()
    {
        await core.ExecuteScriptAsync(
            "window.__t = null; Bridge.call('account.balance').then((b) => window.__t = [b.currency, b.rubPerCoin, b.total, b.shared, b.accounts.length].join(':'), (e) => window.__t = e.code)");
        // Fields in order: currency coin, rubPerCoin 1, total 1250, shared 1000, three accounts.
        await WaitJs("window.__t === 'coin:1:1250:1000:3'", 5000);
    }

    // Topup dialog visuals: form in two languages, then the site button
    private async Task RunTopupUiTestAsync()
    {
        await core.ExecuteScriptAsync("document.getElementById('btn-topup').click()");
        await WaitJs(
            "!document.getElementById('topup-overlay').hidden && document.querySelector('.topup-panel').dataset.view === 'form'",
            5000);
        await WaitJs(
            "document.querySelectorAll('#topup-overlay .topup-amt').length === 6 && document.querySelectorAll('#topup-overlay .topup-method').length === 4",
            3000);
        await Shot(dir, "topup-form-zh");
        await SwitchLangAndWaitAsync("ru");
        // The check compares against I18n.t rather than fixed Russian text, so it holds whatever
        // that translation says.
        await WaitJs("document.querySelector('#topup-overlay .topup-primary .btn-label').textContent === I18n.t('topup.pay')", 3000);
        await Shot(dir, "topup-form-ru");
        await SwitchLangAndWaitAsync("zh");
        // close via ×
        await core.ExecuteScriptAsync("document.querySelector('#topup-overlay .ts-close').click()");
        await WaitJs("document.getElementById('topup-overlay').hidden", 3000);

        // The log line count is taken before the click, so only a new line written after it
        // satisfies WaitUntil.
        var from = LogLines();
        await core.ExecuteScriptAsync("document.getElementById('btn-site').click()");
        await WaitUntil(() => LogLines() > from, 5000);
    }

    private async Task RunBalanceLangTestAsync()
    {
        await SwitchLangAndWaitAsync("ru");
        await WaitJs("document.querySelector('#balance .bal-value').textContent.includes('Баланс')", 3000);
        await WaitJs("document.querySelector('#balance .bal-value').textContent.includes('монет')", 3000);
        await Shot(dir, "balance-ru");
        await SwitchLangAndWaitAsync("ko");
        // The character range matches Hangul syllables, so any Korean text passes.
        await WaitJs("/[가-힣]/.test(document.querySelector('#balance .bal-value').textContent)", 3000);
        await Shot(dir, "balance-ko");
        await SwitchLangAndWaitAsync("zh");
    }

    private async Task RunSiteGuardTestAsync()
    {
        await core.ExecuteScriptAsync(
            "window.__t = null; Bridge.call('site.open', {page: '../evil'}).then(() => window.__t = 'ok', (e) => window.__t = e.code)");
        await WaitJs("window.__t === 'bad_url'", 5000);
    }
}
