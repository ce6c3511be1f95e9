/*
 * Builds the TEACHER REQUEST prompt section from the request. It starts with a fixed preface, then
 * adds labelled lines in a set order, leaving out each one whose value is blank, and closes with a
 * rule that teacher focus overrides inferred objectives.
 */
namespace NorraVio.WinUI.Services.Ai.Prompting.Common;

public sealed class TeacherRequestPromptBuilder
{
    public PromptSection BuildTeacherRequest(PromptBuildContext context)
    {
        var lines = new List<string>
        {
            "The following teacher instructions define the concrete task and override inferred lesson objectives:"
        };

        // The free instructions come first, trimmed and without a label.
        AddPlainLine(lines, context.Request.UserInstructions);
        AddLine(lines, "Required test items", context.Request.ItemsText);
        // The mandatory-item rule is added only when items were given.
        if (!string.IsNullOrWhiteSpace(context.Request.ItemsText))
        {
            lines.Add("Treat every required test item as mandatory: in a free text it must be a central, meaningful element; in an exercise it must be explicitly tested by the student task.");
        }
        AddLine(lines, "Additional mandatory requirements", context.Request.MustHave);
        AddLine(lines, "Must avoid", context.Request.MustNotHave);
        AddLine(lines, "Topic", GetParameter(context, "Topic"));
        // GetParameter returns null for missing or blank values, so the alternate key is used
        // then; a MaterialType of "  " falls back to GeneratedMaterialType.
        AddLine(lines, "Material type", GetParameter(context, "MaterialType") ?? GetParameter(context, "GeneratedMaterialType"));
        AddLine(lines, "Task type", GetParameter(context, "TextComprehensionTaskType") ?? GetParameter(context, "ResolvedTextComprehensionTaskType"));

        if (context.Request.RequestedItemCount > 0)
        {
            lines.Add($"Requested count: {context.Request.RequestedItemCount}.");
        }

        // The nullable count is written only when it has a value above zero; null and 0 are both
        // skipped.
        if (context.Request.SecondaryItemCount is > 0)
        {
            lines.Add($"Secondary count/options: {context.Request.SecondaryItemCount}.");
        }

        // Labelled as background only; the line after it states that teacher focus overrides
        // inferred objectives.
        AddLine(lines, "Learning objective for background", context.Request.LearningObjective);
        lines.Add("Teacher ideas, word focus, and Focus elements override inferred lesson objectives when deciding the concrete task focus.");

        return new PromptSection("TEACHER REQUEST", string.Join(Environment.NewLine, lines));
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
            lines.Add($"{label}: {value.Trim()}");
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
