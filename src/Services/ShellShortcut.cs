/*
 * Creates and reads Windows .lnk shortcut files through the shell's COM link object. Each call
 * makes a fresh ShellLink instance. It uses that instance as IShellLinkW to set or get the link's
 * fields, and as IPersistFile to save or load the file. It then releases the instance in a finally
 * block, so the COM object is freed even when a step throws. Create sets the fields before Save,
 * and ReadTarget loads the file before GetPath asks for the target.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace JalsaRen.Launcher.Services;

/// <summary>Windows shell links (.lnk) through the shell's IShellLinkW. Off Windows both calls throw.</summary>
public static class ShellShortcut
{
    /// <summary>Creates the folder of <paramref name="lnkPath"/> and writes the link there.</summary>
    public static void Create(string lnkPath, string targetExe, string workingDir, string description)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        // Creating the CoClass makes the shell's link object, and the cast queries it for
        // IShellLinkW.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(targetExe);
            link.SetWorkingDirectory(workingDir);
            link.SetDescription(description);
            ((IPersistFile)link).Save(lnkPath, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    /// <summary>The target path of a link; null when it has none.</summary>
    public static string? ReadTarget(string lnkPath)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((IPersistFile)link).Load(lnkPath, 0);
            var path = new StringBuilder(1024);
            // GetPath writes the target into the 1024-character buffer, and passing its capacity
            // bounds how much it may write.
            link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            // An empty buffer after GetPath, as for a link with no file target, comes back as
            // null.
            return path.Length == 0 ? null : path.ToString();
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>All of the interface's methods, in its order (the vtable), though only a few are called.</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// The slots must keep this order, because COM calls go by position: a reordered or dropped
        /// method would call the wrong entry.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
