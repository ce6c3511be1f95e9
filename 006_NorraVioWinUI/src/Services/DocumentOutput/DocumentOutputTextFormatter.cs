/*
 * Builds a plain-text rendering of a document package: a header of the title and labeled context
 * lines, then the sections visible to the package's audience, in sort order. Packages whose kind
 * is "StudentFeedback" in any letter case get a lighter layout with no numbering, grade line or
 * points. Both layouts skip blank values, trim what they print, break sort ties by title ignoring
 * case, and pass section text through the structured renderer's display cleaning. Trailing
 * whitespace is trimmed from the result.
 */
using System.Text;
using NorraVio.Models.DocumentOutput;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentOutputTextFormatter
{
    public string FormatPlainText(DocumentOutputPackage package)
    {
        // The kind test ignores case, so "studentfeedback" also gets the feedback layout.
        if (string.Equals(package.Kind, "StudentFeedback", StringComparison.OrdinalIgnoreCase))
        {
            return FormatStudentFeedbackPlainText(package);
        }

        var audience = DocumentOutputBuilder.NormalizeAudience(package.Audience);
        var builder = new StringBuilder();

        // The title is printed in upper case; for example, "Unit Test" becomes "UNIT TEST".
        AppendLineIfPresent(builder, package.Title.ToUpperInvariant());
        AppendLineIfPresent(builder, package.Subtitle);
        AppendContextLine(builder, "Subject", package.Subject);
        AppendContextLine(builder, "Grade", package.GradeLevel);
        AppendContextLine(builder, "School year", package.SchoolYear);
        AppendContextLine(builder, "Classroom", package.ClassroomName);
        AppendContextLine(builder, "Sequence", package.SequenceName);
        AppendContextLine(builder, "Lesson", package.LessonName);
        AppendLineIfPresent(builder, package.LearningObjective, "Learning objective");

        // Only sections the audience may see are kept. Sections with equal SortOrder values fall
        // back to title order ignoring case, so the numbering below is stable.
        var visibleSections = package.Sections
            .Where(section => DocumentOutputBuilder.IsVisibleForAudience(section, audience))
            .OrderBy(section => section.SortOrder)
            .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing visible, the header still prints, followed by a blank line and a
        // placeholder message.
        if (visibleSections.Count == 0)
        {
            builder.AppendLine();
            builder.AppendLine("No document sections available.");
            return builder.ToString().TrimEnd();
        }

        builder.AppendLine();

        var sectionNumber = 1;
        foreach (var section in visibleSections)
        {
            var title = FormatSectionTitle(section);
            // Points print only when set and above zero; null or zero leaves the title line bare.
            // For example, section 2 worth 5 points prints "2. Title        5 pts".
            if (section.Points is > 0)
            {
                builder.AppendLine($"{sectionNumber}. {title}        {section.Points} pts");
            }
            else
            {
                builder.AppendLine($"{sectionNumber}. {title}");
            }

            AppendLineIfPresent(
                builder,
                DocumentStructuredRenderer.CleanForDisplay(
                    section.Content,
                    section.DocumentRenderProfile,
                    false));

            // A blank line separates sections; the last one is removed by TrimEnd.
            builder.AppendLine();
            sectionNumber++;
        }

        return builder.ToString().TrimEnd();
    }

    private static void AppendContextLine(StringBuilder builder, string label, string? value)
    {
        AppendLineIfPresent(builder, value, label);
    }

    /// <summary>
    /// Blank or whitespace-only values print nothing. Otherwise the trimmed value prints alone or
    /// as "label: value".
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string? value, string? label = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        builder.AppendLine(label is null ? value.Trim() : $"{label}: {value.Trim()}");
    }

    /// <summary>
    /// Returns the first value that has non-whitespace text, trimmed, or an empty string when every
    /// value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static string FormatSectionTitle(DocumentOutputSection section)
    {
        return DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind);
    }

    private static string FormatStudentFeedbackPlainText(DocumentOutputPackage package)
    {
        var audience = DocumentOutputBuilder.NormalizeAudience(package.Audience);
        var builder = new StringBuilder();

        // Falls back to "Student Feedback" when the package title is blank.
        AppendLineIfPresent(
            builder,
            FirstNonEmpty(package.Title, "Student Feedback"));
        AppendContextLine(builder, "Subject", package.Subject);
        AppendContextLine(builder, "School year", package.SchoolYear);
        AppendContextLine(builder, "Classroom", package.ClassroomName);
        AppendContextLine(builder, "Sequence", package.SequenceName);
        AppendContextLine(builder, "Lesson", package.LessonName);
        AppendLineIfPresent(builder, package.LearningObjective, "Learning objective");

        foreach (var section in package.Sections
                     .Where(section => DocumentOutputBuilder.IsVisibleForAudience(section, audience))
                     .OrderBy(section => section.SortOrder)
                     .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            // Sections with neither a title nor content are skipped, so no empty gap is added.
            if (string.IsNullOrWhiteSpace(section.Title) && string.IsNullOrWhiteSpace(section.Content))
            {
                continue;
            }

            builder.AppendLine();
            AppendLineIfPresent(builder, FormatSectionTitle(section));
            AppendLineIfPresent(
                builder,
                DocumentStructuredRenderer.CleanForDisplay(
                    section.Content,
                    section.DocumentRenderProfile,
                    false));
        }

        return builder.ToString().TrimEnd();
    }
}
