/*
 * Supplies the model catalog's fixed endpoint and release channel; an optional endpoint file in
 * the app's Assets folder is accepted only when it resolves to that same URI.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class OfficialAiCatalog
{
    public const string CatalogUrl = "https://downloads.example/models/v2/catalog.json";

    /// <summary>
    /// The channel is "beta" only when the trimmed variable equals "beta" exactly, case included;
    /// otherwise it is "stable".
    /// </summary>
    public static string Channel =>
        Environment.GetEnvironmentVariable("SOLDEREN_AI_CATALOG_CHANNEL")?.Trim() == "beta"
            ? "beta"
            : "stable";

    public static Uri ResolveConfiguredEndpoint()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "ai-catalog-endpoint.txt");
        try
        {
            if (File.Exists(path))
            {
                var resolution = NorraVio.WinUI.Services.Startup.ReleaseEndpointPolicy.LoadFile(path, null, true);
                // Only an endpoint equal to the fixed URI, compared case-insensitively, is
                // returned.
                if (resolution.Success && string.Equals(resolution.Endpoint.AbsoluteUri, CatalogUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return resolution.Endpoint;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Also reached after I/O or access errors; other exceptions propagate.
        return CatalogUri;
    }

    public static Uri CatalogUri { get; } = new(CatalogUrl, UriKind.Absolute);
}
