/*
 * Runs a teacher-selected batch of evaluation items in order, one at a time, and returns one
 * result per selected item. ExecuteAsync first checks the whole batch (confirmation, size 1 to
 * 100, unique non-blank ids) and, if any check fails, marks every item Blocked without running any
 * of them. Each item then passes ValidateItem, runs its own adapter delegate, and has its outcome
 * mapped to Completed, Failed, Blocked or Canceled, with progress reported as items move along. On
 * cancellation, items not yet started are appended as Canceled, so the result list still matches
 * the request one to one.
 */
using NorraVio.Application.Evaluation;

namespace NorraVio.WinUI.Services.Evaluation;

public sealed class EvaluationBatchQueueService : IEvaluationBatchQueueService
{
    private const int MaximumBatchItems = 100;

    public async Task<EvaluationBatchResult> ExecuteAsync(
        EvaluationBatchRequest request,
        IProgress<EvaluationBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null Items list is treated as empty, which then fails the size check and yields a
        // blocked result with no items.
        var items = request.Items ?? [];
        if (!request.TeacherConfirmedSelection)
            return BlockWholeBatch(request, items, "Batch.SelectionNotConfirmed", "The teacher must explicitly confirm the selected Student Work items.");
        if (items.Count is 0 or > MaximumBatchItems)
            return BlockWholeBatch(request, items, "Batch.SizeInvalid", $"A batch must contain between 1 and {MaximumBatchItems} explicitly selected items.");
        // Ids are compared ordinally, so "A1" and "a1" are distinct; ids x, y, x give 2 distinct
        // values against 3 items, so the whole batch is blocked.
        if (items.Any(item => string.IsNullOrWhiteSpace(item.ItemId)) || items.Select(item => item.ItemId).Distinct(StringComparer.Ordinal).Count() != items.Count)
            return BlockWholeBatch(request, items, "Batch.IdentityInvalid", "Every selected item requires one unique opaque id.");

        var results = new List<EvaluationBatchItemResult>(items.Count);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            // Cancellation is checked only before an item starts, and every item from this index
            // on is recorded as not started.
            if (cancellationToken.IsCancellationRequested)
            {
                AppendCanceled(items, index, results);
                return Complete(request.BatchId, results, true);
            }
            // A blocked item is recorded and reported, but the loop carries on with the remaining
            // items.
            var blocked = ValidateItem(item);
            if (blocked is not null)
            {
                results.Add(blocked);
                Report(progress, request.BatchId, results.Count, items.Count, item.Operation, blocked.Status);
                continue;
            }
            // Running is reported with the count of finished items, so for the third item of
            // ten it reads 2 of 10 before the adapter runs.
            Report(progress, request.BatchId, results.Count, items.Count, item.Operation, EvaluationBatchItemStatus.Running);
            try
            {
                // The null-forgiving call relies on ValidateItem having already blocked items with
                // no adapter.
                var adapterResult = await item.ExecuteAsync!(cancellationToken);
                var normalized = new EvaluationBatchItemResult(
                    item.ItemId,
                    item.Operation,
                    adapterResult.Success ? EvaluationBatchItemStatus.Completed : EvaluationBatchItemStatus.Failed,
                    NormalizeCode(adapterResult.Code, adapterResult.Success ? "Batch.Completed" : "Batch.AdapterFailed"),
                    adapterResult.Success ? "Item completed." : "Item failed.");
                results.Add(normalized);
                Report(progress, request.BatchId, results.Count, items.Count, item.Operation, normalized.Status);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation from this batch's own token reaches here; the current item
                // is recorded as Canceled and the rest, from index + 1, as not started.
                results.Add(new EvaluationBatchItemResult(item.ItemId, item.Operation, EvaluationBatchItemStatus.Canceled, "Batch.Canceled", "Item canceled."));
                AppendCanceled(items, index + 1, results);
                return Complete(request.BatchId, results, true);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // A cancellation not raised by the batch token counts as an ordinary failure, and
                // the exception type goes into the code, e.g.
                // "Batch.AdapterException.IOException"; exception types outside the filter
                // propagate out of ExecuteAsync.
                results.Add(new EvaluationBatchItemResult(item.ItemId, item.Operation, EvaluationBatchItemStatus.Failed, "Batch.AdapterException." + exception.GetType().Name, "Item failed without affecting other selected items."));
                Report(progress, request.BatchId, results.Count, items.Count, item.Operation, EvaluationBatchItemStatus.Failed);
            }
        }
        // Canceled stays false here even when some items were blocked or failed.
        return Complete(request.BatchId, results, false);
    }

    /// <summary>
    /// Returns null when the item may run; rules are checked in order, so the first one that fails
    /// supplies the code.
    /// </summary>
    private static EvaluationBatchItemResult? ValidateItem(EvaluationBatchItemRequest item)
    {
        if (item.ExecuteAsync is null) return Block(item, "Batch.AdapterMissing", "The selected operation has no execution adapter.");
        if (item.Operation is EvaluationBatchOperation.CreateFeedbackDraft or EvaluationBatchOperation.ExportReviewedFeedback)
        {
            if (!item.PrivacyPassCurrent)
                return Block(item, "Batch.PrivacyPassStale", "Current hash-bound Privacy Pass evidence is required.");
            if (item.ContainsSensitiveSupportData)
                return Block(item, "Batch.SensitiveSupportData", "Sensitive support information blocks this operation.");
        }
        // Because && binds tighter than ||, an export is blocked when there is no reviewed
        // feedback or the status is neither Accepted nor TeacherEdited, ignoring case; "accepted"
        // passes, "Pending" is blocked.
        if (item.Operation == EvaluationBatchOperation.ExportReviewedFeedback &&
            (!item.HasReviewedFeedback ||
             !string.Equals(item.FeedbackReviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(item.FeedbackReviewStatus, "TeacherEdited", StringComparison.OrdinalIgnoreCase)))
            return Block(item, "Batch.ReviewRequired", "Only accepted or teacher-edited qualitative feedback may be exported.");
        return null;
    }

    private static EvaluationBatchItemResult Block(EvaluationBatchItemRequest item, string code, string message) =>
        new(item.ItemId, item.Operation, EvaluationBatchItemStatus.Blocked, code, message);

    /// <summary>
    /// Whole-batch blocks send no progress reports and leave Canceled false.
    /// </summary>
    private static EvaluationBatchResult BlockWholeBatch(EvaluationBatchRequest request, IReadOnlyList<EvaluationBatchItemRequest> items, string code, string message) =>
        Complete(request.BatchId, items.Select(item => Block(item, code, message)).ToList(), false);

    /// <summary>
    /// When startIndex equals the item count, nothing is appended.
    /// </summary>
    private static void AppendCanceled(IReadOnlyList<EvaluationBatchItemRequest> items, int startIndex, ICollection<EvaluationBatchItemResult> results)
    {
        for (var index = startIndex; index < items.Count; index++)
            results.Add(new EvaluationBatchItemResult(items[index].ItemId, items[index].Operation, EvaluationBatchItemStatus.Canceled, "Batch.Canceled", "Item was not started."));
    }

    private static EvaluationBatchResult Complete(string batchId, IReadOnlyList<EvaluationBatchItemResult> results, bool canceled) =>
        new() { BatchId = batchId, Canceled = canceled, Items = results };

    private static void Report(IProgress<EvaluationBatchProgress>? progress, string batchId, int completed, int total, EvaluationBatchOperation operation, EvaluationBatchItemStatus status) =>
        progress?.Report(new EvaluationBatchProgress(batchId, completed, total, operation, status));

    /// <summary>
    /// Trims the code, then keeps it only if it is 1 to 80 characters of letters, digits, '-', '_'
    /// or '.'; "  Grade.OK " becomes "Grade.OK", while "Grade OK", which has an inner space,
    /// returns the fallback.
    /// </summary>
    private static string NormalizeCode(string? code, string fallback)
    {
        var normalized = code?.Trim() ?? string.Empty;
        if (normalized.Length is <= 0 or > 80 ||
            !normalized.All(character => char.IsLetterOrDigit(character) || character is '-' or '_' or '.'))
            return fallback;
        return normalized;
    }
}
