namespace JalsaRen.Launcher.Bridge;

/// <summary>What the commands need of the window (MainWindow implements it).</summary>
public interface IWindowHost
{
    /// <summary>A folder dialog; null when the player cancels it.</summary>
    string? PickFolder(string? title, string? initialDir);

    /// <summary>A tray notification; answers whether it was shown.</summary>
    bool Notify(string title, string body, string tag);

    void Minimize();
    void CloseWindow();

    /// <summary>Starts a native drag-move of the frameless window.</summary>
    void BeginDrag();

    /// <summary>Starts a native resize from the named edge (left, right, top, bottom, topleft ...).</summary>
    void BeginResize(string edge);

    /// <summary>Brings the window back after the last game client exits, if it was minimized for the game.</summary>
    void RestoreAfterGame();
}
