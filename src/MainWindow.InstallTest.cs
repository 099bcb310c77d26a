/*
 * Runs the launcher's install dialog inside WebView2 as a self-test. Scripts run in the page,
 * owner.WaitJs polls page conditions, and the checks look at screenshots, checkDir results and
 * files on disk. RefuseDesktop and InstallWithShortcuts are the scenarios, built on the WaitView,
 * SetLang and EvalJson helpers. Each scenario leaves the page in Russian through CheckOtherLangs,
 * so the scenarios can run back to back. EvalJson uses window.__t as its one result slot, so its
 * calls must not overlap.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using JalsaRen.Launcher.Bridge;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher;

public partial class MainWindow : Window, IWindowHost {
  private sealed partial class InstallTest {
    internal async Task RefuseDesktop() {
      await SetLang("ru");
      // Object.assign sets installedDir to null on the status object before the dialog shows it.
      // The doubled braces are C# escapes for a JavaScript object literal.
      await core.ExecuteScriptAsync($"Install.show(Object.assign({statusJson}, {{ installedDir: null }}))");
      await WaitView("install");
      await owner.WaitJs("!!document.getElementById('inst-keep')", 3000);
      await owner.Shot(dir, "inst-other-ru");
      var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      var chk = await EvalJson($"Install.checkDir({JsonSerializer.Serialize(System.IO.Path.Combine(desktop, "JalsaRen"))})");
      // checkDir's result arrives as JSON text, so an error code string keeps its quotes, while an
      // accepted folder gives the text null.
      if (chk != "\"install_bad_place\"") throw new InvalidOperationException("desktop target: " + chk);
      await owner.WaitJs("!!document.querySelector('.inst-dir-error') && document.getElementById('inst-go').disabled", 3000);
      await owner.Shot(dir, "inst-bad-place-ru");
      await CheckOtherLangs();
    }

    internal async Task InstallWithShortcuts() {
      // Removes output from an earlier run, so the file checks below only pass on what this
      // install wrote.
      if (Directory.Exists(System.IO.Path.Combine(dir, "installed"))) Directory.Delete(System.IO.Path.Combine(dir, "installed"), true);
      var shortcutRoot = owner._core.Install.SelfTestShortcutDir;
      if (Directory.Exists(shortcutRoot)) Directory.Delete(shortcutRoot, true);
      await core.ExecuteScriptAsync($"Install.show({statusJson})");
      await WaitView("install");
      var chk = await EvalJson($"Install.checkDir({JsonSerializer.Serialize(target)})");
      if (chk != "null") throw new InvalidOperationException("target refused: " + chk);
      await core.ExecuteScriptAsync("document.getElementById('inst-go').click()");
      await WaitView("done");
      await owner.Shot(dir, "inst-done-ru");
      await CheckOtherLangs();
      foreach (var f in new[] { "JalsaRen.Launcher.exe", System.IO.Path.Combine("ui", "index.html"), System.IO.Path.Combine("ui", "js", "install.js"), "r2o.installed" })
        if (!File.Exists(System.IO.Path.Combine(target, f))) throw new InvalidOperationException("missing after install: " + f);
      using (var launcherConfig = JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(target, "launcher.json")))) {
        if (launcherConfig.RootElement.GetProperty("clientPath").GetString() != "Game")
          throw new InvalidOperationException("launcher.json clientPath is not Game");
      }
      foreach (var loc in new[] { "Desktop", "Programs" }) {
        var file = System.IO.Path.Combine(shortcutRoot, loc, InstallLocation.ShortcutName("ru") + ".lnk");
        // If the shortcut is missing, got is null, which never equals the expected path, so the
        // check below throws.
        var got = File.Exists(file) ? ShellShortcut.ReadTarget(file) : null;
        if (!string.Equals(got, System.IO.Path.Combine(target, "JalsaRen.Launcher.exe"), StringComparison.OrdinalIgnoreCase))
          throw new InvalidOperationException($"shortcut {file} -> {got}");
      }
      // Installing must leave the running launcher's client path on the fake client folder.
      if (!string.Equals(owner._core.Config.ClientPath, owner._fakeClientDir, StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("client path changed: " + owner._core.Config.ClientPath);
    }

    internal async Task CloseDialog() {
      await core.ExecuteScriptAsync("Install.close()");
      await owner.WaitJs("document.getElementById('inst-overlay').hidden", 3000);
    }

    internal async Task WaitView(string view) {
      await owner.WaitJs("!document.getElementById('inst-overlay').hidden && document.querySelector('.inst-panel').dataset.view === '" + view + "'", 8000);
      // A short fixed pause after the view matches, before the next screenshot or step.
      await Task.Delay(250);
    }

    internal async Task SetLang(string lang) {
      await core.ExecuteScriptAsync($"document.querySelector('.lang-switch [data-lang=\"{lang}\"]').click()");
      // The page reports zh as zh-CN, so SetLang("zh") waits for document.documentElement.lang ===
      // 'zh-CN'.
      await owner.WaitJs($"document.documentElement.lang === '{(lang == "zh" ? "zh-CN" : lang)}'", 5000);
      await Task.Delay(400);
    }

    internal async Task<string> EvalJson(string expr) {
      await core.ExecuteScriptAsync(
        $$"""window.__t = null; Promise.resolve().then(async () => { try { window.__t = JSON.stringify(await ({{expr}})); } catch (e) { window.__t = JSON.stringify({ error: e.code || String(e) }); } })""");
      await owner.WaitJs("window.__t !== null", 60000);
      // ExecuteScriptAsync returns its value JSON-encoded. window.__t is already a string, so one
      // decode yields the JSON text, for example null.
      return JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("window.__t"))!;
    }

    /// <summary>The open dialog in zh and ko: its text follows the language switch; then back to ru.</summary>
    internal async Task CheckOtherLangs() {
      // The patterns are the CJK ideograph and Hangul syllable ranges. The wait passes once the
      // panel text holds at least one such character.
      foreach (var (lang, script) in new[] { ("zh", "[\\u4e00-\\u9fff]"), ("ko", "[\\uac00-\\ud7af]") }) {
        await SetLang(lang);
        await owner.WaitJs($"/{script}/.test(document.querySelector('.inst-panel').textContent)", 3000);
      }
      await SetLang("ru");
    }
  }
}
