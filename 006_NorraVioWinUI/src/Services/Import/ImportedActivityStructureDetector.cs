/*
 * Splits an imported resource's text into a student section and a solution section by spotting
 * heading lines, and scores how reliable the split is. Detect normalizes line endings, and
 * FindHeadings classifies each line. Detect then takes the first student heading and the first
 * solution heading below it. The student text lies between the two, or runs from the top when
 * there is no student heading. The solution text runs to the next non-solution heading or the end.
 * ScoreConfidence turns section lengths and the solution heading count into a value from 0 to
 * 0.95.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class ImportedActivityStructureDetector : IImportedActivityStructureDetector
{
    /// <summary>
    /// Allows up to three leading spaces, then one to six # marks and whitespace; e.g. "##
    /// Solutions" yields "Solutions".
    /// </summary>
    private static readonly Regex MarkdownHeadingRegex = new(@"^\s{0,3}#{1,6}\s+(?<text>.+?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches text framed by runs of =, -, _ or *; e.g. "== Aufgaben ==" yields "Aufgaben". The
    /// lookahead requires some other character, so a bare rule line like "-----" is rejected.
    /// </summary>
    private static readonly Regex SurroundingSeparatorRegex = new(@"^\s*[=\-_*]{2,}\s*(?<text>(?=.*[^\s=\-_*]).+?)\s*[=\-_*]{2,}\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches 2 to 80 colon-free characters ending in a colon; e.g. "Answer key:" yields "Answer
    /// key".
    /// </summary>
    private static readonly Regex TrailingColonRegex = new(@"^\s*(?<text>[^:]{2,80}):\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Both sides go through NormalizeHeading before comparison, and a match needs the whole
    /// heading text, not a prefix.
    /// </summary>
    private static readonly string[] StudentHeadings =
    [
        "student page",
        "activity",
        "activities",
        "worksheet",
        "exercise",
        "exercises",
        "task",
        "tasks",
        "aufgaben",
        "aufgabe",
        "übung",
        "übungen",
        "Ãœbung",
        "Ãœbungen",
        "arbeitsblatt",
        "schülerseite",
        "schülerversion",
        "schÃ¼lerseite",
        "schÃ¼lerversion",
        "student version"
    ];

    /// <summary>
    /// Checked after StudentHeadings, so a phrase present in both lists would count as a student
    /// heading.
    /// </summary>
    private static readonly string[] SolutionHeadings =
    [
        "solutions",
        "solution",
        "answer key",
        "answers",
        "expected answers",
        "lösung",
        "lösungen",
        "musterlösung",
        "erwartungshorizont",
        "erwartete antworten",
        "lÃ¶sung",
        "lÃ¶sungen",
        "musterlÃ¶sung",
        "teacher version",
        "lehrerversion"
    ];

    /// <summary>
    /// Only the two split paths set HasStudentPage and HasSolutions. Confidence is 0.1 when no
    /// qualifying solution heading exists, and 0.2 when the only candidate sits on the first line
    /// with no student heading.
    /// </summary>
    public ImportedActivityStructureDetectionResult Detect(ImportedResource resource)
    {
        var result = new ImportedActivityStructureDetectionResult
        {
            DetectionMethod = "HeadingHeuristicsV0"
        };

        if (resource.Sensitivity is ImportedResourceSensitivity.StudentWork or ImportedResourceSensitivity.ContainsPersonalData
            || resource.Type == ImportedResourceType.StudentWork)
        {
            result.Warnings.Add("Activity/solution detection skipped for student work or private data.");
            return result;
        }

        // Extracted text wins; the transcript is used only when extracted text is blank.
        var text = string.IsNullOrWhiteSpace(resource.ExtractedText) ? resource.TranscriptText ?? string.Empty : resource.ExtractedText;
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        // \r\n, \r and \n all split into the same line indexes.
        var lines = NormalizeLineEndings(text).Split('\n');
        var headings = FindHeadings(lines);
        var studentHeading = headings.FirstOrDefault(heading => heading.Kind == HeadingKind.Student);
        var solutionHeadings = headings.Where(heading => heading.Kind == HeadingKind.Solution).ToList();
        // With a student heading, only solution headings below it qualify; if none does, Detect
        // returns with 0.1.
        var solutionHeading = studentHeading is null
            ? solutionHeadings.FirstOrDefault()
            : solutionHeadings.FirstOrDefault(heading => heading.LineIndex > studentHeading.LineIndex);

        if (solutionHeading is null)
        {
            result.Confidence = 0.1;
            return result;
        }

        // The count includes solution headings above the student heading, and it also costs 0.05
        // in ScoreConfidence.
        if (solutionHeadings.Count > 1)
        {
            result.Warnings.Add("Multiple solution headings were detected. The first high-confidence split was used.");
        }

        if (studentHeading is not null && solutionHeading.LineIndex > studentHeading.LineIndex)
        {
            result.StudentPageText = ExtractText(lines, studentHeading.LineIndex + 1, solutionHeading.LineIndex);
            result.SolutionText = ExtractText(lines, solutionHeading.LineIndex + 1,
                FindNextMajorHeadingIndex(headings, solutionHeading.LineIndex) ?? lines.Length);
            result.HasStudentPage = !string.IsNullOrWhiteSpace(result.StudentPageText);
            result.HasSolutions = !string.IsNullOrWhiteSpace(result.SolutionText);
            result.Confidence = ScoreConfidence(result, explicitStudentHeading: true, solutionHeadingCount: solutionHeadings.Count);
            return result;
        }

        // Everything above the solution heading becomes the student page, and scoring starts at
        // 0.8 instead of 0.9.
        if (solutionHeading.LineIndex > 0)
        {
            result.StudentPageText = ExtractText(lines, 0, solutionHeading.LineIndex);
            result.SolutionText = ExtractText(lines, solutionHeading.LineIndex + 1,
                FindNextMajorHeadingIndex(headings, solutionHeading.LineIndex) ?? lines.Length);
            result.HasStudentPage = !string.IsNullOrWhiteSpace(result.StudentPageText);
            result.HasSolutions = !string.IsNullOrWhiteSpace(result.SolutionText);
            result.Confidence = ScoreConfidence(result, explicitStudentHeading: false, solutionHeadingCount: solutionHeadings.Count);
            return result;
        }

        result.Confidence = 0.2;
        return result;
    }

    /// <summary>
    /// Unrelated heading-like lines are kept only when major, because they serve as end markers for
    /// the solution section.
    /// </summary>
    private static List<DetectedHeading> FindHeadings(string[] lines)
    {
        var result = new List<DetectedHeading>();
        for (var index = 0; index < lines.Length; index++)
        {
            var headingText = TryExtractHeadingText(lines[index]);
            if (string.IsNullOrWhiteSpace(headingText))
            {
                continue;
            }

            var normalized = NormalizeHeading(headingText);
            var kind = ResolveHeadingKind(normalized);
            if (kind == HeadingKind.Unrelated)
            {
                if (IsMajorUnrelatedHeading(lines[index], headingText))
                {
                    result.Add(new DetectedHeading(index, normalized, HeadingKind.Unrelated));
                }

                continue;
            }

            result.Add(new DetectedHeading(index, normalized, kind));
        }

        return result;
    }

    /// <summary>
    /// Tries the forms in order: Markdown, separator-framed, trailing colon, bare known phrase,
    /// then all-caps. It returns the first match's text. Plain lines qualify only through the last
    /// two forms.
    /// </summary>
    private static string? TryExtractHeadingText(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        var markdown = MarkdownHeadingRegex.Match(line);
        if (markdown.Success)
        {
            return markdown.Groups["text"].Value;
        }

        var separated = SurroundingSeparatorRegex.Match(line);
        if (separated.Success)
        {
            return separated.Groups["text"].Value;
        }

        var trailingColon = TrailingColonRegex.Match(line);
        if (trailingColon.Success)
        {
            return trailingColon.Groups["text"].Value;
        }

        var trimmed = line.Trim();
        if (trimmed.Length <= 80 && IsKnownHeadingText(trimmed))
        {
            return trimmed;
        }

        // The 2–60 limit applies to the whole trimmed line, spaces and digits included.
        var alphaLength = trimmed.Length;
        if (alphaLength is >= 2 and <= 60 && IsAllCapsLike(trimmed))
        {
            return trimmed;
        }

        return null;
    }

    private static bool IsKnownHeadingText(string text)
    {
        var normalized = NormalizeHeading(text);
        return StudentHeadings.Any(heading => string.Equals(normalized, NormalizeHeading(heading), StringComparison.OrdinalIgnoreCase))
               || SolutionHeadings.Any(heading => string.Equals(normalized, NormalizeHeading(heading), StringComparison.OrdinalIgnoreCase));
    }

    private static HeadingKind ResolveHeadingKind(string normalized)
    {
        if (StudentHeadings.Any(heading => string.Equals(normalized, NormalizeHeading(heading), StringComparison.OrdinalIgnoreCase)))
        {
            return HeadingKind.Student;
        }

        if (SolutionHeadings.Any(heading => string.Equals(normalized, NormalizeHeading(heading), StringComparison.OrdinalIgnoreCase)))
        {
            return HeadingKind.Solution;
        }

        return HeadingKind.Unrelated;
    }

    /// <summary>
    /// Solution headings are skipped, so a second "Solutions" heading stays inside the solution
    /// text; null means the section runs to the last line.
    /// </summary>
    private static int? FindNextMajorHeadingIndex(IReadOnlyList<DetectedHeading> headings, int currentLineIndex)
    {
        return headings
            .Where(heading => heading.LineIndex > currentLineIndex
                              && heading.Kind != HeadingKind.Solution)
            .OrderBy(heading => heading.LineIndex)
            .Select(heading => (int?)heading.LineIndex)
            .FirstOrDefault();
    }

    /// <summary>
    /// Example: an explicit student heading, 25 meaningful characters of student text and two
    /// solution headings give 0.9, capped to 0.6, minus 0.05, so 0.55. If either section is blank,
    /// the score is 0.2.
    /// </summary>
    private static double ScoreConfidence(
        ImportedActivityStructureDetectionResult result,
        bool explicitStudentHeading,
        int solutionHeadingCount)
    {
        var studentLength = MeaningfulLength(result.StudentPageText);
        var solutionLength = MeaningfulLength(result.SolutionText);
        if (!result.HasStudentPage || !result.HasSolutions)
        {
            return 0.2;
        }

        var confidence = explicitStudentHeading ? 0.9 : 0.8;
        if (studentLength < 30 || solutionLength < 10)
        {
            confidence = Math.Min(confidence, 0.6);
        }

        if (solutionHeadingCount > 1)
        {
            confidence -= 0.05;
        }

        return Math.Clamp(confidence, 0d, 0.95);
    }

    /// <summary>
    /// A trailing-colon line in mixed case, such as "Name:", is not major, so it does not end the
    /// solution section.
    /// </summary>
    private static bool IsMajorUnrelatedHeading(string rawLine, string headingText)
    {
        return MarkdownHeadingRegex.IsMatch(rawLine)
               || SurroundingSeparatorRegex.IsMatch(rawLine)
               || headingText.Trim().Length <= 60 && IsAllCapsLike(headingText);
    }

    /// <summary>
    /// Digits and punctuation are ignored, so "1. A" passes and "123" fails.
    /// </summary>
    private static bool IsAllCapsLike(string text)
    {
        var letters = text.Where(char.IsLetter).ToList();
        return letters.Count > 0 && letters.All(letter => !char.IsLower(letter));
    }

    /// <summary>
    /// Each whitespace run counts as one space, so indentation and blank lines do not inflate the
    /// lengths used for scoring.
    /// </summary>
    private static int MeaningfulLength(string text)
    {
        return string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Length;
    }

    /// <summary>
    /// Returns an empty string for an empty or out-of-range span and clamps the end to the line
    /// count. Lines are rejoined with the platform newline.
    /// </summary>
    private static string ExtractText(string[] lines, int startInclusive, int endExclusive)
    {
        if (startInclusive >= endExclusive || startInclusive >= lines.Length)
        {
            return string.Empty;
        }

        return string.Join(Environment.NewLine, lines[startInclusive..Math.Min(endExclusive, lines.Length)]).Trim();
    }

    private static string NormalizeLineEndings(string text)
    {
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>
    /// Example: " ## Answer   Key ##" is trimmed, stripped of #, =, -, * and _, has its whitespace
    /// collapsed and becomes "answer key".
    /// </summary>
    private static string NormalizeHeading(string heading)
    {
        return Regex.Replace(heading.Trim().Trim('#', '=', '-', '*', '_').Trim(), @"\s+", " ").ToLowerInvariant();
    }

    private enum HeadingKind
    {
        Student,
        Solution,
        Unrelated
    }

    /// <summary>
    /// LineIndex is zero-based into the split lines; Text holds the normalized form.
    /// </summary>
    private sealed record DetectedHeading(int LineIndex, string Text, HeadingKind Kind);
}
