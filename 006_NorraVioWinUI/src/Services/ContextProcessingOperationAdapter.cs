/*
 * Turns a context item's processing state into an operation status snapshot. The item state is
 * first mapped to an execution state, which then sets the stop and retry flags, the status and
 * error texts and the suggested next action. The caller supplies the start time, optional part
 * counts and an error category, and the built snapshot goes through
 * OperationStatusPolicy.Normalize before it is returned.
 */
using NorraVio.Application.Operations;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class ContextProcessingOperationAdapter
{
    public static OperationStatusSnapshot Project(
        ContextItem item,
        DateTimeOffset startedAtUtc,
        int? completedParts = null,
        int? totalParts = null,
        string safeErrorCategory = "")
    {
        ArgumentNullException.ThrowIfNull(item);

        // Any processing state not listed here is reported as Pending.
        var state = item.ProcessingState switch
        {
            ContextProcessingState.Processing => OperationExecutionState.Running,
            ContextProcessingState.Ready => OperationExecutionState.Completed,
            ContextProcessingState.Failed => OperationExecutionState.Failed,
            _ => OperationExecutionState.Pending
        };

        // ProgressKind is Items only for a positive totalParts, so a totalParts of 0 or null gives
        // Indeterminate, though both counts are still copied. The recovery flags and the loss
        // warning need both Failed and usable prompt text. A default UpdatedAt is replaced by the
        // current UTC time, and SpecifyKind relabels the value as UTC without converting it.
        var snapshot = new OperationStatusSnapshot
        {
            OperationId = "context-processing:" + item.Id,
            OperationCategory = "TeacherMaterialProcessing",
            DisplayName = item.DisplayName,
            CurrentPhase = item.ProcessingState.ToString(),
            State = state,
            ProgressKind = totalParts is > 0 ? OperationProgressKind.Items : OperationProgressKind.Indeterminate,
            CompletedUnits = completedParts,
            TotalUnits = totalParts,
            PrimaryStatus = state == OperationExecutionState.Failed ? "Source processing failed." : $"Source processing: {item.ProcessingState}.",
            CanStop = state == OperationExecutionState.Running,
            CanRetry = state == OperationExecutionState.Failed,
            IsRecoverable = state == OperationExecutionState.Failed && item.HasUsablePromptText,
            HasPartialResults = state == OperationExecutionState.Failed && item.HasUsablePromptText,
            LossWarning = state == OperationExecutionState.Failed && item.HasUsablePromptText ? "Previously accepted source text remains available." : "",
            NextAction = state switch
            {
                OperationExecutionState.Running => "Stop processing",
                OperationExecutionState.Failed when item.HasUsablePromptText => "Retry or use the available source text",
                OperationExecutionState.Failed => "Retry processing",
                _ => string.Empty
            },
            StartedAtUtc = startedAtUtc,
            UpdatedAtUtc = new DateTimeOffset(DateTime.SpecifyKind(item.UpdatedAt == default ? DateTime.UtcNow : item.UpdatedAt, DateTimeKind.Utc)),
            SafeErrorCategory = safeErrorCategory,
            SafeErrorMessage = state == OperationExecutionState.Failed ? "Source processing did not complete. Retry is available." : ""
        };

        return OperationStatusPolicy.Normalize(snapshot);
    }
}
