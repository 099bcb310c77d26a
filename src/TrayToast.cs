using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher;

/// <summary>
/// The launcher's tray notification: an icon in the notification area with a balloon. A click on
/// the balloon hands back the tag of the notification it showed.
/// </summary>
public sealed class TrayToast : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private string _tag = string.Empty;

    public TrayToast(string text, Action<string> clicked)
    {
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = text,
        };
        _icon.BalloonTipClicked += (_, _) => clicked(_tag);
    }

    /// <summary>Shows the balloon; false when Windows holds notifications back (a full-screen game, quiet hours).</summary>
    public bool Show(string title, string body, string tag)
    {
        if (!Native.AcceptsNotifications())
            return false;
        _tag = tag;
        _icon.Visible = true;
        _icon.ShowBalloonTip(10000, title, body, System.Windows.Forms.ToolTipIcon.None);
        return true;
    }

    public void Dispose()
    {
        // Hidden first, or the icon stays in the notification area until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
