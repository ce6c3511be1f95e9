/*
 * Decides from a context item's flags and processing state whether its content may be placed into
 * a prompt. Resolve checks conditions in a fixed priority order and returns at the first match.
 * Pause, exclusion and student-work blocks therefore win over any content, and usable content wins
 * over a Processing or Failed state. Ready and Block build the decision record.
 */
namespace NorraVio.Domain.Context;

public sealed record PromptReadinessDecision(
    bool IsCandidateEligible,
    bool IsPromptReadable,
    bool CanIncludeMetadata,
    PromptReadinessReason Reason,
    string Message,
    string TaskKind);

public static class ContextPromptReadinessRules
{
    public static PromptReadinessDecision Resolve(PromptReadinessInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A blank or whitespace task kind becomes "Unknown"; otherwise it is trimmed, so " Quiz "
        // becomes "Quiz".
        var taskKind = string.IsNullOrWhiteSpace(input.TaskKind) ? "Unknown" : input.TaskKind.Trim();

        if (input.IsPaused)
        {
            return Block(PromptReadinessReason.Paused, "Paused by the teacher.", taskKind, true);
        }

        if (input.IsExplicitlyExcluded)
        {
            return Block(PromptReadinessReason.ExplicitlyExcluded, "Explicitly excluded by the teacher.", taskKind, true);
        }

        // This is the only block that passes false for metadata, so student work withholds even
        // metadata.
        if (input.IsStudentWork)
        {
            return Block(PromptReadinessReason.StudentWorkBlocked, "Student work is handled only by the Privacy-Pass-gated Evaluation pipeline.", taskKind, false);
        }

        // Extracted text is checked before any transcript, so an item with both reports
        // ReadyExtractedText. A Failed state still yields a ready decision, only with the
        // older-content reason.
        if (input.HasExtractedText)
        {
            return Ready(
                input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed
                    ? PromptReadinessReason.ReadyOlderUsableContentAfterFailure
                    : PromptReadinessReason.ReadyExtractedText,
                input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed
                    ? "Older extracted text remains usable after a failed processing attempt."
                    : "Deterministically extracted text is prompt-readable.",
                taskKind);
        }

        if (input.HasReviewedTranscript)
        {
            return Ready(
                input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed
                    ? PromptReadinessReason.ReadyOlderUsableContentAfterFailure
                    : PromptReadinessReason.ReadyReviewedTranscript,
                input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed
                    ? "The older reviewed transcript remains usable after a failed reprocess."
                    : "The teacher-reviewed transcript is prompt-readable.",
                taskKind);
        }

        // Because this check sits after the reviewed-transcript check, a reviewed transcript stays
        // ready even if a rejected one is also flagged.
        if (input.HasRejectedTranscript)
        {
            return Block(PromptReadinessReason.TranscriptRejected, "The transcript was rejected and is not prompt-readable.", taskKind, true);
        }

        // An AI transcript, or one needing review, blocks here, so only a transcript with neither
        // flag reaches the deterministic branch below.
        if (input.HasTranscript && (input.IsAiTranscript || input.RequiresTeacherReview))
        {
            return Block(PromptReadinessReason.TranscriptReviewRequired, "The AI-generated transcript requires teacher acceptance before prompt use.", taskKind, true);
        }

        if (input.HasTranscript)
        {
            return Ready(
                input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed
                    ? PromptReadinessReason.ReadyOlderUsableContentAfterFailure
                    : PromptReadinessReason.ReadyDeterministicTranscript,
                input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed
                    ? "Older deterministic transcript text remains usable after a failed processing attempt."
                    : "Deterministic transcript text is prompt-readable.",
                taskKind);
        }

        // Processing and Failed are reached only when no usable content exists. For example, a
        // Processing item with extracted text has already returned ReadyExtractedText.
        if (input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Processing)
        {
            return Block(PromptReadinessReason.Processing, "Content is still processing.", taskKind, true);
        }

        if (input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Failed)
        {
            return Block(PromptReadinessReason.ProcessingFailedNoUsableContent, "Processing failed and no usable older content exists.", taskKind, true);
        }

        // This sits after the state checks, so a Failed metadata-only item reports
        // ProcessingFailedNoUsableContent.
        if (input.IsMetadataOnly)
        {
            return Block(PromptReadinessReason.MetadataOnly, "Only metadata is available; file contents were not read.", taskKind, true);
        }

        if (input.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Unprocessed)
        {
            return Block(PromptReadinessReason.UnprocessedNoUsableContent, "Content has not been processed.", taskKind, true);
        }

        // Reached, for example, by a Processed item with no content flags.
        return Block(PromptReadinessReason.NoUsableContent, "No prompt-readable content is available.", taskKind, true);
    }

    private static PromptReadinessDecision Ready(PromptReadinessReason reason, string message, string taskKind) =>
        new(true, true, true, reason, message, taskKind);

    /// <summary>
    /// Candidate eligibility stays true for every block except Paused, ExplicitlyExcluded and
    /// StudentWorkBlocked; prompt readability is always false.
    /// </summary>
    private static PromptReadinessDecision Block(PromptReadinessReason reason, string message, string taskKind, bool metadata) =>
        new(reason is not (PromptReadinessReason.Paused or PromptReadinessReason.ExplicitlyExcluded or PromptReadinessReason.StudentWorkBlocked), false, metadata, reason, message, taskKind);
}
