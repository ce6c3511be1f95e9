/*
 * Parses "answer|clue" lines, checks them, then tries each word as a seed laid Across at the
 * origin and greedily attaches the other words perpendicular to an already placed word at a shared
 * letter, whenever Fits accepts the position. Fits rebuilds the cell map from the placed entries
 * through Cells on every call. The first seed that places every word and stays within 40×40 is
 * shifted to a zero origin, numbered by distinct start cells and rendered as a blank grid and an
 * answer grid.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Materials;

// Recherche déterministe et bien bornée d'une vraie grille de mots croisés :
// premier semis, puis croisements à l'intersection des lettres communes.
public static class CrosswordLayoutEngine
{
    public static bool TryBuild(string pairs, int count, out CrosswordLayout? layout)
    {
        layout = null;
        // Lines with more or fewer than one '|' are dropped, answers lose whitespace and hyphens,
        // and a row whose answer is ANSWER or whose clue is CLUE is skipped.
        var words = pairs
            .Split('\n')
            .Where(line => line.Contains('|'))
            .Select(line => line.Split('|'))
            .Where(cells => cells.Length == 2)
            .Select(cells => (Answer: Regex.Replace(cells[0].Trim().ToUpperInvariant(), @"[\s\-]", ""), Clue: cells[1].Trim()))
            .Where(word => word.Answer != "ANSWER" && word.Clue != "CLUE")
            .ToList();
        // Any bad entry rejects the whole set instead of being filtered: 2 to 20 words, exactly
        // count when count is positive, letter-only answers of 2 to 20 characters, clues of at
        // least 3 characters, no repeated answer.
        if (words.Count is < 2 or > 20 || (count > 0 && words.Count != count)
            || words.Any(w => w.Answer.Length is < 2 or > 20 || !w.Answer.All(char.IsLetter) || w.Clue.Length < 3)
            || words.Select(w => w.Answer).Distinct().Count() != words.Count)
            return false;
        // Longest first with an ordinal tie-break makes every run identical and tries long seeds
        // first.
        words = words.OrderByDescending(w => w.Answer.Length).ThenBy(w => w.Answer, StringComparer.Ordinal).ToList();
        for (int seed = 0; seed < words.Count; seed++)
        {
            var placed = new List<CrosswordEntry> { new(words[seed].Answer, words[seed].Clue, 0, 0, CrosswordDirection.Across, 0) };
            var remaining = words.Where((_, index) => index != seed).ToList();
            while (remaining.Count > 0)
            {
                bool progress = false;
                // A snapshot because remaining shrinks inside the loop; placed is re-read per
                // word, so a word placed in this pass can anchor later words in it.
                foreach (var word in remaining.ToList())
                {
                    CrosswordEntry? candidate = null;
                    foreach (var existing in placed.ToList())
                        for (int i = 0; i < existing.Answer.Length && candidate is null; i++)
                            for (int j = 0; j < word.Answer.Length && candidate is null; j++)
                            {
                                if (existing.Answer[i] != word.Answer[j]) continue;
                                var direction = existing.Direction == CrosswordDirection.Across ? CrosswordDirection.Down : CrosswordDirection.Across;
                                // Example: existing Across at (2,5) with i=3 gives shared cell
                                // (2,8); the new Down word with j=1 then starts at (1,8).
                                int row = existing.StartRow + (existing.Direction == CrosswordDirection.Down ? i : 0) - (direction == CrosswordDirection.Down ? j : 0);
                                int col = existing.StartColumn + (existing.Direction == CrosswordDirection.Across ? i : 0) - (direction == CrosswordDirection.Across ? j : 0);
                                var entry = new CrosswordEntry(word.Answer, word.Clue, row, col, direction, 0);
                                if (Fits(entry, placed)) candidate = entry;
                            }
                    if (candidate is null) continue;
                    placed.Add(candidate);
                    remaining.Remove(word);
                    progress = true;
                }
                // A full pass placing nothing means the rest cannot attach, so this seed is
                // abandoned.
                if (!progress) break;
            }
            if (remaining.Count > 0) continue;
            int minRow = placed.Min(e => e.StartRow), minCol = placed.Min(e => e.StartColumn);
            placed = placed.Select(e => e with { StartRow = e.StartRow - minRow, StartColumn = e.StartColumn - minCol }).OrderBy(e => e.StartRow).ThenBy(e => e.StartColumn).ToList();
            // An Across and a Down word starting in the same cell share one number; numbers follow
            // row, then column order.
            var starts = placed.Select(e => (e.StartRow, e.StartColumn)).Distinct().ToList();
            placed = placed.Select(e => e with { Number = starts.IndexOf((e.StartRow, e.StartColumn)) + 1 }).ToList();
            var grid = Cells(placed);
            int rows = grid.Keys.Max(p => p.Row) + 1, cols = grid.Keys.Max(p => p.Col) + 1;
            // An oversized grid is not trimmed; the next seed is tried.
            if (rows > 40 || cols > 40) continue;
            string Template(bool answers)
            {
                var builder = new StringBuilder();
                for (int r = 0; r < rows; r++)
                {
                    // Filled cells show '□' in the puzzle or the letter in the key; empty cells
                    // become '■'.
                    for (int c = 0; c < cols; c++) builder.Append(grid.TryGetValue((r, c), out char letter) ? (answers ? letter : '□') : '■');
                    builder.AppendLine();
                }
                return builder.ToString().TrimEnd();
            }
            layout = new CrosswordLayout(placed, Template(false), Template(true));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Where two entries cross, the later one writes the cell; Fits ensures both letters agree.
    /// </summary>
    private static Dictionary<(int Row, int Col), char> Cells(IEnumerable<CrosswordEntry> entries)
    {
        var cells = new Dictionary<(int, int), char>();
        foreach (var entry in entries)
            for (int i = 0; i < entry.Answer.Length; i++)
                cells[(entry.StartRow + (entry.Direction == CrosswordDirection.Down ? i : 0),
                    entry.StartColumn + (entry.Direction == CrosswordDirection.Across ? i : 0))] = entry.Answer[i];
        return cells;
    }

    private static bool Fits(CrosswordEntry entry, List<CrosswordEntry> placed)
    {
        var cells = Cells(placed);
        int dr = entry.Direction == CrosswordDirection.Down ? 1 : 0, dc = entry.Direction == CrosswordDirection.Across ? 1 : 0;
        // The cells just before the start and just after the end must be empty, or the word would
        // run into another.
        if (cells.ContainsKey((entry.StartRow - dr, entry.StartColumn - dc)) || cells.ContainsKey((entry.StartRow + dr * entry.Answer.Length, entry.StartColumn + dc * entry.Answer.Length))) return false;
        int crossings = 0;
        for (int i = 0; i < entry.Answer.Length; i++)
        {
            var position = (entry.StartRow + dr * i, entry.StartColumn + dc * i);
            // An occupied cell must hold the same letter and belong to a word of the other
            // direction; an empty cell needs empty side neighbours, so no parallel words touch.
            if (cells.TryGetValue(position, out char letter))
            {
                if (letter != entry.Answer[i] || placed.Any(e => e.Direction == entry.Direction && Cells(new[] { e }).ContainsKey(position))) return false;
                crossings++;
            }
            else if (cells.ContainsKey((position.Item1 + dc, position.Item2 + dr)) || cells.ContainsKey((position.Item1 - dc, position.Item2 - dr))) return false;
        }
        // A word touching nothing is rejected, keeping the grid connected.
        return crossings > 0;
    }
}
