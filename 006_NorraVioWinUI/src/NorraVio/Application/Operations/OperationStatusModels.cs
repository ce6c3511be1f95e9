/*
 * Lifecycle states and progress-measurement kinds used by operation status snapshots.
 */
namespace NorraVio.Application.Operations;

public enum OperationExecutionState
{
    Pending,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled
}

public enum OperationProgressKind
{
    Indeterminate,
    Bytes,
    Items,
    Pages,
    PhaseOnly
}
