/*
 * Runs two fixed graduated-hints scenarios through SkeletonOutputQualityGuardrail and returns a
 * description of each failed expectation, so an empty list means both passed. Each scenario builds
 * a request with solutions off and three requested levels, then checks the detected level count,
 * the matched pattern name and whether a count-drift warning was reported or suppressed.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

internal static class GraduatedHintsGuardrailManualTests
{
    public static IReadOnlyList<string> RunAll()
    {
        var failures = new List<string>();

        // Three explicit "Hint N:" lines against three requested levels should give a confident
        // count of three, with no drift warning.
        var explicitHints = Validate(
            "Hint 1: Look at the first sentence.\nHint 2: Find the reason word.\nHint 3: Connect the idea to the result.",
            requestedLevelCount: 3);
        if (explicitHints.GraduatedHintsDetectedLevelCount != 3 ||
            !string.Equals(explicitHints.GraduatedHintsCountPatternsMatched, "ExplicitHintLabels", StringComparison.Ordinal) ||
            explicitHints.ReasonCodes.Contains("GraduatedHintsLevelCountDriftWarning"))
        {
            failures.Add("Explicit hint labels: expected three confident hint levels without drift warning.");
        }

        // Two plain numbered lines against three requested should be detected as two levels, with
        // the drift warning suppressed rather than reported.
        var numberedSections = Validate(
            "1. Read the title again carefully.\n2. Underline the key phrase in the source.",
            requestedLevelCount: 3);
        if (numberedSections.GraduatedHintsDetectedLevelCount != 2 ||
            !numberedSections.GraduatedHintsLevelCountWarningSuppressed ||
            numberedSections.ReasonCodes.Contains("GraduatedHintsLevelCountDriftWarning"))
        {
            failures.Add("Generic numbered sections: expected suppressed count drift warning for uncertain two-section detection.");
        }

        return failures;
    }

    /// <summary>
    /// The parameter dictionary is case-insensitive and names a graduated-hints material and
    /// skeleton; the empty solution matches IncludeSolutions being false.
    /// </summary>
    private static AiOutputQualityGuardrailResult Validate(string studentPage, int requestedLevelCount)
    {
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            IncludeSolutions = false,
            RequestedItemCount = requestedLevelCount,
            Parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaterialType"] = "Graduated Hints",
                ["IntendedSkeletonId"] = "graduated-hints-v0"
            }
        };
        var draft = new AiStructuredMaterialOutput
        {
            Title = "Hints",
            StudentPage = studentPage,
            Solution = string.Empty,
            Vocabulary = new List<string>(),
            Warnings = new List<string>()
        };
        return new SkeletonOutputQualityGuardrail().Validate(draft, request);
    }
}
