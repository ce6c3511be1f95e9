/*
 * Decides whether a transformed text differs enough from its original by comparing word tokens.
 * Both strings are normalized, split into runs of letters and digits, and compared with a
 * word-level edit distance.
 */
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai;

public static class SparkleTextTransformationComparer
{
    public static bool IsMeaningfullyChanged(string original, string transformed)
    {
        var originalTokens = Tokens(original);
        var transformedTokens = Tokens(transformed);
        // When either side has no tokens, the text counts as changed only if the other side has
        // some; two empty texts are unchanged.
        if (originalTokens.Length == 0 || transformedTokens.Length == 0)
            return originalTokens.Length != transformedTokens.Length;
        if (originalTokens.SequenceEqual(transformedTokens, StringComparer.Ordinal))
            return false;
        var distance = TokenEditDistance(originalTokens, transformedTokens);
        var fraction = (double)distance / Math.Max(originalTokens.Length, transformedTokens.Length);
        // Any differing token lists have a distance of at least 1, so a single-word edit passes
        // only when the longer list has at most 8 tokens: 1/8 = 0.125 passes, 1/9 ≈ 0.111 does
        // not.
        return distance >= 2 || fraction >= 0.12;
    }

    private static string[] Tokens(string value)
        => Regex.Matches(AiLanguageCatalog.Normalize(value), @"[\p{L}\p{Nd}]+", RegexOptions.CultureInvariant)
            .Select(match => match.Value).ToArray();

    /// <summary>
    /// Computes the Levenshtein distance over tokens with two rolling rows that are swapped after
    /// each row, so the final result sits in previous.
    /// </summary>
    private static int TokenEditDistance(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        var previous = Enumerable.Range(0, right.Count + 1).ToArray();
        var current = new int[right.Count + 1];
        for (var row = 1; row <= left.Count; row++)
        {
            current[0] = row;
            for (var column = 1; column <= right.Count; column++)
                current[column] = string.Equals(left[row - 1], right[column - 1], StringComparison.Ordinal)
                    ? previous[column - 1]
                    : 1 + Math.Min(previous[column - 1], Math.Min(previous[column], current[column - 1]));
            (previous, current) = (current, previous);
        }
        return previous[right.Count];
    }
}
