/*
 * Holds at most one app-wide status message and raises change notifications for it and for its
 * derived visibility. Every Show method builds an AppStatusMessage and passes it to Publish, which
 * replaces the current message through RunOnUi and, when the message has a Duration, starts an
 * expiry task. A shared version counter is bumped on each publish, clear and timer start, so an
 * older timer can tell that its message has been replaced. When ShowCanceled marks an operation
 * key as canceled, later terminal notices for that key are dropped until ShowProgress reuses the
 * key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>Low-noise app-level state notices; model-bound result cards remain the semantic source.</summary>
public sealed class AppStatusMessageService : IAppStatusMessageService, INotifyPropertyChanged
{
    /// <summary>
    /// Default lifetimes for Info, Success and Warning when callers pass no duration; errors get no
    /// default, so ShowError without a duration stays shown.
    /// </summary>
    private static readonly TimeSpan InfoDuration = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan SuccessDuration = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan WarningDuration = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The lock guards only _canceledOperationKeys; CurrentMessage is written through RunOnUi
    /// instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _canceledOperationKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Bumped on every Publish, Clear and timer start. Example: the value is 5, Publish raises it
    /// to 6 and then to 7, and the timer captures 7; a later Clear raises it to 8, so the waking
    /// timer sees 7 != 8 and does nothing.
    /// </summary>
    private long _dismissVersion;
    private DispatcherQueue? _dispatcherQueue;
    private AppStatusMessage? _currentMessage;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppStatusMessage? CurrentMessage
    {
        get => _currentMessage;
        private set
        {
            _currentMessage = value;
            // Both notifications are raised because CurrentMessageVisibility is derived from this
            // value and has no setter of its own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMessage)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMessageVisibility)));
        }
    }

    public Visibility CurrentMessageVisibility => CurrentMessage is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// ??= keeps the first queue passed in and ignores later calls.
    /// </summary>
    public void InitializeDispatcher(DispatcherQueue dispatcherQueue) => _dispatcherQueue ??= dispatcherQueue;

    public void ShowProgress(string text, string operationKey, string? sourceArea = null)
        => ShowProgress(text, operationKey, null, sourceArea);

    public void ShowProgress(string text, string operationKey, double? progressPercent, string? sourceArea = null)
    {
        lock (_gate)
        {
            // Starting progress under a key lifts an earlier cancellation of that key, so the
            // operation's later success or error notice is shown again.
            _ = _canceledOperationKeys.Remove(operationKey);
        }

        Publish(new AppStatusMessage
        {
            Text = text,
            Severity = AppStatusMessageSeverity.Info,
            SourceArea = sourceArea,
            OperationKey = operationKey,
            IsProgress = true,
            ProgressPercent = progressPercent is null ? null : Math.Clamp(progressPercent.Value, 0, 100),
            CanDismiss = false
        });
    }
    public void ShowInfo(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null)
        => PublishTerminal(text, AppStatusMessageSeverity.Info, operationKey, duration ?? InfoDuration, sourceArea);

    public void ShowSuccess(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null)
        => PublishTerminal(text, AppStatusMessageSeverity.Success, operationKey, duration ?? SuccessDuration, sourceArea);

    public void ShowWarning(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null)
        => PublishTerminal(text, AppStatusMessageSeverity.Warning, operationKey, duration ?? WarningDuration, sourceArea);

    public void ShowError(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null)
        => PublishTerminal(text, AppStatusMessageSeverity.Error, operationKey, duration, sourceArea);

    public void ShowCanceled(string text, string operationKey, string? sourceArea = null)
    {
        lock (_gate)
        {
            // Later ShowInfo, ShowSuccess, ShowWarning and ShowError calls with this key are
            // dropped in PublishTerminal.
            _ = _canceledOperationKeys.Add(operationKey);
        }

        Publish(new AppStatusMessage
        {
            Text = text,
            Severity = AppStatusMessageSeverity.Info,
            SourceArea = sourceArea,
            OperationKey = operationKey,
            Duration = InfoDuration,
            CanDismiss = true
        });
    }

    public void ShowAction(string text, string actionLabel, Action action, string operationKey, TimeSpan? duration = null, string? sourceArea = null)
    {
        Publish(new AppStatusMessage
        {
            Text = text,
            Severity = AppStatusMessageSeverity.Info,
            SourceArea = sourceArea,
            OperationKey = operationKey,
            Duration = duration,
            CanDismiss = true,
            ActionLabel = actionLabel,
            Action = action
        });
    }

    public void InvokeCurrentAction()
    {
        // The action is read once, so the clear below follows only a message that actually carried
        // an action; if the action throws, Clear is not reached.
        var action = CurrentMessage?.Action;
        action?.Invoke();
        if (action is not null)
        {
            Clear();
        }
    }

    public void Clear(string? operationKey = null)
        => RunOnUi(() =>
        {
            // A null key clears any message; otherwise only a message owned by that key is
            // removed, so one operation cannot clear another's notice.
            if (operationKey is null || string.Equals(CurrentMessage?.OperationKey, operationKey, StringComparison.Ordinal))
            {
                // Bumping the version stops a pending expiry task from acting later.
                CancelDismissTimer();
                CurrentMessage = null;
            }
        });

    private void PublishTerminal(string text, AppStatusMessageSeverity severity, string? operationKey, TimeSpan? duration, string? sourceArea)
    {
        lock (_gate)
        {
            if (operationKey is not null && _canceledOperationKeys.Contains(operationKey))
            {
                return;
            }
        }

        Publish(new AppStatusMessage
        {
            Text = text,
            Severity = severity,
            SourceArea = sourceArea,
            OperationKey = operationKey,
            Duration = duration,
            IsPersistent = severity == AppStatusMessageSeverity.Error && duration is null,
            CanDismiss = true
        });
    }

    private void Publish(AppStatusMessage message)
        => RunOnUi(() =>
        {
            // Any pending expiry is invalidated before replacing the message, so an older timer
            // cannot clear the new one.
            CancelDismissTimer();
            CurrentMessage = message;
            if (message.Duration is { } duration)
            {
                StartDismissTimer(message, duration);
            }
        });

    private void StartDismissTimer(AppStatusMessage message, TimeSpan duration)
    {
        var version = Interlocked.Increment(ref _dismissVersion);
        _ = DismissWhenExpiredAsync(message, duration, version);
    }

    private async Task DismissWhenExpiredAsync(AppStatusMessage message, TimeSpan duration, long version)
    {
        // ConfigureAwait(false) resumes off the UI thread; this first check avoids queuing UI work
        // for a superseded timer.
        await Task.Delay(duration).ConfigureAwait(false);
        if (version != Volatile.Read(ref _dismissVersion))
        {
            return;
        }

        RunOnUi(() =>
        {
            // The check is repeated on the UI thread because a publish or clear may have landed
            // after the first check; ReferenceEquals makes sure only the same message instance is
            // removed.
            if (version == Volatile.Read(ref _dismissVersion) && ReferenceEquals(CurrentMessage, message))
            {
                CurrentMessage = null;
            }
        });
    }

    private void CancelDismissTimer() => Interlocked.Increment(ref _dismissVersion);

    private void RunOnUi(Action action)
    {
        // With no dispatcher set, or when already on its thread, the action runs inline; otherwise
        // it is queued, and the TryEnqueue result is discarded.
        if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess)
        {
            action();
        }
        else
        {
            _ = _dispatcherQueue.TryEnqueue(() => action());
        }
    }
}
