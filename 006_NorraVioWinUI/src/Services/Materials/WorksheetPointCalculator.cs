/*
 * Count works out a visible item count from the section type and content. It parses any item
 * selection, falls back to the selection or limit when the text is empty, finds numbered lines and
 * decides whether the section is gap, multiple-choice, true/false or open. It then cuts the text
 * into one block per numbered line, filters the blocks by selection or limit, and returns either
 * the total blanks or the number of blocks. It returns null whenever no structure is recognized.
 * Calculate multiplies that count by the points per answer.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Materials;

/// <summary>
/// Determines visible worksheet item counts from restricted structures only.
/// It reports display values and never authorizes teacher grading points.
/// </summary>
public static class WorksheetPointCalculator
{
    /// <summary>
    /// Matches "3) Name the parts" with number 3; whitespace and a non-space character must follow
    /// the marker, so "3.5" or a bare "1." do not match.
    /// </summary>
    private static readonly Regex Numbered = new(@"(?m)^\s*(?<number>\d+)[.)]\s+\S[^\r\n]*", RegexOptions.Compiled);
    /// <summary>
    /// A blank is a run of three or more underscores or empty brackets; "______" counts as one
    /// match, not two.
    /// </summary>
    private static readonly Regex Blank = new(@"_{3,}|\[\s*\]", RegexOptions.Compiled);
    private static readonly Regex Option = new(@"(?m)^\s*[A-D][.)]\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Open task: a numbered line starting with one of the listed verbs (case-insensitive) or
    /// containing a question mark on the same line.
    /// </summary>
    private static readonly Regex OpenTask = new(@"(?im)^\s*\d+[.)]\s+(?:(?:beschreibe|erkläre|erläutere|analysiere|vergleiche|begründe|nenne|beurteile|describe|explain|analyse|analyze|compare|justify|identify|list|discuss|explica|compara|analiza|enumera)\b|[^\r\n]*\?)", RegexOptions.Compiled);

    public static int? Count(string? sectionType, string? content,
        int? itemLimit = null, string? itemSelection = null)
    {
        var type = sectionType ?? "";
        var text = content ?? "";
        // A blank or syntactically invalid selection becomes null, which lets itemLimit apply
        // instead; the HashSet drops repeated numbers.
        var selectedNumbers = !string.IsNullOrWhiteSpace(itemSelection)
                              && MaterialItemSelectionService.IsValidSelectionSyntax(itemSelection)
            ? MaterialItemSelectionService.ParseSelectionNumbers(itemSelection).ToHashSet()
            : null;
        if (string.IsNullOrWhiteSpace(text))
        {
            // With no text, a non-empty selection wins, then a positive limit; for example, a
            // selection giving {1, 2, 5} returns 3.
            return selectedNumbers is { Count: > 0 } ? selectedNumbers.Count
                : itemLimit is > 0 ? itemLimit : null;
        }

        var numbered = Numbered.Matches(text).Cast<Match>().ToList();
        // && binds tighter than ||, so a gap-like type name alone sets gap, while blanks in the
        // text count only when the type is not multiple choice or true/false.
        var gap = Contains(type, "cloze", "gap", "lücke", "fill") || Blank.IsMatch(text) && !Contains(type, "multiple choice", "multiple-choice", "multiplechoice", "true/false", "true false", "truefalse");
        if (numbered.Count == 0)
        {
            // Unnumbered text is counted only as blanks, and only when neither a selection nor a
            // limit is given; for example, "a ___ b [ ]" returns 2.
            return selectedNumbers == null && itemLimit == null && gap && Blank.Matches(text).Count > 0
                ? Blank.Matches(text).Count : null;
        }

        // "mc" matches any type containing those letters. Otherwise at least two option lines per
        // item are needed; for example, 3 numbered items need 6 option lines.
        var mc = Contains(type, "multiple choice", "multiple-choice", "multiplechoice", "mc") || Option.Matches(text).Count >= numbered.Count * 2;
        var tf = Contains(type, "true/false", "true false", "truefalse", "wahr/falsch", "vrai/faux")
                 || Contains(text, "true/false", "wahr/falsch", "vrai/faux");
        // Open holds only when every numbered line is an open task, because the two match counts
        // must be equal.
        var open = OpenTask.Matches(text).Count == numbered.Count;
        if (!gap && !mc && !tf && !open) return null;

        // Each block runs from its numbered line to the start of the next one; the last block runs
        // to the end of the text.
        var blocks = numbered.Select((match, index) =>
        {
            var number = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
            var start = match.Index;
            var end = index + 1 < numbered.Count ? numbered[index + 1].Index : text.Length;
            return (Number: number, Text: text[start..end]);
        }).ToList();
        // Selection takes precedence over the limit and matches printed numbers, not positions, so
        // selecting 2 keeps the item labeled "2." wherever it appears.
        if (selectedNumbers != null)
            blocks = blocks.Where(block => selectedNumbers.Contains(block.Number)).ToList();
        else if (itemLimit is > 0)
            blocks = blocks.Take(itemLimit.Value).ToList();
        if (blocks.Count == 0) return null;
        // For gap sections, blanks are summed per block (2 + 1 gives 3), so blocks without blanks
        // can make the result 0 rather than null.
        return gap ? blocks.Sum(block => Blank.Matches(block.Text).Count) : blocks.Count;
    }

    /// <summary>
    /// Non-authoritative editor totals: the structural item count multiplied
    /// by the points per answer (one point when none is given).
    /// </summary>
    public static int? Calculate(string? sectionType, string? content,
        int? itemLimit, string? itemSelection, int? pointsPerAnswer)
    {
        var count = Count(sectionType, content, itemLimit, itemSelection);
        // Null or zero counts give null; missing points default to 1, so 4 items at 2 points give
        // 8, and an overflow throws OverflowException.
        return count is > 0 ? checked(count.Value * (pointsPerAnswer ?? 1)) : null;
    }

    /// <summary>
    /// Case-insensitive substring test, true when any one term occurs.
    /// </summary>
    private static bool Contains(string value, params string[] terms)
        => terms.Any(term => value.Contains(term, System.StringComparison.OrdinalIgnoreCase));
}
