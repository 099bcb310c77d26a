/*
 * Drives the launcher's web UI through smoke-test steps. Each method injects a JavaScript action
 * with core.ExecuteScriptAsync, then awaits driver.WaitJs until a DOM condition holds, so every
 * step leaves the page in a known state for the next.
 */
using System.Threading.Tasks;

namespace JalsaRen.Launcher;

public partial class MainWindow
{
    private sealed partial class SmokeSession
    {
        internal async Task TopupFormMethodsAsync()
        {
            await core.ExecuteScriptAsync("document.getElementById('btn-topup').click()");

            // Wait for modal and form to be rendered before interacting with them.
            await driver.WaitJs("!document.getElementById('topup-overlay').hidden && document.querySelector('.topup-panel').dataset.view === 'form'", 5000);

            // Setting checked from script fires no event, so a bubbling change event is dispatched
            // for the form to react; crypto alone should mark the total bad and disable the
            // primary button.
            await core.ExecuteScriptAsync("var r=document.querySelector('#topup-overlay .topup-method input[value=crypto]'); r.checked=true; r.dispatchEvent(new Event('change',{bubbles:true}));");

            await driver.WaitJs("document.querySelector('#topup-overlay [data-role=total]').classList.contains('is-bad') && document.querySelector('#topup-overlay .topup-primary').disabled", 3000);

            // Switching to sbp and clicking the 1000 preset must clear that bad state.
            await core.ExecuteScriptAsync("var r=document.querySelector('#topup-overlay .topup-method input[value=sbp]'); r.checked=true; r.dispatchEvent(new Event('change',{bubbles:true})); [...document.querySelectorAll('#topup-overlay .topup-amt')].find(b=>b.dataset.amount==='1000').click();");

            // Wait until the amount is entered and the CTA is available for click.
            await driver.WaitJs("!document.querySelector('#topup-overlay .topup-primary').disabled && !document.querySelector('#topup-overlay [data-role=total]').classList.contains('is-bad')", 3000);
        }

        internal async Task CloseTroubleshootAsync()
        {
            await core.ExecuteScriptAsync("document.querySelector('.ts-close').click()");
            await driver.WaitJs("document.getElementById('ts-overlay').hidden", 3000);
        }

        internal async Task SwitchLanguageAsync(string lang)
        {
            await core.ExecuteScriptAsync("document.querySelector('.lang-switch [data-lang=\"" + lang + "\"]').click()");
            // The page reports Chinese as zh-CN, so "zh" is mapped; any other code must equal the
            // html lang value exactly, e.g. "en" waits for "en".
            await driver.WaitJs("document.documentElement.lang === '" + (lang == "zh" ? "zh-CN" : lang) + "'", 5000);
            await Task.Delay(500);
        }

        internal async Task WaitTroubleshootViewAsync(string view)
        {
            await driver.WaitJs("!document.getElementById('ts-overlay').hidden && document.querySelector('.ts-panel').dataset.view === '" + view + "'", 8000);
            // A short fixed pause follows the view check before the caller continues.
            await Task.Delay(250);
        }
    }
}
