namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Journal of the latest update. 
/// </summary>
public sealed class RollbackInfo
{
    /// <summary>
    /// Strings default to empty rather than null, so absent fields never read as null.
    /// </summary>
    public string FailedVersion { get; set; } = "";
    public string RestoredVersion { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTimeOffset At { get; set; }

    public bool Complete { get; set; }

    /// <summary>Rollback records have been shown to the user once.</summary>
    public bool Shown { get; set; }
}
