/*
 * Defines a plain-text reply format for AI student feedback and parses replies in that format into
 * an AiStructuredStudentWorkFeedbackOutput. Instructions asks the model for fixed English
 * headings. IsSectioned is a cheap check for whether any line looks like a known heading. TryParse
 * groups lines under their headings, rejects duplicates, requires five non-blank sections and maps
 * them onto output fields. Heading names appear in Instructions, Required and the Heading pattern,
 * so the three must stay in step.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

public static class StudentFeedbackSectionedOutputContract
{
    public const string Protocol = "SectionedPlainText";

    public const string Instructions =
        "Return sectioned plain text only. Do not return JSON or Markdown code fences. Ordinary quotation marks and multiline prose need no escaping.\n" +
        "Use the following exact English headings on separate lines, in this order. Section content follows the resolved language policy.\n" +
        "# Overall Assessment\n" +
        "3-5 diagnostic sentences derived from the concrete findings and task coverage. Mention a main improvement need only if verified findings support it; otherwise state that no significant errors were identified.\n" +
        "# Detailed Error Analysis\n" +
        "Write a Markdown table with columns Student text | Error type | Correction / Better version | Explanation / Tip. Preserve exact short quotations; escape a pipe inside a cell as \\|. Name the specific factual, task or language category, distinguishing hard errors from optional style/conventional wording. Put factual errors and omissions prominently. If no significant errors exist, write 'No significant errors identified.' instead of filling a table.\n" +
        "# Task Coverage\n" +
        "One brief coverage check for each explicit assignment content requirement; distinguish covered, incorrect and omitted content. These subquestions are not evaluation criteria.\n" +
        "# Criteria-Based Assessment\n" +
        "Write one short labelled observation per actual teacher-supplied criterion. Preserve every supplied criterion name verbatim. Never replace the criteria with assignment subquestions. If no criteria are supplied, write 'No explicit evaluation criteria supplied.' Do not invent a rubric.\n" +
        "# Feedback for the Student\n" +
        "One paragraph of approximately 70-100 words focusing on the 2-4 highest-value verified improvements when present. With few or no verified issues, use a shorter paragraph; do not pad it to reach a word count. Keep the tone supportive, matter-of-fact and teacher-like; do not end with generic encouragement. A strong answer needs no invented improvement: acknowledge its sufficiency briefly, without generic improvement advice or optional suggestions added merely to fill this section.\n" +
        "Optional # Teacher Notes and # Warnings: only distinct teacher-relevant information or material uncertainty. Omit empty sections and all other sections; do not repeat the table or add commentary outside the sections.\n" +
        "Do not generate grades, scores, points, percentages, rankings, rubric levels, pass/fail decisions, diagnoses or final assessment decisions.";

    /// <summary>
    /// A single matching line, such as "Warnings:" or "## task coverage", makes the text count as
    /// sectioned, even if TryParse later rejects it for missing sections.
    /// </summary>
    public static bool IsSectioned(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
        .Any(line => Heading.IsMatch(line.Trim()));

    public static bool TryParse(string text, out AiStructuredStudentWorkFeedbackOutput? output, out string error)
    {
        // The error is preset so that the required-section check can return false without setting
        // it again.
        output = null; error = "MissingFeedbackSections";
        // Keys ignore case, so "# task coverage" and "# Task Coverage" count as the same section,
        // which triggers the duplicate check, and Get finds either form by its canonical name.
        var sections = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        // Lone carriage returns are also turned into newlines. Lines before the first heading are
        // dropped because current is still null.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            var match = Heading.Match(raw.Trim());
            // Body lines are stored untrimmed, which keeps table rows and indentation intact until
            // Get trims the joined block as a whole.
            if (match.Success) { current = match.Groups[1].Value; if (sections.ContainsKey(current)) { error = "DuplicateFeedbackSection"; return false; } sections[current] = new(); }
            else if (current != null) sections[current].Add(raw);
        }
        string Get(string name) => sections.TryGetValue(name, out var value) ? string.Join('\n', value).Trim() : string.Empty;
        // Any required section that is absent or blank fails the parse with
        // "MissingFeedbackSections". Teacher Notes and Warnings may be missing.
        if (Required.Any(name => string.IsNullOrWhiteSpace(Get(name)))) return false;
        // Leading "-" or "*" bullet markers are stripped and empty lines are dropped. For example,
        // "  - Intro: covered" becomes "Intro: covered".
        System.Collections.Generic.List<string> Lines(string value) => value.Split('\n').Select(line => Regex.Replace(line.Trim(), @"^[-*]\s+", string.Empty)).Where(line => line.Length > 0).ToList();
        // Fields are filled by position in Required, so reordering that array changes which
        // section feeds which field.
        output = new AiStructuredStudentWorkFeedbackOutput { Summary = Get(Required[0]), DetailedErrorAnalysis = Get(Required[1]), TaskCoverage = Lines(Get(Required[2])), CriteriaAlignedObservations = Lines(Get(Required[3])), SuggestedFeedbackText = Get(Required[4]), TeacherNotes = Lines(Get("Teacher Notes")), Warnings = Lines(Get("Warnings")) };
        error = string.Empty; return true;
    }
    private static readonly string[] Required = ["Overall Assessment", "Detailed Error Analysis", "Task Coverage", "Criteria-Based Assessment", "Feedback for the Student"];
    /// <summary>
    /// The pattern allows up to six leading # characters, spaces and a trailing colon, ignoring
    /// case. A match slower than 250 ms throws RegexMatchTimeoutException instead of returning.
    /// </summary>
    private static readonly Regex Heading = new(@"^(?:#{1,6}\s*)?(Overall Assessment|Detailed Error Analysis|Task Coverage|Criteria-Based Assessment|Feedback for the Student|Teacher Notes|Warnings)\s*:?\s*$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
}
