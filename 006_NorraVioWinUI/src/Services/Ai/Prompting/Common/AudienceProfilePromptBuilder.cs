/*
 * Turns the request context into a "SUBJECT AND AUDIENCE" prompt section of labelled lines, one
 * per line, and leaves out any field whose value is blank.
 */
namespace NorraVio.WinUI.Services.Ai.Prompting.Common;

public sealed class AudienceProfilePromptBuilder
{
    public PromptSection BuildAudienceProfile(PromptBuildContext context)
    {
        var lines = new List<string>();
        AddLine(lines, "Subject", context.SubjectName);
        AddLine(lines, "Target audience", context.TargetAudienceSummary);
        AddLine(lines, "Task intent", context.TaskIntentSummary);
        // The fallback to PerformanceLevel applies only when DifficultyLevel is null. An empty or
        // whitespace DifficultyLevel is not replaced, so AddLine drops the Difficulty line
        // entirely.
        AddLine(lines, "Difficulty", context.Request.DifficultyLevel ?? context.Request.PerformanceLevel);
        AddLine(lines, "Tone", string.IsNullOrWhiteSpace(context.Request.Tone) ? "clear, school-appropriate" : context.Request.Tone);
        return new("SUBJECT AND AUDIENCE", string.Join(Environment.NewLine, lines));
    }

    private static void AddLine(List<string> lines, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add($"{label}: {value.Trim()}");
        }
    }
}
