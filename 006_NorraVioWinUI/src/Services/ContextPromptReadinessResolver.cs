using NorraVio.Domain.Context;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Thin adapter from UI/Data context items to the pure Domain readiness rule.
/// 
/// This resolver is deliberately side-effect free. It must not generate text,
/// ask a runtime model for text, persist data, read files, or mutate the
/// transcript lifecycle. It only maps existing WinUI context metadata into the
/// Domain input contract.
/// </summary>
public static class ContextPromptReadinessResolver
{
    /// <summary>
    /// Resolves one transcript-item read model into the canonical prompt decision.
    /// The task-kind vocabulary is still the caller's responsibility; this
    /// method forwards it to the Domain rule without reinterpreting it.
    /// </summary>
    public static ContextPromptReadinessResult Resolve(ContextItem item, string taskKind)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Transcript presence is judged on TranscriptText alone; the document text below may come
        // from other fields, so the two flags can differ.
        var hasTranscriptText = !string.IsNullOrWhiteSpace(item.TranscriptText);
        var usableDocumentText = ContextDocumentText.DeterministicText(item);
        var hasAnyText = !string.IsNullOrWhiteSpace(usableDocumentText);
        var isPaused = item.AvailabilityState == ContextAvailabilityState.Paused;
        var isForceExcluded = item.UseMode == ContextUseMode.ForceExclude;
        var isStudentWork = item.SourceKind == ContextSourceKind.StudentWork;
        // Prepared content means any usable deterministic text, not only a transcript.
        var hasPreparedContent = hasAnyText;
        var hasReviewedTranscriptText = hasTranscriptText
            && ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText);
        var hasRejectedTranscriptReview = hasTranscriptText
            && ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson);
        var isAiGeneratedTranscript = item.IsAiGeneratedTranscript;
        // An explicit IsAiGeneratedTranscript flag wins; otherwise a transcript still in
        // "GeneratedNeedsReview" or "ReprocessRequested" is treated as AI-generated.
        if (!isAiGeneratedTranscript && hasTranscriptText)
        {
            var status = ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText);
            isAiGeneratedTranscript = status is "GeneratedNeedsReview" or "ReprocessRequested";
        }
        // Review is required when the item says so, or when a transcript exists that is not
        // teacher-reviewed; an item with no transcript relies on RequiresTeacherReview alone.
        var reviewRequired = item.RequiresTeacherReview
            || hasTranscriptText && !ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText);

        var decision = ContextPromptReadinessRules.Resolve(new PromptReadinessInput(
            isPaused,
            isForceExcluded,
            isStudentWork,
            hasPreparedContent,
            hasTranscriptText,
            hasReviewedTranscriptText,
            hasRejectedTranscriptReview,
            isAiGeneratedTranscript,
            reviewRequired,
            item.ProcessingState,
            item.IsMetadataOnly,
            taskKind));

        // The Domain reason is mapped to the WinUI enum by name, so both enums must keep matching
        // member names or Enum.Parse throws.
        return new ContextPromptReadinessResult(
            decision.IsCandidateEligible,
            decision.IsPromptReadable,
            decision.CanIncludeMetadata,
            Enum.Parse<ContextPromptReadinessReason>(decision.Reason.ToString()),
            decision.Message,
            decision.TaskKind);
    }
}
