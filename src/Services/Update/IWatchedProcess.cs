namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// One running game process the updater cares about.
/// Exposes asynchronous exit so callers can wait without pinning a thread.
/// </summary>
public interface IWatchedProcess : IDisposable
{
    /// <summary>Completes when the process exits; observes <paramref name="ct"/> so the caller can stop waiting.</summary>
    Task<int> WaitForExitAsync(CancellationToken ct);
}
