/*
 * Recognizes spreadsheet column headers that hold a student's full name, first name, last name or
 * feedback text, in English or German spellings. Every alias and every header checked pass through
 * the same normalization, so a match is a plain ordinal set lookup.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public static class FeedbackHeaderCatalog
{
    private static readonly HashSet<string> FullName = Build(
        "Name", "Student", "Student Name", "Pupil", "Learner",
        "Schüler", "Schueler", "Schülername", "Schuelername");

    private static readonly HashSet<string> FirstName = Build("First Name", "Firstname", "Given Name", "Vorname");
    private static readonly HashSet<string> LastName = Build("Last Name", "Lastname", "Surname", "Family Name", "Nachname");
    private static readonly HashSet<string> Feedback = Build(
        "Feedback", "Comment", "Comments", "Remark", "Remarks", "Assessment", "Evaluation",
        "Bemerkung", "Bemerkungen", "Rückmeldung", "Rueckmeldung", "Beurteilung", "Kommentar", "Kommentare");

    public static bool IsFullName(string value) => FullName.Contains(Normalize(value));

    public static bool IsFirstName(string value) => FirstName.Contains(Normalize(value));

    public static bool IsLastName(string value) => LastName.Contains(Normalize(value));

    public static bool IsFeedback(string value) => Feedback.Contains(Normalize(value));

    private static HashSet<string> Build(params string[] values) =>
        values.Select(Normalize).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Applies compatibility normalization, lower-cases invariantly and strips every character that
    /// is not a letter or digit, so " Student-Name " becomes "studentname"; null is treated as
    /// empty.
    /// </summary>
    private static string Normalize(string value) =>
        Regex.Replace((value ?? string.Empty).Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"[^\p{L}\p{N}]", string.Empty);
}
