namespace JalsaRen.Launcher.Services;

/// <summary>
/// ProcessId may be null; callers must handle results with no process.
/// </summary>
public sealed record LaunchResult(
    bool DryRun,
    int? ProcessId,
    string CommandLine,
    string WorkingDirectory);

/// <summary>Captured outcome of a single R2 client process.</summary>
public sealed record ClientExitInfo(
    long GameAccountId,
    int Pid,
    int ExitCode,
    System.DateTime StartUtc,
    System.TimeSpan Lifetime,
    string Exe);
