/*
 * Checks a structured fill-in-the-gap output, made of a student page and an optional solution,
 * against task-shape rules and teacher constraints, and returns a validation result. Validate
 * trims both texts and splits them into numbered items with ParseNumberedItems. It counts visible
 * blanks and passes the parsed data to diagnostic helpers, which append reason codes to a shared
 * blocking list and a shared warning list through Add. Any blocking reason makes the result
 * invalid, while warnings alone only raise the severity. The collected reasons then feed
 * BuildSuggestedRepairInstruction, which turns them into a plain-text repair prompt.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai.Validation;

public static class FillInTheGapOutputValidator
{
    /// <summary>
    /// A blank is a run of three or more underscores whose first underscore has no backslash before
    /// it; the quantifier is greedy, so "______" counts as one blank, not two.
    /// </summary>
    private static readonly Regex BlankRegex = new(@"(?<!\\)_{3,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches Markdown-escaped blanks, either "\_" repeated three or more times or a backslash
    /// followed by three or more underscores, so CountVisibleBlanks can rewrite them as plain
    /// "_____" before counting.
    /// </summary>
    private static readonly Regex EscapedBlankRegex = new(@"(?:\\_){3,}|\\_{3,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NumberedBoundaryRegex = new(@"(?m)(^|\n|\r|\s)(\d{1,3})\s*[\.\)\-:]\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips a leading number such as "3.", "3)", "(3)" or "[3]"; unlike NumberedLineRegex,
    /// whitespace after the number is optional.
    /// </summary>
    private static readonly Regex NumberedPrefixRegex = new(@"^\s*(?:\d{1,3}\s*[\.\)\-:]|[\(\[]\d{1,3}[\)\]])\s*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A header line holds only a label word in one of several languages, an optional colon and an
    /// optional placeholder (two or more underscores or dots, or a bracketed text), e.g. "Name:
    /// ____" or "Klasse [ ]".
    /// </summary>
    private static readonly Regex ExplicitHeaderLineRegex = new(@"(?i)^\s*(?:name|date|class|nom|prenom|prénom|classe|datum|klasse)\s*:?\s*(?:_{2,}|\.{2,}|\[[^\]]*\])?\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same prefix shapes as NumberedPrefixRegex but requires whitespace after the number, so it
    /// tells whether a single line starts with an item number.
    /// </summary>
    private static readonly Regex NumberedLineRegex = new(@"^\s*(?:\d{1,3}\s*[\.\)\-:]|[\(\[]\d{1,3}[\)\]])\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Flags a hint in parentheses of 1 to 80 characters either right after a blank, as in "_____
    /// (go)", or at the very end of the item text.
    /// </summary>
    private static readonly Regex ParentheticalHintNearBlankRegex = new(@"_{3,}\s*\([^)]{1,80}\)|\([^)]{1,80}\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Runs every check in a fixed order; the order of Add calls sets the order of reason codes,
    /// and blocking reasons come before warnings in Reasons.
    /// </summary>
    public static FillInTheGapValidationResult Validate(
        AiStructuredMaterialOutput output,
        FillInTheGapValidationContext context)
    {
        var studentPage = output.StudentPage?.Trim() ?? string.Empty;
        var solution = output.Solution?.Trim() ?? string.Empty;
        // Negative requested counts are clamped to 0, and 0 switches off every check that compares
        // against the requested count.
        var requestedCount = Math.Max(0, context.RequestedItemCount);
        var includeSolutions = context.IncludeSolutions;
        var hintMode = ResolveHintMode(context.HintMode);
        var focusItems = ParseTeacherItems(context.ItemsText);
        var mustHaves = ParseTeacherItems(context.MustHave);
        var mustNotHaves = ParseTeacherItems(context.MustNotHave);
        var blocking = new List<string>();
        var warnings = new List<string>();

        var studentItems = ParseNumberedItems(studentPage);
        var solutionItems = ParseNumberedItems(solution);
        var studentNumberedTexts = studentItems.Select(item => item.Text).ToList();
        // Only non-empty extracted answers take part in the duplicate check; items whose answer is
        // empty still count as solution items.
        var solutionAnswers = solutionItems
            .Select(item => ExtractSolutionAnswer(item.Text))
            .Where(answer => !string.IsNullOrWhiteSpace(answer))
            .ToList();
        // Counted over the whole page, so header placeholders such as "Name: _____" also count as
        // blanks.
        var blankCount = CountVisibleBlanks(studentPage);

        AddHeaderDiagnostics(studentPage, studentItems, requestedCount, blocking, warnings);

        // The header-only shape is only tested for a non-empty page, and LooksLikeHeaderOnly
        // returns false as soon as any item or blank exists.
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            Add(blocking, "MissingStudentPage");
        }
        else if (LooksLikeHeaderOnly(studentPage, studentItems.Count, blankCount))
        {
            Add(blocking, "NonGapTaskShape");
        }

        // Not chained to the check above, so a page of header lines alone gets both
        // NonGapTaskShape and NoDetectableItems.
        if (!string.IsNullOrWhiteSpace(studentPage) && studentItems.Count == 0)
        {
            Add(blocking, "NoDetectableItems");
        }

        if (requestedCount > 0 && studentItems.Count > 0 && studentItems.Count != requestedCount)
        {
            Add(warnings, "NoDetectableItems");
        }

        // An empty page also lands here, adding MissingVisibleBlanks next to MissingStudentPage.
        if (blankCount == 0)
        {
            Add(blocking, "MissingVisibleBlanks");
        }

        // Each numbered item should hold exactly one blank: none blocks, two or more only warns.
        // Example: "I _____ and _____ home" counts 2 and adds MultipleBlanksInItem.
        foreach (var item in studentNumberedTexts)
        {
            var count = CountVisibleBlanks(item);
            if (count == 0)
            {
                Add(blocking, "MissingBlank");
            }
            else if (count > 1)
            {
                Add(warnings, "MultipleBlanksInItem");
            }

            // Under NoHints, an item like "She _____ (go) home" matches the hint pattern and
            // blocks the output.
            if (hintMode == FillInTheGapHintMode.NoHints && ParentheticalHintNearBlankRegex.IsMatch(item))
            {
                Add(blocking, "ParentheticalHintLeak");
            }
        }

        // The word-bank test runs over the whole page rather than per item and reuses the same
        // reason code.
        if (hintMode == FillInTheGapHintMode.NoHints && LooksLikeWordBankOrAnswerList(studentPage))
        {
            Add(blocking, "ParentheticalHintLeak");
        }

        // Order matters: no solution items blocks; a count differing from the student items
        // blocks; only when those agree, or no student items were found, does a count differing
        // from the requested count give a warning.
        if (includeSolutions)
        {
            if (string.IsNullOrWhiteSpace(solution) || solutionItems.Count == 0)
            {
                Add(blocking, "MissingSolution");
            }
            else if (studentItems.Count > 0 && solutionItems.Count != studentItems.Count)
            {
                Add(blocking, "SolutionNumberingMismatch");
            }
            else if (requestedCount > 0 && solutionItems.Count != requestedCount)
            {
                Add(warnings, "SolutionNumberingMismatch");
            }
        }
        else if (LooksLikeExerciseOnlyInSolution(studentPage, solution))
        {
            Add(blocking, "NonGapTaskShape");
        }

        // These run even when solutions are not requested; with no parsed solution items the
        // leakage and duplicate checks find nothing.
        AddAnswerLeakageDiagnostics(studentItems, solutionItems, blocking);
        AddDuplicateAnswerDiagnostics(solutionAnswers, focusItems, mustHaves, warnings, blocking);
        AddExplicitTeacherConstraintDiagnostics(studentPage, solution, focusItems, mustHaves, mustNotHaves, warnings, blocking);

        // Add already dedupes within each list; Distinct here also folds a code present in both
        // lists into one entry.
        var reasons = blocking.Concat(warnings).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var isValid = blocking.Count == 0;

        // Severity is Invalid with any blocking reason, Warning with warnings only, and None when
        // both lists are empty.
        return new FillInTheGapValidationResult
        {
            IsValid = isValid,
            Severity = isValid
                ? warnings.Count > 0 ? FillInTheGapValidationSeverity.Warning : FillInTheGapValidationSeverity.None
                : FillInTheGapValidationSeverity.Invalid,
            Reasons = reasons,
            BlockingReasons = blocking.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            WarningReasons = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            StudentItemCount = studentItems.Count,
            BlankCount = blankCount,
            SolutionItemCount = solutionItems.Count,
            NarrowGrammarTargetDetected = false,
            RegularVerbTargetDetected = false,
            SuggestedRepairInstruction = BuildSuggestedRepairInstruction(reasons, context, hintMode, focusItems, mustHaves, mustNotHaves),
            FillInTheGapRequestedTarget = BuildRequestedTarget(context),
            FillInTheGapValidAnswerTypes = "Answer forms should match the teacher request, Focus items, must-haves, selected source/context, and blank context.",
            FillInTheGapInvalidAnswerTypes = mustNotHaves.Count == 0 ? "No explicit invalid answer types provided." : string.Join(", ", mustNotHaves),
            FillInTheGapRequiredTargets = JoinOrNone(mustHaves.Concat(focusItems)),
            FillInTheGapForbiddenTargets = JoinOrNone(mustNotHaves),
            FillInTheGapFocusItemsUsed = JoinOrNone(focusItems.Where(item => ContainsVisible(studentPage, item) || ContainsVisible(solution, item))),
            FillInTheGapFocusItemsMissing = JoinOrNone(focusItems.Where(item => !ContainsVisible(studentPage, item) && !ContainsVisible(solution, item))),
            FillInTheGapHintMode = hintMode.ToString()
        };
    }

    /// <summary>
    /// Looks only at the first five non-empty, trimmed lines. A numbered line whose remaining text
    /// is a header, such as "1. Name: ____", gives one warning; an unnumbered header line gives
    /// another. The page itself is not changed here.
    /// </summary>
    private static void AddHeaderDiagnostics(
        string studentPage,
        IReadOnlyList<NumberedItem> studentItems,
        int requestedCount,
        List<string> blocking,
        List<string> warnings)
    {
        foreach (var line in SplitLines(studentPage).Take(5))
        {
            if (NumberedLineRegex.IsMatch(line) && ExplicitHeaderLineRegex.IsMatch(RemoveNumberedPrefix(line)))
            {
                Add(warnings, "HeaderCleanupSkippedNumberedLine");
            }
            else if (ExplicitHeaderLineRegex.IsMatch(line))
            {
                Add(warnings, "HeaderCleanupRemovedLines");
            }
        }

        // With a requested count set, a first parsed item numbered 2 or higher means item 1 is
        // absent, which adds two blocking reasons.
        if (studentItems.Count > 0 && requestedCount > 0 && studentItems[0].Number > 1)
        {
            Add(blocking, "MissingFirstItemAfterCleanup");
            Add(blocking, "HeaderCleanupUnsafeRollback");
        }
    }

    /// <summary>
    /// Pairs each student item with the solution answer of the same number and blocks when that
    /// answer already shows in the student item outside its blank.
    /// </summary>
    private static void AddAnswerLeakageDiagnostics(
        IReadOnlyList<NumberedItem> studentItems,
        IReadOnlyList<NumberedItem> solutionItems,
        List<string> blocking)
    {
        // GroupBy keeps only the first solution item per number, so a repeated number does not
        // make ToDictionary throw.
        var answersByNumber = solutionItems
            .GroupBy(item => item.Number)
            .ToDictionary(group => group.Key, group => ExtractSolutionAnswer(group.First().Text));

        foreach (var studentItem in studentItems)
        {
            if (!answersByNumber.TryGetValue(studentItem.Number, out var answer) || string.IsNullOrWhiteSpace(answer))
            {
                continue;
            }

            // Blanks become spaces rather than being deleted so the words on each side of a blank
            // stay separate tokens.
            var withoutBlanks = RemoveBlanksAndNumbering(studentItem.Text);
            // Both sides are normalized and the answer is escaped, then matched only as a whole
            // token that no letter or digit touches. Example: answer "goes" is found in "She _____
            // home, she goes daily", but answer "go" is not found inside "goes".
            if (Regex.IsMatch(NormalizeForComparison(withoutBlanks), $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(NormalizeForComparison(answer))}(?![\p{{L}}\p{{N}}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                Add(blocking, "AnswerLeakedInStudentPage");
                Add(blocking, "AnswerAlreadyPresentNearBlank");
                Add(blocking, "WrongBlankPlacement");
            }
        }
    }

    /// <summary>
    /// Warns when one normalized answer appears more than once, unless every duplicated answer is a
    /// focus item or must-have. Example: "went", "Went." and "saw" normalize to "went", "went",
    /// "saw"; "went" is the duplicate, and a focus item "went" suppresses the warning.
    /// </summary>
    private static void AddDuplicateAnswerDiagnostics(
        IReadOnlyList<string> solutionAnswers,
        IReadOnlyList<string> focusItems,
        IReadOnlyList<string> mustHaves,
        List<string> warnings,
        List<string> blocking)
    {
        var duplicateAnswers = solutionAnswers
            .Select(NormalizeForComparison)
            .Where(value => value.Length > 0)
            .ToList()
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToList();

        if (duplicateAnswers.Count == 0)
        {
            return;
        }

        var allowed = focusItems.Concat(mustHaves)
            .Select(NormalizeForComparison)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (duplicateAnswers.All(allowed.Contains))
        {
            return;
        }

        Add(warnings, "DuplicateAnswers");
    }

    /// <summary>
    /// Uses substring matching on normalized text over page and solution together, not whole-word
    /// matching, so a must-not-have "go" is found inside "going". Missing focus items or must-haves
    /// only warn; any present must-not-have blocks.
    /// </summary>
    private static void AddExplicitTeacherConstraintDiagnostics(
        string studentPage,
        string solution,
        IReadOnlyList<string> focusItems,
        IReadOnlyList<string> mustHaves,
        IReadOnlyList<string> mustNotHaves,
        List<string> warnings,
        List<string> blocking)
    {
        var combined = studentPage + "\n" + solution;
        var missingFocus = focusItems.Where(item => !ContainsVisible(combined, item)).ToList();
        var missingMustHaves = mustHaves.Where(item => !ContainsVisible(combined, item)).ToList();
        var containedForbidden = mustNotHaves.Where(item => ContainsVisible(combined, item)).ToList();

        if (missingFocus.Count > 0 || missingMustHaves.Count > 0)
        {
            Add(warnings, "FocusItemsMissing");
        }

        if (containedForbidden.Count > 0)
        {
            Add(blocking, "MustNotHaveViolation");
            Add(blocking, "WrongAnswerTargetType");
        }
    }

    /// <summary>
    /// Builds the prompt as a fixed header with the target contract, one bullet per reason group
    /// that occurs, and a closing bullet that is always added; Trim drops the trailing newline of
    /// the last AppendLine.
    /// </summary>
    private static string BuildSuggestedRepairInstruction(
        IReadOnlyList<string> reasons,
        FillInTheGapValidationContext context,
        FillInTheGapHintMode hintMode,
        IReadOnlyList<string> focusItems,
        IReadOnlyList<string> mustHaves,
        IReadOnlyList<string> mustNotHaves)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Repair the Fill-in-the-Gap material using only technical task-shape rules and explicit teacher constraints.");
        builder.AppendLine("Do not add subject-specific grammar rules or hidden examples.");
        builder.AppendLine();
        builder.AppendLine("Target contract:");
        builder.AppendLine($"Primary test target: {BuildRequestedTarget(context)}");
        // Falls back from learning objective to subject to a fixed sentence.
        builder.AppendLine($"Context/theme: {FirstNonEmpty(context.LearningObjective, context.Subject, "No explicit context/theme provided.")}");
        builder.AppendLine($"Focus items / items to be tested: {JoinOrNone(focusItems)}");
        builder.AppendLine($"Must-haves: {JoinOrNone(mustHaves)}");
        builder.AppendLine($"Must-not-haves: {JoinOrNone(mustNotHaves)}");
        builder.AppendLine($"Hint mode: {hintMode}");
        builder.AppendLine();

        if (ContainsReason(reasons, "MissingVisibleBlanks", "MissingBlank"))
        {
            builder.AppendLine("- Add a visible blank written as _____ to every numbered student item that needs one.");
        }

        if (ContainsReason(reasons, "AnswerLeakedInStudentPage", "AnswerAlreadyPresentNearBlank", "WrongBlankPlacement"))
        {
            builder.AppendLine("- The blank must replace the answer itself. Remove the visible answer from the same item and put _____ where that answer belongs.");
        }

        if (ContainsReason(reasons, "SolutionNumberingMismatch", "MissingSolution"))
        {
            builder.AppendLine("- Align numbered student items and numbered solution answers.");
        }

        if (ContainsReason(reasons, "ParentheticalHintLeak"))
        {
            builder.AppendLine("- Remove parenthetical hints, word banks, or answer lists from studentPage unless the selected hint mode allows them.");
        }

        if (ContainsReason(reasons, "DuplicateAnswers"))
        {
            builder.AppendLine("- Replace accidental duplicate answers unless repetition is explicitly requested by the teacher constraints.");
        }

        if (ContainsReason(reasons, "MustNotHaveViolation", "WrongAnswerTargetType"))
        {
            builder.AppendLine("- Remove explicit must-not-have violations and keep the output aligned with teacher-provided Focus/must-have/must-not-have constraints.");
        }

        builder.AppendLine("- Return the full corrected JSON in the same schema. Preserve usable content where possible.");
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Splits text into items whose number comes from the text itself. When no boundary matches, it
    /// falls back to line-by-line parsing, which catches bracketed numbers like "(1) text" that the
    /// boundary pattern misses because the digit follows a bracket, not whitespace.
    /// </summary>
    private static IReadOnlyList<NumberedItem> ParseNumberedItems(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<NumberedItem>();
        }

        // A leading newline lets an item at the very start of the text match the required lead-in;
        // all indices below refer to this prefixed string.
        var matches = NumberedBoundaryRegex.Matches("\n" + text);
        if (matches.Count == 0)
        {
            // In the fallback an item's number is its position among non-empty lines, not the
            // printed digit: in "Title\n(1) a" the item gets number 2.
            return SplitLines(text)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select((line, index) => NumberedLineRegex.IsMatch(line) ? new NumberedItem(index + 1, RemoveNumberedPrefix(line)) : null)
                .Where(item => item is not null)
                .Cast<NumberedItem>()
                .ToList();
        }

        var items = new List<NumberedItem>();
        for (var index = 0; index < matches.Count; index++)
        {
            var match = matches[index];
            // Falls back to the 1-based match position if the captured digits do not parse.
            var number = int.TryParse(match.Groups[2].Value, out var parsed) ? parsed : index + 1;
            var contentStart = match.Index + match.Length;
            // The last item runs to the end of the prefixed string, whose length is text.Length +
            // 1.
            var nextStart = index + 1 < matches.Count ? matches[index + 1].Index : text.Length + 1;
            var source = "\n" + text;
            // The slice ends at the next boundary, whose leading whitespace Trim removes; empty
            // items are dropped, so in "1.\n2. b" only item 2 is kept.
            var itemText = source[contentStart..Math.Max(contentStart, nextStart)].Trim();
            if (!string.IsNullOrWhiteSpace(itemText))
            {
                items.Add(new NumberedItem(number, itemText));
            }
        }

        return items;
    }

    /// <summary>
    /// Strips the number and surrounding dashes or colons, then for each marker in turn keeps only
    /// what follows its last occurrence, if anything follows. Example: "She _____ home =&gt; goes."
    /// becomes "goes." after "=&gt;", and the final trim yields "goes"; "a =&gt; b: c" ends as "c".
    /// </summary>
    private static string ExtractSolutionAnswer(string solutionText)
    {
        var withoutNumber = RemoveNumberedPrefix(solutionText).Trim().Trim('-', '–', '—', ':', ' ', '\t');
        foreach (var marker in new[] { "=>", "->", "=", ":" })
        {
            var markerIndex = withoutNumber.LastIndexOf(marker, StringComparison.Ordinal);
            if (markerIndex >= 0 && markerIndex + marker.Length < withoutNumber.Length)
            {
                withoutNumber = withoutNumber[(markerIndex + marker.Length)..].Trim();
            }
        }

        return withoutNumber.Trim('"', '\'', '.', ';');
    }

    /// <summary>
    /// Only for a page with no items and no blanks: true when the normalized text contains name,
    /// date, class or instruction anywhere as a substring.
    /// </summary>
    private static bool LooksLikeHeaderOnly(string studentPage, int itemCount, int blankCount)
    {
        if (itemCount > 0 || blankCount > 0)
        {
            return false;
        }

        var normalized = NormalizeForComparison(studentPage);
        return normalized.Contains("name", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("date", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("class", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("instruction", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring test on normalized text for word-bank or answer-list labels in English and German
    /// spellings.
    /// </summary>
    private static bool LooksLikeWordBankOrAnswerList(string text)
    {
        var normalized = NormalizeForComparison(text);
        return normalized.Contains("word bank", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("wordbank", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("wortbank", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("woerterbank", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("answer list", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("loesungen", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("lösungen", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeExerciseOnlyInSolution(string studentPage, string solution)
    {
        return CountVisibleBlanks(studentPage) == 0 && CountVisibleBlanks(solution) > 0;
    }

    /// <summary>
    /// Escaped blanks are rewritten as plain ones first, so "I \_\_\_ go" counts as 1.
    /// </summary>
    private static int CountVisibleBlanks(string text)
    {
        return BlankRegex.Matches(EscapedBlankRegex.Replace(text ?? string.Empty, "_____")).Count;
    }

    /// <summary>
    /// Splits on newlines, semicolons and commas, strips bullet and punctuation marks, keeps
    /// entries of 2 to 100 characters and drops case-insensitive duplicates. Example: "- went;
    /// saw,\n* a" gives "went" and "saw"; "a" is too short.
    /// </summary>
    private static IReadOnlyList<string> ParseTeacherItems(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return Regex.Split(value.Trim(), @"[\r\n;,]+", RegexOptions.CultureInvariant)
            .Select(item => item.Trim().Trim('-', '*', ' ', '\t', '.', ':'))
            .Where(item => item.Length is >= 2 and <= 100)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Parses the mode name case-insensitively; null, empty or unknown text falls back to NoHints,
    /// which turns on both hint-leak checks in Validate.
    /// </summary>
    private static FillInTheGapHintMode ResolveHintMode(string raw)
    {
        return Enum.TryParse(raw?.Trim(), ignoreCase: true, out FillInTheGapHintMode mode)
            ? mode
            : FillInTheGapHintMode.NoHints;
    }

    /// <summary>
    /// Takes the first non-empty of user instructions, items text, learning objective and subject,
    /// else a fixed label.
    /// </summary>
    private static string BuildRequestedTarget(FillInTheGapValidationContext context)
    {
        return FirstNonEmpty(context.UserInstructions, context.ItemsText, context.LearningObjective, context.Subject, "Fill-in-the-Gap task");
    }

    private static bool ContainsReason(IReadOnlyList<string> reasons, params string[] values)
    {
        return values.Any(value => reasons.Contains(value, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive dedup that keeps first-insertion order.
    /// </summary>
    private static void Add(List<string> list, string reason)
    {
        if (!list.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(reason);
        }
    }

    private static string RemoveNumberedPrefix(string value)
    {
        return NumberedPrefixRegex.Replace(value ?? string.Empty, string.Empty).Trim();
    }

    private static string RemoveBlanksAndNumbering(string value)
    {
        return RemoveNumberedPrefix(BlankRegex.Replace(value ?? string.Empty, " "));
    }

    /// <summary>
    /// Splitting on \r and \n separately with RemoveEmptyEntries means "\r\n" produces no empty
    /// entry between lines.
    /// </summary>
    private static IReadOnlyList<string> SplitLines(string text)
    {
        return (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// False when either side is blank, so an empty page or empty item never counts as contained.
    /// </summary>
    private static bool ContainsVisible(string haystack, string needle)
    {
        if (string.IsNullOrWhiteSpace(haystack) || string.IsNullOrWhiteSpace(needle))
        {
            return false;
        }

        return NormalizeForComparison(haystack).Contains(NormalizeForComparison(needle), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the literal "none" when nothing non-blank remains, which the result and the repair
    /// prompt show as is.
    /// </summary>
    private static string JoinOrNone(IEnumerable<string> items)
    {
        var values = items
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return values.Count == 0 ? "none" : string.Join(", ", values);
    }

    /// <summary>
    /// Yields an empty string when all values are blank; callers here pass a literal last, so a
    /// fallback always exists.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Lowercases, turns non-breaking spaces into spaces and curly apostrophes into straight ones,
    /// and deletes backticks, double quotes, periods, commas, semicolons and colons. Example:
    /// "Don’t." becomes "don't". Hyphens and inner whitespace are kept.
    /// </summary>
    private static string NormalizeForComparison(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim()
            .ToLowerInvariant()
            .Replace("\u00A0", " ", StringComparison.Ordinal)
            .Replace("`", string.Empty, StringComparison.Ordinal)
            .Replace("’", "'", StringComparison.Ordinal)
            .Replace("\"", string.Empty, StringComparison.Ordinal)
            .Replace(".", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace(";", string.Empty, StringComparison.Ordinal)
            .Replace(":", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Number is the printed number or, in the line fallback, the line position; Text has the
    /// number prefix removed.
    /// </summary>
    private sealed record NumberedItem(int Number, string Text);
}
