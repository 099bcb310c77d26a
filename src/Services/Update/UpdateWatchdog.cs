using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace JalsaRen.Launcher.Services.Update;

/// <summary>
/// Watches a freshly started process (e.g. the new version after a self-update) until it confirms its start.
/// A non-zero exit before confirmation starts it again, up to <paramref name="maxStarts"/> times; without a
/// sign within <paramref name="timeout"/> the process is left running.
/// </summary>
public static class UpdateWatchdog
{
    /// <param name="start">Starts the next attempt.</param>
    /// <param name="waitConfirmed">
    /// Completes once the process has confirmed its start; cancelled when the attempt ends, so a normal
    /// exit before confirmation does not wait for the deadline.
    /// </param>
    /// <param name="isConfirmed">Final check, so that a confirmation that arrived late still counts.</param>
    public static async Task<WatchdogOutcome> WatchAsync(
        Func<IWatchedProcess> start,
        Func<CancellationToken, Task> waitConfirmed,
        Func<bool> isConfirmed,
        TimeSpan timeout,
        int maxStarts,
        Action<string> log = null,
        CancellationToken ct = default)
    {
        for (int attempt = 1; ; attempt++)
        {
            using IWatchedProcess process = start();
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline applies per attempt, so each restart gets a fresh timeout. The total
            // can reach maxStarts × timeout.
            cts.CancelAfter(timeout);

            Task<int> exited = process.WaitForExitAsync(cts.Token);
            Task confirmed = waitConfirmed(cts.Token);
            Task first = await Task.WhenAny(exited, confirmed);

            // && binds tighter than ||. A late confirmation counts even when the exit won the race
            // or the wait was cancelled.
            if (first == confirmed && confirmed.IsCompletedSuccessfully || isConfirmed())
            {
                // Stops whichever wait is still pending.
                await cts.CancelAsync();
                return WatchdogOutcome.Confirmed;
            }

            // Reached when the timeout fired first, or when the exit wait faulted or was
            // cancelled.
            if (first != exited || !exited.IsCompletedSuccessfully)
            {
                // Timeout or failed wait: the new version keeps running.
                log?.Invoke($"Self-update watchdog: no confirmation in {timeout.TotalSeconds:0} s, new version keeps running");
                return WatchdogOutcome.StillRunning;
            }

            // The attempt ended, so the confirmation wait is cancelled before any restart.
            await cts.CancelAsync();
            int code = exited.Result;
            if (code == 0)
            {
                // Closed with code 0 before confirming: not a failure.
                log?.Invoke("Self-update watchdog: new version closed normally before its window was ready");
                return WatchdogOutcome.ClosedNormally;
            }

            log?.Invoke($"Self-update watchdog: start {attempt}/{maxStarts} exited with code {code} before confirming");
            // Attempts count from 1, so maxStarts of 1 or less means a single start with no
            // restart.
            if (attempt >= maxStarts)
                return WatchdogOutcome.Failed;
        }
    }
}
