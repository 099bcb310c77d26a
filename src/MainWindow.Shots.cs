/*
 * Drives the launcher's WebView UI into fixed states and captures a named screenshot of each: the
 * install dialog run from a zip temp folder, the install dialog offering to move a found client,
 * the balance view and the top-up dialog. Each routine injects script through ExecuteScriptAsync,
 * waits on DOM conditions, calls Shot with a name ending in the language, then closes what it
 * opened.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window
{
    #region shots

    // 从压缩包临时目录直接运行: 客户端必须迁移, 勾选项锁定.
    async Task ShootInstallZip(CoreWebView2 core, string statusJson, string dir, string lang)
    {
        await SetLang(lang);
        // Object.assign lets the literal's fields override statusJson, so location, directories
        // and client always come from these demo values; mustMove true is what locks the checkbox
        // checked below.
        await core.ExecuteScriptAsync("Install.show(Object.assign(" + statusJson + ", { location: 'zipTemp', baseDir: 'C:\\\\Users\\\\demo\\\\AppData\\\\Local\\\\Temp\\\\Temp1_JalsaRenLauncher-0.3.0.zip', installedDir: null, recommendedDir: 'C:\\\\Games\\\\JalsaRen', client: { dir: 'C:\\\\Users\\\\demo\\\\AppData\\\\Local\\\\Temp\\\\Temp1_JalsaRenLauncher-0.3.0.zip\\\\client', found: true, movable: true, mustMove: true, bytes: 4831838208 } }))");
        await WaitInstallView("install");
        // The checkbox must be both checked and disabled, the locked state that mustMove produces.
        await WaitJs("document.getElementById('inst-move-client').checked && document.getElementById('inst-move-client').disabled", 3000);
        await WaitJs("document.getElementById('inst-dir').value === 'C:\\\\Games\\\\JalsaRen' && document.querySelector('.inst-list').children.length === 3", 3000);
        await Shot(dir, "inst-zip-" + lang);
        await CloseInstall();
    }

    // 已安装但发现别处的客户端: 询问是否迁移.
    async Task ShootInstallFound(CoreWebView2 core, string dir, string lang)
    {
        await SetLang(lang);
        await core.ExecuteScriptAsync("Install.show({ mode: 'moveClient', location: 'installed', baseDir: 'C:\\\\Games\\\\JalsaRen', auto: false, client: { dir: 'C:\\\\Users\\\\demo\\\\Desktop\\\\JalsaRenLauncher-0.3.0\\\\client', found: true, movable: true, bytes: 4831838208, target: 'C:\\\\Games\\\\JalsaRen\\\\Game' } })");
        await WaitInstallView("moveClient");
        await WaitJs("!!document.getElementById('inst-decline') && !!document.getElementById('inst-go')", 3000);
        await Shot(dir, "inst-found-" + lang);
        await CloseInstall();
    }

    /// <summary>
    /// No setup runs here; whatever the page already shows is captured.
    /// </summary>
    Task ShootBalance(string dir) => Shot(dir, "balance-zh");

    // 充值对话框: 先拍 waiting 再让它走完, 落定后拍 done.
    // done 仍开着, 再点确认关掉.
    async Task ShootTopup(CoreWebView2 core, string dir)
    {
        // Marks the log position before the click so the TopupLogged wait only considers later
        // output.
        var from = LogLines();
        await core.ExecuteScriptAsync("document.querySelector('#topup-overlay .topup-primary').click()");
        await WaitJs("document.querySelector('.topup-panel').dataset.view === 'waiting'", 6000);
        await WaitUntil(() => TopupLogged(from), 5000);
        await Shot(dir, "topup-waiting-zh");

        await core.ExecuteScriptAsync("document.querySelector('#topup-overlay .ts-foot-right .btn').click()");
        await Task.Delay(800);
        // Clicks only if the button still exists, since calling click on a null querySelector
        // result would throw.
        await core.ExecuteScriptAsync(ClickTopupFootIfShown);
        await WaitJs("document.querySelector('.topup-panel').dataset.view === 'done'", 8000);
        await WaitJs("document.querySelector('#topup-overlay .ts-summary').classList.contains('is-ok')", 3000);
        await Shot(dir, "topup-done-zh");

        // The done view stays open, so the same footer button closes it, confirmed by the overlay
        // becoming hidden.
        await core.ExecuteScriptAsync("document.querySelector('#topup-overlay .ts-foot-right .btn').click()");
        await WaitJs("document.getElementById('topup-overlay').hidden", 3000);
    }

    const string ClickTopupFootIfShown = "var b=document.querySelector('#topup-overlay .ts-foot-right .btn'); if(b) b.click();";

    #endregion
}
