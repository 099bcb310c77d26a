/*
 * Drives the launcher's web page through script calls in a fixed series of UI checks covering
 * settings, reload, Play, support and page language. Each step clicks elements, then waits on a
 * DOM or bridge condition with a timeout in milliseconds. The Play checks also read the launcher
 * log from a line count taken before the click, so only lines written after it are looked at. A
 * broken expectation throws InvalidOperationException.
 */
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using JalsaRen.Launcher.Bridge;
using MessageBox = System.Windows.MessageBox;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window, IWindowHost
{
    // The game language is chosen apart from the interface language and must survive a save.
    public async Task AssertSettingsGameLanguage()
    {
        // Waits until three game-language options and four interface-language options are
        // rendered, so the later selectors find their elements.
        await WaitJs("document.querySelectorAll('#set-game-language [data-value]').length === 3 && document.querySelectorAll('#set-language [data-value]').length === 4", 3000);
        await WaitJs("document.querySelector('#set-game-language [data-value=\"zh\"]').getAttribute('aria-checked') === 'true'", 3000);
        await core.ExecuteScriptAsync("document.querySelector('#set-game-language [data-value=\"ko\"]').click()");
        await WaitJs("document.querySelector('#set-game-language [data-value=\"ko\"]').getAttribute('aria-checked') === 'true'", 3000);
        await Task.Delay(300);
        await Shot(dir, "10b-settings-game-language-zh");
        await core.ExecuteScriptAsync("document.getElementById('settings-save').click()");
        await WaitJs("document.body.dataset.screen === 'main'", 8000);
        // window.__t is cleared first so a value from an earlier step cannot satisfy the wait. A
        // rejected call stores the error code instead.
        await core.ExecuteScriptAsync("window.__t = null; Bridge.call('settings.get').then((s) => window.__t = s.gameLanguage + ':' + s.gameLanguageChosen + ':' + s.resolvedLanguage, (e) => window.__t = e.code)");
        // Expects game language ko, marked as chosen, while the resolved interface language stays
        // zh. This shows the two settings are kept apart.
        await WaitJs("window.__t === 'ko:true:zh'", 5000);
    }

    // After a reload the page comes back on the main screen with the same account.
    public async Task AssertReloadKeepsAccount()
    {
        await core.ExecuteScriptAsync("location.reload()");
        await Task.Delay(800);
        await WaitJs("document.body.dataset.screen === 'main'", 15000);
        await WaitJs("document.getElementById('acc-current-name').textContent === '账号 2'", 10000);
        await Task.Delay(400);
    }

    // Play must stop at the exe prompt without asking for a ticket.
    public async Task AssertExeTryAgain()
    {
        // Records the log position before the click, so LogContainsSince only looks at lines
        // written afterwards.
        var logAtPlay = LogLines();
        await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
        await WaitJs("document.getElementById('btn-play').dataset.state === 'error'", 8000);
        await WaitJs("document.getElementById('play-msg').classList.contains('is-error') && document.getElementById('play-msg').textContent.trim().length > 10",
            3000);

        // A "ticket for" entry after the click means a ticket was requested before the missing exe
        // stopped Play.
        if (LogContainsSince("ticket for", logAtPlay))
        {
            throw new InvalidOperationException("a ticket was requested although the exe is missing");
        }
        await Task.Delay(300);
    }

    // With a Korean client in the folder, Play starts that one and tells the API the language.
    public async Task AssertKoreanClientStarts()
    {
        // Creates the client file by name in the fake client folder before Play is clicked.
        File.WriteAllText(Path.Combine(_fakeClientDir, "r2client_ko.exe"), "fake");
        var logAtPlay = LogLines();
        await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
        await WaitJs("document.getElementById('btn-play').dataset.state === 'started'", 15000);
        var dryRun = LastDryRunStart();
        // The backslash and closing quote make the check match the whole file name at the end of a
        // quoted path, not just a suffix of a longer name.
        if (!dryRun.Contains("\\r2client_ko.exe\"", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("expected r2client_ko.exe in: " + dryRun.Trim());
        }
        if (!ApiTicketWithLanguage("ko", logAtPlay))
        {
            throw new InvalidOperationException("API was not told game language ko");
        }
    }

    public async Task AssertSupportPage()
    {
        await core.ExecuteScriptAsync("document.getElementById('tab-support').click()");
        await WaitJs("document.querySelectorAll('#support-list .sup-item').length === 4", 8000);
        await Task.Delay(500);
    }

    public async Task OpenSupportCode()
    {
        // Picks the support item whose text contains '2771' and clicks its header. If no item
        // matches, the script throws inside the page.
        await core.ExecuteScriptAsync("[...document.querySelectorAll('#support-list .sup-item')].find((n) => n.textContent.includes('2771')).querySelector('.sup-head').click()");
        await WaitJs("!!document.querySelector('#support-list .sup-block--reply')", 5000);
        await Task.Delay(1000);
    }

    public async Task SwitchPageToKorean()
    {
        await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"ko\"]').click()");
        // Non-empty Play button text shows the page has re-rendered after the language change.
        await WaitJs("document.documentElement.lang === 'ko' && document.getElementById('btn-play').textContent.trim().length > 0", 5000);
        await Task.Delay(700);
    }
}
