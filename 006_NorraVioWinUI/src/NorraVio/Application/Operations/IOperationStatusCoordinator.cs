/*
 * Contract for starting, re-wiring and clearing the one tracked operation, whose snapshot may be
 * null here and whose changes arrive through CurrentOperationChanged.
 */
using System;
using System.Threading;
using System.Windows.Input;

namespace NorraVio.Application.Operations;

public interface IOperationStatusCoordinator
{
    OperationStatusSnapshot? CurrentOperation { get; }
    event EventHandler<OperationStatusSnapshot>? CurrentOperationChanged;

    /// <summary>
    /// Returns a scope to dispose when the operation ends, or null when the start is refused;
    /// initialState defaults to Running and every control is optional.
    /// </summary>
    IDisposable? TryBeginOperation(
        string category,
        string title,
        bool allowQueueing,
        OperationExecutionState initialState = OperationExecutionState.Running,
        string phaseText = "",
        bool cancellable = false,
        ICommand? pauseCommand = null,
        ICommand? resumeCommand = null,
        ICommand? cancelCommand = null,
        CancellationTokenSource? cancellationSource = null);

    void RegisterOperationControls(
        ICommand? pauseCommand = null,
        ICommand? resumeCommand = null,
        ICommand? cancelCommand = null,
        CancellationTokenSource? cancellationSource = null);

    void Clear();
}
