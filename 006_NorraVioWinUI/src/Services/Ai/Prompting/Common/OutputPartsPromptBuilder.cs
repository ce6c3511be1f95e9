/*
 * Renders the context's output-part options as the OUTPUT PARTS prompt section. The required,
 * optional and format lines are always present; the didacticRemarks line and the focus line are
 * added only when those parts are included.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Common;

public sealed class OutputPartsPromptBuilder
{
    public PromptSection BuildOutputParts(PromptBuildContext context)
    {
        var options = context.OutputParts;
        var lines = new List<string>
        {
            $"Required parts: {options.RequiredPartsSummary}.",
            $"Optional parts: {options.OptionalPartsSummary}.",
            $"Requested output format: {options.RequestedOutputFormat}.",
        };

        if (options.IncludeDidacticRemarks)
        {
            // When didactic remarks are included but not meant to be produced, the model is told
            // to leave the field empty rather than drop it.
            lines.Add(options.ShouldProduceDidacticRemarks
                ? "Fill didacticRemarks with concise teacher-facing didactic rationale."
                : "Keep didacticRemarks empty unless a later explicit repair instruction requires otherwise.");
        }

        if (options.IncludeFocus)
        {
            lines.Add(options.FocusVisibleToStudents
                ? "Focus may be visible to students."
                : "Focus is teacher-facing unless a profile explicitly makes it student-visible.");
        }

        return new("OUTPUT PARTS", string.Join(Environment.NewLine, lines));
    }
}
