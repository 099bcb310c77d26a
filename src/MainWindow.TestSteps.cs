/*
 * Test steps that drive the launcher's web page by running JavaScript through
 * core.ExecuteScriptAsync, then poll with run.window.driver.WaitJs until a page expression is true
 * or the millisecond timeout passes. Bridge calls store their outcome in window.__t so a later
 * wait can read it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using JalsaRen.Launcher.Bridge;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window, IWindowHost
{
    private sealed partial class TestSteps
    {
        internal Task ClickNewsTab()
        {
            return core.ExecuteScriptAsync("document.getElementById('tab-news').click()");
        }

        /// <summary>
        /// Runs the same click as ClickNewsTab, and neither waits for any result.
        /// </summary>
        internal Task ClickNewsTabAgain()
        {
            return core.ExecuteScriptAsync("document.getElementById('tab-news').click()");
        }

        internal async Task PlayRefusedWhileWorldOffline()
        {
            var logStart = MainWindow.LogLines();
            // Resetting window.__t to null first stops a value left by an earlier step from
            // satisfying the wait. The call sets 'ok' on success or the error code on failure.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('game.play', {}).then(() => window.__t = 'ok', e => window.__t = e.code)");
            await run.window.driver.WaitJs("window.__t === 'server_offline'", 10000);
            // Only log lines written after logStart are searched, so earlier ticket requests do
            // not count.
            if (MainWindow.LogContainsSince("[mock-api] ticket", logStart))
                throw new InvalidOperationException("a ticket was requested while the world is offline");
        }

        internal async Task ClientPollReportsDisabled()
        {
            // The result is formatted as enabled:changed, so 'false:false' means both flags were
            // false.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('client.poll').then((r) => window.__t = r.enabled + ':' + r.changed, e => window.__t = e.code)");
            await run.window.driver.WaitJs("window.__t === 'false:false'", 5000);
        }

        internal async Task PlayButtonStarts()
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-play').click()");
            await run.window.driver.WaitJs("document.getElementById('btn-play').dataset.state === 'started'", 15000);
        }

        internal async Task SupportTabListsTickets()
        {
            await core.ExecuteScriptAsync("document.getElementById('tab-support').click()");
            await run.window.driver.WaitJs("document.querySelectorAll('#support-list .sup-item').length === 4", 8000);
            await run.window.driver.WaitJs("document.querySelector('.support-foot').textContent.includes('R →')", 3000);
            await Task.Delay(500);
        }

        internal async Task SupportReplyClearsBadge()
        {
            // Clicks the header of the first item whose text contains '2771'. If no item matches,
            // find returns undefined and the script fails.
            await core.ExecuteScriptAsync("[...document.querySelectorAll('#support-list .sup-item')].find((n) => n.textContent.includes('2771')).querySelector('.sup-head').click()");
            await run.window.driver.WaitJs("!!document.querySelector('#support-list .sup-block--reply') && document.getElementById('support-badge').hidden", 5000);
            await Task.Delay(1000);
        }
    }
}
