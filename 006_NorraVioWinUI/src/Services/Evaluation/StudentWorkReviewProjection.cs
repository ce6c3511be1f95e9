/*
 * Turns a student work item and the caller's busy and authorization flags into one review state,
 * plus whether feedback generation may start. Create checks the conditions in a fixed priority and
 * the first match wins: busy work, then privacy blocking, missing text, missing authorization, and
 * finally saved feedback or a draft.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Evaluation;

public sealed record StudentWorkReviewProjection(
    StudentWorkReviewState State,
    bool CanGenerateFeedback)
{
    public static StudentWorkReviewProjection Create(
        StudentWorkItem? item,
        bool hasUsableText,
        bool privacyPassAuthorized,
        bool isPrivacyPassBusy,
        bool isExtractionBusy,
        bool isFeedbackBusy)
    {
        if (item is null)
            return new StudentWorkReviewProjection(StudentWorkReviewState.NoWork, false);

        // The item is blocked when it is flagged sensitive or its privacy status contains
        // "Sensitive" in any letter case. A null status counts as not blocked.
        var privacyBlocked = item.ContainsSensitiveSupportData
            || item.PrivacyPassStatus?.Contains("Sensitive", StringComparison.OrdinalIgnoreCase) == true;
        var reviewStatus = StudentFeedbackReviewStatus.Normalize(item.ReviewStatus);
        // PrivacyReady is the fallback when no branch below matches, for example authorized text
        // with no feedback yet.
        var state = StudentWorkReviewState.PrivacyReady;

        if (isFeedbackBusy)
            state = StudentWorkReviewState.GeneratingDraft;
        else if (isPrivacyPassBusy)
            state = StudentWorkReviewState.PrivacyChecking;
        else if (privacyBlocked)
            state = StudentWorkReviewState.PrivacyBlocked;
        else if (!hasUsableText)
            state = StudentWorkReviewState.NeedsText;
        else if (!privacyPassAuthorized)
            state = StudentWorkReviewState.TextReady;
        else if (!string.IsNullOrWhiteSpace(item.ReviewedFeedbackText)
            && reviewStatus != "Rejected")
            state = StudentWorkReviewState.Reviewed;
        else if (!string.IsNullOrWhiteSpace(item.FeedbackDraftText))
            state = StudentWorkReviewState.DraftReady;

        // Busy extraction blocks generation without changing the state. The NeedsText and
        // TextReady states still allow generation here.
        var canGenerateFeedback = !isFeedbackBusy
            && !isPrivacyPassBusy
            && !isExtractionBusy
            && state != StudentWorkReviewState.PrivacyBlocked;

        return new StudentWorkReviewProjection(state, canGenerateFeedback);
    }
}
