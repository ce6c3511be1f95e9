/*
 * Review state of a source representation: not reviewed, under review, accepted, edited and
 * accepted, or rejected.
 */
namespace NorraVio.WinUI.Models;

public enum SourceRepresentationReviewState
{
    NotReviewed,
    ReviewRequired,
    InReview,
    Accepted,
    EditedAccepted,
    Rejected
}
