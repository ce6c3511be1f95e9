/*
 * Describes one long-running operation as an immutable snapshot and cleans it up before display.
 * Callers build an OperationStatusSnapshot and pass it to Normalize, which returns a copy made
 * with `with`. In that copy, unit counts are clamped, Percent is recomputed from them, and each
 * capability flag is kept only when the state allows it. Error text is kept only for a failed
 * operation and is cut short by SanitizeSafeMessage.
 */
namespace NorraVio.Application.Operations;

public sealed record OperationStatusSnapshot
{
    public required string OperationId { get; init; }

    public required string OperationCategory { get; init; }

    public required string DisplayName { get; init; }

    public string CurrentPhase { get; init; } = string.Empty;

    public OperationExecutionState State { get; init; }

    public OperationProgressKind ProgressKind { get; init; }

    public long? CompletedUnits { get; init; }

    public long? TotalUnits { get; init; }

    public double? Percent { get; init; }

    public string PrimaryStatus { get; init; } = string.Empty;

    public string SecondaryStatus { get; init; } = string.Empty;

    public bool CanPause { get; init; }

    public bool CanResume { get; init; }

    public bool CanCancel { get; init; }

    public bool CanStop { get; init; }

    public bool CanRetry { get; init; }

    public bool IsRecoverable { get; init; }

    public bool HasPartialResults { get; init; }

    public string LossWarning { get; init; } = string.Empty;

    public string NextAction { get; init; } = string.Empty;

    public DateTimeOffset StartedAtUtc { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    public string SafeErrorCategory { get; init; } = string.Empty;

    public string SafeErrorMessage { get; init; } = string.Empty;

    public TimeSpan ElapsedDuration { get; init; }

    public bool IsCancellable { get; init; }

    /// <summary>
    /// Set by the coordinator that began the operation, so an older scope can tell it no longer
    /// owns the current slot.
    /// </summary>
    public int OwnerToken { get; init; }

    /// <summary>
    /// An operation counts as active only if it has a non-empty id and is Pending, Running or
    /// Paused, so Empty is never active, whatever its State.
    /// </summary>
    public bool IsActive => !string.IsNullOrEmpty(OperationId)
        && State is OperationExecutionState.Pending or OperationExecutionState.Running or OperationExecutionState.Paused;

    public static OperationStatusSnapshot Empty { get; } = new()
    {
        OperationId = string.Empty,
        OperationCategory = string.Empty,
        DisplayName = string.Empty
    };
}

public static class OperationStatusPolicy
{
    /// <summary>
    /// Returns null unless both counts are present and the total is positive; a caller can then
    /// tell an unknown percent from zero.
    /// </summary>
    public static double? CalculatePercent(long? completedUnits, long? totalUnits)
    {
        if (!completedUnits.HasValue
            || !totalUnits.HasValue
            || totalUnits.Value <= 0)
        {
            return null;
        }

        // The ratio is clamped before rounding, so 5 of 4 gives 100 and -1 of 4 gives 0; 1 of 3
        // gives 33.33.
        return Math.Round(
            Math.Clamp(
                completedUnits.Value * 100d / totalUnits.Value,
                0,
                100),
            2);
    }

    public static OperationStatusSnapshot Normalize(
        OperationStatusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A negative completed count becomes 0 and a non-positive total becomes null, so
        // CalculatePercent below sees an unknown total rather than dividing by zero.
        long? completedUnits = snapshot.CompletedUnits is < 0
            ? 0
            : snapshot.CompletedUnits;

        long? totalUnits = snapshot.TotalUnits is > 0
            ? snapshot.TotalUnits
            : null;

        // When both counts are known, the completed count is capped at the total: 12 of 10 becomes
        // 10 of 10.
        if (completedUnits.HasValue && totalUnits.HasValue)
        {
            completedUnits = Math.Min(
                completedUnits.Value,
                totalUnits.Value);
        }

        // Each incoming capability flag is ANDed with a state test: CanPause and CanStop need
        // Running, CanResume needs Paused, CanRetry needs Failed, and CanCancel needs an active
        // state. A stale true flag therefore cannot offer an action the current state does not
        // allow.
        return snapshot with
        {
            OperationId = snapshot.OperationId.Trim(),
            OperationCategory = snapshot.OperationCategory.Trim(),
            DisplayName = snapshot.DisplayName.Trim(),
            CurrentPhase = snapshot.CurrentPhase.Trim(),
            CompletedUnits = completedUnits,
            TotalUnits = totalUnits,
            Percent = CalculatePercent(
                completedUnits,
                totalUnits),
            CanPause = snapshot.State == OperationExecutionState.Running
                && snapshot.CanPause,
            CanResume = snapshot.State == OperationExecutionState.Paused
                && snapshot.CanResume,
            CanCancel = snapshot.State is
                    OperationExecutionState.Pending
                    or OperationExecutionState.Running
                    or OperationExecutionState.Paused &&
                snapshot.CanCancel,
            CanStop = snapshot.State == OperationExecutionState.Running
                && snapshot.CanStop,
            CanRetry = snapshot.State == OperationExecutionState.Failed
                && snapshot.CanRetry,
            IsRecoverable = snapshot.State is
                    OperationExecutionState.Paused
                    or OperationExecutionState.Failed &&
                snapshot.IsRecoverable,
            HasPartialResults = snapshot.HasPartialResults,
            LossWarning = snapshot.HasPartialResults
                ? SanitizeSafeMessage(snapshot.LossWarning)
                : string.Empty,
            NextAction = SanitizeSafeMessage(snapshot.NextAction),
            SafeErrorCategory = snapshot.State == OperationExecutionState.Failed
                ? snapshot.SafeErrorCategory.Trim()
                : string.Empty,
            SafeErrorMessage = snapshot.State == OperationExecutionState.Failed
                ? SanitizeSafeMessage(snapshot.SafeErrorMessage)
                : string.Empty
        };
    }

    /// <summary>
    /// Shared by LossWarning, NextAction and SafeErrorMessage. Null, empty or whitespace-only input
    /// becomes an empty string.
    /// </summary>
    private static string SanitizeSafeMessage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var withoutQuery = value.Trim();
        // Everything from the first '?' onward is dropped, so "Upload failed at /files?sig=abc"
        // becomes "Upload failed at /files". The text is trimmed before the cut but not after it.
        var queryIndex = withoutQuery.IndexOf('?');
        if (queryIndex >= 0)
        {
            withoutQuery = withoutQuery[..queryIndex];
        }

        // After the cut, the text is capped at 240 characters; a shorter string is returned
        // unchanged.
        return withoutQuery.Length <= 240
            ? withoutQuery
            : withoutQuery[..240];
    }
}
