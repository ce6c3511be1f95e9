/*
 * Immutable help article records: a descriptor of lookup metadata and its content file, plus the
 * descriptor paired with loaded content.
 */
namespace NorraVio.WinUI.Models;

public sealed record HelpArticleDescriptor(
    string Id,
    string Title,
    string Version,
    IReadOnlyList<string> PageIds,
    IReadOnlyList<string> Keywords,
    IReadOnlyList<string> ErrorCodes,
    string ContentFile,
    IReadOnlyList<string> RelatedArticleIds);

public sealed record HelpArticle(HelpArticleDescriptor Descriptor, string Content);
