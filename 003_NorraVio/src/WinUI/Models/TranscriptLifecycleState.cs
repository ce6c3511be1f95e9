namespace NorraVio.WinUI.Models;

/// <summary>
/// Lifecycle of a generated transcript, from generation through review, rejection or reprocessing.
/// The domain rules and the app name some states differently; the second names stand for the same values.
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
    ProcessingFailed,
    Absent = NotGenerated,
    Unprocessed = NotGenerated,
    ProcessingRequested = ReprocessRequested,
    GenerationPending = Processing,
    GenerationFailed = ProcessingFailed,
    Failed = ProcessingFailed,
    EditedByTeacher = EditedAccepted,
    RejectedByTeacher = Rejected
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
    ProcessingFailed,
    StartGeneration = StartProcessing,
    CompleteGeneration = CompleteGenerated,
    Edit = AcceptEdited,
    MarkProcessingFailed = ProcessingFailed
}
