using System.Runtime.InteropServices;
using System.Text;

namespace JalsaRen.Launcher.Services;

/// <summary>The Win32 calls the launcher makes itself.</summary>
public static partial class Native
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extraInfo);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>A screen point in pixels.</summary>
    public struct Point
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    /// <summary>Presses (<paramref name="down"/>) or lets go of the primary mouse button where the cursor is.</summary>
    public static void PrimaryButton(bool down) => mouse_event(down ? 0x0002u : 0x0004u, 0, 0, 0, UIntPtr.Zero);

    /// <summary>
    /// Hands the held mouse button to the window's frame as if it had been pressed on the caption
    /// (hit test 2) or on a border (10-17): Windows then moves or sizes the window until it is let go.
    /// </summary>
    public static void DragFrame(IntPtr hwnd, int hitTest)
    {
        ReleaseCapture();
        SendMessage(hwnd, 0x00A1 /* WM_NCLBUTTONDOWN */, hitTest, IntPtr.Zero);
    }

    /// <summary>Whether Windows shows notifications now: not while a full-screen game, a presentation or quiet hours hold them back.</summary>
    public static bool AcceptsNotifications() => SHQueryUserNotificationState(out var state) != 0 || state == 5 /* QUNS_ACCEPTS_NOTIFICATIONS */;

    /// <summary>What a drive letter maps to (a subst drive answers <c>\??\C:\folder</c>); null when it maps to nothing.</summary>
    public static string? QueryDosDevice(char letter)
    {
        var buffer = new StringBuilder(1024);
        try
        {
            return QueryDosDeviceW(char.ToUpperInvariant(letter) + ":", buffer, buffer.Capacity) == 0 ? null : buffer.ToString();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
