/*
 * Builds the list of help articles when constructed, in two steps. First it reads index.json and
 * the content file each index entry names. Then it adds one article per Markdown file found
 * directly under the windows folder. The result is cached for GetArticles. Version comes from the
 * index and is stamped onto the window articles, so it must be set before they are loaded.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed class HelpDocumentationRepository : IHelpDocumentationRepository
{
    private readonly IReadOnlyList<HelpArticle> _articles;

    public string Version { get; }

    public HelpDocumentationRepository()
    {
        try
        {
            var root = Path.Combine(AppContext.BaseDirectory, "Assets", "Help");
            var index = JsonSerializer.Deserialize<HelpIndex>(
                File.ReadAllText(Path.Combine(root, "index.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new HelpIndex();
            Version = index.Version;
            // Index entries are dropped when their Id is blank or their content file is missing.
            // For duplicate ids, ignoring case, the first entry is kept.
            var articles = index.Articles
                .Where(article => !string.IsNullOrWhiteSpace(article.Id) &&
                                  File.Exists(Path.Combine(root, article.ContentFile)))
                .GroupBy(article => article.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(article => new HelpArticle(
                    article,
                    File.ReadAllText(Path.Combine(root, article.ContentFile))))
                .ToList();
            // Window articles come after the index articles. The following dedup keeps the first
            // article for each id, so an index article whose id equals "window-" plus a slug wins
            // over the window file.
            articles.AddRange(LoadWindowArticles(root));
            _articles = articles
                .GroupBy(article => article.Descriptor.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }
        catch
        {
            // Any exception, including one from reading a window file, discards every article.
            Version = "fallback";
            _articles = Array.Empty<HelpArticle>();
        }
    }

    public IReadOnlyList<HelpArticle> GetArticles() => _articles;

    private IReadOnlyList<HelpArticle> LoadWindowArticles(string root)
    {
        var windows = Path.Combine(root, "windows");
        if (!Directory.Exists(windows))
            return Array.Empty<HelpArticle>();
        return Directory.GetFiles(windows, "*.md", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var content = File.ReadAllText(path);
                var slug = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                // The title is the text after the first trimmed line that starts with "# ", so "#
                // Export Settings" gives "Export Settings". Without such a line, the slug
                // "export-settings" gives "export settings".
                var title = content.Split('\n')
                    .Select(line => line.Trim())
                    .FirstOrDefault(line => line.StartsWith("# ", StringComparison.Ordinal))
                    ?[2..].Trim() ?? slug.Replace('-', ' ');
                // The id prefix "window-" is what HelpSearchService uses to give page matches a
                // higher bonus. The hyphen-split slug parts plus the title are supplied as search
                // words.
                return new HelpArticle(new HelpArticleDescriptor(
                    "window-" + slug,
                    title,
                    Version,
                    new[] { slug },
                    slug.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Append(title)
                        .ToList(),
                    Array.Empty<string>(),
                    Path.GetRelativePath(root, path).Replace('\\', '/'),
                    Array.Empty<string>()), content);
            })
            .ToList();
    }

    private sealed class HelpIndex
    {
        public string Version { get; set; } = "1.0";
        public List<HelpArticleDescriptor> Articles { get; set; } = new();
    }
}
