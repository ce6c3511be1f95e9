/*
 * Picks one artifact release for a platform and architecture. Revoked releases and those built for
 * another specific platform or architecture are dropped, the rest are sorted, and the first is
 * returned, or null if none remain. Version order uses a semantic-version comparison that pads
 * missing numeric parts with zero and ranks a release above its pre-releases. Pre-release parts
 * are compared as numbers or as case-insensitive text.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Selects exact artifact releases. No UI language, maturity class, or
/// repository ranking score participates in runtime selection.
/// </summary>
public sealed class AiRepositoryReleaseSelector : IAiRepositoryReleaseSelector
{
    public AiArtifactRelease? SelectPreferred(IEnumerable<AiArtifactRelease> releases, AiLifecycle lifecycle, AiPlatform platform = AiPlatform.Windows, AiArchitecture architecture = AiArchitecture.X64)
    {
        // Ordering keys, in turn: exactness of the platform and architecture match, official
        // (stable) channel first, newest version, then package id so that ties still give a stable pick.
        return releases
            .Where(x => lifecycle.ArtifactState(x.Identity) != AiLifecycleState.Revoked)
            .Where(x => x.Identity.Platform == platform || x.Identity.Platform == AiPlatform.Any)
            .Where(x => x.Identity.Architecture == architecture || x.Identity.Architecture == AiArchitecture.Any)
            .OrderBy(x => Rank(x.Identity, platform, architecture))
            .ThenBy(x => x.SourceChannel == AiRepositoryChannel.Stable ? 0 : 1)
            .ThenByDescending(x => x.Identity.PackageVersion, Comparer<string>.Create(CompareVersions))
            .ThenBy(x => x.Identity.PackageId, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// A lower rank means a closer match, and an exact platform outweighs an exact architecture. A
    /// Windows release built for Any architecture ranks 1, while an Any-platform X64 release ranks
    /// 2.
    /// </summary>
    private static int Rank(AiArtifactReleaseIdentity identity, AiPlatform platform, AiArchitecture architecture)
    {
        var platformPenalty = identity.Platform == platform ? 0 : 1;
        var architecturePenalty = identity.Architecture == architecture ? 0 : 1;
        return (platformPenalty, architecturePenalty) switch { (0, 0) => 0, (0, _) => 1, (_, 0) => 2, _ => 3 };
    }

    public int CompareVersions(string left, string right)
    {
        var a = SemanticVersion.Parse(left);
        var b = SemanticVersion.Parse(right);
        // Missing core parts count as zero, so 1.2 and 1.2.0 compare equal.
        var count = Math.Max(a.Core.Count, b.Core.Count);
        for (var i = 0; i < count; i++)
        {
            var comparison = (i < a.Core.Count ? a.Core[i] : 0).CompareTo(i < b.Core.Count ? b.Core[i] : 0);
            if (comparison != 0) return comparison;
        }

        // If either side has no pre-release part, the version without one is greater: 1.0.0 is
        // above 1.0.0-beta.
        if (a.PreRelease.Count is 0 || b.PreRelease.Count is 0)
            return a.PreRelease.Count == b.PreRelease.Count ? 0 : a.PreRelease.Count != 0 ? -1 : 1;

        count = Math.Max(a.PreRelease.Count, b.PreRelease.Count);
        for (var i = 0; i < count; i++)
        {
            // When all shared parts match, the shorter pre-release list is lower, so alpha sorts
            // below alpha.1.
            if (i >= a.PreRelease.Count) return -1;
            if (i >= b.PreRelease.Count) return 1;
            var leftPart = a.PreRelease[i];
            var rightPart = b.PreRelease[i];
            var leftNumber = int.TryParse(leftPart, out var leftValue);
            var rightNumber = int.TryParse(rightPart, out var rightValue);
            // Numeric parts sort before text parts, and two numeric parts compare by value, so 2
            // comes before 10.
            var comparison = leftNumber && rightNumber ? leftValue.CompareTo(rightValue) :
                leftNumber != rightNumber ? leftNumber ? -1 : 1 : StringComparer.OrdinalIgnoreCase.Compare(leftPart, rightPart);
            if (comparison != 0) return comparison;
        }

        return 0;
    }

    private sealed record SemanticVersion(IReadOnlyList<int> Core, IReadOnlyList<string> PreRelease)
    {
        /// <summary>
        /// Build metadata after '+' is dropped, and the first '-' splits the core from the
        /// pre-release. Each core part keeps only its leading digits, and a part with none becomes
        /// 0: '2rc' gives 2 and 'x' gives 0. Null input parses as an empty version.
        /// </summary>
        public static SemanticVersion Parse(string value)
        {
            var text = (value ?? string.Empty).Trim();
            var buildSeparator = text.IndexOf('+');
            if (buildSeparator >= 0) text = text[..buildSeparator];
            var preSeparator = text.IndexOf('-');
            var core = preSeparator >= 0 ? text[..preSeparator] : text;
            var pre = preSeparator >= 0 ? text[(preSeparator + 1)..] : string.Empty;
            return new SemanticVersion(
                core.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray(),
                pre.Split('.', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
