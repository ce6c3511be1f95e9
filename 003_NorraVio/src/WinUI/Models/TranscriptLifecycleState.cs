namespace NorraVio.WinUI.Models;

/// <summary>
/// Lifecycle of a generated transcript, from generation through review, rejection or reprocessing.
/// </summary>
public enum TranscriptLifecycleState
{
    NotGenerated,
    GeneratedNeedsReview,
    Accepted,
    EditedAccepted,
    Rejected,
    ReprocessRequested,
    Processing,
    ProcessingFailed
}

/// <summary>
/// Events that move a transcript between lifecycle states.
/// </summary>
public enum TranscriptTransitionKind
{
    RequestProcessing,
    StartProcessing,
    CompleteGenerated,
    Accept,
    AcceptEdited,
    Reject,
    ProcessingFailed
}
