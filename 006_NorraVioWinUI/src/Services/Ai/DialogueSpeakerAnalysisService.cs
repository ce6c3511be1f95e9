/*
 * Detects whether a text is a dialogue and turns its speaker turns into numbered who-says-what
 * candidates. Analyze splits the text into trimmed non-empty lines, reads explicit "Label: text"
 * turns, including a label on its own line followed by its speech, and groups them by speaker.
 * When fewer than two speakers are labeled, it counts dash-, quote- or letter-marked lines and
 * quoted spans, and four or more make it assign Speaker A and Speaker B by alternation. Candidates
 * are then filtered, deduplicated, renumbered and packed into a DialogueSpeakerAnalysisResult with
 * a cue mode, warnings and a debug summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai;

public static class DialogueSpeakerAnalysisService
{
    /// <summary>
    /// Case-insensitive. It matches an optional "-" or "*" bullet, then a speaker and a colon.
    /// Fixed labels are tried first, then any name that starts with a letter and has up to 23 more
    /// letters, apostrophes, hyphens, dots or spaces. The lazy name stops before spaces and the
    /// colon, so "Margo : Salut." yields the speaker "Margo" and the utterance "Salut.".
    /// </summary>
    private static readonly Regex SpeakerLabelRegex =
        new(@"^\s*(?:[-*]\s*)?(?<speaker>(?:Speaker\s*\d+|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Sprecher\s*(?:\d+|[A-Z])|Interviewer|Student|Teacher|Professor|Teacher|Pupil|Schueler|Schuler|Lehrer|A|B|[\p{L}][\p{L}'\-. ]{0,23}?))\s*:\s*(?<utterance>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Whole-label match for role and placeholder labels such as "Speaker 2", "S1", "Teacher" or a
    /// bare "A". "Speaker A" does not match, because the Speaker form requires digits.
    /// </summary>
    private static readonly Regex GenericSpeakerRegex =
        new(@"^(?:Speaker\s*\d+|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Sprecher\s*(?:\d+|[A-Z])|Interviewer|Student|Teacher|Professor|Pupil|Schueler|Schuler|Lehrer|A|B)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive. A line counts as a turn if it starts with "-" plus whitespace, with a quote,
    /// or with an uppercase letter followed by "." or ")" and whitespace, and then has at least
    /// four characters beginning with a non-space. "- Oui." qualifies and "- Ok" does not.
    /// </summary>
    private static readonly Regex AlternatingLineRegex =
        new(@"^\s*(?:-\s+|[""']|[A-Z]\s*[\.\)]\s+)\S.{3,}$", RegexOptions.Compiled);

    public static DialogueSpeakerAnalysisResult Analyze(
        string? sourceText,
        string? intendedSkeletonId = null,
        string? materialInputType = null)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return Empty("No source text available.");
        }

        List<SpeakerTurn> labeledTurns = new();
        // Trimming also drops carriage returns. Because empty entries are removed, every later
        // line index counts only non-blank lines, not positions in the raw text.
        string[] lines = sourceText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Holds the speaker whose turn is still open. Unlabeled lines attach to it until another
        // label line appears or a rejected label clears it.
        string? pendingLabel = null;

        for (int index = 0; index < lines.Length; index++)
        {
            string line = StripMarkdownEmphasis(lines[index]);
            Match match = SpeakerLabelRegex.Match(line);
            if (match.Success)
            {
                string speaker = NormalizeSpeakerLabel(match.Groups["speaker"].Value);
                string utterance = match.Groups["utterance"].Value.Trim();
                // A colon line whose prefix fails the plausibility check is skipped and closes the
                // open turn, so the unlabeled lines after it are not credited to the previous
                // speaker.
                if (!IsPlausibleSpeakerLabel(speaker))
                {
                    pendingLabel = null;
                    continue;
                }

                // A bare "Margo:" line yields no turn of its own; it only opens a turn for the
                // lines after it, which is how the separate-label layout is read.
                if (string.IsNullOrWhiteSpace(utterance))
                {
                    pendingLabel = speaker;
                    continue;
                }

                labeledTurns.Add(new SpeakerTurn(speaker, utterance, index, IsInferred: false));
                pendingLabel = speaker;
                continue;
            }

            // Each plausible unlabeled line becomes its own turn for the open speaker, so a speech
            // spread over three lines counts as three turns.
            if (!string.IsNullOrWhiteSpace(pendingLabel) && IsPlausibleUtterance(line))
            {
                labeledTurns.Add(new SpeakerTurn(pendingLabel, line, index, IsInferred: false));
            }
        }

        // Grouping ignores case, so the first spelling seen becomes the key. Labels are ordered by
        // turn count, then alphabetically: Margo and Jean with one turn each come out as Jean,
        // Margo.
        List<string> labels = labeledTurns
            .GroupBy(turn => turn.Speaker, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Key)
            .ToList();

        int alternatingUtterances = CountAlternatingDialogueLines(sourceText);
        // Counts quoted spans of four or more characters across the whole text, not per line. A
        // single quote only counts when no letter touches it on the outside, so the apostrophe in
        // "don't" does not open a span.
        int quotedLines = Regex.Matches(sourceText, "\"[^\"]{4,}\"|(?<!\\p{L})'[^']{4,}'(?!\\p{L})").Count;
        // Inference applies only when fewer than two speakers were labeled. Four dash lines, for
        // example, give alternatingUtterances = 4 and turn it on.
        bool inferred = labels.Count < 2 && Math.Max(alternatingUtterances, quotedLines) >= 4;
        bool hasNamedSpeakers = labels.Count >= 2 && labels.Any(label => !IsGenericSpeakerLabel(label));
        bool hasGenericSpeakers = labels.Count >= 2 && labels.All(IsGenericSpeakerLabel);
        // Named wins when at least one label is not generic, so Margo with Speaker 1 is Named.
        // Inferred mode never coincides with the other two, because it needs fewer than two
        // labels.
        string mode = hasNamedSpeakers
            ? "Named"
            : hasGenericSpeakers
                ? "Generic"
                : inferred
                    ? "AlternatingInferred"
                    : "None";

        // Take never returns more items than the list holds, so outside inferred mode the
        // suggestions are the detected labels in frequency order.
        List<string> suggestedSpeakerNames = inferred
            ? new List<string> { "Speaker A", "Speaker B" }
            : labels.Take(Math.Max(labels.Count, 2)).ToList();

        // Without labeled turns, the count falls back to the larger marker count, so inferred text
        // reports its alternating or quoted total.
        int turnCount = labeledTurns.Count > 0 ? labeledTurns.Count : Math.Max(alternatingUtterances, quotedLines);
        IReadOnlyList<WhoSaysWhatCandidate> candidates = BuildWhoSaysWhatCandidates(labeledTurns, sourceText, inferred);
        // Labeled text needs two speakers, while inferred text qualifies on its own. Inferred text
        // stays true even if filtering leaves fewer than two candidates, which is why
        // CanBuildDeterministicWhoSaysWhat is computed separately from candidate count.
        bool canCreate = (labels.Count >= 2 && turnCount >= 2) || inferred;

        string? warning = mode switch
        {
            "AlternatingInferred" => "Speaker labels were inferred from alternating dialogue turns.",
            "None" => "No distinguishable speaker turns were detected.",
            _ => null
        };

        string debugSummary = BuildDebugSummary(mode, labels, turnCount, canCreate, intendedSkeletonId, materialInputType);

        return new DialogueSpeakerAnalysisResult(
            HasDialogue: canCreate,
            SpeakerCueMode: mode,
            DetectedSpeakers: labels,
            SpeakerTurnCount: turnCount,
            SpeakerTurnExamples: BuildExamples(labeledTurns, sourceText, inferred),
            CanCreateWhoSaysWhat: canCreate,
            NeedsGenericSpeakerLabels: inferred || hasGenericSpeakers,
            SuggestedSpeakerLabels: suggestedSpeakerNames,
            WhoSaysWhatCandidates: candidates,
            CandidateCount: candidates.Count,
            CanBuildDeterministicWhoSaysWhat: candidates.Count >= 2,
            DeterministicFallbackWarning: inferred ? "Speaker labels were inferred from alternating dialogue turns." : null,
            Warning: warning,
            DebugSummary: debugSummary);
    }

    /// <summary>
    /// Runs the full analysis only for its CanCreateWhoSaysWhat flag. Skeleton id and input type
    /// stay null because they only feed the debug summary.
    /// </summary>
    public static bool HasSpeakerCues(string? sourceText)
    {
        DialogueSpeakerAnalysisResult result = Analyze(sourceText);
        return result.CanCreateWhoSaysWhat;
    }

    /// <summary>
    /// Result for blank input. With positional arguments in record order, HasDialogue,
    /// CanCreateWhoSaysWhat and CanBuildDeterministicWhoSaysWhat are all false and the cue mode is
    /// None.
    /// </summary>
    private static DialogueSpeakerAnalysisResult Empty(string warning)
    {
        return new DialogueSpeakerAnalysisResult(
            false,
            "None",
            Array.Empty<string>(),
            0,
            Array.Empty<string>(),
            false,
            false,
            Array.Empty<string>(),
            Array.Empty<WhoSaysWhatCandidate>(),
            0,
            false,
            null,
            warning,
            "Mode=None; Speakers=0; Turns=0; CanCreate=false");
    }

    /// <summary>
    /// Picks up to four preview lines, each cut to 80 characters. Labeled turns appear as "Speaker:
    /// text"; otherwise raw alternating-style lines are used with their leading markers still in
    /// place.
    /// </summary>
    private static IReadOnlyList<string> BuildExamples(
        IReadOnlyList<SpeakerTurn> turns,
        string sourceText,
        bool inferredAlternating)
    {
        if (!inferredAlternating && turns.Count > 0)
        {
            return turns
                .Where(turn => !string.IsNullOrWhiteSpace(turn.Utterance))
                .Select(turn => turn.Speaker + ": " + TrimForDebug(turn.Utterance))
                .DefaultIfEmpty(turns[0].Speaker + ":")
                .Take(4)
                .ToList();
        }

        return sourceText
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => AlternatingLineRegex.IsMatch(line))
            .Select(StripMarkdownEmphasis)
            .Select(TrimForDebug)
            .Take(4)
            .ToList();
    }

    private static int CountAlternatingDialogueLines(string sourceText)
    {
        return sourceText
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => AlternatingLineRegex.IsMatch(StripMarkdownEmphasis(line)));
    }

    private static IReadOnlyList<WhoSaysWhatCandidate> BuildWhoSaysWhatCandidates(
        IReadOnlyList<SpeakerTurn> speakerTurns,
        string sourceText,
        bool inferredAlternating)
    {
        // In inferred mode the labeled turns are ignored and every candidate comes from
        // alternating lines. Labeled turns instead get confidence 0.95 and a generic flag taken
        // from their own label.
        IEnumerable<WhoSaysWhatCandidate> rawCandidates = inferredAlternating
            ? BuildInferredAlternatingCandidates(sourceText)
            : speakerTurns.Select((turn, index) => CreateCandidate(
                index + 1,
                turn.Speaker,
                turn.Utterance,
                turn.SourceLineIndex,
                0.95,
                IsGenericSpeakerLabel(turn.Speaker),
                isInferredSpeaker: false));

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<WhoSaysWhatCandidate> candidates = new();
        foreach (WhoSaysWhatCandidate candidate in rawCandidates)
        {
            // Drops utterances that are shorter than four characters after normalizing, and those
            // that themselves look like "Label: text".
            if (!IsPlausibleUtterance(candidate.Utterance))
            {
                continue;
            }

            // The key keeps only lowercase letters and digits, so "Bonjour." and "bonjour !" both
            // become "bonjour" and only the first is kept.
            string duplicateKey = NormalizeForDuplicateCheck(candidate.Utterance);
            if (!seen.Add(duplicateKey))
            {
                continue;
            }

            // Renumbers from the kept list, so item numbers run 1, 2, 3 without gaps where
            // candidates were dropped.
            candidates.Add(candidate with { ItemNumber = candidates.Count + 1 });
        }

        return candidates;
    }

    private static IEnumerable<WhoSaysWhatCandidate> BuildInferredAlternatingCandidates(string sourceText)
    {
        // The index is taken before filtering, so it is the position among all non-blank lines and
        // matches the indexes used for labeled turns.
        List<(string Line, int Index)> turnLines = sourceText
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((line, index) => (Line: StripMarkdownEmphasis(line), Index: index))
            .Where(item => AlternatingLineRegex.IsMatch(item.Line))
            .ToList();

        for (int index = 0; index < turnLines.Count; index++)
        {
            string cleaned = turnLines[index].Line;
            // Removes the same leading marker the alternating pattern requires, so "- Salut."
            // becomes "Salut." and "B) Oui, merci" becomes "Oui, merci".
            cleaned = Regex.Replace(cleaned, @"^\s*(?:-\s+|[""']|[A-Z]\s*[\.\)]\s+)", string.Empty).Trim();
            // The speaker alternates by position among matching lines and is fixed before
            // deduplication, so a dropped repeat does not shift who is credited with the lines
            // after it.
            string speaker = index % 2 == 0 ? "Speaker A" : "Speaker B";
            // Confidence is 0.70, below the 0.95 given to labeled turns. Inferred speakers are
            // flagged generic directly, since "Speaker A" would not pass the generic-label
            // pattern.
            yield return CreateCandidate(index + 1, speaker, cleaned, turnLines[index].Index, 0.70, isGenericSpeaker: true, isInferredSpeaker: true);
        }
    }

    /// <summary>
    /// Stores the normalized utterance, so later plausibility and duplicate checks see text with
    /// quotes and extra whitespace already removed.
    /// </summary>
    private static WhoSaysWhatCandidate CreateCandidate(
        int itemNumber,
        string speakerLabel,
        string utterance,
        int sourceLineIndex,
        double confidence,
        bool isGenericSpeaker,
        bool isInferredSpeaker)
    {
        return new WhoSaysWhatCandidate(
            itemNumber,
            speakerLabel,
            NormalizeUtteranceForItem(utterance),
            sourceLineIndex,
            confidence,
            isGenericSpeaker,
            isInferredSpeaker);
    }

    private static string NormalizeSpeakerLabel(string speaker)
    {
        // Collapses whitespace runs, so "Speaker   1" and "Speaker 1" group as one label.
        return Regex.Replace(speaker.Trim(), @"\s+", " ");
    }

    private static bool IsPlausibleSpeakerLabel(string speaker)
    {
        if (string.IsNullOrWhiteSpace(speaker))
        {
            return false;
        }

        // Caps labels at 28 characters and three words. A line like "My friend said to me: hi" has
        // five words before the colon and is rejected.
        if (speaker.Length > 28 || speaker.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3)
        {
            return false;
        }

        return speaker.All(character => char.IsLetterOrDigit(character) || char.IsWhiteSpace(character) || character is '\'' or '-' or '.');
    }

    private static bool IsGenericSpeakerLabel(string speaker)
    {
        return GenericSpeakerRegex.IsMatch(speaker.Trim());
    }

    private static bool IsPlausibleUtterance(string utterance)
    {
        string normalized = NormalizeUtteranceForItem(utterance);
        if (normalized.Length < 4)
        {
            return false;
        }

        // Rejects text that itself reads as a label line, such as "Note: bring pens", so a nested
        // label is not taken as speech.
        if (SpeakerLabelRegex.IsMatch(normalized))
        {
            return false;
        }

        return true;
    }

    private static string NormalizeUtteranceForItem(string utterance)
    {
        // Trims, strips quotes from both ends and collapses whitespace. Text over 180 characters
        // keeps its first 177 and gets "...".
        string normalized = Regex.Replace(utterance.Trim().Trim('"', '\''), @"\s+", " ");
        return normalized.Length > 180
            ? normalized[..177].TrimEnd() + "..."
            : normalized;
    }

    private static string NormalizeForDuplicateCheck(string utterance)
    {
        return Regex.Replace(utterance.ToLowerInvariant(), @"[^\p{L}\p{N}]+", string.Empty);
    }

    private static string StripMarkdownEmphasis(string value)
    {
        // Removes only doubled markers, anywhere in the line. A single "*" or "_" stays, so a "*"
        // bullet can still reach the label pattern.
        return value.Replace("**", string.Empty, StringComparison.Ordinal)
            .Replace("__", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    private static string TrimForDebug(string value)
    {
        string normalized = Regex.Replace(value.Trim(), @"\s+", " ");
        return normalized.Length <= 80 ? normalized : normalized[..77] + "...";
    }

    /// <summary>
    /// Joins the non-empty parts with "; ". Skeleton and input type appear only when given, for
    /// example "Mode=Named; Speakers=Jean, Margo; Turns=2; CanCreate=true;
    /// Skeleton=who-says-what-v0; InputType=Listening Comprehension".
    /// </summary>
    private static string BuildDebugSummary(
        string mode,
        IReadOnlyCollection<string> speakers,
        int turnCount,
        bool canCreate,
        string? intendedSkeletonId,
        string? materialInputType)
    {
        return string.Join(
            "; ",
            new[]
            {
                "Mode=" + mode,
                "Speakers=" + string.Join(", ", speakers),
                "Turns=" + turnCount,
                "CanCreate=" + canCreate.ToString().ToLowerInvariant(),
                string.IsNullOrWhiteSpace(intendedSkeletonId) ? string.Empty : "Skeleton=" + intendedSkeletonId,
                string.IsNullOrWhiteSpace(materialInputType) ? string.Empty : "InputType=" + materialInputType
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// SourceLineIndex counts non-blank lines from zero.
    /// </summary>
    private sealed record SpeakerTurn(string Speaker, string Utterance, int SourceLineIndex, bool IsInferred);
}
