/*
 * Splits a student text and a solution text into numbered items and keeps only the requested
 * items, returning the reduced texts together with counts, flags and warnings. ApplySelection
 * trims both texts and runs ExtractItems on each. ResolveSelectedItemNumbers then picks the wanted
 * numbers from the student items, either from an explicit selection string or from a limit on the
 * leading items. BuildSelectedContent rebuilds both texts, and solution items are picked by the
 * same numbers. When nothing is requested, the trimmed texts come back unchanged. When no student
 * items or no matching numbers are found, the full texts come back with ExtractionFailed set.
 */
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Materials;

public static class MaterialItemSelectionService
{
    /// <summary>
    /// A line opens an item when, after optional leading spaces, it has one to three digits
    /// followed by '.', ')', a '-' or ':' with optional spaces before it, or at least one space;
    /// the rest of the line is captured as text. So "2) Lösung B", "3: Lösung C" and "12 apples"
    /// all open items, while "2024 was" does not, because no marker follows its first three digits.
    /// </summary>
    private static readonly Regex ItemStartRegex = new(
        @"^\s*(?<number>\d{1,3})(?:[.)]|(?:\s*[-:])|\s+)(?<text>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches the three-digit ceiling of ItemStartRegex: the end of a range is clamped to it, but
    /// single numbers are not.
    /// </summary>
    private const int MaxItemNumber = 999;

    /// <summary>
    /// Accepts comma-separated numbers or a-b ranges with optional spaces around the separators,
    /// e.g. "1, 3, 4-7"; letters, empty entries like "1,,2" and a trailing comma fail. Digit counts
    /// are not limited here, so a string can pass and still hold numbers that int.TryParse rejects
    /// later.
    /// </summary>
    private static readonly Regex SelectionSyntaxRegex = new(
        @"^\s*\d+(?:\s*-\s*\d+)?(?:\s*,\s*\d+(?:\s*-\s*\d+)?)*\s*$",
        RegexOptions.Compiled);

    public static MaterialItemSelectionResult ApplySelection(
        string? studentContent,
        string? solutionContent,
        int? itemLimit,
        string? itemSelection)
    {
        var warnings = new List<string>();
        var student = studentContent?.Trim() ?? "";
        var solution = solutionContent?.Trim() ?? "";

        // With neither a selection nor a limit, the trimmed texts are returned as they are, with
        // ExtractionFailed false, while the detected item counts are still reported. A
        // whitespace-only selection counts as absent, but a limit of 0 does not: it falls through
        // and ends in the fallback below.
        if (string.IsNullOrWhiteSpace(itemSelection) &&
            itemLimit is null)
        {
            var studentItems = ExtractItems(student);
            var solutionItems = ExtractItems(solution);
            return new MaterialItemSelectionResult(student, solution, 0, false, false, warnings)
            {
                StudentItemsDetected = studentItems.Items.Count,
                StudentPlaceholderItemsDropped = studentItems.PlaceholderItemsDropped,
                SolutionItemsDetected = solutionItems.Items.Count
            };
        }

        var studentDetected = ExtractItems(student);
        // An empty solution skips detection, so its counts stay zero and the solution steps
        // further down are bypassed.
        var solutionDetected = string.IsNullOrWhiteSpace(solution)
            ? new DetectedContent(new List<string>(), new List<DetectedItem>(), 0)
            : ExtractItems(solution);

        // No numbered line was found in the student text, so nothing can be selected and the full
        // texts are returned with ExtractionFailed set.
        if (studentDetected.Items.Count == 0)
        {
            warnings.Add("Could not detect individual items; full material content was used.");
            return new MaterialItemSelectionResult(student, solution, 0, false, true, warnings)
            {
                StudentItemsDetected = 0,
                StudentPlaceholderItemsDropped = studentDetected.PlaceholderItemsDropped,
                SolutionItemsDetected = solutionDetected.Items.Count
            };
        }

        var selectedNumbers = ResolveSelectedItemNumbers(studentDetected.Items, itemLimit, itemSelection, warnings);
        // Reached when every requested number is absent from the student items, or when nothing
        // was requested, e.g. a limit of 0, or an invalid selection with no positive limit.
        if (selectedNumbers.Count == 0)
        {
            warnings.Add("Item selection did not match detected items; full material content was used.");
            return new MaterialItemSelectionResult(student, solution, 0, false, true, warnings)
            {
                StudentItemsDetected = studentDetected.Items.Count,
                StudentPlaceholderItemsDropped = studentDetected.PlaceholderItemsDropped,
                SolutionItemsDetected = solutionDetected.Items.Count
            };
        }

        // selectedSolution starts as the full solution, which is what an unnumbered solution
        // keeps.
        var selectedStudent = BuildSelectedContent(studentDetected, selectedNumbers);
        var selectedSolution = solution;
        var solutionApplied = false;
        var selectedSolutionItemCount = 0;

        if (!string.IsNullOrWhiteSpace(solution))
        {
            if (solutionDetected.Items.Count == 0)
            {
                warnings.Add("Could not detect individual solution items; full solution content was used.");
            }
            else
            {
                // Solution items are matched by number, not by position: with student items 1-4
                // selected and solution items 1, 4, 2, 6, the matches are 1, 2 and 4, and 3 is
                // reported missing.
                var matchedNumbers = selectedNumbers
                    .Where(number => solutionDetected.Items.Any(item => item.Number == number))
                    .ToList();
                var missingNumbers = selectedNumbers.Except(matchedNumbers).ToList();
                if (missingNumbers.Count > 0)
                {
                    warnings.Add($"Solution items not found: {string.Join(", ", missingNumbers)}.");
                }

                if (matchedNumbers.Count > 0)
                {
                    selectedSolution = BuildSelectedContent(solutionDetected, matchedNumbers);
                    solutionApplied = true;
                    selectedSolutionItemCount = matchedNumbers.Count;
                }
                else
                {
                    // When no selected number exists in the solution, the solution is set to empty
                    // rather than kept in full, and SolutionSubsetApplied is still true.
                    selectedSolution = "";
                    solutionApplied = true;
                    warnings.Add("No matching solution items were found; solution content was left empty instead of using an unrelated full solution list.");
                }
            }
        }

        // Only checked when the solution had detected items, so an empty or unnumbered solution
        // never flags a mismatch. In the no-match branch the solution count is 0, so any selection
        // flags it.
        var countMismatch = solutionDetected.Items.Count > 0 &&
                            selectedNumbers.Count != selectedSolutionItemCount;
        if (countMismatch)
        {
            warnings.Add($"Selected student item count ({selectedNumbers.Count}) does not match selected solution item count ({selectedSolutionItemCount}).");
        }

        // The student slicing flag is set only on this path; each fallback leaves the detail
        // properties at their defaults, apart from the detected counts.
        return new MaterialItemSelectionResult(selectedStudent, selectedSolution, selectedNumbers.Count, solutionApplied, false, warnings)
        {
            StudentItemsDetected = studentDetected.Items.Count,
            StudentItemsSelected = selectedNumbers.Count,
            StudentPlaceholderItemsDropped = studentDetected.PlaceholderItemsDropped,
            StudentSlicingApplied = true,
            SolutionItemsDetected = solutionDetected.Items.Count,
            SolutionItemsSelected = selectedSolutionItemCount,
            SolutionSlicingApplied = solutionApplied,
            CountMismatch = countMismatch
        };
    }

    /// <summary>
    /// Blank input counts as valid, so an empty field is treated as no selection.
    /// </summary>
    public static bool IsValidSelectionSyntax(string? itemSelection)
        => string.IsNullOrWhiteSpace(itemSelection) ||
           SelectionSyntaxRegex.IsMatch(itemSelection);

    public static int CountDetectedItems(string? content)
        => string.IsNullOrWhiteSpace(content)
            ? 0
            : ExtractItems(content.Trim()).Items.Count;

    /// <summary>
    /// Returns a sorted list without duplicates, or an empty list when the syntax is invalid;
    /// "3,1,3,2-4" becomes 1, 2, 3, 4. Tokens that overflow int add nothing.
    /// </summary>
    public static IReadOnlyList<int> ParseSelectionNumbers(string? itemSelection)
    {
        if (!IsValidSelectionSyntax(itemSelection))
            return Array.Empty<int>();

        return itemSelection!
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(ParseSelectionToken)
            .Distinct()
            .OrderBy(number => number)
            .ToList();
    }

    /// <summary>
    /// An explicit selection takes priority over the limit; the limit is used only when the
    /// selection is blank or invalid. The limit takes the first N items in document order, so with
    /// items numbered 1, 1, 2 a limit of 2 requests 1 twice, which collapses to one number. The
    /// result keeps the order of the request, and numbers not found among the items go into the
    /// warnings.
    /// </summary>
    private static List<int> ResolveSelectedItemNumbers(
        IReadOnlyList<DetectedItem> items,
        int? itemLimit,
        string? itemSelection,
        List<string> warnings)
    {
        var detectedNumbers = items.Select(item => item.Number).ToHashSet();
        List<int> requested;
        if (!string.IsNullOrWhiteSpace(itemSelection))
        {
            if (!IsValidSelectionSyntax(itemSelection))
            {
                warnings.Add("Invalid item selection syntax; item limit was used when available.");
                requested = itemLimit is > 0
                    ? items.Take(itemLimit.Value).Select(item => item.Number).ToList()
                    : new List<int>();
            }
            else
            {
                requested = ParseSelectionNumbers(itemSelection).ToList();
            }
        }
        else if (itemLimit is > 0)
        {
            requested = items.Take(itemLimit.Value).Select(item => item.Number).ToList();
        }
        else
        {
            requested = new List<int>();
        }

        var matched = requested.Where(detectedNumbers.Contains).Distinct().ToList();
        var missing = requested.Where(number => !detectedNumbers.Contains(number)).Distinct().ToList();
        if (missing.Count > 0)
        {
            warnings.Add($"Requested material items not found: {string.Join(", ", missing)}.");
        }

        return matched;
    }

    /// <summary>
    /// A token split into exactly two parts on '-' is a range, and reversed ends are swapped, so
    /// "7-4" yields 4 through 7. A range that starts above 999 yields nothing, because the clamped
    /// end falls below its start. A token that fails to parse yields no numbers.
    /// </summary>
    private static IEnumerable<int> ParseSelectionToken(string token)
    {
        var rangeParts = token.Split('-', StringSplitOptions.TrimEntries);
        if (rangeParts.Length == 2 &&
            int.TryParse(rangeParts[0], out var rangeStart) &&
            int.TryParse(rangeParts[1], out var rangeEnd))
        {
            if (rangeEnd < rangeStart)
            {
                (rangeStart, rangeEnd) = (rangeEnd, rangeStart);
            }

            // A range expands to one number per value, up to the highest three-digit item number.
            rangeEnd = Math.Min(rangeEnd, MaxItemNumber);
            for (var number = rangeStart; number <= rangeEnd; number++)
            {
                yield return number;
            }

            yield break;
        }

        if (int.TryParse(token, out var single))
        {
            yield return single;
        }
    }

    /// <summary>
    /// Walks the lines in order: lines before the first item go to the header, a numbered line
    /// opens a new item, and every other line attaches to the current item, blank lines included.
    /// current is the same object that is held in items, so appending to it updates the result. A
    /// numbered line with no text, or with only dots, is counted as dropped. The unnumbered lines
    /// after it are skipped until the next numbered line, so they don't leak into the previous
    /// item. Lines made only of dots are skipped everywhere.
    /// </summary>
    private static DetectedContent ExtractItems(string content)
    {
        var lines = NormalizeLines(content).ToList();
        var header = new List<string>();
        var items = new List<DetectedItem>();
        DetectedItem? current = null;
        var placeholderItemsDropped = 0;
        var passedPlaceholderItem = false;

        foreach (var line in lines)
        {
            var match = ItemStartRegex.Match(line);
            if (match.Success && int.TryParse(match.Groups["number"].Value, out var number))
            {
                if (IsPlaceholderOnlyItem(match.Groups["text"].Value))
                {
                    placeholderItemsDropped++;
                    current = null;
                    passedPlaceholderItem = true;
                    continue;
                }

                current = new DetectedItem(number);
                current.Lines.Add(line);
                items.Add(current);
                passedPlaceholderItem = false;
                continue;
            }

            if (passedPlaceholderItem || IsPlaceholderOnlyLine(line))
                continue;

            if (current is null)
                header.Add(line);
            else
                current.Lines.Add(line);
        }

        return new DetectedContent(header, items, placeholderItemsDropped);
    }

    /// <summary>
    /// An item marker with nothing after it, like "5.", or with only dots after it, like "5. ...",
    /// is a placeholder item.
    /// </summary>
    private static bool IsPlaceholderOnlyItem(string itemText)
    {
        var normalized = NormalizePlaceholderText(itemText);
        return normalized.Length == 0 || normalized == "...";
    }

    private static bool IsPlaceholderOnlyLine(string line)
        => NormalizePlaceholderText(line) == "...";

    private static string NormalizePlaceholderText(string value)
    {
        var trimmed = value.Trim();
        // Any string made only of dots that contains "..." collapses to "...", so "...." counts as
        // a placeholder while "." and ".." do not; an empty string stays empty.
        return trimmed.TrimEnd('.').Length == 0 && trimmed.Contains("...", StringComparison.Ordinal)
            ? "..."
            : trimmed;
    }

    private static string BuildSelectedContent(
        DetectedContent content,
        IReadOnlyCollection<int> selectedNumbers)
    {
        var builder = new System.Text.StringBuilder();
        AppendLines(builder, content.Header);
        // A blank line separates the header from the items only when the header produced output;
        // the final Trim removes the leading newlines left by a header made only of blank lines.
        if (builder.Length > 0 && selectedNumbers.Count > 0)
            builder.AppendLine();

        // Filters in the document's own order, not in the order of selectedNumbers, and keeps
        // every item that shares a selected number.
        var selected = content.Items
            .Where(item => selectedNumbers.Contains(item.Number))
            .ToList();
        for (var i = 0; i < selected.Count; i++)
        {
            AppendLines(builder, selected[i].Lines);
            // One extra blank line separates items, in addition to any trailing blank lines an
            // item already holds.
            if (i < selected.Count - 1)
                builder.AppendLine();
        }

        return builder.ToString().Trim();
    }

    private static void AppendLines(System.Text.StringBuilder builder, IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            builder.AppendLine(line);
        }
    }

    /// <summary>
    /// CRLF is replaced first, so it becomes one line break instead of two when lone CRs are
    /// converted.
    /// </summary>
    private static IEnumerable<string> NormalizeLines(string value)
        => value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

    /// <summary>
    /// Header holds the lines before the first item; PlaceholderItemsDropped counts the numbered
    /// lines removed as placeholders.
    /// </summary>
    private sealed record DetectedContent(
        List<string> Header,
        List<DetectedItem> Items,
        int PlaceholderItemsDropped);

    private sealed class DetectedItem
    {
        public DetectedItem(int number)
        {
            Number = number;
        }

        public int Number { get; }
        public List<string> Lines { get; } = new();
    }
}

/// <summary>
/// On the fallback paths the content fields hold the full trimmed texts and SelectedItemCount is 0;
/// SolutionSubsetApplied and SolutionSlicingApplied always carry the same value.
/// </summary>
public sealed record MaterialItemSelectionResult(
    string StudentContent,
    string SolutionContent,
    int SelectedItemCount,
    bool SolutionSubsetApplied,
    bool ExtractionFailed,
    IReadOnlyList<string> Warnings)
{
    public int StudentItemsDetected { get; init; }
    public int StudentItemsSelected { get; init; }
    public int StudentPlaceholderItemsDropped { get; init; }
    public bool StudentSlicingApplied { get; init; }
    public int SolutionItemsDetected { get; init; }
    public int SolutionItemsSelected { get; init; }
    public bool SolutionSlicingApplied { get; init; }
    public bool CountMismatch { get; init; }
}
