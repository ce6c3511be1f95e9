/*
 * Turns a report project's student entries into document output packages, either as one markdown
 * table for the whole classroom or as one section per chosen student. Both builders share the same
 * package header from CreatePackage and the same rule for which text counts as an entry's content.
 * Entries whose effective content is blank are left out everywhere. Student and classroom names
 * are looked up from the repositories at build time.
 */
using System.Text;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services.Reports;

public sealed class ReportDocumentService : IReportDocumentService
{
    private readonly StudentProfileRepository _students;
    private readonly ClassroomRepository _classrooms;

    public ReportDocumentService(
        StudentProfileRepository students,
        ClassroomRepository classrooms)
    {
        _students = students;
        _classrooms = classrooms;
    }

    public DocumentOutputPackage BuildClassroomTable(ReportProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var package = CreatePackage(project, "Classroom report table");
        // Keeps the project's entry order. Blank entries are dropped before the count check, so a
        // project with only blank entries still gets a package with no sections.
        var entries = project.StudentEntries
            .Where(HasEffectiveContent)
            .ToList();
        if (entries.Count == 0)
        {
            return package;
        }

        // Two-column markdown table with a header row and a separator row. Every cell is escaped
        // so that a row cannot break the table.
        var markdown = new StringBuilder()
            .AppendLine("| Student | Report |")
            .AppendLine("| --- | --- |");
        foreach (var entry in entries)
        {
            markdown.Append("| ")
                .Append(EscapeCell(StudentName(entry.StudentId)))
                .Append(" | ")
                .Append(EscapeCell(EffectiveContent(entry)))
                .AppendLine(" |");
        }

        package.Sections.Add(new DocumentOutputSection
        {
            Kind = "ReportTable",
            Title = "Classroom reports",
            Content = markdown.ToString().TrimEnd(),
            SortOrder = 0
        });
        return package;
    }

    public DocumentOutputPackage BuildStudentReports(
        ReportProject project,
        IEnumerable<string> studentIds)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A null list selects nothing. Duplicate ids collapse in the ordinal set.
        var requested = studentIds is null
            ? new HashSet<string>()
            : studentIds.ToHashSet(StringComparer.Ordinal);
        // Sections follow the project's entry order, not the order of the requested ids.
        var entries = project.StudentEntries
            .Where(entry => requested.Contains(entry.StudentId) && HasEffectiveContent(entry))
            .ToList();
        // The subtitle is singular only for exactly one entry. Zero entries gives "Student
        // reports" and a package with no sections.
        var package = CreatePackage(project, entries.Count == 1 ? "Student report" : "Student reports");
        // The index sets SortOrder, and every section after the first starts on a new page.
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            package.Sections.Add(new DocumentOutputSection
            {
                Kind = "Report",
                Title = StudentName(entry.StudentId),
                Content = EffectiveContent(entry),
                SortOrder = index,
                PageBreakBefore = index > 0,
                SourceId = entry.StudentId,
                SourceKind = "ReportStudentEntry"
            });
        }

        return package;
    }

    public static string EffectiveContent(ReportStudentEntry entry)
    {
        // A teacher edit wins unless it is null or whitespace; otherwise the generated text is
        // used. Both are trimmed, and a missing generated text gives an empty string.
        return string.IsNullOrWhiteSpace(entry.TeacherEditedContent)
            ? entry.GeneratedContent?.Trim() ?? string.Empty
            : entry.TeacherEditedContent.Trim();
    }

    private DocumentOutputPackage CreatePackage(ReportProject project, string subtitle)
    {
        // A classroom that is not found leaves ClassroomName null.
        return new DocumentOutputPackage
        {
            Id = project.Id,
            Kind = "Report",
            Audience = "Teacher",
            Title = project.Title,
            Subtitle = subtitle,
            ClassroomName = _classrooms.GetById(project.ClassroomId)?.Name,
            CreatedAt = project.ReportDate == default ? project.UpdatedAt : project.ReportDate
        };
    }

    private string StudentName(string studentId)
    {
        // Unknown students show the generic label "Student".
        return _students.GetById(studentId)?.DisplayName ?? "Student";
    }

    private static bool HasEffectiveContent(ReportStudentEntry entry)
    {
        return !string.IsNullOrWhiteSpace(EffectiveContent(entry));
    }

    private static string EscapeCell(string value)
    {
        var escaped = value.Replace("|", "\\|", StringComparison.Ordinal);
        // Splitting on whitespace and joining with single spaces collapses newlines and runs of
        // spaces, so "a|b\n  c" becomes "a\|b c" and the row stays on one line.
        return string.Join(" ", escaped.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
    }
}
