/*
 * Supplies versioned help articles and a context-aware search whose result limit defaults to
 * three.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IHelpDocumentationRepository
{
    string Version { get; }
    IReadOnlyList<HelpArticle> GetArticles();
}

public interface IHelpSearchService
{
    IReadOnlyList<HelpSearchResult> Search(string query, HelpContext context, int maximumResults = 3);
}
