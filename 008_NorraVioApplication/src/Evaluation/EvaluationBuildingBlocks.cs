/*
 * Declares evaluation batch operations, per-item statuses and a queue service that runs a batch
 * request, optionally reporting progress and accepting a cancellation token.
 */
namespace NorraVio.Application.Evaluation;

public enum EvaluationBatchOperation
{
    ExtractText,
    RunPrivacyPass,
    CreateFeedbackDraft,
    ExportReviewedFeedback
}

public enum EvaluationBatchItemStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Blocked,
    Canceled
}

public interface IEvaluationBatchQueueService
{
    Task<EvaluationBatchResult> ExecuteAsync(EvaluationBatchRequest request, IProgress<EvaluationBatchProgress>? progress = null, CancellationToken cancellationToken = default);
}
