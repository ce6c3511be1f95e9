/*
 * Loads an endpoint URI from Assets/ai-catalog-endpoint.txt and returns null when the file is
 * absent, unreadable or fails TryParse's checks. Any URI it accepts is normalized to end in a
 * slash.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public static class ContractsRepositoryEndpointConfiguration
{
    public static Uri? Resolve()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "ai-catalog-endpoint.txt");
            return File.Exists(path) && TryParse(File.ReadAllText(path), out var uri) ? uri : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool TryParse(string value, out Uri? endpoint)
    {
        endpoint = null;
        // The trimmed text must be a single line and an absolute HTTPS URI with no credentials,
        // query, fragment or loopback host, and it must not point at a /models/v2/ path or a
        // catalog.json file.
        if (string.IsNullOrWhiteSpace(value)
            || value.Trim().IndexOfAny(['\r', '\n']) >= 0
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.IsLoopback
            || uri.AbsolutePath.Contains("/models/v2/", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.EndsWith("catalog.json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        endpoint = new Uri(uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/");
        return true;
    }
}
