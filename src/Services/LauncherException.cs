namespace JalsaRen.Launcher.Services;

/// <summary>A failure the page shows by its code.</summary>
public class LauncherException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
}
