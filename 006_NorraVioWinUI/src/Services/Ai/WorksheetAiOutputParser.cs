/*
 * Turns free-form AI output text into a list of WorksheetSection records. The text is split into
 * lines. A line reading only "SECTION:" opens a new draft, and a line of the form "name: value"
 * with a recognised name switches the active field. Lines that follow without a recognised name
 * are added to that field, and lines before the first marker are ignored. Drafts that have no
 * title, instructions, content or solution are dropped, and the rest get default values and parsed
 * numbers. If the input is blank, nothing usable is found, or parsing throws, one fallback section
 * holding the whole trimmed text is returned instead.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai;

public static class WorksheetAiOutputParser
{
    /// <summary>
    /// Sort orders count up from startSortOrder, one per parsed section. For example, a start of 5
    /// with three sections gives 5, 6 and 7.
    /// </summary>
    public static IReadOnlyList<WorksheetSection> ParseToSections(string outputText, string worksheetId, int startSortOrder)
    {
        if (string.IsNullOrWhiteSpace(outputText))
            return [CreateFallbackSection(outputText, worksheetId, startSortOrder)];

        try
        {
            var sections = ParseSections(outputText, worksheetId, startSortOrder);
            return sections.Count == 0
                ? [CreateFallbackSection(outputText, worksheetId, startSortOrder)]
                : sections;
        }
        catch
        {
            return [CreateFallbackSection(outputText, worksheetId, startSortOrder)];
        }
    }

    private static List<WorksheetSection> ParseSections(
        string outputText,
        string worksheetId,
        int startSortOrder)
    {
        var drafts = new List<SectionDraft>();
        SectionDraft? current = null;
        string? currentField = null;

        foreach (var rawLine in SplitLines(outputText))
        {
            var line = rawLine.TrimEnd();
            // The marker is compared on the fully trimmed line and ignores case, so " section: "
            // matches. "SECTION: Intro" does not match and is handled like any other line.
            if (line.Trim().Equals("SECTION:", StringComparison.OrdinalIgnoreCase))
            {
                AddIfUsable(drafts, current);
                current = new SectionDraft();
                // Resetting the field means lines after a marker are skipped until a recognised
                // field name appears.
                currentField = null;
                continue;
            }

            if (current is null)
                continue;

            // A recognised name before a colon starts a new field even in the middle of multi-line
            // content. An unknown prefix such as "Note:" is kept as ordinary text.
            var field = TryReadFieldName(line);
            if (field is not null)
            {
                currentField = field;
                // A bare "Content:" still switches the active field, but it adds no text, because
                // AppendLine ignores empty values.
                AppendFieldValue(current, currentField, ReadFieldValue(line));
                continue;
            }

            // Continuation lines keep their leading indentation. A blank line trims to empty, so
            // AppendLine drops it.
            if (!string.IsNullOrWhiteSpace(currentField))
                AppendFieldValue(current, currentField, line);
        }

        // This flushes the last open draft, which no later marker would close.
        AddIfUsable(drafts, current);
        // All sections from one call share a single timestamp for both creation and update.
        var now = DateTime.UtcNow;

        return drafts.Select((section, index) => new WorksheetSection
        {
            Id = Guid.NewGuid().ToString("N"),
            WorksheetId = worksheetId,
            SortOrder = startSortOrder + index,
            SectionType = FirstNonEmpty(section.Type, "Exercise"),
            Title = FirstNonEmpty(section.Title, "AI Generated Section"),
            Instructions = section.Instructions.Trim(),
            Content = section.Content.Trim(),
            Points = TryParsePoints(section.Points),
            ItemLimit = TryParsePoints(section.MaterialItemLimit),
            ItemSelection = EmptyToNull(section.MaterialItemSelection.Trim()),
            MaterialId = EmptyToNull(section.MaterialReference.Trim()),
            SolutionReference = EmptyToNull(section.Solution.Trim()),
            CreatedAt = now,
            UpdatedAt = now
        }).ToList();
    }

    private static WorksheetSection CreateFallbackSection(string outputText, string worksheetId, int sortOrder)
    {
        var now = DateTime.UtcNow;
        return new WorksheetSection
        {
            Id = Guid.NewGuid().ToString("N"),
            WorksheetId = worksheetId,
            SortOrder = sortOrder,
            SectionType = "AI Draft",
            Title = "AI Generated Worksheet",
            Instructions = "Review and edit before use.",
            Content = outputText.Trim(),
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Type, points and material fields alone do not make a draft worth keeping.
    /// </summary>
    private static void AddIfUsable(List<SectionDraft> sections, SectionDraft? section)
    {
        if (section is null)
            return;

        if (!string.IsNullOrWhiteSpace(section.Title) ||
            !string.IsNullOrWhiteSpace(section.Instructions) ||
            !string.IsNullOrWhiteSpace(section.Content) ||
            !string.IsNullOrWhiteSpace(section.Solution))
        {
            sections.Add(section);
        }
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        // Carriage-return-plus-newline pairs are collapsed first. Replacing lone carriage returns
        // first would turn each pair into two breaks and add empty lines.
        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }

    private static string? TryReadFieldName(string line)
    {
        // Only the first colon counts, so "Content: a: b" reads as field Content with value "a:
        // b".
        var index = line.IndexOf(':');
        if (index < 0)
            return null;

        // The name is trimmed and lowercased, so the aliases below match regardless of spacing
        // around the colon or letter case.
        var name = line[..index].Trim().ToLowerInvariant();
        return name switch
        {
            "title" => "Title",
            "type" or "section type" => "Type",
            "instructions" or "instruction" => "Instructions",
            "content" => "Content",
            "points" => "Points",
            "materialreference" or "material reference" => "MaterialReference",
            "materialitemlimit" or "material item limit" or "itemlimit" or "item limit" => "MaterialItemLimit",
            "materialitemselection" or "material item selection" or "itemselection" or "item selection" => "MaterialItemSelection",
            "solutions" or "solution" => "Solution",
            _ => null
        };
    }

    private static string ReadFieldValue(string line)
    {
        var index = line.IndexOf(':');
        return index >= 0 && index < line.Length - 1
            ? line[(index + 1)..].Trim()
            : string.Empty;
    }

    private static void AppendFieldValue(SectionDraft section, string fieldName, string value)
    {
        switch (fieldName)
        {
            case "Title":
                section.Title = AppendLine(section.Title, value);
                break;
            case "Type":
                section.Type = AppendLine(section.Type, value);
                break;
            case "Instructions":
                section.Instructions = AppendLine(section.Instructions, value);
                break;
            case "Content":
                section.Content = AppendLine(section.Content, value);
                break;
            case "Points":
                section.Points = AppendLine(section.Points, value);
                break;
            case "MaterialReference":
                section.MaterialReference = AppendLine(section.MaterialReference, value);
                break;
            case "MaterialItemLimit":
                section.MaterialItemLimit = AppendLine(section.MaterialItemLimit, value);
                break;
            case "MaterialItemSelection":
                section.MaterialItemSelection = AppendLine(section.MaterialItemSelection, value);
                break;
            case "Solution":
                section.Solution = AppendLine(section.Solution, value);
                break;
        }
    }

    /// <summary>
    /// A whitespace-only existing value is replaced rather than joined, which avoids a leading
    /// blank line.
    /// </summary>
    private static string AppendLine(string? existing, string value)
    {
        if (string.IsNullOrEmpty(value))
            return existing ?? string.Empty;

        return string.IsNullOrWhiteSpace(existing)
            ? value
            : existing + Environment.NewLine + value;
    }

    private static int? TryParsePoints(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only leading digits are read. For example, "10 points" gives 10, "about 10" gives null,
        // and a value too large for int fails TryParse and gives null.
        var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var points) ? points : null;
    }

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    private static string? EmptyToNull(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Every field starts as an empty string, so AppendLine, Trim and the usability check never
    /// meet null.
    /// </summary>
    private sealed class SectionDraft
    {
        public string Title { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string Instructions { get; set; } = string.Empty;

        public string Content { get; set; } = string.Empty;

        public string Points { get; set; } = string.Empty;

        public string MaterialReference { get; set; } = string.Empty;

        public string MaterialItemLimit { get; set; } = string.Empty;

        public string MaterialItemSelection { get; set; } = string.Empty;

        public string Solution { get; set; } = string.Empty;
    }
}
