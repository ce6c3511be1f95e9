/*
 * Turns AI asset install progress, either live progress reports or stored download records, into
 * operation center status snapshots. Both methods fill an OperationStatusSnapshot under the
 * category "AiAssetInstall" and pass it through OperationStatusPolicy.Normalize before returning.
 * The class holds no state, so calls can come in any order.
 */
using NorraVio.Application.Operations;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Adapts standard AI asset installation progress into operation center snapshots.
/// This adapter does not create bundled model product behavior.
/// </summary>
public static class StandardAssetOperationProgressAdapter
{
    /// <summary>
    /// Always reports Running. Byte progress is used only when TotalBytes is above zero; a null or
    /// zero total gives Indeterminate, though BytesReceived is still copied. Pausing is offered
    /// only while the phase equals "Downloading", ignoring case, and cancelling is always offered.
    /// A missing updatedAtUtc becomes the current UTC time.
    /// </summary>
    public static OperationStatusSnapshot FromProgress(
        string operationId,
        string displayName,
        StandardAssetInstallProgress progress,
        DateTimeOffset startedAtUtc,
        DateTimeOffset? updatedAtUtc = null)
    {
        // Only progress is checked; operationId and displayName pass through unchecked.
        ArgumentNullException.ThrowIfNull(progress);

        return OperationStatusPolicy.Normalize(new OperationStatusSnapshot
        {
            OperationId = operationId,
            OperationCategory = "AiAssetInstall",
            DisplayName = displayName,
            CurrentPhase = progress.Phase,
            State = OperationExecutionState.Running,
            ProgressKind = progress.TotalBytes is > 0L
                ? OperationProgressKind.Bytes
                : OperationProgressKind.Indeterminate,
            CompletedUnits = progress.BytesReceived,
            TotalUnits = progress.TotalBytes,
            PrimaryStatus = progress.Message,
            CanPause = string.Equals(progress.Phase, "Downloading", StringComparison.OrdinalIgnoreCase),
            CanCancel = true,
            StartedAtUtc = startedAtUtc,
            UpdatedAtUtc = updatedAtUtc ?? DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// The operation id comes from the record's PackageId, and both timestamps come from the record
    /// instead of the clock.
    /// </summary>
    public static OperationStatusSnapshot FromDownloadRecord(
        AiDownloadOperationRecord record,
        string displayName)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Queued maps to Pending, and any state not listed here falls back to Running.
        var state = record.State switch
        {
            AiDownloadOperationState.Paused => OperationExecutionState.Paused,
            AiDownloadOperationState.Completed => OperationExecutionState.Completed,
            AiDownloadOperationState.Failed => OperationExecutionState.Failed,
            AiDownloadOperationState.Cancelled => OperationExecutionState.Cancelled,
            AiDownloadOperationState.Queued => OperationExecutionState.Pending,
            _ => OperationExecutionState.Running
        };

        // The action flags follow the mapped state. Paused allows resume and cancel and is
        // recoverable. Failed allows retry and is recoverable but cannot be cancelled. For Pending
        // and Running the status text shows the raw record state, for example "Installation phase:
        // Queued."
        return OperationStatusPolicy.Normalize(new OperationStatusSnapshot
        {
            OperationId = record.PackageId,
            OperationCategory = "AiAssetInstall",
            DisplayName = displayName,
            CurrentPhase = record.State.ToString(),
            State = state,
            ProgressKind = record.TotalBytes is > 0
                ? OperationProgressKind.Bytes
                : OperationProgressKind.Indeterminate,
            CompletedUnits = record.DownloadedBytes,
            TotalUnits = record.TotalBytes,
            PrimaryStatus = state switch
            {
                OperationExecutionState.Paused => "Download paused.",
                OperationExecutionState.Completed => "Installation completed.",
                OperationExecutionState.Failed => "Installation failed.",
                OperationExecutionState.Cancelled => "Operation cancelled.",
                _ => $"Installation phase: {record.State}."
            },
            CanPause = state == OperationExecutionState.Running,
            CanResume = state == OperationExecutionState.Paused,
            CanCancel = state is OperationExecutionState.Pending or OperationExecutionState.Running or OperationExecutionState.Paused,
            CanRetry = state == OperationExecutionState.Failed,
            IsRecoverable = state is OperationExecutionState.Paused or OperationExecutionState.Failed,
            StartedAtUtc = record.CreatedAtUtc,
            UpdatedAtUtc = record.UpdatedAtUtc,
            SafeErrorCategory = record.ErrorCategory,
            SafeErrorMessage = record.Error
        });
    }
}
