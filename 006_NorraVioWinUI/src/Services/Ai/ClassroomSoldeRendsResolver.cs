using System.Text;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Turns a classroom's teacher-aid settings (available, excluded, note) into a prompt block for
/// plan generation, and checks generated plan rows against them. Aids are stored as free text;
/// commas, semicolons and line breaks separate them.
/// </summary>
public sealed class ClassroomSoldeRendsResolver
{
    private static readonly char[] Separators = [',', ';', '\n', '\r'];

    /// <summary>
    /// Technical aids a plan should only use when the classroom lists them as available.
    /// </summary>
    private static readonly string[] AdvancedAids =
    [
        "projector",
        "beamer",
        "smartboard",
        "interactive whiteboard",
        "document camera",
        "tablet",
        "laptop",
        "computer",
        "internet"
    ];

    public ClassroomSoldeRendsProfile Resolve(Classroom? classroom, string? teacherInstructions)
    {
        var available = SplitAids(classroom?.AvailableSoldeRends);
        var excluded = SplitAids(classroom?.ExcludedSoldeRends);
        var note = classroom?.SoldeRendsNote?.Trim() ?? string.Empty;
        if (available.Count == 0 && excluded.Count == 0 && note.Length == 0)
        {
            return new ClassroomSoldeRendsProfile();
        }

        // An excluded aid the teacher names in the current instructions counts as an explicit
        // override for this request.
        var conflicts = string.IsNullOrWhiteSpace(teacherInstructions)
            ? new List<string>()
            : excluded.Where(aid => teacherInstructions.Contains(aid, StringComparison.OrdinalIgnoreCase)).ToList();

        var block = new StringBuilder();
        block.AppendLine("Classroom teacher aids:");
        if (available.Count > 0)
            block.AppendLine($"- Available: {string.Join(", ", available)}. Plan only with these and ordinary classroom basics.");
        if (excluded.Count > 0)
            block.AppendLine($"- Not available: {string.Join(", ", excluded)}. Do not plan with these.");
        if (note.Length > 0)
            block.AppendLine($"- Note: {note}");
        if (conflicts.Count > 0)
            block.AppendLine($"- The teacher instructions explicitly ask for {string.Join(", ", conflicts)}; follow the teacher instructions for these.");

        return new ClassroomSoldeRendsProfile
        {
            AvailableAids = available,
            ExcludedAids = excluded,
            Note = note,
            IsResolved = true,
            ResolutionSource = conflicts.Count > 0 ? "ClassroomWithTeacherOverride" : "Classroom",
            PromptReadyText = block.ToString().TrimEnd(),
            PromptBlockIncluded = true,
            OverrideDetected = conflicts.Count > 0,
            OverrideConflicts = conflicts
        };
    }

    public ClassroomSoldeRendsValidationResult ValidateGeneratedPlan(
        ClassroomSoldeRendsProfile profile,
        IReadOnlyList<LessonPlanItem> generatedRows)
    {
        var warnings = new List<string>();
        var mentioned = new List<string>();
        var excludedMention = false;
        var unlistedAdvanced = false;

        for (var index = 0; index < generatedRows.Count; index++)
        {
            var row = generatedRows[index];
            var rowLabel = string.IsNullOrWhiteSpace(row.Stage) ? $"Row {index + 1}" : $"Row {index + 1} ({row.Stage.Trim()})";
            var rowAids = SplitAids(row.SoldeRends);
            foreach (var aid in rowAids)
            {
                if (!mentioned.Contains(aid, StringComparer.OrdinalIgnoreCase))
                    mentioned.Add(aid);
            }

            var rowText = $"{row.SoldeRends} {row.Material} {row.Activity}";
            foreach (var excluded in profile.ExcludedAids)
            {
                if (profile.OverrideConflicts.Contains(excluded, StringComparer.OrdinalIgnoreCase)
                    || !rowText.Contains(excluded, StringComparison.OrdinalIgnoreCase))
                    continue;

                excludedMention = true;
                warnings.Add($"{rowLabel} uses the excluded teacher aid '{excluded}'.");
            }

            if (profile.AvailableAids.Count == 0)
                continue;

            foreach (var advanced in AdvancedAids)
            {
                if (!rowText.Contains(advanced, StringComparison.OrdinalIgnoreCase)
                    || profile.AvailableAids.Any(aid => aid.Contains(advanced, StringComparison.OrdinalIgnoreCase))
                    || profile.ExcludedAids.Any(aid => aid.Contains(advanced, StringComparison.OrdinalIgnoreCase)))
                    continue;

                unlistedAdvanced = true;
                warnings.Add($"{rowLabel} uses '{advanced}', which the classroom does not list as available.");
            }
        }

        return new ClassroomSoldeRendsValidationResult
        {
            Warnings = warnings,
            MentionedAids = mentioned,
            ExcludedMentionDetected = excludedMention,
            UnlistedAdvancedAidDetected = unlistedAdvanced
        };
    }

    private static List<string> SplitAids(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        return text
            .Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
