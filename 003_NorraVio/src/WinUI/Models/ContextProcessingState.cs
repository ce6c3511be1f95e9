namespace NorraVio.WinUI.Models;

/// <summary>
/// Failed does not hide older usable content; readiness rules still accept it.
/// The app names some states differently; the second names stand for the same values.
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
    NeedsRuntimeLicence,
    Needed = Unprocessed,
    Pending = Unprocessed,
    NotProcessed = Unprocessed,
    NotStarted = Unprocessed,
    Queued = Unprocessed,
    Imported = Unprocessed,
    InProgress = Processing,
    Running = Processing,
    Ready = Processed,
    Completed = Processed,
    Succeeded = Processed,
    Indexed = Processed,
    Extracted = Processed,
    PromptReady = Processed,
    ReadyForWork = Processed,
    ReadyWithReviewedTranscript = Processed
}
