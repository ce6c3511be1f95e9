/*
 * Cleans model-generated text for display as plain text: literal escape sequences become real line
 * breaks, a fixed set of HTML tags becomes line breaks or list dashes, arrow markup becomes arrow
 * characters, and small Markdown pipe tables become numbered lists. Normalize runs these stages in
 * a fixed order over one string and reports which stages changed it. Analyze sends several strings
 * through the same path. The regexes are compiled static fields shared by all calls, and the class
 * holds no other state.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Materials;

public static class MaterialOutputTextNormalizer
{
    /// <summary>
    /// Used only for detection: a match on any listed tag or on one of the four entities turns on
    /// the HTML stage in Normalize, and the per-tag regexes below do the rewriting.
    /// </summary>
    private static readonly Regex HtmlLikeMarkupRegex = new(
        "<\\s*/?\\s*(?:h[1-6]|p|ul|ol|li|strong|b|em|i|code|br)\\b[^>]*>|&(?:nbsp|amp|lt|gt);",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex HeadingOpenRegex = new("<\\s*h[1-6]\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeadingCloseRegex = new("<\\s*/\\s*h[1-6]\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ParagraphOpenRegex = new("<\\s*p\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ParagraphCloseRegex = new("<\\s*/\\s*p\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListOpenCloseRegex = new("<\\s*/?\\s*(?:ul|ol)\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListItemOpenRegex = new("<\\s*li\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListItemCloseRegex = new("<\\s*/\\s*li\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex InlineTagRegex = new("<\\s*/?\\s*(?:strong|b|em|i|code)\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BreakRegex = new("<\\s*br\\s*/?\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a run of three or more consecutive lines that each begin and end with a pipe,
    /// including each line's line break, so the replacement has to restore the final break itself.
    /// </summary>
    private static readonly Regex PipeTableBlockRegex = new("(?m)(?:^\\s*\\|.+\\|\\s*$\\r?\\n?){3,}", RegexOptions.Compiled);

    public static MaterialOutputTextNormalizationResult Normalize(string? content)
    {
        // Math spans are listed before the escape alternative, so a whole $...$, $$...$$, \[...\]
        // or \(...\) span is consumed first and returned untouched. Only outside such spans is a
        // literal backslash-n, backslash-r or backslash-r-backslash-n text sequence turned into
        // one real line break, and backslash-t into four spaces.
        var mathSafeText = Regex.Replace(
            (content ?? string.Empty).Trim(),
            @"\$\$[\s\S]*?\$\$|\$[^$\r\n]+\$|\\\[[\s\S]*?\\\]|\\\([\s\S]*?\\\)|(?<layout>\\r\\n|\\[nrt])",
            match => match.Groups["layout"].Success
                ? match.Value == @"\t" ? "    " : Environment.NewLine
                : match.Value);
        // Both HTML flags of the result come from this one detection, so they always carry the
        // same value.
        var htmlLikeMarkupDetected = HtmlLikeMarkupRegex.IsMatch(mathSafeText);
        if (htmlLikeMarkupDetected)
        {
            mathSafeText = NormalizeHtmlLikeMarkup(mathSafeText);
        }

        var beforeSymbols = mathSafeText;
        mathSafeText = NormalizeSymbolMarkup(mathSafeText);
        // Each stage flag compares the text before and after that stage, so it is true only when
        // the stage actually changed something.
        var symbolsNormalized = !string.Equals(beforeSymbols, mathSafeText, StringComparison.Ordinal);

        var beforeTables = mathSafeText;
        mathSafeText = NormalizeSimpleMarkdownPipeTables(mathSafeText);
        var tablesNormalized = !string.Equals(beforeTables, mathSafeText, StringComparison.Ordinal);

        // Runs last so the line breaks added by the HTML and table stages are collapsed; the trim
        // also removes breaks left by a leading heading or paragraph tag.
        mathSafeText = NormalizeBlankLines(mathSafeText).Trim();

        return new MaterialOutputTextNormalizationResult(
            mathSafeText,
            htmlLikeMarkupDetected,
            htmlLikeMarkupDetected,
            symbolsNormalized,
            tablesNormalized);
    }

    /// <summary>
    /// Blank or null entries are dropped before joining, so they add no empty lines; with nothing
    /// left, the result text is empty and every flag is false.
    /// </summary>
    public static MaterialOutputTextNormalizationResult Analyze(params string?[] values)
    {
        return Normalize(string.Join(
            Environment.NewLine,
            values.Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    private static string NormalizeHtmlLikeMarkup(string text)
    {
        // Entities are decoded first so the tag regexes can also match tags that arrived escaped,
        // such as "&lt;p&gt;".
        text = WebUtility.HtmlDecode(text);
        // Matches only a bare <br>, <br/> or <br />; a br tag with attributes stays in the text.
        text = BreakRegex.Replace(text, Environment.NewLine);
        // Opening block tags add one break and closing ones two, so "<h2>Title</h2><p>Text</p>"
        // becomes a break, Title, three breaks, Text and two breaks, and NormalizeBlankLines later
        // shrinks the three breaks to one blank line.
        text = HeadingOpenRegex.Replace(text, Environment.NewLine);
        text = HeadingCloseRegex.Replace(text, Environment.NewLine + Environment.NewLine);
        text = ParagraphOpenRegex.Replace(text, Environment.NewLine);
        text = ParagraphCloseRegex.Replace(text, Environment.NewLine + Environment.NewLine);
        text = ListOpenCloseRegex.Replace(text, Environment.NewLine);
        // Each list item starts on its own line with a "- " bullet, and its closing tag is simply
        // dropped.
        text = ListItemOpenRegex.Replace(text, Environment.NewLine + "- ");
        text = ListItemCloseRegex.Replace(text, string.Empty);
        // Inline emphasis and code tags are removed while their inner text is kept.
        text = InlineTagRegex.Replace(text, string.Empty);
        // HtmlDecode turns &nbsp; into U+00A0, which is mapped back to an ordinary space here.
        return text.Replace('\u00A0', ' ');
    }

    private static string NormalizeSymbolMarkup(string text)
    {
        // Each capitalised double-arrow rule runs before the case-insensitive single-arrow rule of
        // the same form, because the ignore-case pattern would also match "Rightarrow" and turn it
        // into a single arrow.
        text = Regex.Replace(
            text,
            @"\$\s*(?:\\?Rightarrow|Rightarrow)\s*\$",
            "⇒",
            RegexOptions.None);
        text = Regex.Replace(
            text,
            @"\$\s*(?:\\?rightarrow|rightarrow|ightarrow)\s*\$",
            "→",
            RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\\Rightarrow\b", "⇒", RegexOptions.None);
        text = Regex.Replace(text, @"\\rightarrow\b", "→", RegexOptions.IgnoreCase);
        // Bare words are replaced only when no letter touches them on either side, so "Rightarrow"
        // inside a longer word stays; a digit, space or punctuation mark next to it does not block
        // the match.
        text = Regex.Replace(
            text,
            @"(?<![\p{L}])Rightarrow(?![\p{L}])",
            "⇒",
            RegexOptions.None);
        // The "ightarrow" form catches what Normalize's escape step leaves behind: outside a math
        // span, "a \rightarrow b" has its backslash-r turned into a line break, leaving "ightarrow
        // b" on the next line, which becomes "→ b" here.
        text = Regex.Replace(
            text,
            @"(?<![\p{L}])(?:rightarrow|ightarrow)(?![\p{L}])",
            "→",
            RegexOptions.IgnoreCase);
        return text;
    }

    private static string NormalizeSimpleMarkdownPipeTables(string text)
    {
        return PipeTableBlockRegex.Replace(text, match =>
        {
            var lines = match.Value
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.Contains('|', StringComparison.Ordinal))
                .ToList();

            // A block is rewritten only if its second line is a separator row, its header has two
            // to six cells and at least one body row matches; otherwise the original text is
            // returned unchanged.
            if (lines.Count < 3 || !LooksLikeMarkdownSeparator(lines[1]))
            {
                return match.Value;
            }

            var headers = SplitTableCells(lines[0]);
            if (headers.Count < 2 || headers.Count > 6)
            {
                return match.Value;
            }

            // Rows whose cell count differs from the header's are dropped. Because empty cells are
            // discarded when splitting, a row with a blank cell also counts as short.
            var rows = lines.Skip(2)
                .Select(SplitTableCells)
                .Where(cells => cells.Count == headers.Count)
                .ToList();
            if (rows.Count == 0)
            {
                return match.Value;
            }

            // "| Name | Age |", "|---|---|", "| Ann | 30 |" becomes "1. Name: Ann" followed by "
            // - Age: 30", with a blank line between numbered rows.
            var builder = new StringBuilder();
            foreach (var (cells, index) in rows.Select((row, index) => (row, index)))
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.AppendLine($"{index + 1}. {headers[0]}: {cells[0]}");
                for (var headerIndex = 1; headerIndex < headers.Count; headerIndex++)
                {
                    builder.AppendLine($"   - {headers[headerIndex]}: {cells[headerIndex]}");
                }
            }

            // The match swallowed its last line break, so one is added back when the block ended
            // with a newline; without it the following text would join the last list line.
            return builder.ToString().TrimEnd() + (match.Value.EndsWith('\n') ? Environment.NewLine : string.Empty);
        });
    }

    private static bool LooksLikeMarkdownSeparator(string line)
    {
        var cells = SplitTableCells(line);
        // Accepts cells made of three or more dashes with optional colons at either end, such as
        // "---" or ":---:"; a "--" cell rejects the line.
        return cells.All(cell => Regex.IsMatch(cell, "^:?-{3,}:?$"));
    }

    /// <summary>
    /// Outer pipes are stripped before splitting and whitespace-only cells are removed, so "| a |
    /// | c |" yields the two cells a and c.
    /// </summary>
    private static IReadOnlyList<string> SplitTableCells(string line)
    {
        return line
            .Trim()
            .Trim('|')
            .Split('|', StringSplitOptions.TrimEntries)
            .Where(cell => !string.IsNullOrWhiteSpace(cell))
            .ToList();
    }

    private static string NormalizeBlankLines(string text)
    {
        // Line endings are unified to \n first so that a \r\n pair counts once. Three or more
        // breaks then become one blank line before Environment.NewLine is restored. Lines holding
        // only spaces do not count as blank here.
        return Regex.Replace(
            text
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n'),
            @"\n{3,}",
            "\n\n")
            .Replace("\n", Environment.NewLine, StringComparison.Ordinal);
    }
}

/// <summary>
/// Text holds the normalized output, and the flags tell which Normalize stages matched or changed
/// it.
/// </summary>
public sealed record MaterialOutputTextNormalizationResult(
    string Text,
    bool HtmlLikeMarkupDetected,
    bool HtmlLikeMarkupNormalized,
    bool SymbolMarkupNormalized,
    bool TableMarkupNormalized);
