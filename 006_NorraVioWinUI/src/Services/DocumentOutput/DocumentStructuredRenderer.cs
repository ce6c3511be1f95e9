/*
 * Turns section text into display-ready plain text and chooses a rendering profile for each
 * section. DetectProfile checks the section kind first, then runs keyword tests in a fixed order
 * over one lowercased string built from the package kind and section fields, and the first test
 * that matches wins. CleanForDisplay splits text into lines, strips markdown, drops placeholder
 * lines, unifies arrows and collapses blank runs. Unless markdown is preserved, it then applies
 * the rewrite for the profile name DetectProfile returned. ParseInlineRuns splits text that still
 * carries emphasis markers into styled runs, and FormatTitle maps section kinds to display titles.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.Models.DocumentOutput;

namespace NorraVio.WinUI.Services.DocumentOutput;

public static class DocumentStructuredRenderer
{
    /// <summary>
    /// Matches three or more line breaks in a row, with any whitespace between them, and is
    /// replaced by two newlines, so at most one blank line survives; "a\n\n\n\nb" becomes "a", a
    /// blank line, then "b".
    /// </summary>
    private static readonly Regex ExcessBlankLinesRegex = new("(?:\\r?\\n\\s*){3,}", RegexOptions.Compiled);
    /// <summary>
    /// Removes up to three leading spaces, one to six hashes and the whitespace after them, so "
    /// ## Aims" becomes "Aims".
    /// </summary>
    private static readonly Regex MarkdownHeadingRegex = new(@"^\s{0,3}#{1,6}\s*", RegexOptions.Compiled);
    private static readonly Regex BoldMarkerRegex = new(@"\*\*(.*?)\*\*", RegexOptions.Compiled);
    /// <summary>
    /// A single-asterisk pair that is not part of a double pair, with no whitespace just inside
    /// either asterisk, so "2 * 3 * 4" is left alone.
    /// </summary>
    private static readonly Regex ItalicMarkerRegex = new(@"(?<!\*)\*(?!\s)(.*?)(?<!\s)\*(?!\*)", RegexOptions.Compiled);
    /// <summary>
    /// Used only by ParseInlineRuns; the bold alternative is tried first, and neither allows an
    /// asterisk inside the marked text.
    /// </summary>
    private static readonly Regex InlineMarkerRegex = new(@"\*\*[^*]+\*\*|(?<!\*)\*[^*]+\*(?!\*)", RegexOptions.Compiled);
    /// <summary>
    /// Alternatives are tried left to right at each position, so "--&gt;" is consumed whole before
    /// "-&gt;" can match and leave a stray dash; the surrounding whitespace is swallowed and
    /// replaced by " → ".
    /// </summary>
    private static readonly Regex ArrowRegex = new(@"\s*(?:-->|->|=>|= >|\\rightarrow|\$\\rightarrow\$|\$right arrow\$|right arrow)\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only whole lines such as "No teacher notes provided." or "Focus not requested"; a
    /// colon after the label, as in "Focus: none", does not match.
    /// </summary>
    private static readonly Regex EmptyPlaceholderRegex = new(@"(?i)^\s*(?:no\s+(?:didactic remarks?|focus|vocabulary|teacher notes?)\s+(?:requested|provided|available)|(?:didactic remarks?|focus|vocabulary|teacher notes?)\s+(?:not requested|not provided|none))\.?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// The marker contains "--&gt;", which ArrowRegex would rewrite, so CleanForDisplay swaps it
    /// for the sentinel first and restores it last.
    /// </summary>
    private const string PageBreakMarker = "<!-- pagebreak -->";
    /// <summary>
    /// Made of private-use code points, so ordinary text is unlikely to contain it and none of the
    /// regexes in this class match it.
    /// </summary>
    private const string PageBreakSentinel = "\uE000TAI_PAGE_BREAK\uE001";

    /// <summary>
    /// Profile names that DetectProfile returns and NormalizeProfileBlocks switches on; Solution
    /// and Warnings also double as section kinds.
    /// </summary>
    public const string GenericExercise = "GenericExercise";
    public const string MultipleChoice = "MultipleChoice";
    public const string GapFill = "GapFill";
    public const string Matching = "Matching";
    public const string TrueFalse = "TrueFalse";
    public const string ShortAnswer = "ShortAnswer";
    public const string Timeline = "Timeline";
    public const string ComparisonTable = "ComparisonTable";
    public const string SourceProfile = "SourceProfile";
    public const string CauseEffectChain = "CauseEffectChain";
    public const string ThesisEvidenceExplanation = "ThesisEvidenceExplanation";
    public const string GraduatedHints = "GraduatedHints";
    public const string ThreeLevelVersion = "ThreeLevelVersion";
    public const string Explanation = "Explanation";
    public const string BoardPlan = "BoardPlan";
    public const string LessonPlan = "LessonPlan";
    public const string Warnings = "Warnings";
    public const string Solution = "Solution";

    /// <summary>
    /// Every return sets StructuredRendererUsed to true; the second value records whether the
    /// section kind, a keyword, a markdown table or the fallback decided the profile. Because
    /// checks run in order, a section mentioning both "timeline" and "compare" becomes Timeline.
    /// </summary>
    public static DocumentRenderProfileResult DetectProfile(DocumentOutputSection section, string? packageKind = null)
    {
        // string.Join treats null fields as empty, so missing values just add spaces; the space
        // before Content also lets a body that starts with "a)" satisfy the " a)" needle.
        var haystack = string.Join(" ", new[]
        {
            packageKind,
            section.Kind,
            section.Title,
            section.SourceKind,
            section.Content
        }).ToLowerInvariant();

        // Kind checks run before any keyword test, so a Solution section full of multiple-choice
        // options is still rendered as Solution.
        if (string.Equals(packageKind, LessonPlan, StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Kind, "LessonPhase", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Kind, "Homework", StringComparison.OrdinalIgnoreCase))
        {
            return new DocumentRenderProfileResult(LessonPlan, "SectionKind", true);
        }

        if (string.Equals(section.Kind, Solution, StringComparison.OrdinalIgnoreCase))
        {
            return new DocumentRenderProfileResult(Solution, "SectionKind", true);
        }

        if (string.Equals(section.Kind, Warnings, StringComparison.OrdinalIgnoreCase))
        {
            return new DocumentRenderProfileResult(Warnings, "SectionKind", true);
        }

        if (ContainsAny(haystack, "multiple choice", "mcq", "answer options", "option a", " a)", " a. "))
        {
            return new DocumentRenderProfileResult(MultipleChoice, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "fill-in-the-gap", "fill in the gap", "gap fill", "cloze", "lueckentext", "lückentext", "_____"))
        {
            return new DocumentRenderProfileResult(GapFill, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "matching", "match ", "zuordnen", "relie", "reliez"))
        {
            return new DocumentRenderProfileResult(Matching, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "true/false", "true false", "vrai/faux", "richtig/falsch"))
        {
            return new DocumentRenderProfileResult(TrueFalse, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "timeline", "zeitstrahl", "chronology", "chronologie"))
        {
            return new DocumentRenderProfileResult(Timeline, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "comparison table", "comparison", "compare", "vergleich", "criterion", "kriterium")
            || LooksLikeMarkdownTable(section.Content))
        {
            // LooksLikeMarkdownTable is evaluated again here only to label the source, so a real
            // table reports "MarkdownTable" even if a keyword also matched.
            return new DocumentRenderProfileResult(ComparisonTable, LooksLikeMarkdownTable(section.Content) ? "MarkdownTable" : "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "source profile", "source-profile", "quellenprofil", "type:", "author:", "date:", "audience:", "perspective:"))
        {
            return new DocumentRenderProfileResult(SourceProfile, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "cause-effect", "cause effect", "cause:", "effect:", "consequence:", "ursache", "wirkung"))
        {
            return new DocumentRenderProfileResult(CauseEffectChain, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "thesis", "evidence", "explanation", "these", "beleg"))
        {
            return new DocumentRenderProfileResult(ThesisEvidenceExplanation, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "graduated hints", "hint 1", "hint 2", "hint 3", "gestufte hilfen", "hilfekarte"))
        {
            return new DocumentRenderProfileResult(GraduatedHints, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "three-level", "three level", "support", "standard", "challenge", "basis", "forderung"))
        {
            return new DocumentRenderProfileResult(ThreeLevelVersion, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "board plan", "tafelbild", "board-ready"))
        {
            return new DocumentRenderProfileResult(BoardPlan, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "explanation", "notebook entry", "merktext", "reference"))
        {
            return new DocumentRenderProfileResult(Explanation, "ContentHeuristic", true);
        }

        if (ContainsAny(haystack, "question", "short answer", "open question", "questions to the text"))
        {
            return new DocumentRenderProfileResult(ShortAnswer, "ContentHeuristic", true);
        }

        return new DocumentRenderProfileResult(GenericExercise, "Fallback", true);
    }

    /// <summary>
    /// With preserveMarkdown, lines are only right-trimmed and profile rewrites are skipped, but
    /// arrow replacement and blank-line collapsing still apply. Null or whitespace input yields an
    /// empty string.
    /// </summary>
    public static string CleanForDisplay(string? value, string? profile = null, bool preserveMarkdown = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // CRLF is replaced before lone CR, so a Windows line break becomes one "\n" rather than
        // two.
        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => string.Equals(line.Trim(), PageBreakMarker, StringComparison.OrdinalIgnoreCase)
                ? PageBreakSentinel
                : preserveMarkdown ? line.TrimEnd() : NormalizeLine(line))
            .Where(line => !EmptyPlaceholderRegex.IsMatch(line))
            .ToList();

        // The text is rejoined with Environment.NewLine, which is why ExcessBlankLinesRegex allows
        // an optional "\r" before each "\n".
        var text = string.Join(Environment.NewLine, lines);
        text = ArrowRegex.Replace(text, " → ");
        text = ExcessBlankLinesRegex.Replace(text, Environment.NewLine + Environment.NewLine);
        if (!preserveMarkdown)
        {
            text = NormalizeProfileBlocks(text, profile);
        }

        // The sentinel is restored only after all regex work and the trim, so a page-break marker
        // on the first or last line survives trimming.
        return text.Trim().Replace(PageBreakSentinel, PageBreakMarker, StringComparison.Ordinal);
    }

    /// <summary>
    /// Text between matches becomes unstyled runs and each match loses its markers; "a **b** *c*"
    /// gives "a ", bold "b", " ", italic "c". Empty text gives an empty list, and markers that
    /// enclose another asterisk stay literal inside a plain run.
    /// </summary>
    public static IReadOnlyList<DocumentInlineRun> ParseInlineRuns(string text)
    {
        var output = new List<DocumentInlineRun>();
        var index = 0;
        foreach (Match match in InlineMarkerRegex.Matches(text))
        {
            if (match.Index > index)
            {
                output.Add(new DocumentInlineRun(text[index..match.Index], false, false));
            }

            var isBold = match.Value.StartsWith("**", StringComparison.Ordinal);
            output.Add(new DocumentInlineRun(
                match.Value[(isBold ? 2 : 1)..^(isBold ? 2 : 1)],
                isBold,
                !isBold));
            index = match.Index + match.Length;
        }

        if (index < text.Length)
        {
            output.Add(new DocumentInlineRun(text[index..], false, false));
        }

        return output;
    }

    /// <summary>
    /// A cleaned title that is empty or equals the kind falls through to the fixed name for that
    /// kind, so FormatTitle("Exercise", "Exercise") gives "Activity" and an unknown kind with no
    /// title gives "Section". Solution, Vocabulary, DidacticRemarks, TeacherNotes and Warnings
    /// always get fixed names, whatever the title says.
    /// </summary>
    public static string FormatTitle(string? title, string kind)
    {
        var clean = CleanForDisplay(title);
        if (!string.IsNullOrWhiteSpace(clean)
            && !string.Equals(clean, kind, StringComparison.OrdinalIgnoreCase))
        {
            return kind switch
            {
                "StudentContent" => NormalizeMaterialTitle(clean),
                "Exercise" => NormalizeMaterialTitle(clean),
                Solution => "Solutions",
                "Vocabulary" => "Focus",
                "DidacticRemarks" => "Didactic Remarks",
                "TeacherNotes" => "Teacher Notes",
                Warnings => Warnings,
                _ => clean
            };
        }

        return kind switch
        {
            "StudentContent" => "Activity",
            "Exercise" => "Activity",
            Solution => "Solutions",
            "TeacherNotes" => "Teacher Notes",
            "DidacticRemarks" => "Didactic Remarks",
            "LessonPhase" => "Lesson Phase",
            "Metadata" => "Metadata",
            "Vocabulary" => "Focus",
            Warnings => Warnings,
            "Homework" => "Homework",
            "Resources" => "Resources",
            "Feedback" => "Feedback",
            "FeedbackMetadata" => "Feedback Metadata",
            "TeacherReviewedNotice" => "Teacher-reviewed Feedback",
            "Instructions" => "Instructions",
            "Title" => "Title",
            _ => "Section"
        };
    }

    /// <summary>
    /// True also when every line is a placeholder phrase, since CleanForDisplay drops those lines;
    /// "No vocabulary provided." counts as empty.
    /// </summary>
    public static bool IsEmptyOrPlaceholder(string? value)
    {
        var clean = CleanForDisplay(value);
        return string.IsNullOrWhiteSpace(clean);
    }

    /// <summary>
    /// Produces one "Key=value; Key=value" line from the package's audience and inclusion flags.
    /// </summary>
    public static string FormatDebugSummary(DocumentOutputPackage package)
    {
        return string.Join("; ", new[]
        {
            "DocumentAudience=" + package.Audience,
            $"TeacherOnlySectionsFiltered={package.TeacherOnlySectionsFiltered}",
            $"SolutionsIncluded={package.SolutionsIncluded}",
            $"DidacticRemarksIncluded={package.DidacticRemarksIncluded}",
            $"FocusIncluded={package.FocusIncluded}"
        });
    }

    /// <summary>
    /// Headings are stripped before bold, so "## **Goal**" becomes "Goal"; bold is stripped before
    /// italic, so "**x**" is not read as two single-asterisk pairs.
    /// </summary>
    private static string NormalizeLine(string line)
    {
        var withoutRightTrim = line.TrimEnd();
        var withoutHeading = MarkdownHeadingRegex.Replace(withoutRightTrim, string.Empty);
        var withoutBold = BoldMarkerRegex.Replace(withoutHeading, "$1");
        var withoutItalic = ItalicMarkerRegex.Replace(withoutBold, "$1");
        // "- [ ] Task" becomes "-  Task" here, and the bullet rewrite below collapses the double
        // space.
        var checklistReflowed = withoutItalic.Replace("- [ ]", "- ", StringComparison.Ordinal)
            .Replace("- [x]", "- ", StringComparison.OrdinalIgnoreCase);
        // Any "-" or "*" bullet becomes "- " with its leading indentation removed, so "   * item"
        // becomes "- item" and nesting depth is lost.
        return Regex.IsMatch(checklistReflowed, @"^\s*[-*]\s+")
            ? Regex.Replace(checklistReflowed.TrimStart(), "^[-*]\\s+", "- ")
            : checklistReflowed;
    }

    /// <summary>
    /// Only the listed profiles change the text. Each regex rewrite keeps the label as written and
    /// normalizes only the separator, so "  Hint 2 - try again" becomes "Hint 2: try again"; cause
    /// and effect labels accept only a colon as separator.
    /// </summary>
    private static string NormalizeProfileBlocks(string text, string? profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
        {
            return text;
        }

        return profile switch
        {
            CauseEffectChain => Regex.Replace(text, @"(?im)^\s*(cause|effect|consequence|ursache|wirkung|folge)\s*:\s*", "$1: "),
            GraduatedHints => Regex.Replace(text, @"(?im)^\s*(hint\s*\d+|hilfe\s*\d+)\s*[:.-]\s*", "$1: "),
            ThreeLevelVersion => Regex.Replace(text, @"(?im)^\s*(support|standard|challenge|basis|forderung|erweiterung)\s*[:.-]\s*", "$1: "),
            SourceProfile => NormalizeKeyValueProfile(text),
            ComparisonTable => NormalizeTableText(text),
            Timeline => NormalizeTimelineText(text),
            _ => text
        };
    }

    /// <summary>
    /// Splits each line at its first colon, so "date: 12:30" keeps "12:30" intact. A known label is
    /// title-cased and the spacing around the colon is normalized, so "AUTHOR :  unknown" becomes
    /// "Author: unknown"; lines without a colon, starting with one, or with an unknown label are
    /// left as they are.
    /// </summary>
    private static string NormalizeKeyValueProfile(string text)
    {
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "type", "author", "date", "context", "audience", "perspective", "intention", "purpose", "reliability"
        };
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        return string.Join(Environment.NewLine, lines.Select(line =>
        {
            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                return line;
            }

            var label = line[..separator].Trim();
            return labels.Contains(label)
                ? ToTitleCase(label) + ": " + line[(separator + 1)..].Trim()
                : line;
        }));
    }

    /// <summary>
    /// Separator rows are dropped and each row with at least two cells is rewritten as trimmed
    /// cells joined by a padded pipe, so "| A | B |" becomes "A    |    B". Other lines are kept
    /// untrimmed.
    /// </summary>
    private static string NormalizeTableText(string text)
    {
        if (!LooksLikeMarkdownTable(text))
        {
            return text;
        }

        var builder = new StringBuilder();
        foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.Trim();
            // A separator row needs at least two dash columns of three or more dashes, with
            // optional alignment colons and optional outer pipes.
            if (Regex.IsMatch(line, @"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?$"))
            {
                continue;
            }

            if (line.Contains('|'))
            {
                var cells = line.Trim('|').Split('|').Select(cell => cell.Trim()).ToArray();
                if (cells.Length > 1)
                {
                    builder.AppendLine(string.Join("    |    ", cells));
                    continue;
                }
            }

            builder.AppendLine(rawLine);
        }

        return builder.ToString().Trim();
    }

    private static string NormalizeTimelineText(string text)
    {
        // Only a 3- or 4-digit year at the start of a line, optionally with month and day,
        // followed by "-" or ":" is rewritten; "1914-07-28: War" becomes "1914-07-28 → War"
        // because the date part consumes the inner dashes first.
        return Regex.Replace(text, @"(?m)^\s*(\d{3,4}(?:[-/]\d{1,2}(?:[-/]\d{1,2})?)?)\s*[-:]\s*", "$1 → ");
    }

    /// <summary>
    /// Needs at least two lines containing a pipe and a dash group with a pipe on both sides, so a
    /// separator written as "---|---" without outer pipes does not count here.
    /// </summary>
    private static bool LooksLikeMarkdownTable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var lines = value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        return lines.Count(line => line.Contains('|')) >= 2
            && lines.Any(line => Regex.IsMatch(line, @"\|\s*:?-{3,}:?\s*\|"));
    }

    /// <summary>
    /// A case-insensitive substring test, so a needle also matches inside a longer word.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exact, case-sensitive matches only; "student content" is returned unchanged.
    /// </summary>
    private static string NormalizeMaterialTitle(string title)
    {
        return title switch
        {
            "Activity / Student Page" => "Activity",
            "Student content" => "Activity",
            Solution => "Solutions",
            _ => title
        };
    }

    /// <summary>
    /// Only the first character is raised and the rest lowered, so "AUTHOR" becomes "Author".
    /// </summary>
    private static string ToTitleCase(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();
    }
}

/// <summary>
/// Source is one of "SectionKind", "ContentHeuristic", "MarkdownTable" or "Fallback", as set by
/// DetectProfile.
/// </summary>
public sealed record DocumentRenderProfileResult(
    string Profile,
    string Source,
    bool StructuredRendererUsed);
