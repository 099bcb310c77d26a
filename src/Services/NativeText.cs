namespace JalsaRen.Launcher.Services;

/// <summary>The few texts shown outside the page (shortcut description, update splash): ru, zh, ko, and ru for
/// anything else, as <see cref="InstallLocation.ShortcutName"/>.</summary>
public static class NativeText
{
    public static string Title(string lang) => lang switch
    {
        "zh" => "R2 起源 启动器",
        "ko" => "R2 기원 런처",
        _ => "Лаунчер R2 Исток",
    };

    public static string Updating(string lang) => lang switch
    {
        "zh" => "正在更新启动器，请稍候……",
        "ko" => "런처를 업데이트하는 중입니다…",
        _ => "Обновление лаунчера, подождите…",
    };
}
