/*
 * Builds the REPAIR POLICY prompt section. Outside repair mode its body is empty; otherwise it
 * lists the general repair rules, and adds Fill-in-the-Gap rules when the task looks like a gap or
 * cloze exercise.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Common;

public sealed class RepairPromptBuilder
{
    public PromptSection BuildRepairPolicy(PromptBuildContext context)
    {
        if (!context.IsRepairMode)
        {
            return new PromptSection("REPAIR POLICY", string.Empty);
        }

        // The second line reflects the static AiRepairOptions.EnableLocalizedPatchRepair flag as
        // it stands when the prompt is built.
        var lines = new List<string>
        {
            "Full-output repair is allowed.",
            AiRepairOptions.EnableLocalizedPatchRepair
                ? "Localized PatchRepair is enabled by runtime options for this build."
                : "Localized PatchRepair remains disabled by default.",
            "Repair enough for classroom use; do not chase perfection at the cost of preserving usable content.",
            "Fix hard blockers first, then preserve valid item content and solution alignment where safe."
        };

        // Either the task kind or a case-insensitive "gap" or "cloze" in the intent summary
        // triggers the extra rules, so a summary like "Cloze text" qualifies even without the
        // FillInTheGap kind.
        if (context.Request.TaskKind == AiTaskKind.FillInTheGap
            || context.TaskIntentSummary.Contains("gap", StringComparison.OrdinalIgnoreCase)
            || context.TaskIntentSummary.Contains("cloze", StringComparison.OrdinalIgnoreCase))
        {
            lines.Add("For Fill-in-the-Gap structured drafts, preserve usable sentenceWithTarget content and fix hard blockers first.");
            lines.Add("Each repaired item needs exactly one [[marked target]] and answer must equal the marked target.");
            lines.Add("Duplicate grammar or conjugation answers may be warning-only or allowed when explicitly requested.");
        }

        return new PromptSection("REPAIR POLICY", string.Join(Environment.NewLine, lines));
    }
}
