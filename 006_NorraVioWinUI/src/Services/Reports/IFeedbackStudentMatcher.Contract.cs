/*
 * Matches an imported feedback entry to a student profile; Match returns the result, while
 * ApplyMatch returns nothing and preserves manual matches by default.
 */
using NorraVio.Models;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

public interface IFeedbackStudentMatcher
{
    FeedbackStudentMatch Match(ImportedFeedbackEntry entry, IReadOnlyList<StudentProfile> students);
    void ApplyMatch(ImportedFeedbackEntry entry, IReadOnlyList<StudentProfile> students, bool preserveManualMatch = true);
}
