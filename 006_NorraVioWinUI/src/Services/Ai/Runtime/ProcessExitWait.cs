/*
 * Bounded waits for a process to exit. Each races WaitForExitAsync against a Task.Delay of the
 * given timeout and reports whether the exit won.
 */
using System.Diagnostics;

namespace NorraVio.WinUI.Services.Ai.Runtime;

internal static class ProcessExitWait
{
    public static async Task<bool> DrainOutputWithinAsync(
        Process process,
        TimeSpan timeout)
    {
        var drained = process.WaitForExitAsync(
            global::System.Threading.CancellationToken.None);
        // Observes the exception of a faulted wait, so it is not left unobserved when the timeout
        // wins and nothing awaits drained.
        _ = drained.ContinueWith(
            static task => task.Exception,
            global::System.Threading.CancellationToken.None,
            global::System.Threading.Tasks.TaskContinuationOptions.NotOnRanToCompletion
                | global::System.Threading.Tasks.TaskContinuationOptions.NotOnCanceled
                | global::System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
            global::System.Threading.Tasks.TaskScheduler.Default);
        if (object.ReferenceEquals(
            await global::System.Threading.Tasks.Task.WhenAny(
                drained,
                global::System.Threading.Tasks.Task.Delay(timeout)).ConfigureAwait(false),
            drained))
        {
            // Awaiting the finished task rethrows any fault from the wait instead of reporting
            // success.
            await drained.ConfigureAwait(false);
            return true;
        }
        return false;
    }
    public static async Task<bool> WithinAsync(
        Process process,
        TimeSpan timeout,
        global::System.Threading.CancellationToken ct)
    {
        var exited = process.WaitForExitAsync(
            global::System.Threading.CancellationToken.None);
        using var delayCancellation = global::System.Threading.CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        var delay = global::System.Threading.Tasks.Task.Delay(
            timeout,
            delayCancellation.Token);
        var ended = await global::System.Threading.Tasks.Task
            .WhenAny(exited, delay)
            .ConfigureAwait(false);
        // Cancellation takes priority. If ct fired, the canceled delay ends the race, and this
        // throws even if the process also exited.
        ct.ThrowIfCancellationRequested();
        if (!object.ReferenceEquals(ended, exited))
        {
            // The delay won. HasExited gives a last look in case the process exited just as the
            // timeout ran out.
            return process.HasExited;
        }
        // Stops the pending delay's timer now that the exit has won.
        delayCancellation.Cancel();
        await exited.ConfigureAwait(false);
        return true;
    }
}
