using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Extracts the task-answerable section of a student page. This is either the text after an explicit
/// <c>Questions</c>-style task heading, or the text from the first numbered question that follows a
/// source heading. Texts with neither are returned unchanged.
/// </summary>
public static class StudentTaskTextScope
{
    /// <summary>
    /// Matches only a whole line holding the heading word, optionally wrapped in # or ** and ending
    /// in a colon, so a sentence that merely contains "Questions" does not scope the page.
    /// </summary>
    private static readonly Regex TaskHeading = new(
        @"(?im)^[ \t]*(?:#{1,6}[ \t]*)?(?:\*\*)?(?:Questions|Tasks|Exercises|Statements|Fragen|Aufgaben|Übungen|Aussagen)(?:\*\*)?[ \t]*:?[ \t]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SourceHeading = new(
        @"(?im)^[ \t]*(?:#{1,6}[ \t]*)?(?:\*\*)?(?:Source(?: text)?|Reading text|Text|Lesetext|Quellentext|Quelle)(?:\*\*)?[ \t]*:?[ \t]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Requires a question word after the number so that numbered source paragraphs are not taken
    /// as the first task.
    /// </summary>
    private static readonly Regex FirstQuestion = new(
        @"(?im)^[ \t]*\d+[.)][ \t]+(?:what|who|why|when|where|how|describe|explain|compare|identify|list|was|wer|wie|warum|wann|wo|nenne|beschreibe|erkläre|erläutere|begründe|analysiere|vergleiche|beurteile)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the task-answerable section of a structured student page: the text after the explicit
    /// <c>Questions</c>-style heading (case-insensitive, optional leading #/* decoration, optional
    /// trailing colon, own line). When no explicit task heading exists, a source heading such as
    /// <c>Lesetext</c>/<c>Source</c> scopes the text from the first following numbered question.
    /// Otherwise the normalized page is returned unscoped.
    /// </summary>
    public static string Extract(string page)
    {
        // Normalizing to bare \n first keeps the multiline ^/$ anchors and the returned slice free
        // of stray \r, so the heading regexes match CRLF and lone-CR pages alike.
        var normalized = (page ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var task = TaskHeading.Match(normalized);
        if (task.Success)
        {
            // The slice starts right after the heading line and keeps its newline; a heading on
            // the last line yields an empty scope.
            return normalized[(task.Index + task.Length)..];
        }

        var source = SourceHeading.Match(normalized);
        if (source.Success)
        {
            // The question search starts after the source heading, so numbered lines before it are
            // ignored; without a question after it the whole page is returned, not the source
            // text.
            var question = FirstQuestion.Match(normalized, source.Index + source.Length);
            if (question.Success)
            {
                return normalized[question.Index..];
            }
        }

        return normalized;
    }
}
