/*
 * Holds the review status names for feedback drafts and maps any stored value onto one of the five
 * names or onto its display label.
 */
namespace NorraVio.Models;

public static class StudentFeedbackReviewStatus
{
    public const string None = "None";
    public const string DraftGenerated = "DraftGenerated";
    public const string TeacherEdited = "TeacherEdited";
    public const string Accepted = "Accepted";
    public const string Rejected = "Rejected";

    public static string Normalize(string? status)
    {
        // Constant patterns compare exactly, so "accepted", null and any unknown text all fall to
        // None.
        return status switch
        {
            DraftGenerated => DraftGenerated,
            TeacherEdited => TeacherEdited,
            Accepted => Accepted,
            Rejected => Rejected,
            _ => None
        };
    }

    public static string GetLabel(string? status)
    {
        // Accepted and Rejected reuse their own names as labels; None, null and unknown values all
        // read "No draft".
        return Normalize(status) switch
        {
            DraftGenerated => "Draft generated",
            TeacherEdited => "Edited",
            Accepted => Accepted,
            Rejected => Rejected,
            _ => "No draft"
        };
    }
}
