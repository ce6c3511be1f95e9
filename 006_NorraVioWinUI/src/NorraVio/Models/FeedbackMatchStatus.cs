/*
 * Match states for feedback, from Unmatched through confidence levels and ambiguity to Manual;
 * Unmatched is the default.
 */
namespace NorraVio.Models;

public enum FeedbackMatchStatus
{
    Unmatched,
    Exact,
    HighConfidence,
    PossibleMatch,
    MultiplePossible,
    Ambiguous,
    NeedsReview,
    UnmatchedReview,
    Manual
}
