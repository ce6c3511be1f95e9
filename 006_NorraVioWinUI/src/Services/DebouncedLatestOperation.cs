/*
 * Runs an asynchronous operation for the most recent of a stream of requests, after an optional
 * delay, and hands only that run's result or error to callbacks. Each Schedule or Cancel call
 * bumps a shared version counter and swaps in a fresh cancellation source, cancelling the previous
 * one. A run applies its outcome only if its version is still current when it finishes, so earlier
 * or cancelled runs produce nothing visible.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Coalesces a volatile UI request. Callers must pass an immutable request
/// snapshot, not a control whose later state could race with computation.
/// </summary>
public sealed class DebouncedLatestOperation<TRequest, TResult> : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly Func<TRequest, CancellationToken, Task<TResult>> _operation;
    private readonly Action<TResult, long> _apply;
    private readonly Action<Exception> _onError;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Incremented by both Schedule and Cancel. A finished run compares its captured value with
    /// this to decide whether its outcome is still wanted.
    /// </summary>
    private long _version;

    public DebouncedLatestOperation(
        TimeSpan delay,
        Func<TRequest, CancellationToken, Task<TResult>> operation,
        Action<TResult, long> apply,
        Action<Exception> onError)
    {
        // Negative delays are clamped to zero, which makes every scheduled run start without
        // waiting.
        _delay = delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _onError = onError ?? throw new ArgumentNullException(nameof(onError));
    }

    public void Schedule(TRequest request, bool immediate = false)
    {
        // The version is taken before the old source is cancelled, so the superseded run already
        // sees a newer version even if it finishes before observing cancellation.
        long version = Interlocked.Increment(ref _version);
        var next = new CancellationTokenSource();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _cancellation, next);
        previous?.Cancel();
        previous?.Dispose();
        // Fire and forget: RunObservedAsync catches its own exceptions, so the discarded task
        // never faults unobserved.
        _ = RunObservedAsync(request, version, immediate, next.Token);
    }

    public void Cancel()
    {
        // Bumping the version also suppresses a run whose operation ignores the token and
        // completes normally.
        Interlocked.Increment(ref _version);
        CancellationTokenSource? previous = Interlocked.Exchange(ref _cancellation, null);
        previous?.Cancel();
        previous?.Dispose();
    }

    private async Task RunObservedAsync(
        TRequest request,
        long version,
        bool immediate,
        CancellationToken cancellationToken)
    {
        try
        {
            // An immediate request skips the delay, while still cancelling and superseding any
            // pending one.
            if (!immediate && _delay > TimeSpan.Zero)
            {
                await Task.Delay(_delay, cancellationToken);
            }

            var stopwatch = Stopwatch.StartNew();
            TResult result = await _operation(request, cancellationToken);
            stopwatch.Stop();
            // A run that completed after cancellation is discarded here rather than applied.
            cancellationToken.ThrowIfCancellationRequested();
            if (version == Volatile.Read(ref _version))
            {
                // The elapsed time covers only the operation, not the debounce delay.
                _apply(result, stopwatch.ElapsedMilliseconds);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Superseded/cancelled work intentionally has no visible result.
        }
        catch (Exception exception)
        {
            // Errors are reported only for the current run. An OperationCanceledException not
            // caused by this run's own token also arrives here.
            if (version == Volatile.Read(ref _version))
            {
                _onError(exception);
            }
        }
    }

    public void Dispose() => Cancel();
}
