/*
 * Renders a worksheet's header fields and its sections into one plain-text block. The header is
 * written first. Sections are then filtered by type, with solution and teacher-notes sections
 * depending on the two flags, sorted by sort order and numbered from 1, each followed by a blank
 * line. Blank fields are skipped and values are trimmed. The final text has trailing whitespace
 * removed, so it never ends in a blank line.
 */
using System.Text;
using NorraVio.Models;

namespace NorraVio.WinUI.Services;

public sealed class WorksheetExportTextFormatter
{
    public string FormatPlainText(
        string title,
        string worksheetType,
        string learningObjectives,
        string evaluationObjectives,
        IEnumerable<WorksheetSection> sections,
        bool includeSolutions,
        bool includeTeacherNotes)
    {
        var builder = new StringBuilder();
        // The title gets no label. A blank title falls back to a fixed placeholder, so the header
        // never starts empty.
        AppendLineIfNotEmpty(builder, string.IsNullOrWhiteSpace(title) ? "Untitled worksheet" : title.Trim());
        AppendLineIfNotEmpty(builder, "Type: " + FirstNonEmpty(worksheetType, "Worksheet"));
        AppendLineIfNotEmpty(builder, learningObjectives, "Learning objectives");
        AppendLineIfNotEmpty(builder, evaluationObjectives, "Evaluation objectives");
        // This blank line separates the header from the section list, or from the empty-sections
        // message.
        builder.AppendLine();

        var filteredSections = sections
            .Where(section => ShouldIncludeSection(section, includeSolutions, includeTeacherNotes))
            .OrderBy(section => section.SortOrder)
            .ToList();

        if (filteredSections.Count == 0)
        {
            builder.AppendLine("No worksheet sections to export.");
            return builder.ToString().TrimEnd();
        }

        // Numbering counts only the sections that survived filtering, so an excluded section
        // leaves no gap. With sort orders 1, 2 (Solution) and 3 and solutions off, the sections
        // print as 1. and 2.
        var number = 1;
        foreach (var section in filteredSections)
        {
            builder.AppendLine($"{number}. {FirstNonEmpty(section.Title, "Untitled section")}");
            AppendLineIfNotEmpty(builder, section.SectionType, "Type");
            AppendLineIfNotEmpty(builder, section.Instructions, "Instructions");
            AppendLineIfNotEmpty(builder, section.Content, "Content");
            // Null, zero or negative points are left out.
            if (section.Points is > 0)
            {
                builder.AppendLine($"Points: {section.Points.Value}");
            }

            if (!string.IsNullOrWhiteSpace(section.MaterialId))
            {
                // Prefers the material content, then its title, then a generic label. The line is
                // written only when a material id is set.
                builder.AppendLine("Material: " + FirstNonEmpty(section.MaterialContentDisplay, section.MaterialDisplayTitle, "Referenced material"));
            }

            // Solution reference lines follow the same flag that controls whole Solution sections.
            if (includeSolutions && !string.IsNullOrWhiteSpace(section.SolutionReference))
            {
                builder.AppendLine("Solution reference: " + section.SolutionReference.Trim());
            }

            builder.AppendLine();
            number++;
        }

        return builder.ToString().TrimEnd();
    }

    private static bool ShouldIncludeSection(WorksheetSection section, bool includeSolutions, bool includeTeacherNotes)
    {
        // The type must match exactly, ignoring case only. A type with extra spaces, such as
        // "Solution ", is treated as a normal section and always included.
        if (string.Equals(section.SectionType, "Solution", StringComparison.OrdinalIgnoreCase))
        {
            return includeSolutions;
        }

        if (string.Equals(section.SectionType, "Teacher Notes", StringComparison.OrdinalIgnoreCase))
        {
            return includeTeacherNotes;
        }

        return true;
    }

    private static void AppendLineIfNotEmpty(StringBuilder builder, string value, string? label = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        builder.AppendLine(label is null ? value.Trim() : label + ": " + value.Trim());
    }

    /// <summary>
    /// Returns the first value with visible text, trimmed, or an empty string if all values are
    /// blank. A null entry counts as blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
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
}
