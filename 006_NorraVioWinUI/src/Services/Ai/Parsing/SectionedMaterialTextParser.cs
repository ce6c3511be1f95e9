/*
 * Splits sectioned model output into canonical sections and turns them into an
 * AiStructuredMaterialOutput plus diagnostics. Parse normalizes line endings and then walks the
 * lines. A line that is wholly a recognized English or German heading starts a new section, body
 * lines collect in currentLines, and the local Flush appends each finished block under its
 * canonical name, merging repeated headings. Text before the first heading is dropped but flagged.
 * The sections then fill the output fields, warnings pass through IsRealWarning, and the student
 * page is scanned for numbered questions and lettered options.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Parsing;

public static class SectionedMaterialTextParser
{
    /// <summary>
    /// The whole line must be one heading, optionally prefixed by markdown hashes and ending in a
    /// colon; "Student Page: Exercise 1" is therefore not a heading and stays body text.
    /// </summary>
    private static readonly Regex HeadingRegex = new(
        @"^(?:#{1,6}\s*)?(Title|Titel|Student Page|Schülerseite|Schuelerseite|Teacher Notes|Lehrerhinweise|Solutions?|Lösung(?:en)?|Loesung(?:en)?|Musterlösung(?:en)?(?: für die Lehrkraft)?(?:\s*\(Zur internen Kontrolle\))?|Lösungen für die Lehrkraft|Teacher Answer Key|Answer Key|Didactic Remarks|Didaktische Hinweise|Focus(?: Words)?|Fokuswörter|Warnings?|Warnungen?)\s*:?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Counts lines starting with a number such as "1." or "2)", or a bracketed "(3)" or "[4]",
    /// followed by whitespace and content.
    /// </summary>
    private static readonly Regex NumberedQuestionRegex = new(
        @"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Counts lettered option lines A to F, optionally bulleted, such as "- b) Paris", "C: x" or
    /// "(d) y"; letters beyond F are not counted.
    /// </summary>
    private static readonly Regex OptionLineRegex = new(
        @"(?m)^\s*(?:[-*]\s*)?(?:[A-Fa-f][\.\):]|\([A-Fa-f]\))\s+\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a warning that ends on a dangling verb such as "The text focuses", which
    /// IsRealWarning treats as cut off.
    /// </summary>
    private static readonly Regex IncompleteWarningRegex = new(
        @"(?i)\b(?:focuses|focus|contains|includes|tests|is about|will)\s*$",
        RegexOptions.Compiled);

    public static SectionedMaterialTextParseResult Parse(string? rawText, string? title = null)
    {
        try
        {
            // CRLF is replaced before lone CR, so each line break becomes exactly one "\n" and the
            // split below sees no phantom empty lines.
            var text = (rawText ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            if (string.IsNullOrWhiteSpace(text))
            {
                return SectionedMaterialTextParseResult.Failed("EmptyOutput");
            }

            // Keyed by canonical heading; each list holds one text block per occurrence of that
            // heading.
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string? currentHeading = null;
            var currentLines = new List<string>();
            var preambleIgnored = false;

            foreach (var rawLine in text.Split('\n'))
            {
                var trimmed = rawLine.Trim();
                // Markdown hashes and surrounding bold or italic markers are stripped before
                // matching, so "**Student Page:**" becomes "Student Page:", which matches.
                var normalized = Regex.Replace(trimmed, @"^#{1,6}\s*", string.Empty).Trim().Trim('*', '_').Trim();
                var match = HeadingRegex.Match(normalized);
                if (match.Success)
                {
                    Flush();
                    currentHeading = CanonicalizeHeading(match.Groups[1].Value);
                    currentLines.Clear();
                    continue;
                }

                // Lines before the first heading are discarded; only a non-blank one sets
                // PreambleIgnored.
                if (currentHeading is null)
                {
                    if (!string.IsNullOrWhiteSpace(rawLine))
                    {
                        preambleIgnored = true;
                    }

                    continue;
                }

                // The raw, untrimmed line is kept so indentation inside a section survives; Flush
                // trims only the joined block.
                currentLines.Add(rawLine);
            }

            // Closes the last section, which no following heading would otherwise close.
            Flush();

            // Reached only when no line was a heading; a heading with an empty body still counts,
            // because Flush creates its key before checking the block.
            if (sections.Count == 0)
            {
                return SectionedMaterialTextParseResult.Failed("NoRecognizedSections");
            }

            var parsedTitle = NormalizeParsedTitle(SectionText(sections, "Title"));
            var studentPage = SectionText(sections, "Student Page");
            var solutions = SectionText(sections, "Solutions");
            var didacticRemarks = SectionText(sections, "Didactic Remarks");
            var focus = SectionText(sections, "Focus");
            var warnings = SectionText(sections, "Warnings");
            // Each non-blank Focus line becomes one vocabulary entry with leading bullets removed.
            var vocabulary = SplitLines(focus);
            var normalizedWarnings = SplitWarnings(warnings);

            var output = new AiStructuredMaterialOutput
            {
                Title = ResolveTitle(title, parsedTitle),
                StudentPage = studentPage,
                Solution = solutions,
                DidacticRemarks = didacticRemarks,
                TeacherNotes = SectionText(sections, "Teacher Notes"),
                Vocabulary = vocabulary,
                Warnings = normalizedWarnings
            };

            // Known sections come in their fixed order, and any other key follows them in
            // alphabetical order.
            var detectedSections = sections.Keys.OrderBy(SectionOrder).ThenBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
            // Options are counted over the whole student page, while questions are counted only
            // within the text StudentTaskTextScope.Extract returns.
            var optionCount = OptionLineRegex.Matches(studentPage).Count;
            return new SectionedMaterialTextParseResult
            {
                Success = true,
                Output = output,
                DetectedSections = detectedSections,
                StudentPageLength = studentPage.Length,
                QuestionCountDetected = NumberedQuestionRegex.Matches(StudentTaskTextScope.Extract(studentPage)).Count,
                OptionCountDetected = optionCount,
                PreambleIgnored = preambleIgnored
            };

            void Flush()
            {
                if (string.IsNullOrWhiteSpace(currentHeading))
                {
                    return;
                }

                // The key is created even for a blank block, so an empty heading still shows in
                // DetectedSections.
                if (!sections.TryGetValue(currentHeading, out var lines))
                {
                    lines = [];
                    sections[currentHeading] = lines;
                }

                var blockText = string.Join('\n', currentLines).Trim();
                if (!string.IsNullOrWhiteSpace(blockText))
                {
                    // An empty entry between blocks of a repeated heading becomes a blank line
                    // when SectionText joins them.
                    if (lines.Count > 0)
                    {
                        lines.Add(string.Empty);
                    }

                    lines.Add(blockText);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Any other parse error becomes a failed result naming the exception type, for example
            // "ParserException:ArgumentException", instead of propagating.
            return SectionedMaterialTextParseResult.Failed("ParserException:" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Keeps a warning only if it passes every filter in turn: at least 12 characters after
    /// trimming edge punctuation and collapsing whitespace, not a placeholder like "none", not
    /// ending on a dangling verb, not describing a multiple-choice test or task, and containing one
    /// of the markers below. "The worksheet is a multiple-choice test with missing answers" is
    /// dropped despite "missing", because the multiple-choice check runs first; "Source was
    /// truncated after page 2." is kept.
    /// </summary>
    public static bool IsRealWarning(string? warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return false;
        }

        var normalized = Regex.Replace(warning.Trim().Trim('.', ';', ':'), @"\s+", " ");
        if (normalized.Length < 12)
        {
            return false;
        }

        var lower = normalized.ToLowerInvariant();
        if (lower is "none" or "no warnings" or "no warning" or "n/a" or "na" or "keine warnungen" or "keine warnung")
        {
            return false;
        }

        if (IncompleteWarningRegex.IsMatch(normalized))
        {
            return false;
        }

        if (lower.Contains("multiple-choice test", StringComparison.Ordinal)
            || lower.Contains("multiple choice test", StringComparison.Ordinal)
            || lower.Contains("multiple-choice task", StringComparison.Ordinal)
            || lower.Contains("multiple choice task", StringComparison.Ordinal))
        {
            return false;
        }

        return new[]
        {
            "truncated",
            "missing",
            "metadata-only",
            "metadata only",
            "insufficient",
            "not enough",
            "fewer",
            "less than requested",
            "could not",
            "cannot",
            "uncertain",
            "uncertainty",
            "ambiguous",
            "ambiguity",
            "conflict",
            "contradict",
            "source does not",
            "source doesn't",
            "source was",
            "limited source",
            "no source",
            "teacher request",
            "language uncertainty"
        }.Any(marker => lower.Contains(marker, StringComparison.Ordinal));
    }

    private static string CanonicalizeHeading(string heading)
    {
        // Folds English and German variants onto seven canonical names; any other matched text is
        // kept trimmed as its own key, which then appears in DetectedSections but in none of the
        // output fields.
        return heading.Trim().ToLowerInvariant() switch
        {
            "student page" or "schülerseite" or "schuelerseite" => "Student Page",
            "title" or "titel" => "Title",
            "musterlösung" or "solution" or "lösungen" or "solutions" or "loesungen" or "lösung" or "loesung" or "musterlösungen" or "musterlösungen für die lehrkraft" or "musterlösung für die lehrkraft" or "musterlösungen für die lehrkraft (zur internen kontrolle)" or "musterlösung für die lehrkraft (zur internen kontrolle)" or "musterlösungen (zur internen kontrolle)" or "musterlösung (zur internen kontrolle)" or "lösungen für die lehrkraft" or "teacher answer key" or "answer key" => "Solutions",
            "didactic remarks" or "didaktische hinweise" => "Didactic Remarks",
            "teacher notes" or "lehrerhinweise" => "Teacher Notes",
            "focus" or "focus words" or "fokuswörter" => "Focus",
            "warnings" or "warnungen" or "warning" or "warnung" => "Warnings",
            _ => heading.Trim()
        };
    }

    private static string SectionText(IReadOnlyDictionary<string, List<string>> sections, string heading)
    {
        // Blocks are joined with Environment.NewLine, so section text can contain CRLF, which
        // SplitLines undoes.
        return sections.TryGetValue(heading, out var lines)
            ? string.Join(Environment.NewLine, lines).Trim()
            : string.Empty;
    }

    /// <summary>
    /// Splits on newlines, trims each line and strips leading "-" or "*", so "- Haus" becomes
    /// "Haus"; numbered prefixes are kept.
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? []
            : text
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.TrimStart('-', '*').Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
    }

    private static List<string> SplitWarnings(string text)
    {
        return SplitLines(text).Where(IsRealWarning).ToList();
    }

    /// <summary>
    /// A non-blank manual title wins and gets the same normalization as a parsed one; otherwise the
    /// already normalized parsed title is used.
    /// </summary>
    private static string ResolveTitle(string? manualTitle, string? parsedTitle)
    {
        if (!string.IsNullOrWhiteSpace(manualTitle))
        {
            return NormalizeParsedTitle(manualTitle);
        }

        if (!string.IsNullOrWhiteSpace(parsedTitle))
        {
            return parsedTitle;
        }

        return string.Empty;
    }

    /// <summary>
    /// Collapses whitespace runs and caps the title at 90 characters, then trims any trailing
    /// spaces, dots, dashes or colons left by the cut; a 95-character title whose 90th character is
    /// a space ends up 89 characters long.
    /// </summary>
    private static string NormalizeParsedTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = Regex.Replace(value.Trim(), @"\s+", " ");
        if (normalized.Length > 90)
        {
            normalized = normalized[..90].TrimEnd(' ', '.', '-', ':');
        }

        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
    }

    /// <summary>
    /// Unknown keys get 99, so they sort after all canonical sections.
    /// </summary>
    private static int SectionOrder(string heading)
    {
        return heading switch
        {
            "Title" => 0,
            "Student Page" => 1,
            "Solutions" => 2,
            "Didactic Remarks" => 3,
            "Teacher Notes" => 4,
            "Focus" => 5,
            "Warnings" => 6,
            _ => 99
        };
    }
}

/// <summary>
/// Failed results carry only a reason; Output stays null and the counts stay zero.
/// </summary>
public sealed class SectionedMaterialTextParseResult
{
    public bool Success { get; init; }

    public string FailureReason { get; init; } = string.Empty;

    public IReadOnlyList<string> DetectedSections { get; init; } = [];

    public AiStructuredMaterialOutput? Output { get; init; }

    public int StudentPageLength { get; init; }

    public int QuestionCountDetected { get; init; }

    public int OptionCountDetected { get; init; }

    public bool PreambleIgnored { get; init; }

    public static SectionedMaterialTextParseResult Failed(string reason)
    {
        return new SectionedMaterialTextParseResult
        {
            Success = false,
            FailureReason = reason
        };
    }
}
