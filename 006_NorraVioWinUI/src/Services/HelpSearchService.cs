/*
 * Ranks the repository's articles against a free-text query and the current help context. It
 * tokenizes the query, scores each article from error codes, page ids and term matches, and
 * returns the best few with a positive score.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed class HelpSearchService : IHelpSearchService
{
    private readonly IHelpDocumentationRepository _repository;

    public HelpSearchService(IHelpDocumentationRepository repository)
    {
        _repository = repository;
    }

    public IReadOnlyList<HelpSearchResult> Search(
        string query,
        HelpContext context,
        int maximumResults = 3)
    {
        // Terms are lowercase runs of at least three letters, digits, underscores or hyphens,
        // deduplicated and capped at twenty. "Export fails E-42" gives "export", "fails" and
        // "e-42".
        var terms = Regex.Matches(
                query.ToLowerInvariant(),
                @"[\p{L}\p{N}_-]{3,}")
            .Select(match => match.Value)
            .Distinct()
            .Take(20)
            .ToList();
        // The result count is clamped to 1–5, so 0 returns at most one result and 10 at most five.
        // Equal scores are ordered by title.
        return _repository.GetArticles()
            .Select(article => new HelpSearchResult(article, Score(article, terms, context)))
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .ThenBy(result => result.Article.Descriptor.Title)
            .Take(Math.Clamp(maximumResults, 1, 5))
            .ToList();
    }

    private static int Score(
        HelpArticle article,
        IReadOnlyList<string> terms,
        HelpContext context)
    {
        var descriptor = article.Descriptor;
        var score = 0;
        // Each visible error adds 100 when its code is listed on the article, including errors
        // that repeat a code.
        foreach (var error in context.VisibleErrors)
        {
            if (descriptor.ErrorCodes.Contains(error.Code, StringComparer.OrdinalIgnoreCase))
                score += 100;
        }
        // A page match adds 90 for window articles and 35 otherwise, so the current window's own
        // page usually outranks index articles.
        if (descriptor.PageIds.Contains(context.PageId, StringComparer.OrdinalIgnoreCase))
            score += descriptor.Id.StartsWith("window-", StringComparison.OrdinalIgnoreCase) ? 90 : 35;

        // Each field counts at most once per term. For example, "export" found in both the title
        // and the content adds 16 + 3 = 19.
        foreach (var term in terms)
        {
            if (descriptor.ErrorCodes.Any(code => code.Contains(term, StringComparison.OrdinalIgnoreCase)))
                score += 60;
            if (descriptor.Title.Contains(term, StringComparison.OrdinalIgnoreCase))
                score += 16;
            if (descriptor.Keywords.Any(keyword => keyword.Contains(term, StringComparison.OrdinalIgnoreCase)))
                score += 12;
            if (article.Content.Contains(term, StringComparison.OrdinalIgnoreCase))
                score += 3;
        }
        return score;
    }
}
