using System.Runtime.InteropServices;
using System.Text;

namespace JalsaRen.Launcher.Services;

/// <summary>The Win32 calls the launcher makes itself.</summary>
public static partial class Native
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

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
