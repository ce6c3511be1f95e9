/*
 * Keeps at most one current operation and publishes its status snapshot to listeners.
 * TryBeginOperation installs the snapshot and its controls under _gate, stamps it with a new owner
 * token and returns a scope whose disposal clears state only while that token still matches, so a
 * stale scope cannot wipe a newer operation. Every change is published after the lock is released,
 * and is posted to the dispatcher queue when one exists and the caller is off its thread.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using NorraVio.Application.Operations;

namespace NorraVio.WinUI.Operations;

public sealed class OperationStatusCoordinator : IOperationStatusCoordinator, IOperationStatusSource
{
    /// <summary>
    /// Guards every mutable field below; OperationScope.Dispose takes the same lock when it clears
    /// state.
    /// </summary>
    private readonly object _gate = new();
    private readonly DispatcherQueue? _dispatcherQueue;
    private OperationStatusSnapshot? _currentOperation;
    private ICommand? _pauseCommand;
    private ICommand? _resumeCommand;
    private ICommand? _cancelCommand;
    private CancellationTokenSource? _cancellationSource;
    private int _operationItemsCompleted;
    private int _operationTotalItems;
    /// <summary>
    /// Shared across categories, so numbering is global: after one "Import" start, the next
    /// "Export" start gets token 2 and id "Export-2".
    /// </summary>
    private int _nextToken;

    public event EventHandler<OperationStatusSnapshot>? OperationStatusChanged;

    public event EventHandler<OperationStatusSnapshot>? CurrentOperationChanged;

    /// <summary>
    /// Falls back to OperationStatusSnapshot.Empty, so listeners and the source interface never
    /// receive null.
    /// </summary>
    public OperationStatusSnapshot CurrentOperation => _currentOperation ?? OperationStatusSnapshot.Empty;

    public IDisposable? TryBeginOperation(
        string category,
        string title,
        bool allowQueueing,
        OperationExecutionState initialState = OperationExecutionState.Running,
        string phaseText = "",
        bool cancellable = false,
        ICommand? pauseCommand = null,
        ICommand? resumeCommand = null,
        ICommand? cancelCommand = null,
        CancellationTokenSource? cancellationSource = null)
    {
        int token;
        lock (_gate)
        {
            // Refuses only when queueing is off and an active operation exists. With allowQueueing
            // true nothing is queued: the new operation replaces the current snapshot and controls
            // at once.
            if (!allowQueueing && _currentOperation is not null && _currentOperation.IsActive)
            {
                return null;
            }

            _nextToken++;
            // Copied inside the lock so the returned scope holds the token assigned by this call
            // even if another start runs right after.
            token = _nextToken;
            _pauseCommand = pauseCommand;
            _resumeCommand = resumeCommand;
            _cancelCommand = cancelCommand;
            _cancellationSource = cancellationSource;
            // CanPause, CanResume and CanCancel are sampled once from CanExecute(null); later
            // changes show only when RegisterOperationControls rebuilds the snapshot.
            _currentOperation = new OperationStatusSnapshot
            {
                OperationId = $"{category}-{_nextToken}",
                OperationCategory = category,
                DisplayName = title,
                CurrentPhase = phaseText,
                State = initialState,
                ProgressKind = OperationProgressKind.Indeterminate,
                IsCancellable = cancellable,
                CanPause = pauseCommand?.CanExecute(null) == true,
                CanResume = resumeCommand?.CanExecute(null) == true,
                CanCancel = cancelCommand?.CanExecute(null) == true,
                OwnerToken = _nextToken
            };
            _operationItemsCompleted = 0;
            _operationTotalItems = 0;
        }

        // Published after leaving the lock so event handlers never run while _gate is held.
        PublishSnapshot();
        return new OperationScope(this, token);
    }

    public void RegisterOperationControls(
        ICommand? pauseCommand = null,
        ICommand? resumeCommand = null,
        ICommand? cancelCommand = null,
        CancellationTokenSource? cancellationSource = null)
    {
        lock (_gate)
        {
            // Controls are stored only for an existing operation; with none, the call is ignored
            // and nothing is published.
            if (_currentOperation is null)
            {
                return;
            }

            _pauseCommand = pauseCommand;
            _resumeCommand = resumeCommand;
            _cancelCommand = cancelCommand;
            _cancellationSource = cancellationSource;
            RefreshCommandStateLocked();
        }

        PublishSnapshot();
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Unlike scope disposal, Clear ignores ownership; a scope disposed afterwards finds no
            // matching token and changes nothing, though it still publishes.
            _currentOperation = null;
            _pauseCommand = null;
            _resumeCommand = null;
            _cancelCommand = null;
            _cancellationSource = null;
            _operationItemsCompleted = 0;
            _operationTotalItems = 0;
        }

        PublishSnapshot();
    }

    private void PublishSnapshot()
    {
        // Read once so both events from this publish carry the same snapshot, even if state
        // changes before a queued callback runs.
        var snapshot = CurrentOperation;
        if (_dispatcherQueue is not null && !_dispatcherQueue.HasThreadAccess)
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                OperationStatusChanged?.Invoke(this, snapshot);
                CurrentOperationChanged?.Invoke(this, snapshot);
            });
            return;
        }

        // On the dispatcher thread, or with no dispatcher queue, both events fire synchronously on
        // the caller's thread, OperationStatusChanged first.
        OperationStatusChanged?.Invoke(this, snapshot);
        CurrentOperationChanged?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Caller must hold _gate. Builds a new snapshot copying every field of the current one except
    /// the three Can flags, which are recomputed from the stored commands.
    /// </summary>
    private void RefreshCommandStateLocked()
    {
        if (_currentOperation is null)
        {
            return;
        }

        var ownerToken = _currentOperation.OwnerToken;
        var operationId = _currentOperation.OperationId;
        _currentOperation = new OperationStatusSnapshot
        {
            OperationId = operationId,
            OperationCategory = _currentOperation.OperationCategory,
            DisplayName = _currentOperation.DisplayName,
            CurrentPhase = _currentOperation.CurrentPhase,
            State = _currentOperation.State,
            ProgressKind = _currentOperation.ProgressKind,
            CompletedUnits = _currentOperation.CompletedUnits,
            TotalUnits = _currentOperation.TotalUnits,
            PrimaryStatus = _currentOperation.PrimaryStatus,
            StartedAtUtc = _currentOperation.StartedAtUtc,
            ElapsedDuration = _currentOperation.ElapsedDuration,
            IsCancellable = _currentOperation.IsCancellable,
            CanPause = _pauseCommand?.CanExecute(null) == true,
            CanResume = _resumeCommand?.CanExecute(null) == true,
            CanCancel = _cancelCommand?.CanExecute(null) == true,
            OwnerToken = ownerToken
        };
    }

    /// <summary>
    /// Ownership handle returned by TryBeginOperation. Example: operation A gets token 1, then B
    /// starts with queueing allowed and gets token 2; disposing A's scope sees token 2 and leaves B
    /// in place.
    /// </summary>
    private sealed class OperationScope : IDisposable
    {
        private readonly OperationStatusCoordinator _owner;
        private readonly int _token;
        private bool _disposed;

        public OperationScope(OperationStatusCoordinator owner, int token)
        {
            _owner = owner;
            _token = token;
        }

        public void Dispose()
        {
            // Repeated Dispose calls return here, so clearing and publishing happen at most once
            // per scope.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            lock (_owner._gate)
            {
                if (_owner._currentOperation?.OwnerToken == _token)
                {
                    _owner._currentOperation = null;
                    _owner._pauseCommand = null;
                    _owner._resumeCommand = null;
                    _owner._cancelCommand = null;
                    _owner._cancellationSource = null;
                    _owner._operationItemsCompleted = 0;
                    _owner._operationTotalItems = 0;
                }
            }

            // Publishes whether or not this scope still owned the operation, so listeners receive
            // the current state again even when nothing changed.
            _owner.PublishSnapshot();
        }
    }
}
