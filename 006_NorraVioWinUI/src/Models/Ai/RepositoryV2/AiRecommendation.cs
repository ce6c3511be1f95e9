/*
 * Groups capabilities under an ID with minimum and maximum portfolio sizes and string-keyed
 * preferences, each holding a list of portfolio roles.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiRecommendationPreference(IReadOnlyList<AiPortfolioRole> RolePriority);

public sealed record AiRecommendationGroup(
    string GroupId,
    IReadOnlyList<string> Capabilities,
    int MinimumPortfolioSize,
    int MaximumPortfolioSize,
    IReadOnlyDictionary<string, AiRecommendationPreference> Preferences);
