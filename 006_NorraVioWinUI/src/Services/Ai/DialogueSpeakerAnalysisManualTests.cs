/*
 * Runs a fixed set of sample texts through DialogueSpeakerAnalysisService.Analyze and collects a
 * readable message for each expectation that does not hold, so an empty list means every case
 * passed. Seven dialogue samples go through ExpectCandidates with a required cue mode and a
 * minimum candidate count. One prose sample is then checked directly for mode None with no
 * candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraVio.WinUI.Services.Ai;

internal static class DialogueSpeakerAnalysisManualTests
{
    /// <summary>
    /// Collects failures instead of throwing, so every case still runs after an earlier one fails.
    /// </summary>
    public static IReadOnlyList<string> RunAll()
    {
        List<string> failures = new();

        ExpectCandidates("Named inline", "Margo: Salut.\nJean: Bonjour.", "Named", 2, failures);
        ExpectCandidates("Named markdown", "**Margo :** Salut.\n**Jean :** Bonjour.", "Named", 2, failures);
        ExpectCandidates("Separate label line", "Margo:\nSalut Jean !\nJean:\nBonjour Margo !", "Named", 2, failures);
        ExpectCandidates("Generic speakers", "Speaker 1: Hello there.\nSpeaker 2: Hi there.", "Generic", 2, failures);
        ExpectCandidates("S1/S2", "S1: Hello there.\nS2: Hi there.", "Generic", 2, failures);
        ExpectCandidates("A/B", "A: Hello there.\nB: Hi there.", "Generic", 2, failures);
        // Four dash-led lines and no labels: each line matches the alternating-turn pattern, a
        // count of 4 reaches the inference threshold, and turns alternate Speaker A and Speaker B,
        // which gives the two distinct labels the check needs.
        ExpectCandidates("Alternating dash dialogue", "- Bonjour.\n- Salut.\n- Tu vas bien ?\n- Oui.", "AlternatingInferred", 4, failures);

        // Passes null for skeleton id and input type, which only change the debug summary, so this
        // case also exercises the defaults.
        DialogueSpeakerAnalysisResult nonDialogue = DialogueSpeakerAnalysisService.Analyze(
            "Napoleon was born in Corsica. He became emperor later.",
            null,
            null);
        // Any one of three things fails the case: the deterministic flag being set, any candidate
        // at all, or a mode other than None, compared case-insensitively.
        if (nonDialogue.CanBuildDeterministicWhoSaysWhat || nonDialogue.CandidateCount != 0 || !string.Equals(nonDialogue.SpeakerCueMode, "None", StringComparison.OrdinalIgnoreCase))
        {
            failures.Add("Non-dialogue prose: expected no deterministic fallback candidates.");
        }

        return failures;
    }

    /// <summary>
    /// One case can add two messages, one for a wrong mode and one for too few candidates or
    /// speakers, because both checks run independently.
    /// </summary>
    private static void ExpectCandidates(string name, string source, string expectedMode, int expectedMinimum, List<string> failures)
    {
        DialogueSpeakerAnalysisResult result = DialogueSpeakerAnalysisService.Analyze(source, "who-says-what-v0", "Listening Comprehension");
        if (!string.Equals(result.SpeakerCueMode, expectedMode, StringComparison.OrdinalIgnoreCase))
        {
            failures.Add($"{name}: expected mode {expectedMode}, got {result.SpeakerCueMode}.");
        }

        // Distinct labels are counted ignoring case, so "Margo" and "margo" count as one speaker
        // and fail the two-speaker requirement.
        if (result.CandidateCount < expectedMinimum
            || !result.CanBuildDeterministicWhoSaysWhat
            || result.WhoSaysWhatCandidates.Select(candidate => candidate.SpeakerLabel).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
        {
            failures.Add($"{name}: expected at least {expectedMinimum} candidates across two speakers.");
        }
    }
}
