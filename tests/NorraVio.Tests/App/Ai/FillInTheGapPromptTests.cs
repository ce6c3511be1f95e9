/*
 * Builds prompts with AiPromptBuilder from a wizard request for five gap-fill items and checks
 * what reaches the user and system prompts: only extracted context text, the marked-target draft
 * format with its JSON rules, and a notice when the context holds metadata only. One test reads
 * the language contract that BuildPrompt leaves on the request.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// The Material Wizard's fill-in-the-gap request turned into a prompt by AiPromptBuilder
/// from the context bundle.
/// </summary>
public sealed class FillInTheGapPromptTests
{
    private static AiTaskRequest WizardRequest() => new()
    {
        TaskKind = AiTaskKind.FillInTheGap,
        Subject = "Geography",
        InstructionLanguage = "English",
        UserInstructions = "Gap fill about the rivers of Europe",
        RequestedItemCount = 5,
        IncludeSolutions = true,
        Parameters = { ["WizardId"] = "fill-in-the-gap", ["MaterialType"] = "Fill-in-the-Gap" }
    };

    [Fact]
    public void WizardPromptCarriesTheContextAndTheStructuredDraftRules()
    {
        // Both items carry a preview, but only the one marked ExtractedContent may reach the
        // prompt; the NotIncluded one must be left out.
        var bundle = new ContextBundle
        {
            Items =
            [
                new ContextBundleItem { DisplayName = "Danube notes", Area = "Lesson", InclusionDecision = ContextInclusionDecision.ExtractedContent, Preview = "The Danube flows through ten countries into the Black Sea." },
                new ContextBundleItem { DisplayName = "Paused sheet", Area = "Lesson", InclusionDecision = ContextInclusionDecision.NotIncluded, Preview = "Paused text about the Rhine." }
            ]
        };

        var prompt = new AiPromptBuilder().BuildPrompt(WizardRequest(), bundle);

        Assert.Contains("The Danube flows through ten countries into the Black Sea.", prompt.UserPrompt);
        Assert.DoesNotContain("Paused text about the Rhine.", prompt.UserPrompt);
        Assert.Contains("sentenceWithTarget", prompt.UserPrompt);
        Assert.Contains("[[", prompt.UserPrompt);
        Assert.Contains("JSON", prompt.SystemPrompt);
    }

    [Fact]
    public void LanguageNamedAsTopicDoesNotBecomeTheContentLanguage()
    {
        var request = WizardRequest();
        // French is named only as the topic, and English is stated as the language, so the content
        // language must stay English.
        request.UserInstructions = "Gap fill about French rivers in English";

        new AiPromptBuilder().BuildPrompt(request, new ContextBundle());

        // The prompt that BuildPrompt returns is not used here; the contract is read from the
        // request, which the call fills in.
        Assert.Equal("English", request.FinalResolvedLanguageContract!.MaterialContentLanguage);
    }

    [Fact]
    public void MetadataOnlyContextIsNotPassedOffAsSourceText()
    {
        var bundle = new ContextBundle
        {
            Items = [new ContextBundleItem { DisplayName = "Atlas scan", Area = "Lesson", InclusionDecision = ContextInclusionDecision.MetadataOnly, Preview = "binary" }]
        };

        var prompt = new AiPromptBuilder().BuildPrompt(WizardRequest(), bundle);

        // A metadata-only item gives no source text, so the prompt says so and leaves out the
        // item's preview.
        Assert.Contains("No usable source text is available", prompt.UserPrompt);
        Assert.DoesNotContain("binary", prompt.UserPrompt);
    }
}
