namespace NorraVio.WinUI.Models;

/// <summary>
/// Failed does not hide older usable content; readiness rules still accept it.
/// The app names some states differently; the second names stand for the same values. A missing
/// runtime counts as a failed run, so the item can be processed again once the runtime is there.
/// </summary>
public enum ContextProcessingState
{
    Unprocessed,
    Processing,
    Processed,
    Failed,
    ProcessedWithWarnings,
    MetadataOnly,
    Blocked,
    Needed = Unprocessed,
    Pending = Unprocessed,
    NotProcessed = Unprocessed,
    NotStarted = Unprocessed,
    Queued = Unprocessed,
    Imported = Unprocessed,
    InProgress = Processing,
    Running = Processing,
    NeedsRuntimeLicence = Failed,
    Ready = Processed,
    Completed = Processed,
    Succeeded = Processed,
    Indexed = Processed,
    Extracted = Processed,
    PromptReady = Processed,
    ReadyForWork = Processed,
    ReadyWithReviewedTranscript = Processed
}
