namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// What the launcher does on its next start after an apply.
/// </summary>
public enum StartupDecision
{
    /// <summary>No unfinished update — a normal launch.</summary>
    Normal,
    /// <summary>The new version was applied and still awaits confirmation.</summary>
    PendingConfirm,
    /// <summary>An unfinished apply was found; the client is restored to the known-good version.</summary>
    Rollback,
    /// <summary>An apply was interrupted; decide afresh.</summary>
    Interrupted
}
