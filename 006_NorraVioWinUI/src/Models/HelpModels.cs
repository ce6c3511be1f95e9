/*
 * Immutable records for help: a search hit pairing an article with its integer score, and a
 * descriptive entry for one error code.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models;

public sealed record HelpSearchResult(HelpArticle Article, int Score);

public sealed record ErrorHelpEntry(
    string Code,
    string Title,
    string ShortExplanation,
    IReadOnlyList<string> LikelyCauses,
    IReadOnlyList<string> RecommendedActions,
    IReadOnlyList<string> RelatedHelpArticleIds,
    string Severity,
    bool UserCanResolve);
