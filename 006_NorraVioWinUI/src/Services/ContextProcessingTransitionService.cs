/*
 * Moves a context item's processing state to a target state when the rules allow it, and reports
 * the outcome as a result record. A request for the current state succeeds without consulting the
 * rules. A rejected transition leaves the item unchanged and returns the source state as the
 * target, with a reason code and a message that includes the caller's reason.
 */
using NorraVio.Domain.Context;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class ContextProcessingTransitionService
{
    public const string InvalidSourceState = "ContextProcessing.InvalidSourceState";
    public static ContextProcessingTransitionResult TryTransition(ContextItem item, ContextProcessingState target, string reason)
    {
        ArgumentNullException.ThrowIfNull(item);

        var source = item.ProcessingState;
        if (source == target)
        {
            return new ContextProcessingTransitionResult(true, source, target, string.Empty, string.Empty);
        }

        if (!ContextProcessingStateRules.CanTransition(source, target))
        {
            return new ContextProcessingTransitionResult(false, source, source, InvalidSourceState, $"Context processing transition {source} -> {target} is invalid ({reason}).");
        }

        item.ProcessingState = target;
        return new ContextProcessingTransitionResult(true, source, target, string.Empty, string.Empty);
    }
}

public sealed record ContextProcessingTransitionResult(
    bool Success,
    ContextProcessingState SourceState,
    ContextProcessingState TargetState,
    string ReasonCode,
    string Message);
