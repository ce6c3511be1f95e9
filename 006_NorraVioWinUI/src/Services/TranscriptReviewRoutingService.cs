/*
 * Turns the context manager's active page into a transcript-review origin. After a transcript is
 * accepted, it selects the item, opens the context manager, raises a context change, navigates to
 * Materials only for some origins, and shows an origin-specific success message.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services;

public sealed class TranscriptReviewRoutingService(
    ShellNavigationService navigation,
    ContextManagerViewModel contextManager,
    ContextManagerService contextService,
    IAppStatusMessageService status)
{
    public TranscriptReviewOrigin CaptureOrigin() => FromPageTag(contextManager.ActivePageTag);

    /// <summary>
    /// Matching trims, ignores case and accepts singular or plural tags. Null or unmatched tags map
    /// to StandaloneContext, so this mapping never yields Unknown.
    /// </summary>
    public static TranscriptReviewOrigin FromPageTag(string? pageTag) => pageTag?.Trim().ToLowerInvariant() switch
    {
        "material" or "materials" => TranscriptReviewOrigin.Materials,
        "worksheet" or "worksheets" => TranscriptReviewOrigin.Worksheet,
        "lesson" or "lessons" => TranscriptReviewOrigin.Lesson,
        "sequence" or "sequences" => TranscriptReviewOrigin.Sequence,
        "evaluation" or "evaluations" => TranscriptReviewOrigin.Evaluation,
        _ => TranscriptReviewOrigin.StandaloneContext
    };

    public static bool ShouldNavigateToMaterials(TranscriptReviewOrigin origin) =>
        origin is TranscriptReviewOrigin.Unknown or TranscriptReviewOrigin.Materials;

    public bool HandleAccepted(ContextItem item, TranscriptReviewOrigin origin)
    {
        contextManager.SelectItem(item);
        contextManager.IsOpen = true;
        contextService.NotifyContextChanged();
        // The `&&` means navigation is attempted only for Unknown or Materials. The return value
        // is NavigateTo's result. For example, tag "Lessons" gives Lesson, no navigation, false
        // and the lesson message.
        var navigated = ShouldNavigateToMaterials(origin) && navigation.NavigateTo("material");
        var message = origin switch
        {
            TranscriptReviewOrigin.Worksheet => "Transcript accepted and available for this worksheet.",
            TranscriptReviewOrigin.Lesson => "Transcript accepted and available for this lesson.",
            TranscriptReviewOrigin.Sequence => "Transcript accepted and available for this sequence.",
            TranscriptReviewOrigin.Evaluation => "Transcript accepted and available for Evaluation.",
            _ => "Transcript accepted."
        };
        status.ShowSuccess(message, operationKey: "Context Details");
        return navigated;
    }
}
