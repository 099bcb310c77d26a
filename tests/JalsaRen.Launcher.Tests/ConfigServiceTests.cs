/*
 * Tests ConfigService: launcher.json read with comments, a trailing comma and a relative client
 * path; user choices surviving a new instance; and languages following the Windows UI culture
 * until chosen. The tests share launcher.json and settings.json, so they sit in one class.
 */
using System.Globalization;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher.Tests;

/// <summary>One class: the tests share launcher.json and settings.json.</summary>
public class ConfigServiceTests
{
    [Fact]
    public void LauncherJsonWithCommentsIsReadAndUserChangesSurviveAReload()
    {
        // Line and block comments and a trailing comma must be accepted; "Steel" reads back as
        // "steel", and "game" is resolved against BaseDir.
        File.WriteAllText(AppPaths.ConfigFile, """
            // the install's settings
            { "clientPath": "game", /* relative */ "theme": "Steel", "minimizeOnLaunch": false, }
            """);
        // launcher.json is deleted in finally so later tests start without it.
        try
        {
            var config = new ConfigService();
            config.Load();
            Assert.Equal((Path.Combine(AppPaths.BaseDir, "game"), "steel", false),
                (config.ClientPath, config.Theme, config.MinimizeOnLaunch));

            var dir = TestEnv.TempDir("client");
            config.UpdateUser(u => u.ClientPath = dir);
            // Selections are stored per account id: account 7 keeps 701, and account 8, never set,
            // reads null.
            config.SetSelectedGameAccount(7, 701);
            var reloaded = new ConfigService();
            reloaded.Load();
            Assert.Equal((dir, 701L, (long?)null), (reloaded.ClientPath, reloaded.GetSelectedGameAccount(7), reloaded.GetSelectedGameAccount(8)));
        }
        finally { File.Delete(AppPaths.ConfigFile); }
    }

    [Fact]
    public void AutoFollowsWindowsAndTheGameLanguageFollowsTheUiUntilChosen()
    {
        // Saved because the test changes the UI culture; finally restores it.
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            var config = new ConfigService();
            CultureInfo.CurrentUICulture = new CultureInfo("ko-KR");
            // auto follows Windows: ko-KR gives ko, and the game language follows the UI language.
            Assert.Equal(("auto", "ko", "ko"), (config.LanguageSetting, config.Language, config.GameLanguage));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            // A German UI gives ru.
            Assert.Equal("ru", config.Language);

            config.UpdateUser(u => u.Language = "zh");
            Assert.Equal("zh", config.GameLanguage);
            config.UpdateUser(u => u.GameLanguage = "ko");
            Assert.Equal(("zh", "ko"), (config.Language, config.GameLanguage));
            // A chosen language the status no longer offers falls back to the UI language.
            config.SetAvailableGameLanguages(["ru", "zh"]);
            // ko is no longer offered, so the game language falls back to the UI language zh.
            Assert.Equal("zh", config.GameLanguage);
        }
        finally { CultureInfo.CurrentUICulture = ui; }
    }
}
