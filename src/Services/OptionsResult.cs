/*
 * Immutable record carrying a dry-run flag, an optional process id, and an already-running flag.
 */
namespace JalsaRen.Launcher.Services;

public sealed record OptionsResult(
    bool DryRun,
    int? ProcessId,
    bool AlreadyRunning);
