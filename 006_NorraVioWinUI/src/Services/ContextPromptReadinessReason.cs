/*
 * Gives the reason a context item can or cannot go into a prompt. The four Ready members come
 * first at 0 to 3, and the rest name why the item is not ready.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public enum ContextPromptReadinessReason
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
    NoUsableContent,
    TranscriptUntitled,
}
