/*
 * Builds the DIFFERENTIATION prompt section from the request's performance and difficulty levels
 * and from optional resolved parameters. For foreign-language exercises it adds a warning against
 * copying the language mix of the reference material. When no line is gathered, the section comes
 * back with empty text. Otherwise two fixed rules are appended, one on adaptation and one on
 * privacy.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Common;

public sealed class DifferentiationPromptBuilder
{
    public PromptSection BuildDifferentiation(PromptBuildContext context)
    {
        var lines = new List<string>();
        AddLine(lines, "Classroom performance level", context.Request.PerformanceLevel);
        // A non-blank resolved profile parameter takes priority over DifficultyLevel. GetParameter
        // reports blank values as null, so they fall through to DifficultyLevel.
        AddLine(lines, "Differentiation profile", GetParameter(context, "ResolvedDifferentiationProfile") ?? context.Request.DifficultyLevel);
        AddLine(lines, "Learning-year/level effect", GetParameter(context, "DifferentiationEffectSummary"));
        AddLine(lines, "Resolved proficiency profile", GetParameter(context, "ResolvedProficiencyProfileLabel"));
        AddPlainLine(lines, GetParameter(context, "StudentDifferentiationSummary"));
        if (context.IsForeignLanguageExercise)
        {
            lines.Add($"Use bilingual or {context.TeacherFacingLanguage} proficiency references only to judge level, known vocabulary, and support needs. Do not imitate their language mix in {context.StudentTaskLanguage} student-facing exercise items.");
        }

        // The foreign-language line counts toward this check. For a foreign-language exercise the
        // section is therefore never empty.
        if (lines.Count == 0)
        {
            return new("DIFFERENTIATION", string.Empty);
        }

        lines.Add("Adapt the material to the classroom proficiency level.");
        lines.Add("Do not include student names or private student details.");
        return new("DIFFERENTIATION", string.Join(Environment.NewLine, lines));
    }

    private static string? GetParameter(PromptBuildContext context, string key)
    {
        return context.Request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static void AddLine(List<string> lines, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Trailing periods are stripped so the label line reads cleanly. For example, " Mixed
            // ability. " becomes "Label: Mixed ability".
            lines.Add($"{label}: {value.Trim().TrimEnd('.')}");
        }
    }

    private static void AddPlainLine(List<string> lines, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add(value.Trim());
        }
    }
}
