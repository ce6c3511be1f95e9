/*
 * Review states for student work; NoWork is the zero, default value.
 */
namespace NorraVio.WinUI.Services.Evaluation;

public enum StudentWorkReviewState
{
    NoWork,
    NeedsText,
    TextReady,
    PrivacyChecking,
    PrivacyReady,
    PrivacyBlocked,
    GeneratingDraft,
    DraftReady,
    Reviewed
}
