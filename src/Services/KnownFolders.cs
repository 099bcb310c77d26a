using System.IO;
using System.Runtime.InteropServices;

namespace JalsaRen.Launcher.Services;

// The OS's own idea of where its special folders live, as opposed to what the
// shell handed the launcher through environment blocks.
//
// Every caller of these paths is asking a policy question -- "is this client
// somewhere we are allowed to play from", "is this root ours to delete from" --
// and the answer has to be the truth of the machine. Resolving them all here, once,
// is what lets the tests ask those questions without a window in front of them.
public sealed record KnownFolders
{
    public string Temp { get; init; } = null!;
    public string? Downloads { get; init; }
    public IReadOnlyList<string> Desktops { get; init; } = Array.Empty<string>();
    public string? Public { get; init; }
    public IReadOnlyList<string> OneDrive { get; init; } = Array.Empty<string>();
    // Program Files covers both views of it: a 64-bit process sees 32-bit installers
    // run from Program Files (x86) too.
    public IReadOnlyList<string> SystemDirs { get; init; } = Array.Empty<string>();
    public string LocalAppData { get; init; } = null!;
    public string UserProfile { get; init; } = null!;
    public string SystemDrive { get; init; } = "C:\\";

    /// <summary>
    /// Every field is resolved once here. Folders the OS cannot name come back as empty strings and
    /// are dropped from the lists, so an empty entry never matches as a root.
    /// </summary>
    public static KnownFolders Current()
    {
        var home = FolderPath(Environment.SpecialFolder.UserProfile);

        var desktops = new List<string>
        {
            FolderPath(Environment.SpecialFolder.DesktopDirectory),
            // The user desktop merges into this one; on some profiles it is the
            // whole truth.
            FolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        };
        // The profile's own Desktop folder counts too, whatever the shell reports.
        if (home.Length > 0) desktops.Add(Path.Combine(home, "Desktop"));

        var systemDirs = new List<string>
        {
            FolderPath(Environment.SpecialFolder.ProgramFiles),
            FolderPath(Environment.SpecialFolder.ProgramFilesX86),
            FolderPath(Environment.SpecialFolder.Windows),
        };
        // A launcher running under WOW64 is handed the 32-bit view as ProgramFiles,
        // and an installer it starts lands at the native path anyway.
        var nativeProgramFiles = EnvVar("ProgramW6432");
        if (nativeProgramFiles is not null) systemDirs.Add(nativeProgramFiles);

        // %PUBLIC% wins. Otherwise the sibling of the profile is used, e.g. C:\Users\ann gives
        // C:\Users\Public. A profile that is itself a root falls back to the profile.
        var publicDir = EnvVar("PUBLIC") ?? (home.Length > 0
            ? Path.Combine(Path.GetDirectoryName(home) ?? home, "Public")
            : null);

        return new KnownFolders
        {
            Temp = Path.GetTempPath(),
            Downloads = DownloadsFolder()
                        ?? (home.Length > 0 ? Path.Combine(home, "Downloads") : null),
            Desktops = desktops.Where(d => d.Length > 0).ToList(),
            Public = publicDir,
            OneDrive = new[] { EnvVar("OneDrive"), EnvVar("OneDriveConsumer"), EnvVar("OneDriveCommercial") }
                       .OfType<string>().ToList(),
            SystemDirs = systemDirs.Where(s => s.Length > 0).ToList(),
            LocalAppData = FolderPath(Environment.SpecialFolder.LocalApplicationData),
            UserProfile = home.Length > 0 ? home : null!,
            SystemDrive = Path.GetPathRoot(FolderPath(Environment.SpecialFolder.Windows)) is { Length: > 0 } d
                ? d : "C:\\",
        };
    }

    // Environment.GetFolderPath without checking that the folder exists: reading a
    // path must not depend on, or touch, what is on disk.
    internal static string FolderPath(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

    // Unset and empty variables both collapse to null here, once.
    internal static string? EnvVar(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return (value is { Length: > 0 }) ? value : null;
    }

    // Asks the shell for the real Downloads folder, not the approximation: users
    // move Downloads to another drive or a NAS.
    private static string? DownloadsFolder()
    {
        // Off Windows this returns null, so the caller falls back to <home>\Downloads.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");   // FOLDERID_Downloads
            // Any non-zero HRESULT means the shell had no answer; the fallback path takes over.
            if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out IntPtr path) != 0)
            {
                return null;
            }
            try
            {
                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                // The shell allocates the string and the caller owns it. Freeing in finally
                // releases it even if marshalling throws.
                Marshal.FreeCoTaskMem(path);
            }
        }
        catch (Exception)
        {
            // A missing shell32 export or a marshalling failure is treated like "no answer", never
            // as a startup failure.
            return null;
        }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags,
                                                   IntPtr token, out IntPtr path);
}
