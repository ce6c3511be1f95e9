/*
 * Runs one hand-built French multiple-choice draft through a guardrail service that holds the
 * generic and the multiple-choice guardrails. RunAll returns one failure message for each
 * expectation that does not hold, so an empty list means every expectation passed. Validate wraps
 * the page and answer key in an A1 French request with a "Simple" proficiency profile, solutions
 * switched on, and the given question and option counts.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

internal static class MultipleChoiceGuardrailManualTests
{
    public static IReadOnlyList<string> RunAll()
    {
        var failures = new List<string>();

        // The sample has three questions, each with four A) to D) options, and a compact key. Two
        // stems use "-t-" inversion ("montra-t-il", "commença-t-il"). That is only two distinct
        // forms, so the multiple-choice guardrail should raise the complexity warning but not
        // escalate it to an error.
        var validInversionComplexity = Validate(
            "Choisissez la meilleure réponse.\n\n1. Pourquoi Napoléon partit-il en Égypte ?\nA) Pour visiter Alexandrie\nB) Pour couper la route anglaise vers l'Inde\nC) Pour devenir roi d'Égypte\nD) Pour apprendre l'arabe\n\n2. Que montra-t-il à ses soldats ?\nA) Une carte\nB) Les pyramides\nC) Un bateau\nD) Un livre\n\n3. Quand commença-t-il la campagne ?\nA) En 1792\nB) En 1795\nC) En 1798\nD) En 1804",
            "1. B, 2. B, 3. C",
            3,
            4);
        if (validInversionComplexity.ReasonCodes.Contains("OptionCountMismatch"))
        {
            failures.Add("Valid A-D option blocks should not produce OptionCountMismatch.");
        }

        if (validInversionComplexity.ReasonCodes.Contains("SolutionCountMismatch"))
        {
            failures.Add("Compact solution key should count as three solution mappings.");
        }

        if (validInversionComplexity.ReasonCodes.Contains("InstructionAddressingStyleInconsistent"))
        {
            failures.Add("French inversion content questions should not be treated as mixed student address.");
        }

        if (!validInversionComplexity.ReasonCodes.Contains("ProficiencyMismatchQuestionComplexity"))
        {
            failures.Add("Inversion forms should remain visible to the beginner complexity warning.");
        }

        return failures;
    }

    private static AiOutputQualityGuardrailResult Validate(
        string studentPage,
        string solution,
        int requestedQuestionCount,
        int expectedOptionCount)
    {
        // Both the A1 level and the "Simple" profile make the multiple-choice guardrail treat the
        // request as beginner-level. SecondaryItemCount carries the expected number of options per
        // question.
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            PerformanceLevel = "A1",
            IncludeSolutions = true,
            RequestedItemCount = requestedQuestionCount,
            SecondaryItemCount = expectedOptionCount,
            Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaterialType"] = "Multiple Choice",
                ["ResolvedProficiencyProfileLabel"] = "Simple"
            }
        };
        var draft = new AiStructuredMaterialOutput
        {
            Title = "Napoleon",
            StudentPage = studentPage,
            Solution = solution,
            Vocabulary = [],
            Warnings = []
        };
        var service = new AiOutputQualityGuardrailService(
        [
            new GenericMaterialDraftQualityGuardrail(),
            new MultipleChoiceOutputQualityGuardrail()
        ]);
        return service.Validate(draft, request);
    }
}
