/*
 * Drives the launcher's web UI through scripted scenarios, running JavaScript via core and polling
 * conditions or taking screenshots via driver. One scenario checks that two bridge calls are
 * rejected with specific error codes. The other switches the UI to Russian and walks three
 * troubleshooting flows: antivirus, run-as-admin and the support report. It then opens the
 * newest-named report archive on disk and checks its contents.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace JalsaRen.Launcher;

public partial class MainWindow
{
    private sealed partial class JalsaRenApp
    {
        internal async Task TopupBridgeRefusalsAsync()
        {
            // window.__t is reset to null before each call so a result left by an earlier call
            // cannot satisfy the following wait; it ends as 'ok' on success or the error's code on
            // rejection.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('account.topup.create', {coins: 50, method: 'sbp'}).then(() => window.__t = 'ok', (e) => window.__t = e.code)");
            await driver.WaitJs("window.__t === 'invalid_amount'", 5000);
            // Passes only if the checkout call rejects this plain-http URL with code 'bad_url'.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('topup.openCheckout', {url: 'http://evil.example/x'}).then(() => window.__t = 'ok', (e) => window.__t = e.code)");
            await driver.WaitJs("window.__t === 'bad_url'", 5000);
        }

        internal async Task TroubleshootLocalizedAsync()
        {
            await switchLang("ru");
            await core.ExecuteScriptAsync("Troubleshoot.show('client_removed', null)");
            await waitPanel("problem");
            await core.ExecuteScriptAsync("document.querySelector('.ts-step[data-action=\"antivirus\"] .btn').click()");
            await waitPanel("antivirus");
            await driver.WaitJs("document.querySelectorAll('.ts-av-steps li').length === 5 && document.querySelector('.ts-path-value').textContent.includes('fake_client')", 3000);
            await driver.Shot(dir, "ts-antivirus-ru");
            await core.ExecuteScriptAsync("document.querySelector('.ts-foot .link').click()");
            await waitPanel("problem");
            await closePanel();
            await core.ExecuteScriptAsync("Troubleshoot.show('update_dir_no_access', null)");
            await waitPanel("problem");
            await core.ExecuteScriptAsync("document.querySelector('.ts-step[data-action=\"run_admin\"] .btn').click()");
            await waitPanel("admin");
            await driver.Shot(dir, "ts-run-admin-ru");
            // Either outcome is accepted: an action button is shown, or the text equals the
            // localized 'ts.admin.already' message, so the run does not depend on whether the
            // process already has admin rights.
            await driver.WaitJs(
                "!!document.querySelector('#ts-overlay .ts-actions .btn') || document.querySelector('#ts-overlay .ts-text').textContent === I18n.t('ts.admin.already')",
                5000);
            // The script result comes back as a string, so only the exact text "true" means the
            // button is absent and the click is skipped.
            var endHidden = await core.ExecuteScriptAsync("!document.querySelector('#ts-overlay .ts-actions .btn')");
            if (endHidden != "true")
            {
                // The log line count is captured before clicking so the wait below succeeds only
                // once the click has added new log output.
                var from = LogLines();
                await core.ExecuteScriptAsync("document.querySelector('#ts-overlay .ts-actions .btn').click()");
                await WaitUntil(() => LogLines() > from, 5000);
            }

            await closePanel();
            await core.ExecuteScriptAsync("Troubleshoot.show('client_crashed', null)");
            await waitPanel("problem");
            await core.ExecuteScriptAsync("document.querySelector('.ts-step[data-action=\"report\"] .btn').click()");
            await waitPanel("report");
            // Allows up to 60 seconds for at least three report items to be gathered.
            await driver.WaitJs("document.querySelectorAll('.ts-report-list li').length >= 3", 60000);
            await driver.WaitJs(
                "[...document.querySelectorAll('.ts-report-list li')].some((l) => l.dataset.id === 'system')", 3000);
            await driver.Shot(dir, "ts-report-preview-ru");
            await core.ExecuteScriptAsync("document.querySelector('.ts-actions .btn').click()");
            await driver.WaitJs("document.querySelector('.ts-text.is-ok') && document.querySelector('.ts-text.is-ok').textContent.includes('.zip')", 30000);
            var zip = Directory.GetFiles(JalsaRen.Launcher.Services.Troubleshoot.SupportReport.ReportsDir, "jalsaren-report-*.zip");
            if (zip.Length == 0)
            {
                throw new InvalidOperationException("report archive was not created");
            }

            // Opens the lexically last matching path among the report archives.
            using (var archive = ZipFile.OpenRead(zip.OrderBy(f => f).Last()))
            {
                if (archive.Entries.All(e => e.FullName != "system.txt"))
                {
                    throw new InvalidOperationException("system.txt is missing in the report");
                }

                // Any entry whose name contains "session", in any letter case, fails the check.
                if (archive.Entries.Any(e => e.FullName.Contains("session", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("the session file must never be in the report");
                }
            }

            await driver.Shot(dir, "ts-report-created-ru");
            await closePanel();
        }
    }
}
