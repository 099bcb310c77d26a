namespace JalsaRen.Launcher.Services;

/// <summary>The launcher's folders: the exe's own (BaseDir, ui/, launcher.json) and the per-user data folder.</summary>
public static class AppPaths
{
    /// <summary>The exe's folder, with its trailing separator.</summary>
    public static string BaseDir => AppContext.BaseDirectory;

    /// <summary>R2O_DATA_DIR when set (several data folders can run side by side), else a per-user folder.</summary>
    public static string DataDir => Environment.GetEnvironmentVariable("R2O_DATA_DIR") is { Length: > 0 } dir
        ? Path.GetFullPath(dir)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaRen", "R2Origin");

    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string UiDir => Path.Combine(BaseDir, "ui");
    public static string ConfigFile => Path.Combine(BaseDir, "launcher.json");

    public static void EnsureDataDir()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogsDir);
    }
}
