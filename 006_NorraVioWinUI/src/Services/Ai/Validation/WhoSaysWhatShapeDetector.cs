/*
 * Scores a generated student page and its solution text for the shape of a matching exercise in
 * which numbered utterances are assigned to speakers. Analyze runs line-anchored patterns over the
 * page to count direct-question items, quoted items, numbered statements and speaker options, and
 * over the solution to count number-to-speaker mappings. Those counts become flags for whether the
 * activity shape is present, whether a mapping is exposed when solutions are requested, and
 * whether the page already reveals a speaker. A format label is picked by a fixed priority order.
 * All state is static compiled regexes built once per process.
 */
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai.Validation;

public static class WhoSaysWhatShapeDetector
{
    private static readonly Regex DirectQuestionRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*(?:qui\s+dit|who\s+says|wer\s+sagt)\s*:?\s*[""“”'«]?\S.{2,}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a numbered line whose body opens with a quote mark and has at least three
    /// characters, with an optional closing quote and question mark at the end.
    /// </summary>
    private static readonly Regex NumberedQuoteRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*[""“”'«]\S.{2,}[""“”'»]?\s*\??\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches any numbered line with a body of at least six characters. Analyze counts these only
    /// when the activity is otherwise signalled.
    /// </summary>
    private static readonly Regex NumberedStatementRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S.{5,}$",
        RegexOptions.Compiled);

    /// <summary>
    /// This pattern has no multiline option because it is applied to single trimmed lines. The
    /// named group "body" is what later heuristics inspect.
    /// </summary>
    private static readonly Regex NumberedLineBodyRegex = new(
        @"^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+(?<body>\S.{2,})\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches an option line: a letter A–H with "." or ")", or a dash or asterisk bullet, followed
    /// only by a speaker label. The free-word label is 2 to 25 letters, apostrophes or hyphens, so
    /// "A) Marie" and "- Speaker 2" both match.
    /// </summary>
    private static readonly Regex SpeakerChoiceRegex = new(
        @"(?im)^\s*(?:[A-H][\.\)]|[-*]\s*)\s*(?:Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{L}][\p{L}'-]{1,24})\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Has no line anchor, so any one of these instruction phrases anywhere on the page is enough.
    /// </summary>
    private static readonly Regex InstructionRegex = new(
        @"(?i)\b(?:qui\s+dit|who\s+says|wer\s+sagt|associe|match|ordne|bonne\s+personne|correct\s+speaker|richtige\s+person|utterance\s+to\s+the\s+speaker|phrase\s+a\s+la\s+bonne\s+personne)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Looser mapping form: a number with optional punctuation, an optional separator, a label, and
    /// optionally a separator followed by quoted text. "2 - B" and 3: Speaker 1 – "Hi" both match.
    /// </summary>
    private static readonly Regex MappingLineRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]]|\d+)\s*(?:[:\-–—]\s*)?(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{L}][\p{L}'-]{1,24})(?:\s*(?:[-–—:]\s*[""“”'«].*)?)?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Stricter form: a bare number, a required separator and a label with nothing after it, as in
    /// "4 - Paul".
    /// </summary>
    private static readonly Regex CompactMappingRegex = new(
        @"(?im)^\s*\d+\s*[-–—:]\s*(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{L}][\p{L}'-]{1,24})\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a numbered who-says question with the answer label on the same line after the
    /// question mark, as in "1. Who says hello? Anna".
    /// </summary>
    private static readonly Regex InlineQuestionMappingRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*(?:qui\s+dit|who\s+says|wer\s+sagt).+\?\s*(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{L}][\p{L}'-]{1,24})\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches the same inline answer when the item opens with a quote character and the question
    /// phrase comes after the quoted text.
    /// </summary>
    private static readonly Regex InlineQuoteQuestionMappingRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*[""â€œâ€\u009D'Â«].+?(?:qui\s+dit|who\s+says|wer\s+sagt).+\?\s*(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{L}][\p{L}'-]{1,24})\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a numbered line that names the speaker before the quote, as in 2. Tom says: "Hello".
    /// That form gives the answer away.
    /// </summary>
    private static readonly Regex RevealedSpeakerLineRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{L}][\p{L}'-]{1,24})\s+(?:dit|says|sagt)\s*:?\s*[""“”'«]",
        RegexOptions.Compiled);

    private static readonly Regex InlineRevealedSpeakerAnswerRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+.{3,}?(?:(?:qui\s+dit|who\s+says|wer\s+sagt).*\?|(?:->|=>|--|[-:]))\s*\(?(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher|[\p{Lu}][\p{L}'-]{1,24})\)?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Null inputs are treated as empty text, so every count falls to zero instead of throwing.
    /// </summary>
    public static WhoSaysWhatShapeMetrics Analyze(string? studentPage, string? solution, bool solutionsRequested)
    {
        var visiblePage = studentPage ?? string.Empty;
        var visibleSolution = solution ?? string.Empty;
        var directQuestionItemCount = DirectQuestionRegex.Matches(visiblePage).Count;
        var quoteItemCount = NumberedQuoteRegex.Matches(visiblePage).Count;
        // Counts only the English and German question forms. The French form is counted separately
        // on the next line.
        var quiDitQuestionItemCount = Regex.Matches(visiblePage, @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*(?:who\s+says|wer\s+sagt)\b").Count;
        var frenchQuiDitQuestionItemCount = Regex.Matches(visiblePage, @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*qui\s+dit\b").Count;
        var instructionPresent = InstructionRegex.IsMatch(visiblePage);
        var speakerChoiceCount = SpeakerChoiceRegex.Matches(visiblePage).Count;
        // Statement lines are counted only when an instruction or at least two speaker options is
        // present. Without that gate, any ordinary numbered list would score as an activity.
        var statementMatchingItemCount = instructionPresent || speakerChoiceCount >= 2
            ? NumberedStatementRegex.Matches(visiblePage).Count
            : 0;
        var solutionMappingCount = CountSolutionMappings(visibleSolution);
        var instructionLedUtteranceItemCount = instructionPresent
            ? CountInstructionLedUtteranceItems(visiblePage)
            : 0;
        var instructionLedUtteranceListDetected = instructionPresent && instructionLedUtteranceItemCount >= 2;
        // When solutions are requested, this flag also needs at least one mapping in the solution
        // text.
        var activityMatchingDetected = instructionLedUtteranceListDetected
            && (!solutionsRequested || solutionMappingCount > 0);
        var solutionMappingExposed = !solutionsRequested || solutionMappingCount > 0;
        // Takes the strongest of three signals. Quote and utterance counts apply only with an
        // instruction, and statement counts only with two or more speaker options. For example,
        // with 1 direct question, an instruction, 0 quotes, 3 utterances and no options, the
        // result is 3.
        var activityPatternCount = Math.Max(
            directQuestionItemCount,
            Math.Max(instructionPresent ? Math.Max(quoteItemCount, instructionLedUtteranceItemCount) : 0, speakerChoiceCount >= 2 ? statementMatchingItemCount : 0));
        // A single direct question is enough when no solution is needed or when the solution maps
        // at least one item.
        var familyPatternDetected = activityPatternCount >= 2
            || (directQuestionItemCount >= 1 && !solutionsRequested)
            || (directQuestionItemCount >= 1 && solutionMappingCount >= 1);
        var revealedSpeakerLineDetected = RevealedSpeakerLineRegex.IsMatch(visiblePage) ||
                                          InlineQuestionMappingRegex.IsMatch(visiblePage) ||
                                          InlineQuoteQuestionMappingRegex.IsMatch(visiblePage) ||
                                          InlineRevealedSpeakerAnswerRegex.IsMatch(visiblePage);
        var ordinaryQuestionCount = CountOrdinaryQuestions(visiblePage);
        var format = ResolveDetectedFormat(directQuestionItemCount, quoteItemCount, statementMatchingItemCount, speakerChoiceCount, instructionPresent, instructionLedUtteranceItemCount, visiblePage);
        return new WhoSaysWhatShapeMetrics(
            activityPatternCount,
            quoteItemCount,
            frenchQuiDitQuestionItemCount,
            quiDitQuestionItemCount,
            statementMatchingItemCount,
            instructionLedUtteranceItemCount,
            solutionMappingCount,
            speakerChoiceCount,
            instructionPresent,
            instructionLedUtteranceListDetected,
            activityMatchingDetected,
            familyPatternDetected,
            solutionMappingExposed,
            revealedSpeakerLineDetected,
            ordinaryQuestionCount,
            format,
            familyPatternDetected && solutionMappingExposed && !revealedSpeakerLineDetected);
    }

    /// <summary>
    /// The first rule that matches wins. The direct-question rules check the whole page for the
    /// phrase, so a page whose direct items use only wer sagt falls through to the later rules and
    /// returns "WhoSaysQuestion" only at the end.
    /// </summary>
    private static string ResolveDetectedFormat(
        int directQuestionCount,
        int quoteItemCount,
        int statementMatchingItemCount,
        int speakerChoiceCount,
        bool instructionPresent,
        int numberedUtteranceCount,
        string studentPage)
    {
        if (directQuestionCount > 0 && Regex.IsMatch(studentPage, @"(?i)\bqui\s+dit\b"))
        {
            return "QuiDitQuestion";
        }

        if (directQuestionCount > 0 && Regex.IsMatch(studentPage, @"(?i)\bwho\s+says\b"))
        {
            return "WhoSaysQuestion";
        }

        if (speakerChoiceCount >= 2 && statementMatchingItemCount >= 1)
        {
            return "MatchingStyle";
        }

        if (instructionPresent && numberedUtteranceCount >= 2)
        {
            return "InstructionLedUtteranceList";
        }

        if (instructionPresent && quoteItemCount >= 1)
        {
            return "QuoteOnly";
        }

        // This rule ignores all counts and fires on any generic speaker label anywhere on the
        // page.
        if (Regex.IsMatch(studentPage, @"(?i)\b(?:Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H])\b"))
        {
            return "GenericSpeaker";
        }

        return directQuestionCount > 0 ? "WhoSaysQuestion" : "Unknown";
    }

    private static int CountSolutionMappings(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return 0;
        }

        var speakerMappingLines = CountSpeakerMappingLines(solution);
        var compactMappings = CompactMappingRegex.Matches(solution).Count;
        var inlineQuestionMappings = InlineQuestionMappingRegex.Matches(solution).Count;
        var splitLineMappings = CountSplitLineMappings(solution);
        // Takes the maximum rather than the sum because one line can satisfy several strategies.
        // For "1 - B" and "2 - C", both the speaker-line count and the compact count give 2, so
        // the result is 2.
        return new[] { speakerMappingLines, compactMappings, inlineQuestionMappings, splitLineMappings }.Max();
    }

    /// <summary>
    /// Lines are trimmed and blank ones dropped. Only numbered lines after the first instruction
    /// line are counted.
    /// </summary>
    private static int CountInstructionLedUtteranceItems(string studentPage)
    {
        var lines = studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (lines.Count == 0)
        {
            return 0;
        }

        var instructionIndex = lines.FindIndex(line => InstructionRegex.IsMatch(line));
        if (instructionIndex < 0)
        {
            return 0;
        }

        var firstNumberedIndex = lines.FindIndex(line => NumberedLineBodyRegex.IsMatch(line));
        // A numbered line before the instruction means the numbering does not belong to an
        // instruction-led list, so the count is zero.
        if (firstNumberedIndex >= 0 && instructionIndex > firstNumberedIndex)
        {
            return 0;
        }

        var count = 0;
        // Lines that are not numbered are skipped, and the scan carries on to the end of the page.
        for (var index = instructionIndex + 1; index < lines.Count; index++)
        {
            var match = NumberedLineBodyRegex.Match(lines[index]);
            if (!match.Success)
            {
                continue;
            }

            var body = match.Groups["body"].Value.Trim();
            if (LooksLikeInstructionLedUtterance(body))
            {
                count++;
            }
        }

        return count;
    }

    private static bool LooksLikeInstructionLedUtterance(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        // Surrounding quotes and punctuation are stripped first, so a body that is only a quoted
        // letter is rejected as too short.
        var trimmed = body.Trim().Trim('"', '\'', '.', ':', ';');
        if (trimmed.Length < 2)
        {
            return false;
        }

        return !IsClearlyOrdinaryComprehensionQuestion(trimmed);
    }

    /// <summary>
    /// Text with a question mark counts as an ordinary question only if it has no greeting or
    /// personal pronoun and starts with an interrogative word. "Where does Paul live?" qualifies,
    /// but "Where are you?" contains "you", so it still counts as an utterance.
    /// </summary>
    private static bool IsClearlyOrdinaryComprehensionQuestion(string text)
    {
        if (!text.Contains('?', StringComparison.Ordinal))
        {
            return false;
        }

        if (Regex.IsMatch(text, @"(?i)\b(?:salut|bonjour|hello|hi|guten\s+morgen|et\s+toi|and\s+you|und\s+du)\b") ||
            Regex.IsMatch(text, @"(?i)\b(?:je|j'|moi|tu|toi|vous|nous|i|me|my|you|we|ich|du|wir|ihr)\b"))
        {
            return false;
        }

        return Regex.IsMatch(text, @"(?i)^\s*(?:a\s+quelle|quelle|quel|quels|quelles|comment|pourquoi|que\s+fait|ou|où|quand|combien|what|why|when|where|how|who|was|warum|wann|wo|wie|wer)\b");
    }

    private static int CountSpeakerMappingLines(string solution)
    {
        // A line must fit the mapping pattern and also yield a value that looks like a speaker.
        return solution
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => MappingLineRegex.IsMatch(line) && LooksLikeSpeakerMappingValue(ExtractMappingValue(line)));
    }

    private static int CountSplitLineMappings(string solution)
    {
        var lines = solution
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        var count = 0;
        // Pairs a line holding only a number with the line after it, for example "1" then "Anna".
        // The bound stops at the second-to-last line so the index + 1 lookup stays in range.
        for (var index = 0; index < lines.Count - 1; index++)
        {
            if (!Regex.IsMatch(lines[index], @"^\d+$")) continue;
            if (!LooksLikeSpeakerMappingValue(lines[index + 1])) continue;
            count++;
        }

        return count;
    }

    private static string ExtractMappingValue(string line)
    {
        // Strips the leading item number and separator, cuts at the first quote unless the quote
        // is at the start, and collapses whitespace. For example, 3: Anna "Hello" gives "Anna".
        var normalized = Regex.Replace(line, @"^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]]|\d+)\s*(?:[:\-–—]\s*)?", string.Empty, RegexOptions.IgnoreCase).Trim();
        var quoteIndex = normalized.IndexOfAny(['"', '\'', '«']);
        if (quoteIndex > 0) normalized = normalized[..quoteIndex].Trim();
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    private static bool LooksLikeSpeakerMappingValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var normalized = value.Trim().Trim('.', ':', ';');
        // Fixed labels are accepted before the content check. That is why a bare "A" passes even
        // though "a" is on the article list below.
        if (Regex.IsMatch(normalized, @"(?i)^(?:[A-H]|Speaker\s*(?:\d+|[A-H])|S\d+|Person\s*[A-H]|Personne\s*[A-H]|Interviewer|Student|Teacher)$")) return true;
        if (LooksLikeContentAnswer(normalized)) return false;
        var words = Regex.Matches(normalized, @"[\p{L}][\p{L}'-]*").Select(match => match.Value).ToList();
        // Beyond fixed labels, a value must be one to three words, each starting with a capital
        // letter. "Marie Curie" passes, while "Paul, Anna" was already rejected for its comma.
        if (words.Count is < 1 or > 3) return false;
        return words.All(word => char.IsUpper(word[0]) && word.Length <= 30);
    }

    private static bool LooksLikeContentAnswer(string value)
    {
        // Digits, time words, a leading preposition or article, or a comma, question mark or
        // exclamation mark mark the value as answer content rather than a name.
        return Regex.IsMatch(value, @"\d") ||
               Regex.IsMatch(value, @"(?i)\b(?:heures?|o'clock|clock|uhr|h\d{0,2})\b") ||
               Regex.IsMatch(value, @"(?i)^\s*(?:a|au|aux|avec|chez|dans|de|du|des|en|par|pour|sur|le|la|les|un|une|the|at|in|on|to|by)\b") ||
               value.Contains(',', StringComparison.Ordinal) ||
               value.Contains('?', StringComparison.Ordinal) ||
               value.Contains('!', StringComparison.Ordinal);
    }

    private static int CountOrdinaryQuestions(string studentPage)
    {
        // Counts numbered lines that end with a question mark but are not direct who-says
        // questions.
        return studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => Regex.IsMatch(line, @"^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+.+\?\s*$") && !DirectQuestionRegex.IsMatch(line));
    }
}
