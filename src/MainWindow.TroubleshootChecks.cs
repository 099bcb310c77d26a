/*
 * Two dry-run routines drive the launcher's web UI through troubleshooting flows and save
 * screenshots for each language. Each starts from ResetUi, then alternates injected JavaScript
 * clicks with WaitJs, WaitPanel or WaitUntil polls that hold until the page or log reaches the
 * expected state. The crash routine writes a fake client log and simulates a client exit so the
 * problem panel opens. The settings routine opens diagnostics from the settings screen. Russian
 * runs go further, into the installer consent flow or a diagnostic fix, and each routine closes
 * its panel at the end.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using JalsaRen.Launcher.Bridge;

namespace JalsaRen.Launcher;

public partial class MainWindow : IWindowHost
{
    // ----- Dry-run test hooks -------------------------------
    private async Task SimulateClientCrashAsync(string lang)
    {
        await ResetUi(lang);
        string envDir = Path.Combine(_fakeClientDir, "env");
        Directory.CreateDirectory(envDir);
        // The later checks for the loaded-file entry in the facts panel depend on this log
        // content.
        File.WriteAllText(Path.Combine(envDir, "R2Client.log"),
            "2026-10-24 12:00:01 Current Directory: Y:\\\n2026-10-24 12:00:03 Succeeded to load gui/gui.rfs\n2026-10-24 12:00:03 Succeeded to load etc/etc.rfs\n");
        // 0xC0000135 exceeds int.MaxValue, so unchecked reinterprets it as a negative int. The
        // following check expects the panel to report client_dll_missing for it.
        _core.Troubleshoot.SimulateExit(1, unchecked((int)0xC0000135), TimeSpan.FromSeconds(3));
        await WaitPanel("problem");

        await WaitJs("document.querySelector('.ts-code').textContent.includes('client_dll_missing')", 5000);
        await WaitJs("document.querySelector('.ts-facts') && document.querySelector('.ts-facts').textContent.includes('0xC0000135')", 3000);
        await WaitJs("document.querySelector('.ts-facts').textContent.includes('etc/etc.rfs')", 3000);

        await Shot(dir, $"ts-game-crash-{lang}");
        if (lang == "ru")
        {
            await core.ExecuteScriptAsync("document.querySelector('.ts-step[data-action=\"directx\"] .btn').click()");
            await WaitPanel("installer");
            await WaitJs("document.querySelector('.ts-facts-dl').textContent.includes('download.microsoft.com')", 3000);
            await Shot(dir, "ts-installer-consent-ru");
            // Calling installer.run directly, without going through consent, must be rejected with
            // bad_request. window.__t records the call's outcome for polling.
            await core.ExecuteScriptAsync("window.__t = null; Bridge.call('installer.run', {id: 'directx'}).then(() => window.__t = 'ok', (e) => window.__t = e.code)");
            await WaitJs("window.__t === 'bad_request'", 5000);
            // Recording the current log length means only dry-run messages written after this
            // click can satisfy the wait below.
            int from = LogLines();
            await core.ExecuteScriptAsync("[...document.querySelectorAll('.ts-actions .btn')][0].click()");
            await WaitJs("document.querySelector('.ts-install-status') && document.querySelector('.ts-install-status').classList.contains('is-ok')", 8000);
            await WaitUntil(() => LogContainsSince("[dry-run] Installer directx NOT downloaded/run", from), 5000);
            await Shot(dir, "ts-installer-dryrun-ru");
        }
        await ClosePanel();
    }

    private async Task SimulateSettingsAsync(string lang)
    {
        await ResetUi(lang);
        await core.ExecuteScriptAsync("document.getElementById('btn-settings').click()");
        await WaitJs("document.body.dataset.screen === 'settings'", 5000);
        await WaitJs("!!document.getElementById('btn-diagnostics')", 3000);
        if (lang == "ru")
            await Shot(dir, "ts-settings-diagnostics-ru");
        await core.ExecuteScriptAsync("document.getElementById('btn-diagnostics').click()");
        await WaitPanel("diag");
        // This long timeout allows every check to finish before the summary renders.
        await WaitJs("!!document.querySelector('.ts-summary')", 40000);
        await WaitJs("document.querySelectorAll('.ts-diag-item').length >= 12", 3000);
        // A failing summary with at least one fix button is required, because the Russian branch
        // clicks that button.
        await WaitJs("document.querySelector('.ts-summary').classList.contains('is-fail') && !!document.querySelector('.ts-diag-item .btn')", 3000);
        await WaitJs("document.querySelector('.ts-diag-item[data-id=\"api\"]').classList.contains('is-ok')", 3000);
        await Task.Delay(300);
        await Shot(dir, $"ts-diagnostics-{lang}");
        if (lang == "ru")
        {
            await core.ExecuteScriptAsync("document.querySelector('.ts-diag-item .btn').click()");
            await WaitPanel("problem");
            await Shot(dir, "ts-diagnostics-fix-ru");
            // The footer link returns from the problem panel to the diagnostics panel.
            await core.ExecuteScriptAsync("document.querySelector('.ts-foot .link').click()");
            await WaitPanel("diag");
        }
        await ClosePanel();
        // Going back restores the main screen for whatever runs next.
        await core.ExecuteScriptAsync("document.getElementById('settings-back').click()");
        await WaitJs("document.body.dataset.screen === 'main'", 5000);
    }
}
