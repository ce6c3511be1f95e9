/*
 * Builds broker options from Assets/repository-broker-endpoint.txt and falls back to a null
 * BaseUri when the file is missing, unreadable or invalid. Validation follows the catalog
 * endpoint's rules, except that no path is rejected.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record RepositoryBrokerOptions(Uri? BaseUri)
{
    public static RepositoryBrokerOptions Resolve()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "repository-broker-endpoint.txt");
            return File.Exists(path) && TryParse(File.ReadAllText(path), out var uri)
                ? new RepositoryBrokerOptions(uri)
                : new RepositoryBrokerOptions(BaseUri: null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a null BaseUri; other exceptions propagate.
            return new RepositoryBrokerOptions(BaseUri: null);
        }
    }

    private static bool TryParse(string text, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(text)
            || text.Trim().IndexOfAny(['\r', '\n']) >= 0
            || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var value)
            || value.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(value.UserInfo)
            || !string.IsNullOrEmpty(value.Query)
            || !string.IsNullOrEmpty(value.Fragment)
            || value.IsLoopback)
        {
            return false;
        }

        uri = new Uri(value.AbsoluteUri.EndsWith('/') ? value.AbsoluteUri : value.AbsoluteUri + "/");
        return true;
    }
}
