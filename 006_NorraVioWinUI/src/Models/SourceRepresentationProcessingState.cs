/*
 * Processing state of a source representation. NotStarted is the default, and a generated result
 * can be marked as needing review.
 */
namespace NorraVio.WinUI.Models;

public enum SourceRepresentationProcessingState
{
    NotStarted,
    NotApplicable,
    Completed,
    GeneratedNeedsReview,
    Failed
}
