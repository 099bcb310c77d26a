namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// How the timed watch for a running game process ended.
/// </summary>
public enum WatchdogOutcome
{
    /// <summary>The new version ran to its confirmation threshold.</summary>
    Confirmed,
    /// <summary>The time limit was reached while the process was still alive.</summary>
    StillRunning,
    /// <summary>The process exited before the time limit.</summary>
    ClosedNormally,
    /// <summary>The process could not be observed.</summary>
    Failed
}
