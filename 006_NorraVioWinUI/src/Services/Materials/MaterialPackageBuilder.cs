/*
 * Turns a model's structured or raw output into MaterialPart records for one material, and reads
 * content back out of such parts. Structured fields become parts with fixed kinds, titles and sort
 * orders 1 to 6, each normalized through MaterialOutputTextNormalizer and skipped when blank. Raw
 * output becomes a single part with order 7. The combining and resolving methods work on any list
 * of parts, finding them by kind case-insensitively and ignoring parts with blank content.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Materials;

public sealed class MaterialPackageBuilder
{
    public IReadOnlyList<MaterialPart> BuildPartsFromStructuredOutput(AiStructuredMaterialOutput output, string materialId)
    {
        // Behaves like the three-argument overload, with the focus part kept under its plain
        // "Focus" title.
        return BuildPartsFromStructuredOutput(output, materialId, focusVisibleToStudents: false);
    }

    public IReadOnlyList<MaterialPart> BuildPartsFromStructuredOutput(AiStructuredMaterialOutput output, string materialId, bool focusVisibleToStudents)
    {
        var parts = new List<MaterialPart>();

        AddTextPart(parts, materialId, "StudentPage", "Activity / Student Page", output.StudentPage, 1);
        AddTextPart(parts, materialId, "Solution", "Solution", output.Solution, 2);
        AddTextPart(parts, materialId, "DidacticRemarks", "Didactic Remarks", output.DidacticRemarks, 3);
        AddTextPart(parts, materialId, "TeacherNotes", "Teacher Notes", output.TeacherNotes, 4);
        // The vocabulary and warning lists are flattened into bullet text first, so an empty or
        // null list yields an empty string and no part.
        AddTextPart(parts, materialId, "Vocabulary", focusVisibleToStudents ? "Focus (Student-visible)" : "Focus", FormatList(output.Vocabulary), 5);
        AddTextPart(parts, materialId, "Warnings", "Warnings", FormatList(output.Warnings), 6);

        return parts;
    }

    public IReadOnlyList<MaterialPart> BuildFallbackParts(string rawOutput, string materialId)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return Array.Empty<MaterialPart>();
        }

        // Raw output is only trimmed and is not normalized, unlike the structured fields.
        return [CreatePart(materialId, "RawOutput", "Generated Output", rawOutput.Trim(), 7)];
    }

    public string BuildCombinedOutputText(IEnumerable<MaterialPart> parts)
    {
        var builder = new System.Text.StringBuilder();

        // OrderBy is stable, so parts with equal SortOrder keep their input order.
        foreach (var part in parts
                     .Where(part => !string.IsNullOrWhiteSpace(part.Content))
                     .OrderBy(part => part.SortOrder))
        {
            if (builder.Length > 0)
            {
                // Two line breaks after the previous content leave one blank line between
                // sections.
                builder.AppendLine();
                builder.AppendLine();
            }

            var title = string.IsNullOrWhiteSpace(part.Title)
                ? ResolveTitle(part.PartKind)
                : part.Title.Trim();

            builder.AppendLine(title);
            // The underline is the title length clamped to 12–40 dashes: "Solution" (8 characters)
            // gets 12 and "Activity / Student Page" (23) gets 23.
            builder.AppendLine(new string('-', Math.Min(Math.Max(title.Length, 12), 40)));
            builder.Append(part.Content.Trim());
        }

        return builder.ToString().Trim();
    }

    public string ResolveStudentFacingContent(Material material, IReadOnlyList<MaterialPart> parts)
    {
        // A student page wins over raw output. Between parts of the same kind, list order decides
        // rather than SortOrder, and material.Content is the last resort.
        var studentPart = FindFirstPart(parts, "StudentPage") ?? FindFirstPart(parts, "RawOutput");
        if (studentPart is not null)
        {
            return studentPart.Content;
        }

        return material.Content;
    }

    public string? ResolveSolutionContent(IReadOnlyList<MaterialPart> parts)
    {
        var solutionPart = FindFirstPart(parts, "Solution");
        // Returns null when no solution part has non-blank content.
        return solutionPart?.Content;
    }

    private static MaterialPart? FindFirstPart(IReadOnlyList<MaterialPart> parts, string partKind)
    {
        return parts.FirstOrDefault(part =>
            string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(part.Content));
    }

    private static void AddTextPart(
        List<MaterialPart> parts,
        string materialId,
        string partKind,
        string title,
        string? content,
        int sortOrder)
    {
        // Blankness is checked on the raw content, so text that normalizes to nothing, such as a
        // lone "<p></p>", still yields a part with empty content; FindFirstPart and
        // BuildCombinedOutputText skip such parts.
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        parts.Add(CreatePart(
            materialId,
            partKind,
            title,
            MaterialOutputTextNormalizer.Normalize(content).Text,
            sortOrder));
    }

    private static MaterialPart CreatePart(string materialId, string partKind, string title, string content, int sortOrder)
    {
        // Created and updated times share one UTC reading, and the id is a 32-character hex GUID
        // without hyphens.
        var now = DateTime.UtcNow;

        return new MaterialPart
        {
            Id = Guid.NewGuid().ToString("N"),
            MaterialId = materialId,
            PartKind = partKind,
            Title = title,
            Content = content,
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    private static string FormatList(IReadOnlyList<string>? items)
    {
        var normalizedItems = items?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToArray();

        // Each item is normalized on its own and prefixed with "- "; a null or all-blank list
        // returns an empty string, which AddTextPart treats as absent.
        return normalizedItems is { Length: > 0 }
            ? string.Join(Environment.NewLine, normalizedItems.Select(item => $"- {MaterialOutputTextNormalizer.Normalize(item).Text}"))
            : string.Empty;
    }

    private static string ResolveTitle(string partKind)
    {
        // Used only for parts with a blank Title. It matches kinds case-sensitively, unlike
        // FindFirstPart, and gives the Vocabulary kind the plain "Focus" title.
        return partKind switch
        {
            "StudentPage" => "Activity / Student Page",
            "Solution" => "Solution",
            "DidacticRemarks" => "Didactic Remarks",
            "TeacherNotes" => "Teacher Notes",
            "Vocabulary" => "Focus",
            "Warnings" => "Warnings",
            _ => "Generated Output"
        };
    }
}
