/*
 * Prepares source text and request signals for AI prompt building. It finds speaker labels and
 * dialogue patterns in a preview. It splits a comprehension source into main text plus vocabulary
 * and grammar appendices, fits them to a character budget, and reports what was kept, left out or
 * shortened. It also classifies a task request by case-insensitive keyword search over its text
 * fields and parameters. Appendix detection and extraction both use IndexOfSectionMarker, so a
 * heading counts only at the start of the text or of a line. The context helpers filter a
 * ContextBundle's items by inclusion decision and generated-material status, then write notes,
 * previews or guidance lines into a caller's StringBuilder.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Counts speaker-labelled lines in a preview and decides whether it reads as a dialogue. The
    /// result holds the labels found, a turn count and a dialogue flag. Blank input returns no
    /// labels, zero turns and false without any scanning.
    /// </summary>
    private static SpeakerCueDetectionResult DetectSpeakerCues(string preview)
    {
        if (string.IsNullOrWhiteSpace(preview))
        {
            return new SpeakerCueDetectionResult(Array.Empty<string>(), 0, false);
        }

        // Keys are compared case-insensitively, so "ANNA" and "Anna" add to the same count.
        var speakerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in preview.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Markdown bold markers are removed first, so a line like "**Anna:** hello" is matched
            // as "Anna: hello".
            var cleanedLine = rawLine
                .Replace("**", string.Empty, StringComparison.Ordinal)
                .Replace("__", string.Empty, StringComparison.Ordinal)
                .Trim();
            // The speaker group accepts numbered or lettered speakers, a few fixed role words, a
            // single capital letter, or a free label. A free label starts with a letter and has up
            // to 24 characters of letters, apostrophes, hyphens, dots and spaces. This first
            // pattern needs whitespace and then text after the colon.
            var match = Regex.Match(cleanedLine, @"^\s*(?<speaker>(?:Speaker\s*\d+|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Sprecher\s*(?:\d+|[A-Z])|Interviewer|Student|Teacher|S\d+|[A-Z]|[\p{L}][\p{L}'\-. ]{0,23}?))\s*:\s+");
            if (!match.Success)
            {
                // The fallback pattern accepts a label that stands alone on its line and ends with
                // a colon, as when the speech follows on the next line.
                match = Regex.Match(cleanedLine, @"^\s*(?<speaker>(?:Speaker\s*\d+|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Sprecher\s*(?:\d+|[A-Z])|Interviewer|Student|Teacher|S\d+|[A-Z]|[\p{L}][\p{L}'\-. ]{0,23}?))\s*:\s*$");
            }

            if (!match.Success)
            {
                continue;
            }

            // Runs of whitespace inside a label are collapsed, so "Speaker  1" and "Speaker 1"
            // count as one speaker.
            var speaker = Regex.Replace(match.Groups["speaker"].Value.Trim(), @"\s+", " ");
            // Labels of more than three words are skipped. For example "Le professeur de maths"
            // has four words and is not counted.
            if (speaker.Length == 0 || speaker.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3)
            {
                continue;
            }

            speakerCounts[speaker] = speakerCounts.TryGetValue(speaker, out var count) ? count + 1 : 1;
        }

        // total is the number of labelled lines. repeated is the number of speakers seen at least
        // twice.
        var total = speakerCounts.Values.Sum();
        var repeated = speakerCounts.Count(pair => pair.Value >= 2);
        var hasAlternatingDialogueTurns = HasAlternatingDialogueTurns(preview);
        // Real labels take priority. Two generic labels are used only when no label was found but
        // the alternating-turn heuristic fires. Otherwise the list is empty.
        var labels = speakerCounts.Keys.Count > 0
            ? speakerCounts.Keys.ToList()
            : hasAlternatingDialogueTurns
                ? ["Speaker A", "Speaker B"]
                : [];

        // Because && binds tighter than ||, the flag is (two or more speakers and (two repeated
        // speakers or three or more labelled lines)) or alternating turns. Example: lines A, B, A
        // give A=2, B=1, total 3, so the flag is true. A single "A:" line alone gives false.
        return new SpeakerCueDetectionResult(
            labels,
            hasAlternatingDialogueTurns ? Math.Max(total, 2) : total,
            speakerCounts.Count >= 2 && (repeated >= 2 || total >= 3) || hasAlternatingDialogueTurns);
    }

    /// <summary>
    /// Detects unlabelled dialogue. One way is to count lines that open with "- ", a quote mark, or
    /// a capital letter followed by "." or ")" and a space, then at least five more characters. The
    /// other is to count quoted passages of four or more characters. Either count reaching four is
    /// enough.
    /// </summary>
    private static bool HasAlternatingDialogueTurns(string text)
    {
        var dialogueLikeLines = text
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => Regex.IsMatch(line, @"^\s*(?:-\s+|[""']|[A-Z]\s*[\.\)]\s+)\S.{4,}$"));
        // A single-quoted passage counts only when neither quote touches a letter, so apostrophes
        // inside words such as "l'homme" do not start or end a passage.
        var quotedTurns = Regex.Matches(text, @"""[^""]{4,}""|(?<!\p{L})'[^']{4,}'(?!\p{L})").Count;
        return dialogueLikeLines >= 4 || quotedTurns >= 4;
    }

    /// <summary>
    /// Builds the source block for a comprehension prompt within maxChars. The main text goes
    /// first, then the vocabulary and grammar appendix sections that the include flags ask for. The
    /// assembled text is cut again as a whole. The result lists the segments included, the parts
    /// left out, whether anything was cut, and the truncation strategy used.
    /// </summary>
    private static SourceSegmentationResult SegmentTextComprehensionSource(
        string source,
        bool includeVocabulary,
        bool includeGrammar,
        int maxChars,
        bool preferBalancedTruncation)
    {
        var trimmed = source.Trim();
        // The "##" heading forms and the plain-text forms are both searched. The earliest match of
        // any marker marks where the appendix begins.
        var markers = new[] { "## Vocabulaire utile", "## Formen im Text", "## Grammatik", "## Vocabulary", "## Forms", "## Grammar", "Vocabulaire utile", "Formen im Text", "Grammatik", "Vocabulary", "Forms", "Grammar" };
        var appendixMatch = markers
            .Select(marker => new { marker, index = IndexOfSectionMarker(trimmed, marker) })
            .Where(match => match.index >= 0)
            .OrderBy(match => match.index)
            .FirstOrDefault();

        // Without a marker the whole trimmed source is main text and the appendix is empty.
        var main = appendixMatch == null ? trimmed : trimmed[..appendixMatch.index].Trim();
        var appendix = appendixMatch == null ? string.Empty : trimmed[appendixMatch.index..].Trim();
        var segments = new List<string> { "main text" };
        var omitted = new List<string>();
        var builder = new StringBuilder();
        var sourceWasTruncated = false;

        // shortenedMain compares the untrimmed main length with the budget. It is later one of the
        // two conditions that set truncated.
        var shortenedMain = main.Length > maxChars;
        builder.Append(preferBalancedTruncation ? TruncateBalanced(main, maxChars, out sourceWasTruncated) : Truncate(main, maxChars));
        sourceWasTruncated |= preferBalancedTruncation && sourceWasTruncated;
        if (shortenedMain)
        {
            omitted.Add("source truncated to budget");
        }

        if (!string.IsNullOrWhiteSpace(appendix))
        {
            var vocabulary = ExtractAppendixSegment(appendix, "vocab");
            var grammar = ExtractAppendixSegment(appendix, "grammar");

            // A section is added only while the builder is still under budget. Each section gets
            // at most 900 characters or the space that remains, whichever is smaller. Because
            // builder.Length < maxChars here, that limit is always positive.
            if (includeVocabulary && !string.IsNullOrWhiteSpace(vocabulary) && builder.Length < maxChars)
            {
                builder.AppendLine();
                builder.AppendLine();
                builder.AppendLine(Truncate(vocabulary, Math.Min(900, maxChars - builder.Length)));
                segments.Add("compact vocabulary");
            }
            else if (!string.IsNullOrWhiteSpace(vocabulary))
            {
                omitted.Add("vocabulary appendix");
            }

            if (includeGrammar && !string.IsNullOrWhiteSpace(grammar) && builder.Length < maxChars)
            {
                builder.AppendLine();
                builder.AppendLine();
                builder.AppendLine(Truncate(grammar, Math.Min(900, maxChars - builder.Length)));
                segments.Add("compact grammar/forms");
            }
            else if (!string.IsNullOrWhiteSpace(grammar))
            {
                omitted.Add("grammar/forms appendix");
            }

            // Recorded when an appendix exists but neither kind of section could be extracted from
            // it.
            if (string.IsNullOrWhiteSpace(vocabulary) && string.IsNullOrWhiteSpace(grammar))
            {
                omitted.Add("unclassified appendix");
            }
        }

        // The blank lines and appendix sections can push the builder past maxChars, so the whole
        // text is cut once more here.
        var balancedTruncation = false;
        var segmentedSource = preferBalancedTruncation
            ? TruncateBalanced(builder.ToString(), maxChars, out balancedTruncation)
            : Truncate(builder.ToString(), maxChars);
        // Cutting is detected in two ways: the main text was over budget, or the final text is
        // shorter than the trimmed builder content.
        var truncated = shortenedMain || segmentedSource.Length < builder.ToString().Trim().Length;
        if (truncated && !omitted.Contains("source truncated to budget", StringComparer.OrdinalIgnoreCase))
        {
            omitted.Add("source truncated to budget");
        }

        // The strategy is "balanced-beginning-middle-end" when either balanced call reported a
        // cut, "contiguous-prefix" for any other cut, and "not-truncated" when nothing was cut.
        // The omitted list is de-duplicated without regard to case.
        return new SourceSegmentationResult(
            segmentedSource,
            segments,
            omitted.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            truncated,
            truncated
                ? sourceWasTruncated || balancedTruncation ? "balanced-beginning-middle-end" : "contiguous-prefix"
                : "not-truncated");
    }

    /// <summary>
    /// Shortens text by keeping three equal-sized excerpts, from the beginning, the middle and the
    /// end, separated by two marker lines. Text that already fits is returned trimmed, with
    /// truncated set to false. Budgets under 900 fall back to Truncate.
    /// </summary>
    private static string TruncateBalanced(string value, int maxLength, out bool truncated)
    {
        var trimmed = value.Trim();
        truncated = trimmed.Length > maxLength;
        if (!truncated)
        {
            return trimmed;
        }

        if (maxLength < 900)
        {
            return Truncate(trimmed, maxLength);
        }

        const string firstDelimiter = "\n\n[... source excerpt shortened ...]\n\n";
        const string secondDelimiter = "\n\n[... source excerpt shortened ...]\n\n";
        // Each delimiter is 38 characters. Example: maxLength 1000 gives usable 924, so the
        // beginning, middle and end each get 308.
        var usable = Math.Max(0, maxLength - firstDelimiter.Length - secondDelimiter.Length);
        var beginningLength = usable / 3;
        var middleLength = usable / 3;
        var endLength = usable - beginningLength - middleLength;
        // The middle window is centred on the text, then clamped so it neither starts inside the
        // beginning slice nor runs into the end slice. Example: with length 3000 and the
        // 308-character slices, the middle starts at max(308, 1500 - 154) = 1346, and the clamp
        // min(1346, 2384) keeps it there. Because the text is longer than maxLength, and maxLength
        // is greater than usable, all three slices stay in range.
        var middleStart = Math.Max(beginningLength, trimmed.Length / 2 - middleLength / 2);
        middleStart = Math.Min(middleStart, Math.Max(beginningLength, trimmed.Length - endLength - middleLength));

        return string.Concat(
            trimmed[..beginningLength].TrimEnd(),
            firstDelimiter,
            trimmed.Substring(middleStart, middleLength).Trim(),
            secondDelimiter,
            trimmed[^endLength..].TrimStart());
    }

    /// <summary>
    /// Returns the position of the marker itself, not of the newline before it, when the marker
    /// starts a line. The check is case-insensitive and the forms are tried in order. If no line
    /// starts with it, the result is 0 when the text begins with the marker and -1 otherwise. Any
    /// line beginning with the marker text matches, even when more words follow on that line.
    /// </summary>
    private static int IndexOfSectionMarker(string text, string marker)
    {
        var headingMarkers = new[] { $"{Environment.NewLine}{marker}", $"\n{marker}", $"\r\n{marker}" };
        foreach (var headingMarker in headingMarkers)
        {
            var headingIndex = text.IndexOf(headingMarker, StringComparison.OrdinalIgnoreCase);
            if (headingIndex >= 0)
            {
                // The prefix length minus the marker length is the newline's length. Adding it
                // skips past the "\n" or "\r\n".
                return headingIndex + headingMarker.Length - marker.Length;
            }
        }

        return text.StartsWith(marker, StringComparison.OrdinalIgnoreCase) ? 0 : -1;
    }

    /// <summary>
    /// Extracts one appendix section. kind "vocab" selects the vocabulary markers, and any other
    /// value selects the grammar markers. The section starts at the earliest marker found and ends
    /// before the next "##" heading of either kind. An empty string means no marker was found.
    /// </summary>
    private static string ExtractAppendixSegment(string appendix, string kind)
    {
        var vocabularyMarkers = new[] { "## Vocabulaire utile", "## Vocabulary", "Vocabulaire utile", "Vocabulary" };
        var grammarMarkers = new[] { "## Formen im Text", "## Grammatik", "## Forms", "## Grammar", "Formen im Text", "Grammatik", "Forms", "Grammar" };
        var sectionMarkers = kind == "vocab" ? vocabularyMarkers : grammarMarkers;
        var start = sectionMarkers
            .Select(marker => IndexOfSectionMarker(appendix, marker))
            .Where(index => index >= 0)
            .DefaultIfEmpty(-1)
            .Min();
        if (start < 0)
        {
            return string.Empty;
        }

        var remaining = appendix[start..];
        var stopMarkers = new[] { "## Vocabulaire utile", "## Formen im Text", "## Grammatik", "## Vocabulary", "## Forms", "## Grammar" };
        // The search runs on remaining[1..] so the section's own heading at position 0 does not
        // stop it at once. Only "##" headings end a section, so plain-text mentions like "Grammar"
        // inside it do not.
        var stop = stopMarkers
            .Select(marker => IndexOfSectionMarker(remaining[1..], marker))
            .Where(index => index > 0)
            .DefaultIfEmpty(-1)
            .Min();
        // stop is an index into the string shifted by one, so stop + 1 maps it back into remaining
        // and ends the slice just before the next heading.
        return stop > 0 ? remaining[..(stop + 1)].Trim() : remaining.Trim();
    }

    /// <summary>
    /// Checks the task type, instructions, items text and learning objective together for a
    /// vocabulary keyword in English, French or German. The grammar check below does the same with
    /// grammar and form keywords.
    /// </summary>
    private static bool ShouldIncludeVocabularySegment(AiTaskRequest request, string taskType)
    {
        var signal = string.Join(" ", taskType, request.UserInstructions, request.ItemsText, request.LearningObjective);
        return signal.Contains("vocabulary", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("vocabulaire", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("lexique", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("Wortschatz", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldIncludeGrammarSegment(AiTaskRequest request, string taskType)
    {
        var signal = string.Join(" ", taskType, request.UserInstructions, request.ItemsText, request.LearningObjective);
        return signal.Contains("grammar", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("grammatik", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("forms", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("formen", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("conjug", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a short notes block for worksheets. Items marked NotIncluded and generated-material
    /// items are skipped. If none remain, nothing is written, not even the heading.
    /// </summary>
    private static void AppendWorksheetLeanContextSection(StringBuilder builder, ContextBundle contextBundle)
    {
        var items = contextBundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .Where(item => !IsGeneratedMaterialContextItem(item))
            .ToList();
        if (items.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Brief source/context notes:");
        foreach (var item in items)
        {
            // FirstNonEmpty supplies the label shown in brackets, with "Context" as the last
            // fallback.
            var area = FirstNonEmpty(item.Area, item.RubricKey, "Context");
            builder.AppendLine($"- {item.DisplayName} ({area}, {item.InclusionDecision})");
            // Metadata-only items get a warning instead of an excerpt. Other items show at most
            // 600 characters of preview, and only when the preview is not blank.
            if (item.InclusionDecision == ContextInclusionDecision.MetadataOnly)
            {
                builder.AppendLine("  Metadata only; do not infer contents.");
            }
            else if (!string.IsNullOrWhiteSpace(item.Preview))
            {
                AppendContextPreview(builder, "Excerpt", Truncate(item.Preview, 600));
            }
        }
    }

    /// <summary>
    /// Writes a labelled preview between triple-quote fence lines. A blank preview produces a
    /// single "Not available" line instead.
    /// </summary>
    private static void AppendContextPreview(StringBuilder builder, string label, string preview)
    {
        if (string.IsNullOrWhiteSpace(preview))
        {
            builder.AppendLine($"  {label}: Not available.");
            return;
        }

        builder.AppendLine($"  {label}:");
        builder.AppendLine("  \"\"\"");
        builder.AppendLine(preview.Trim());
        builder.AppendLine("  \"\"\"");
    }

    /// <summary>
    /// True when at least one item is Included or Compressed and has a non-blank preview. The "is
    /// ... or ..." pattern binds before &amp;&amp;, so both conditions apply to each item.
    /// </summary>
    private static bool HasUsableContext(ContextBundle contextBundle)
    {
        return contextBundle.Items.Any(item =>
            item.InclusionDecision is ContextInclusionDecision.Included or ContextInclusionDecision.Compressed &&
            !string.IsNullOrWhiteSpace(item.Preview));
    }

    /// <summary>
    /// Same test as HasUsableContext, but generated-material items never count.
    /// </summary>
    private static bool HasNonGeneratedUsableContext(ContextBundle contextBundle)
    {
        return contextBundle.Items.Any(item =>
            !IsGeneratedMaterialContextItem(item) &&
            item.InclusionDecision is ContextInclusionDecision.Included or ContextInclusionDecision.Compressed &&
            !string.IsNullOrWhiteSpace(item.Preview));
    }

    /// <summary>
    /// An item counts as generated material if any one of three fields says so: its content status,
    /// its area, or a phrase in its role hint.
    /// </summary>
    private static bool IsGeneratedMaterialContextItem(ContextBundleItem item)
    {
        return string.Equals(item.ContentStatus, "GeneratedMaterial", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Area, "Material", StringComparison.OrdinalIgnoreCase)
            || item.RoleHint.Contains("Existing generated material", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMultipleChoiceRequest(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "multiple-choice",
            "multiple choice",
            "multiplechoice",
            "mcq");
    }

    private static bool IsMatchingRequest(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "matching",
            "match pairs",
            "match the pairs",
            "zuordnung",
            "zuordnen");
    }

    private static bool IsFillInTheGapRequest(AiTaskRequest request)
    {
        // An explicit FillInTheGap task kind always wins. Otherwise a request that matches text
        // comprehension or multiple choice is not treated as gap-fill, even if a gap-fill keyword
        // also appears.
        if (request.TaskKind != AiTaskKind.FillInTheGap && (IsTextComprehensionRequest(request) || IsMultipleChoiceRequest(request)))
        {
            return false;
        }

        return request.TaskKind == AiTaskKind.FillInTheGap
            || ContainsAnyMaterialSignal(
                request,
                "fill-in-the-gap",
                "fill in the gap",
                "fillinthegap",
                "gap-fill",
                "gap fill",
                "lueckentext",
                "luckentext");
    }

    /// <summary>
    /// A broader test than IsTextComprehensionRequest: it also matches "comprehension" alone and
    /// reading-comprehension keywords.
    /// </summary>
    private static bool IsComprehensionRequest(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "comprehension",
            "text comprehension",
            "source text comprehension",
            "reading comprehension",
            "listening comprehension",
            "hoerverstehen",
            "leseverstehen");
    }

    private static bool IsWordBankRequested(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "word bank",
            "wordbank",
            "Wortbank",
            "Wortspeicher",
            "liste de mots");
    }

    /// <summary>
    /// Only MustHave, instructions and items text are searched. Both the hyphenated and spaced
    /// spellings are accepted.
    /// </summary>
    private static bool TeacherMustHaveEstCeQue(AiTaskRequest request)
    {
        var signal = string.Join(" ", request.MustHave, request.UserInstructions, request.ItemsText);
        return signal.Contains("est-ce que", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("est ce que", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches MustNotHave together with the instructions and items text. Both the straight and
    /// typographic apostrophe spellings are accepted.
    /// </summary>
    private static bool TeacherMustNotHaveInversion(AiTaskRequest request)
    {
        var signal = string.Join(" ", request.MustNotHave, request.UserInstructions, request.ItemsText);
        return signal.Contains("inversionsfrage", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("no inversion", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("avoid inversion", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("keine inversion", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("pas d'inversion", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("pas d’inversion", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("sans inversion", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTextComprehensionRequest(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "text-comprehension",
            "text comprehension",
            "source text comprehension",
            "TextComprehension",
            "listening-comprehension",
            "listening comprehension",
            "ListeningComprehension",
            "hoerverstehen",
            "hörverstehen");
    }

    /// <summary>
    /// Also true when the TextComprehensionComprehensionMode parameter is "Listening", even if no
    /// keyword appears.
    /// </summary>
    private static bool IsListeningComprehensionRequest(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "listening-comprehension",
            "listening comprehension",
            "ListeningComprehension",
            "hoerverstehen",
            "hörverstehen")
            || string.Equals(GetParameter(request, "TextComprehensionComprehensionMode"), "Listening", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsQuestionsToTextRequest(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(
            request,
            "questions-to-text",
            "questions to text",
            "questions-to-text");
    }

    private static bool IsTrueFalseTextComprehensionTask(AiTaskRequest request)
    {
        // A missing parameter becomes an empty string, so it yields false.
        return IsTrueFalseTaskType(GetParameter(request, "TextComprehensionTaskType") ?? string.Empty);
    }

    private static bool IsTrueFalseTaskType(string taskType)
    {
        return taskType.Contains("true/false", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("true false", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("vrai", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("richtig", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("wahr", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsQuestionsToTextTaskType(string taskType)
    {
        return taskType.Contains("questions to text", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("questions to the text", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("questions to transcript", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("questions to listening text", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("fragen zum text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is by substring, so any task type containing "table" or "notes" qualifies,
    /// including the German and French variants listed.
    /// </summary>
    private static bool IsNoteTakingTableTaskType(string taskType)
    {
        return taskType.Contains("note-taking", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("note taking", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("notes", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("information completion", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("complete information", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("table completion", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("complete the table", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("notiztabelle", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("tabelle", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("prise de notes", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("compléter le tableau", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("table", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The request's full-sentence flag is only a gate. Written answers are still required only
    /// when the task type expects them.
    /// </summary>
    private static bool ShouldRequireFullSentenceWrittenAnswers(AiTaskRequest request, string taskType)
    {
        if (!request.RequireFullSentenceAnswers)
        {
            return false;
        }

        return ExpectsWrittenAnswerTask(request, taskType);
    }

    /// <summary>
    /// Decides whether a task expects written answers. For objective formats (multiple choice,
    /// true/false, matching, sequencing, speaker tasks), it returns true only when some form of
    /// justification is requested. Other tasks need a question, comprehension or answer keyword.
    /// Example: "true/false" alone gives false, "true/false, justify" gives true, "questions to
    /// text" gives true.
    /// </summary>
    private static bool ExpectsWrittenAnswerTask(AiTaskRequest request, string taskType)
    {
        var signal = string.Join(
            " ",
            taskType,
            request.UserInstructions,
            request.ItemsText,
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"));
        var objectiveTypeHandlesAnswerSpace =
            signal.Contains("multiple choice", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("true/false", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("vrai", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("faux", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("richtig", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("speaker", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("who says what", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("matching", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("sequencing", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("sequence", StringComparison.OrdinalIgnoreCase);
        if (objectiveTypeHandlesAnswerSpace)
        {
            return signal.Contains("justify", StringComparison.OrdinalIgnoreCase) ||
                   signal.Contains("justification", StringComparison.OrdinalIgnoreCase) ||
                   signal.Contains("begr", StringComparison.OrdinalIgnoreCase) ||
                   signal.Contains("explique", StringComparison.OrdinalIgnoreCase);
        }

        return signal.Contains("question", StringComparison.OrdinalIgnoreCase) ||
               signal.Contains("questions", StringComparison.OrdinalIgnoreCase) ||
               signal.Contains("comprehension", StringComparison.OrdinalIgnoreCase) ||
               signal.Contains("short answer", StringComparison.OrdinalIgnoreCase) ||
               signal.Contains("antwort", StringComparison.OrdinalIgnoreCase) ||
               signal.Contains("repond", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the output format, instructions, items text and four wizard/material parameters,
    /// skipping blank ones, with single spaces. It then tests each needle as a case-insensitive
    /// substring. Because fields are joined by spaces, a multi-word needle can also match across
    /// two adjacent fields.
    /// </summary>
    private static bool ContainsAnyMaterialSignal(AiTaskRequest request, params string[] needles)
    {
        var combined = string.Join(
            " ",
            new[]
            {
                request.OutputFormat,
                request.UserInstructions,
                request.ItemsText,
                GetParameter(request, "WizardId"),
                GetParameter(request, "WizardTitle"),
                GetParameter(request, "MaterialType"),
                GetParameter(request, "GeneratedMaterialType")
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return needles.Any(needle => combined.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Flags grammar tasks that should stay narrow. The task must be a grammar task and either be
    /// at an early level or carry a scope-limiting word. Matching is by substring over many request
    /// fields, so short words such as "nur" or "gap" also match inside longer words.
    /// </summary>
    private static bool IsEarlyNarrowGrammarTask(AiTaskRequest request)
    {
        var signal = string.Join(
            " ",
            new[]
            {
                request.Subject,
                request.ClassroomName,
                request.GradeLevel,
                request.PerformanceLevel,
                request.TargetGroup,
                request.DifficultyLevel,
                request.LearningObjective,
                request.UserInstructions,
                request.ItemsText,
                request.MustHave,
                request.MustNotHave,
                GetParameter(request, "LearningYear"),
                GetParameter(request, "WizardTitle"),
                GetParameter(request, "MaterialType")
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        var earlyLevel =
            signal.Contains("A1", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("beginner", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("early", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("Anfänger", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("Anfaenger", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("1. Lernjahr", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("first year", StringComparison.OrdinalIgnoreCase);
        var grammarTask =
            signal.Contains("grammar", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("Grammatik", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("verb", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("conjugat", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("tense", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("fill-in", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("gap", StringComparison.OrdinalIgnoreCase);
        var conservativeScope =
            signal.Contains("only", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("regular", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("target", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("nur", StringComparison.OrdinalIgnoreCase) ||
            signal.Contains("ausschließlich", StringComparison.OrdinalIgnoreCase);

        return (earlyLevel && grammarTask) || (grammarTask && conservativeScope);
    }

    /// <summary>
    /// Adds guidance lines only for the kinds of items present. Items with a usable preview add the
    /// "use the excerpts" rules, and metadata-only items add the "don't claim to have read them"
    /// rule. With neither, nothing is written.
    /// </summary>
    private static void AppendContextUseGuidance(StringBuilder builder, IReadOnlyList<ContextBundleItem> includedItems)
    {
        var hasUsablePreview = includedItems.Any(item =>
            item.InclusionDecision is ContextInclusionDecision.Included or ContextInclusionDecision.Compressed &&
            !string.IsNullOrWhiteSpace(item.Preview));
        var hasMetadataOnly = includedItems.Any(item => item.InclusionDecision == ContextInclusionDecision.MetadataOnly);

        if (hasUsablePreview)
        {
            builder.AppendLine("- When context excerpts are available and relevant, base the task content on them.");
            builder.AppendLine("- Do not ignore extracted context unless it is irrelevant.");
            builder.AppendLine("- Preserve key names, concepts, vocabulary, and situations accurately when using context.");
        }

        if (hasMetadataOnly)
        {
            builder.AppendLine("- Metadata-only items may guide topic or role only; do not claim their contents were read.");
        }
    }

    /// <summary>
    /// Writes "label: value" with the value trimmed. Null or blank values write nothing.
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }
}
