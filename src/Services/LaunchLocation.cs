namespace JalsaRen.Launcher.Services;

/// <summary>Where the launcher was started from (InstallLocation.Classify).</summary>
public enum LaunchLocation
{
    Other,
    ZipTemp,
    Temp,
    Downloads,
    Desktop,
    Public,
    OneDrive,
    ProgramFiles,
    Installed,
    Dev,
}
