/*
 * Orders package version strings in a semantic-version style. Each string is trimmed, anything
 * after '+' is dropped, and the rest is split into numeric core parts and dot-separated prerelease
 * identifiers. Parsed versions are compared core first, then prerelease. If either string fails to
 * parse, both strings fall back to a case-insensitive ordinal comparison.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiPackageVersionComparer : IComparer<string>
{
    /// <summary>
    /// Shared instance; the comparer holds no state.
    /// </summary>
    public static AiPackageVersionComparer Instance { get; } = new();

    public int Compare(string? left, string? right)
    {
        // Covers the same instance and two nulls, which both give 0.
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        // If only one side parses, the code drops to the plain string comparison below.
        if (TryParse(left, out var leftVersion) && TryParse(right, out var rightVersion))
        {
            var coreCompare = CompareCore(leftVersion.Core, rightVersion.Core);
            if (coreCompare != 0)
            {
                return coreCompare;
            }

            return ComparePrerelease(leftVersion.Prerelease, rightVersion.Prerelease);
        }

        // Nulls compare as empty strings, so null sorts before any non-empty value.
        return StringComparer.OrdinalIgnoreCase.Compare(left ?? string.Empty, right ?? string.Empty);
    }

    private static bool TryParse(string? value, out ParsedVersion parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only the first '+' and first '-' split, so "1.0-rc-1+a+b" yields core "1.0" and
        // prerelease "rc-1".
        var buildParts = value.Trim().Split('+', 2, StringSplitOptions.None);
        var releaseParts = buildParts[0].Split('-', 2, StringSplitOptions.None);
        var coreParts = releaseParts[0].Split('.', StringSplitOptions.None);
        if (coreParts.Length is < 1 or > 4)
        {
            return false;
        }

        // Short cores are padded with zeros to three parts, e.g. "1.2" becomes [1,2,0]; four parts
        // stay four.
        var core = new int[Math.Max(3, coreParts.Length)];
        for (var index = 0; index < coreParts.Length; index++)
        {
            // Empty parts, as in "1..2", fail int.TryParse and reject the whole string.
            if (!int.TryParse(coreParts[index], out core[index]) || core[index] < 0)
            {
                return false;
            }
        }

        var prerelease = releaseParts.Length == 2
            ? releaseParts[1].Split('.', StringSplitOptions.None)
            : [];
        parsed = new ParsedVersion(core, prerelease);
        return true;
    }

    private static int CompareCore(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        var count = Math.Max(left.Count, right.Count);
        for (var index = 0; index < count; index++)
        {
            var leftValue = index < left.Count ? left[index] : 0;
            var rightValue = index < right.Count ? right[index] : 0;
            var compare = leftValue.CompareTo(rightValue);
            if (compare != 0)
            {
                return compare;
            }
        }

        return 0;
    }

    private static int ComparePrerelease(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // A version with no prerelease ranks above one with it, so "1.0.0" is greater than
        // "1.0.0-beta".
        if (left.Count == 0 || right.Count == 0)
        {
            return left.Count == right.Count ? 0 : left.Count == 0 ? 1 : -1;
        }

        var count = Math.Max(left.Count, right.Count);
        for (var index = 0; index < count; index++)
        {
            // When all shared identifiers are equal, the shorter list sorts first: "alpha" is less
            // than "alpha.1".
            if (index >= left.Count)
            {
                return -1;
            }

            if (index >= right.Count)
            {
                return 1;
            }

            var leftIsNumber = int.TryParse(left[index], out var leftNumber);
            var rightIsNumber = int.TryParse(right[index], out var rightNumber);
            // Two numeric identifiers compare by value (2 < 10). A numeric identifier sorts before
            // an alphanumeric one. Two alphanumeric identifiers compare ordinally, so case matters
            // here.
            var compare = leftIsNumber && rightIsNumber
                ? leftNumber.CompareTo(rightNumber)
                : leftIsNumber != rightIsNumber
                    ? leftIsNumber ? -1 : 1
                    : StringComparer.Ordinal.Compare(left[index], right[index]);
            if (compare != 0)
            {
                return compare;
            }
        }

        return 0;
    }

    private readonly record struct ParsedVersion(int[] Core, string[] Prerelease);
}
