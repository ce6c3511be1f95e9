/*
 * Manual checks for the Who-says-what output guardrail. Each case builds a draft from a student
 * page and a solution and wraps it in a request aimed at the who-says-what skeleton. It then runs
 * the pair through an AiOutputQualityGuardrailService and checks the validity flag, the
 * Who-says-what diagnostics and the reason codes. The Expect helpers do not throw. Instead they
 * append readable messages to one shared failures list, which RunAll returns, so an empty list
 * means every expectation held. One case swaps the normal guardrail chain for a stub that always
 * reports legacy speaker reasons, to check that the final result no longer carries them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Static and stateless; the only data passed between helpers is the failures list each one
/// receives.
/// </summary>
internal static class WhoSaysWhatGuardrailManualTests
{
    /// <summary>
    /// Cases run in a fixed order and keep going after a failure, so one call reports every broken
    /// expectation at once rather than stopping at the first.
    /// </summary>
    public static IReadOnlyList<string> RunAll()
    {
        var failures = new List<string>();

        // Numbered items use the explicit French "Qui dit : "...""? form; only the overall
        // validity is checked here.
        ExpectValid(
            "Qui dit direct questions",
            Draft("Qui dit quoi ?\n1. Qui dit : \"Salut Jean !\" ?\n2. Qui dit : \"Je prends le bus.\" ?", "1. Margo\n2. Margo"),
            expectedSolutions: true,
            failures);

        ExpectValid(
            "Quote-only items",
            Draft("Qui dit quoi ?\n1. \"Salut Jean !\"\n2. \"Je me leve a six heures et demie.\"", "1: Margo\n2: Jean"),
            expectedSolutions: true,
            failures);

        ExpectValid(
            "Single Who says item",
            Draft("Who says what?\n1. Who says: \"I am tired\"?", "1. Speaker 1"),
            expectedSolutions: true,
            failures);

        ExpectValid(
            "Matching style",
            Draft("Associe chaque phrase a la bonne personne.\nA. Margo\nB. Jean\n1. \"Je prends le bus.\"\n2. \"Je vais au college a velo.\"", "1-A\n2-B"),
            expectedSolutions: true,
            failures);

        // Here the quotation placeholder sits in the instruction and the items are bare numbered
        // lines. The expected count of 8 comes from the eight numbered lines and eight solution
        // mappings, not from the request's RequestedItemCount, which CreateRequest always sets to
        // 2.
        ExpectInstructionLedValid(
            "Instruction-led utterance list",
            Draft(
                "Ecoutez bien ! Qui dit : \"...\" ?\n\n" +
                "1. Salut Jean ! Tu vas bien aujourd'hui ?\n" +
                "2. Oui. Je me leve a six heures et demie.\n" +
                "3. Moi, je me leve a sept heures.\n" +
                "4. J'arrive a huit heures moins dix.\n" +
                "5. Aujourd'hui, nous avons francais, mathematiques et musique.\n" +
                "6. En francais, nous parlons, nous ecoutons et nous ecrivons des phrases.\n" +
                "7. Apres les cours, je fais mes devoirs et je joue au foot au parc.\n" +
                "8. Je revise les verbes parler, aimer, jouer, regarder et ecouter.",
                "1. Margo\n2. Jean\n3. Margo\n4. Jean\n5. Jean\n6. Margo\n7. Jean\n8. Margo"),
            expectedItems: 8,
            failures);

        ExpectValidWithoutOldReasons(
            "Valid instruction-led output without quotation marks",
            Draft(
                "Ecoutez bien ! Qui dit : \"...\" ?\n\n" +
                "1. Salut Jean ! Tu vas bien aujourd'hui ?\n" +
                "2. Oui. Je me leve a six heures et demie.\n" +
                "3. Moi, je me leve a sept heures.",
                "1. Margo\n2. Jean\n3. Margo"),
            expectedSolutions: true,
            failures);

        ExpectInstructionLedValid(
            "English instruction-led utterance list",
            Draft("Who says: \"...\"?\n\n1. Hello!\n2. I am tired.", "1. Speaker 1\n2. Speaker 2"),
            expectedItems: 2,
            failures);

        ExpectInstructionLedValid(
            "German instruction-led utterance list",
            Draft("Wer sagt was?\n\n1. Guten Morgen!\n2. Ich bin muede.", "1. Person A\n2. Person B"),
            expectedItems: 2,
            failures);

        // With IncludeSolutions false, an empty solution must not make the draft invalid.
        ExpectValid(
            "Solutions not requested",
            Draft("Qui dit quoi ?\n1. Qui dit : \"Salut Jean !\" ?\n2. Qui dit : \"Je prends le bus.\" ?", string.Empty),
            expectedSolutions: false,
            failures);

        // Uses its own guardrail chain rather than Validate, so it does not share the three real
        // guardrails.
        ExpectStaleLegacySuppressed(failures);

        ExpectValidWithoutOldReasons(
            "Valid direct Qui dit output",
            Draft("1. Qui dit : \"Salut Jean !\" ?\n2. Qui dit : \"Je prends le bus.\" ?", "1. Margo\n2. Margo"),
            expectedSolutions: true,
            failures);

        ExpectValidWithoutOldReasons(
            "Valid quote-only output",
            Draft("Qui dit quoi ?\n1. \"Salut Jean !\"\n2. \"Je prends le bus.\"", "1. Margo\n2. Margo"),
            expectedSolutions: true,
            failures);

        ExpectValidWithoutOldReasons(
            "Valid generic Speaker output",
            Draft("Who says what?\n1. Hello, how are you?\n2. I am fine, thanks.", "1. Speaker 1\n2. Speaker 2"),
            expectedSolutions: true,
            failures);

        // These are ordinary comprehension questions with no speaker structure at all, yet they
        // are still expected to pass through minimal sanity validation without any speaker-related
        // reasons.
        ExpectValidWithoutOldReasons(
            "Ordinary comprehension questions accepted for alpha editing",
            Draft("1. A quelle heure Jean se leve ?\n2. Comment Margo va au college ?", "1. Six heures\n2. En bus"),
            expectedSolutions: true,
            failures);

        ExpectValidWithoutOldReasons(
            "Instruction-led ordinary comprehension answers accepted for alpha editing",
            Draft("Qui dit quoi ?\n\n1. A quelle heure Jean se leve ?\n2. Comment Margo va au college ?", "1. six heures et demie\n2. en bus"),
            expectedSolutions: true,
            failures);

        // fallbackCanBuild false sets the candidate count to "0" and disables the deterministic
        // fallback, so an empty page cannot be rescued and must block with the empty-page code.
        ExpectInvalidReason(
            "Blank studentPage",
            Draft(string.Empty, "1. Margo"),
            expectedSolutions: true,
            "WhoSaysWhatStudentPageEmpty",
            fallbackCanBuild: false,
            failures);

        // A requested but empty solution is expected to stay valid and only add a non-blocking
        // warning code to ReasonCodes.
        ExpectValidWithoutWarningGate(
            "Solution requested but blank accepted with warning",
            Draft("Qui dit quoi ?\n1. Salut Jean !\n2. Je prends le bus.", string.Empty),
            expectedSolutions: true,
            "WhoSaysWhatSolutionEmptyWarning",
            failures);

        // Each quote is prefixed by the speaker's name ("Margo dit"), which matches the solution
        // and so gives the answer away on the student page. Only the presence of the blocking code
        // is checked, not IsValid.
        var answerLeak = Validate(
            Draft("Qui dit quoi ?\n1. Margo dit : \"Je prends le bus.\"\n2. Jean dit : \"Je vais a velo.\"", "1. Margo\n2. Jean"),
            expectedSolutions: true);
        if (!answerLeak.BlockingReasonCodes.Contains("WhoSaysWhatStrongAnswerLeakage"))
        {
            failures.Add("Answer leakage: expected strong answer leakage fatal reason.");
        }

        return failures;
    }

    /// <summary>
    /// Checks only IsValid; reason codes and diagnostic flags are not inspected.
    /// </summary>
    private static void ExpectValid(
        string name,
        AiStructuredMaterialOutput draft,
        bool expectedSolutions,
        List<string> failures)
    {
        var result = Validate(draft, expectedSolutions);
        if (!result.IsValid)
        {
            failures.Add(name + ": expected valid but got " + result.BlockingReasonSummary + ".");
        }
    }

    /// <summary>
    /// Returns early on an invalid result so each case adds at most one "expected valid" message
    /// before the reason and flag checks run.
    /// </summary>
    private static void ExpectValidWithoutOldReasons(
        string name,
        AiStructuredMaterialOutput draft,
        bool expectedSolutions,
        List<string> failures)
    {
        var result = Validate(draft, expectedSolutions);
        if (!result.IsValid)
        {
            failures.Add(name + ": expected valid but got " + result.BlockingReasonSummary + ".");
            return;
        }

        AssertNoCounterproductiveReasons(name, result, failures);
        // The minimal sanity path must be the one reported, not just any path that ends in valid.
        if (!result.WhoSaysWhatMinimalSanityValidationUsed)
        {
            failures.Add(name + ": expected minimal sanity validation to be used.");
        }
    }

    /// <summary>
    /// Always validates with fallbackCanBuild false, so acceptance cannot depend on the fallback.
    /// The expected warning is matched case-insensitively in ReasonCodes, not in
    /// BlockingReasonCodes.
    /// </summary>
    private static void ExpectValidWithoutWarningGate(
        string name,
        AiStructuredMaterialOutput draft,
        bool expectedSolutions,
        string expectedWarning,
        List<string> failures)
    {
        var result = Validate(draft, expectedSolutions, fallbackCanBuild: false);
        if (!result.IsValid)
        {
            failures.Add(name + ": expected valid but got " + result.BlockingReasonSummary + ".");
            return;
        }

        if (!result.ReasonCodes.Contains(expectedWarning, StringComparer.OrdinalIgnoreCase))
        {
            failures.Add((name + ": expected warning " + expectedWarning + " but got " + result.ReasonSummary + "."));
        }

        AssertNoCounterproductiveReasons(name, result, failures);
    }

    /// <summary>
    /// Acceptance here requires four things: the detected format named InstructionLedUtteranceList
    /// (case-insensitive); utterance and mapping counts both equal to expectedItems; and none of
    /// the four speaker-shape codes among the blocking reasons.
    /// </summary>
    private static void ExpectInstructionLedValid(
        string name,
        AiStructuredMaterialOutput draft,
        int expectedItems,
        List<string> failures)
    {
        var result = Validate(draft, expectedSolutions: true);
        if (!result.IsValid)
        {
            failures.Add(name + ": expected valid but got " + result.BlockingReasonSummary + ".");
            return;
        }

        if (!string.Equals(result.WhoSaysWhatDetectedFormat, "InstructionLedUtteranceList", StringComparison.OrdinalIgnoreCase) ||
            result.WhoSaysWhatNumberedUtteranceCount != expectedItems ||
            result.WhoSaysWhatSolutionMappingCount != expectedItems ||
            result.BlockingReasonCodes.Contains("WhoSaysWhatMissingItems") ||
            result.BlockingReasonCodes.Contains("SpeakerMatchingMissingStudentItems") ||
            result.BlockingReasonCodes.Contains("WhoSaysWhatInsufficientSpeakerCandidates") ||
            result.BlockingReasonCodes.Contains("SpeakerCuesWeakWarning"))
        {
            failures.Add(name + ": expected instruction-led acceptance with " + expectedItems + " items and mappings.");
        }
    }

    /// <summary>
    /// No early return, so the counterproductive-reason check also runs after an unexpected valid
    /// result.
    /// </summary>
    private static void ExpectInvalid(
        string name,
        AiStructuredMaterialOutput draft,
        bool expectedSolutions,
        List<string> failures)
    {
        var result = Validate(draft, expectedSolutions);
        if (result.IsValid)
        {
            failures.Add(name + ": expected invalid but got valid.");
        }

        AssertNoCounterproductiveReasons(name, result, failures);
    }

    /// <summary>
    /// The expected reason must be among the blocking codes, compared case-insensitively; a valid
    /// result stops after one message.
    /// </summary>
    private static void ExpectInvalidReason(
        string name,
        AiStructuredMaterialOutput draft,
        bool expectedSolutions,
        string expectedReason,
        bool fallbackCanBuild,
        List<string> failures)
    {
        var result = Validate(draft, expectedSolutions, fallbackCanBuild);
        if (result.IsValid)
        {
            failures.Add(name + ": expected invalid but got valid.");
            return;
        }

        if (!result.BlockingReasonCodes.Contains(expectedReason, StringComparer.OrdinalIgnoreCase))
        {
            failures.Add((name + ": expected " + expectedReason + " but got " + result.BlockingReasonSummary + "."));
        }

        AssertNoCounterproductiveReasons(name, result, failures);
    }

    /// <summary>
    /// Cases that do not name a fallback setting validate as if the deterministic fallback were
    /// available.
    /// </summary>
    private static AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, bool expectedSolutions)
    {
        return Validate(draft, expectedSolutions, fallbackCanBuild: true);
    }

    /// <summary>
    /// A new service and a new set of guardrails are built for every call, so no state carries over
    /// between cases. The guardrails are passed in the order skeleton, comprehension, generic.
    /// </summary>
    private static AiOutputQualityGuardrailResult Validate(
        AiStructuredMaterialOutput draft,
        bool expectedSolutions,
        bool fallbackCanBuild)
    {
        var request = CreateRequest(expectedSolutions, fallbackCanBuild);
        var service = new AiOutputQualityGuardrailService(new IAiOutputQualityGuardrail[]
        {
            new SkeletonOutputQualityGuardrail(),
            new ComprehensionOutputQualityGuardrail(),
            new GenericMaterialDraftQualityGuardrail()
        });

        return service.Validate(draft, request);
    }

    /// <summary>
    /// The stub always returns invalid with four legacy speaker codes. The case passes only if the
    /// final result is still valid, those codes are absent and both the suppression and demotion
    /// flags are set.
    /// </summary>
    private static void ExpectStaleLegacySuppressed(List<string> failures)
    {
        var service = new AiOutputQualityGuardrailService(new IAiOutputQualityGuardrail[]
        {
            new SkeletonOutputQualityGuardrail(),
            new StaleLegacySpeakerGuardrail()
        });

        var draft = Draft(
            "Qui dit : \"...\" ?\n1. Salut Jean ! Tu vas bien aujourd'hui ?\n2. Je me leve a six heures et demie.",
            "1. Margo\n2. Jean");

        var result = service.Validate(draft, CreateRequest(expectedSolutions: true));
        // Missing-item codes are checked among blocking reasons, while candidate and weak-cue
        // codes are checked in ReasonCodes, so those two must not survive even as warnings.
        if (!result.IsValid ||
            result.BlockingReasonCodes.Contains("SpeakerMatchingMissingStudentItems") ||
            result.BlockingReasonCodes.Contains("WhoSaysWhatMissingItems") ||
            result.ReasonCodes.Contains("WhoSaysWhatInsufficientSpeakerCandidates") ||
            result.ReasonCodes.Contains("SpeakerCuesWeakWarning") ||
            !result.WhoSaysWhatLegacyReasonsSuppressed ||
            !result.WhoSaysWhatCandidateReasonsDemoted)
        {
            failures.Add("Stale legacy reason injection: expected stale Who Says What shape and candidate reasons to be suppressed.");
        }
    }

    /// <summary>
    /// Collects any listed code from both the blocking and the general reason lists,
    /// case-insensitively. Distinct reports a code found in both lists only once. For example, a
    /// code "SpeakerCuesWeakWarning" present in both lists yields a single entry in the message.
    /// </summary>
    private static void AssertNoCounterproductiveReasons(
        string name,
        AiOutputQualityGuardrailResult result,
        List<string> failures)
    {
        var problematicReasons = new[]
        {
            "WhoSaysWhatMissingItems",
            "SpeakerMatchingMissingStudentItems",
            "WhoSaysWhatInsufficientSpeakerCandidates",
            "SpeakerCuesWeakWarning",
            "WhoSaysWhatSolutionMissingWhenRequested",
            "WhoSaysWhatMissingSpeakerMappings",
            "SpeakerMatchingNoSpeakerCues",
            "WhoSaysWhatImpossibleNoDistinguishableSpeakers",
            "RequestedItemCountMismatch"
        };

        var surviving = result.BlockingReasonCodes
            .Concat(result.ReasonCodes)
            .Where(reason => problematicReasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (surviving.Count > 0)
        {
            failures.Add(name + ": counterproductive reasons survived final result: " + string.Join(", ", surviving) + ".");
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively. fallbackCanBuild drives three entries together: true
    /// gives "True", "2" and "True", while false gives "False", "0" and "False". The prepass flag
    /// is always "True".
    /// </summary>
    private static AiTaskRequest CreateRequest(bool expectedSolutions, bool fallbackCanBuild = true)
    {
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            IncludeSolutions = expectedSolutions,
            RequestedItemCount = 2,
            Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaterialType"] = "Listening Comprehension",
                ["IntendedSkeletonId"] = "who-says-what-v0",
                ["TextComprehensionTaskType"] = "Who says what / speaker matching",
                ["SpeakerPrepassEnabled"] = bool.TrueString,
                ["SpeakerPrepassCanCreateWhoSaysWhat"] = fallbackCanBuild.ToString(),
                ["WhoSaysWhatCandidateCount"] = fallbackCanBuild ? "2" : "0",
                ["WhoSaysWhatCanBuildDeterministicFallback"] = fallbackCanBuild.ToString()
            }
        };
    }

    /// <summary>
    /// Every draft carries the same French title, even for the English and German cases, and empty
    /// vocabulary and warning lists, so only the page and solution vary between cases.
    /// </summary>
    private static AiStructuredMaterialOutput Draft(string studentPage, string solution)
    {
        return new AiStructuredMaterialOutput
        {
            Title = "Qui dit quoi ?",
            StudentPage = studentPage,
            Solution = solution,
            Vocabulary = new List<string>(),
            Warnings = new List<string>()
        };
    }

    /// <summary>
    /// Stub guardrail that claims every material type and task kind. It ignores its inputs and
    /// always returns the same invalid error result, with four speaker codes in both the reason and
    /// blocking lists plus matching messages.
    /// </summary>
    private sealed class StaleLegacySpeakerGuardrail : IAiOutputQualityGuardrail
    {
        public bool CanValidate(string materialType, string taskKind) => true;

        public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
        {
            return new AiOutputQualityGuardrailResult
            {
                IsValid = false,
                Severity = "Error",
                ValidatorsRun =
                [
                    "StaleLegacySpeaker"
                ],
                ReasonCodes =
                [
                    "WhoSaysWhatMissingItems",
                    "SpeakerMatchingMissingStudentItems",
                    "WhoSaysWhatInsufficientSpeakerCandidates",
                    "SpeakerCuesWeakWarning"
                ],
                BlockingReasonCodes =
                [
                    "WhoSaysWhatMissingItems",
                    "SpeakerMatchingMissingStudentItems",
                    "WhoSaysWhatInsufficientSpeakerCandidates",
                    "SpeakerCuesWeakWarning"
                ],
                Messages =
                [
                    "Who Says What skeleton needs at least two speaker items.",
                    "speaker matching studentPage does not include clear speakers and statements to match.",
                    "speaker candidates were detected but may be insufficient for the requested Who Says What item count.",
                    "source speaker cues were not confidently detected, but the generated task appears internally usable."
                ]
            };
        }
    }
}
