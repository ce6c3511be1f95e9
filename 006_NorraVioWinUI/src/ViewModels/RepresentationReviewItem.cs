/*
 * Turns one ContextSourceRepresentation into a fixed display row for a review list. From maps the
 * enum values to readable labels and works out the accept, reject and edit flags once at creation.
 * DisplayText and DetailText then join those stored strings for the two lines of the row.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed class RepresentationReviewItem
{
    public string RepresentationId { get; init; } = "";
    public string Content { get; init; } = "";
    public string TypeText { get; init; } = "";
    public string ReviewText { get; init; } = "";
    public string PreferenceText { get; init; } = "";
    public string ProducerText { get; init; } = "";
    /// <summary>
    /// Holds the UpdatedAtUtc value converted to local time in the short general date-time format,
    /// prefixed with "Updated".
    /// </summary>
    public string CreatedText { get; init; } = "";
    /// <summary>
    /// Only says whether ParentRepresentationId is set; it does not identify the parent.
    /// </summary>
    public string ParentText { get; init; } = "";
    public bool IsPreferred { get; init; }
    /// <summary>
    /// True while the state is ReviewRequired or InReview, and also for any stale representation
    /// whatever its state.
    /// </summary>
    public bool RequiresReview { get; init; }
    /// <summary>
    /// Needs all three: not stale, not rejected and non-blank content; for example, a stale
    /// Accepted item cannot be accepted again.
    /// </summary>
    public bool CanAccept { get; init; }
    /// <summary>
    /// Depends only on the review state, so stale items and items with empty content can still be
    /// rejected.
    /// </summary>
    public bool CanReject { get; init; }
    /// <summary>
    /// Ignores staleness, so a stale item can be edited but not accepted.
    /// </summary>
    public bool CanEdit { get; init; }
    /// <summary>
    /// For example "Teacher version — Accepted — Preferred"; the last part appears only when
    /// IsPreferred is true.
    /// </summary>
    public string DisplayText => $"{TypeText} — {ReviewText}{(IsPreferred ? " — Preferred" : "")}";
    public string DetailText => $"{ProducerText} · {CreatedText} · {ParentText}";

    /// <summary>
    /// Null content becomes an empty string. Staleness takes precedence over the review state in
    /// ReviewText, so a stale Accepted item reads "Stale — review required". Producer kinds that
    /// are not mapped show as "Legacy import", while representation kinds that are not mapped show
    /// their enum name.
    /// </summary>
    public static RepresentationReviewItem From(ContextSourceRepresentation value) => new()
    {
        RepresentationId = value.RepresentationId,
        Content = value.Content ?? "",
        TypeText = value.Kind switch
        {
            SourceRepresentationKind.OriginalFile or SourceRepresentationKind.OriginalText => "Original",
            SourceRepresentationKind.DeterministicExtractedText => "Automatically extracted text",
            SourceRepresentationKind.AiTranscript or SourceRepresentationKind.OcrVisionTranscript or SourceRepresentationKind.AudioTranscript => "AI transcript",
            SourceRepresentationKind.ImageDescription => "AI description",
            SourceRepresentationKind.TeacherEdited => "Teacher version",
            SourceRepresentationKind.RelevantExcerpt => "Relevant excerpt",
            SourceRepresentationKind.LegacyAmbiguous => "Ambiguous legacy content",
            _ => value.Kind.ToString()
        },
        ReviewText = value.IsStale ? "Stale — review required" : value.ReviewState switch
        {
            SourceRepresentationReviewState.Accepted => "Accepted",
            SourceRepresentationReviewState.EditedAccepted => "Edited and accepted",
            SourceRepresentationReviewState.Rejected => "Rejected",
            SourceRepresentationReviewState.ReviewRequired or SourceRepresentationReviewState.InReview => "Review required",
            _ => "Not reviewed"
        },
        PreferenceText = value.IsPreferred ? "Preferred" : "Not preferred",
        ProducerText = value.ProducerKind switch
        {
            SourceRepresentationProducerKind.Teacher => "Teacher-created",
            SourceRepresentationProducerKind.EldeNor => "EldeNor",
            SourceRepresentationProducerKind.Deterministic => "Automatic extraction",
            SourceRepresentationProducerKind.Original => "Original source",
            _ => "Legacy import"
        },
        CreatedText = $"Updated {value.UpdatedAtUtc.LocalDateTime:g}",
        ParentText = string.IsNullOrWhiteSpace(value.ParentRepresentationId) ? "No parent version" : "Derived from another version",
        IsPreferred = value.IsPreferred,
        RequiresReview = value.ReviewState is SourceRepresentationReviewState.ReviewRequired or SourceRepresentationReviewState.InReview || value.IsStale,
        CanAccept = !value.IsStale && value.ReviewState != SourceRepresentationReviewState.Rejected && !string.IsNullOrWhiteSpace(value.Content),
        CanReject = value.ReviewState != SourceRepresentationReviewState.Rejected,
        CanEdit = value.ReviewState != SourceRepresentationReviewState.Rejected && !string.IsNullOrWhiteSpace(value.Content)
    };
}
