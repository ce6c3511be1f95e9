/*
 * Data shapes for an evaluation batch. A request lists items, and each item may carry an
 * ExecuteAsync delegate that returns an adapter result. The outcomes come back as per-item results
 * inside a batch result with a Canceled flag. Progress records report completed and total counts
 * along with the current item's operation and status.
 */
namespace NorraVio.Application.Evaluation;

public sealed class EvaluationBatchItemRequest
{
    public string ItemId { get; init; } = string.Empty;

    public Func<CancellationToken, Task<EvaluationBatchAdapterResult>>? ExecuteAsync { get; init; }

    public EvaluationBatchOperation Operation { get; init; }

    public bool PrivacyPassCurrent { get; init; }

    public bool ContainsSensitiveSupportData { get; init; }

    public string FeedbackReviewStatus { get; init; } = string.Empty;

    public bool HasReviewedFeedback { get; init; }
}

public sealed class EvaluationBatchRequest
{
    /// <summary>
    /// Defaults to a fresh hyphen-free GUID, so each batch request has a distinct id unless one is
    /// set.
    /// </summary>
    public string BatchId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Defaults to an empty array, so an unset list is empty rather than null.
    /// </summary>
    public IReadOnlyList<EvaluationBatchItemRequest> Items { get; init; } =
        Array.Empty<EvaluationBatchItemRequest>();

    public bool TeacherConfirmedSelection { get; init; }
}

public sealed record EvaluationBatchAdapterResult(bool Success, string Code, string Message);

public sealed record EvaluationBatchItemResult(
    string ItemId,
    EvaluationBatchOperation Operation,
    EvaluationBatchItemStatus Status,
    string Code,
    string Message);

public sealed class EvaluationBatchResult
{
    public string BatchId { get; init; } = string.Empty;

    public bool Canceled { get; init; }

    public IReadOnlyList<EvaluationBatchItemResult> Items { get; init; } =
        Array.Empty<EvaluationBatchItemResult>();
}

public sealed record EvaluationBatchProgress(
    string BatchId,
    int CompletedCount,
    int TotalCount,
    EvaluationBatchOperation Operation,
    EvaluationBatchItemStatus Status);
