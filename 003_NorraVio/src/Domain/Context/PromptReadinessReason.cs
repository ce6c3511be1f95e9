/*
 * Reasons attached to a readiness decision: Resolve returns the four Ready values as readable, and
 * the others explain blocks.
 */
namespace NorraVio.Domain.Context;

public enum PromptReadinessReason
{
    ReadyExtractedText,
    ReadyReviewedTranscript,
    ReadyDeterministicTranscript,
    ReadyOlderUsableContentAfterFailure,
    Paused,
    ExplicitlyExcluded,
    StudentWorkBlocked,
    TranscriptReviewRequired,
    TranscriptRejected,
    Processing,
    ProcessingFailedNoUsableContent,
    UnprocessedNoUsableContent,
    MetadataOnly,
    NoUsableContent
}
