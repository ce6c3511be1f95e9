/*
 * Feeds a fenced JSON reply through AiOutputIngestionService into a structured draft, renders it
 * with FillInTheGapStructuredDraftRenderer for a wizard request, and checks counts, texts and
 * warnings; the rendered output then has to pass the fill-in-the-gap quality guardrail. The second
 * test builds the draft by hand to show that items without exactly one marked target all count as
 * invalid.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// The Material Wizard's structured fill-in-the-gap path: the model returns marked-target candidates, the app ingests them and
/// renders the student page and solution itself before the guardrails see them.
/// </summary>
public sealed class FillInTheGapDraftRenderingTests
{
    private static AiTaskRequest Request(int count) => new()
    {
        TaskKind = AiTaskKind.FillInTheGap,
        InstructionLanguage = "English",
        RequestedItemCount = count,
        IncludeSolutions = true,
        Parameters = { ["WizardId"] = "fill-in-the-gap", ["MaterialType"] = "Fill-in-the-Gap" }
    };

    [Fact]
    public void MarkedTargetsBecomeBlanksAndTheSolutionPassesTheGuardrail()
    {
        // Four items: the Danube, Rhine and Seine ones are marked, the Elbe one has no marker and
        // is invalid, and the Rhine answer "Rhin" differs from its marked word. With two items
        // requested, only the first two valid ones are rendered, so the Seine item is left out and
        // the counts are (2, 1).
        const string reply = """
            ```json
            {"title":"Rivers","studentInstruction":"Fill in the gaps.","items":[
              {"sentenceWithTarget":"The [[Danube]] flows into the Black Sea.","answer":"Danube"},
              {"sentenceWithTarget":"No marker in this sentence.","answer":"Elbe"},
              {"sentenceWithTarget":"The [[Rhine]] passes Cologne.","answer":"Rhin"},
              {"sentenceWithTarget":"The [[Seine]] flows through Paris.","answer":"Seine"}],
             "didacticRemarks":"","itemNotes":["Check the spelling of river names."],"warnings":[]}
            ```
            """;
        var draft = new AiOutputIngestionService().Ingest<FillInTheGapStructuredDraft>(reply, AiTaskKind.FillInTheGap);
        Assert.True(draft.Success, draft.TechnicalError);

        var render = FillInTheGapStructuredDraftRenderer.Render(draft.Value!, Request(2));

        Assert.Equal((2, 1), (render.ValidItemCount, render.InvalidItemCount));
        Assert.Equal("Fill in the gaps." + NL + NL + "1. The _____ flows into the Black Sea." + NL + "2. The _____ passes Cologne.", render.Output!.StudentPage);
        // The solution takes the marked word rather than the answer field, which is why it reads
        // Rhine; the mismatch shows up only as a warning.
        Assert.Equal("1. Danube" + NL + "2. Rhine", render.Output.Solution);
        Assert.Contains(render.Warnings, warning => warning.Contains("answer differed", StringComparison.Ordinal));
        var guardrail = new AiOutputQualityGuardrailService([new FillInTheGapOutputQualityGuardrail()]).Validate(render.Output, Request(2));
        Assert.True(guardrail.IsValid, string.Join("; ", guardrail.ReasonCodes));
    }

    [Fact]
    public void DraftWithoutAnySingleMarkedTargetRendersNothing()
    {
        // Two markers in one sentence and no marker at all both make an item invalid, so no valid
        // item is left and the render produces no output.
        var draft = new FillInTheGapStructuredDraft
        {
            Items = [new() { SentenceWithTarget = "Two [[Danube]] and [[Rhine]] markers.", Answer = "Danube" }, new() { SentenceWithTarget = "None here.", Answer = "Elbe" }]
        };

        var render = FillInTheGapStructuredDraftRenderer.Render(draft, Request(2));

        Assert.Null(render.Output);
        Assert.Equal(2, render.InvalidItemCount);
    }

    /// <summary>
    /// Environment.NewLine keeps the expected texts matching the line endings of the platform the
    /// tests run on.
    /// </summary>
    private static string NL => Environment.NewLine;
}
