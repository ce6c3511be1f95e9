using System.Text.Json.Nodes;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Reads the provenance that WikimediaCommonsProvenance stored on an imported Commons file.
/// Metadata that is missing, unreadable or from another provider gives IsCommons false.
/// </summary>
public sealed class WikimediaCommonsSourceInformation
{
    public bool IsCommons { get; init; }
    public string MediaKind { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Creator { get; init; }
    public string Licence { get; init; } = string.Empty;
    public string Attribution { get; init; } = string.Empty;
    public string MimeType { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public string LocalSha256 { get; init; } = string.Empty;
    public Uri? CommonsPageUri { get; init; }

    public static WikimediaCommonsSourceInformation Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new WikimediaCommonsSourceInformation();
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject root || root["sourceProvider"]?.ToString() != "WikimediaCommons")
            {
                return new WikimediaCommonsSourceInformation();
            }

            string Text(string key) => root[key]?.ToString() ?? string.Empty;
            return new WikimediaCommonsSourceInformation
            {
                IsCommons = true,
                MediaKind = Text("MediaKind"),
                Title = Text("DisplayTitle"),
                Creator = root["Creator"]?.ToString(),
                Licence = Text("licenceName"),
                Attribution = Text("Attribution"),
                MimeType = Text("MimeType"),
                FileSizeBytes = long.TryParse(Text("FileSizeBytes"), out var size) ? size : 0,
                LocalSha256 = Text("sha256"),
                CommonsPageUri = Uri.TryCreate(Text("CommonsPageUri"), UriKind.Absolute, out var page) && page.Scheme == Uri.UriSchemeHttps ? page : null
            };
        }
        catch (System.Text.Json.JsonException)
        {
            return new WikimediaCommonsSourceInformation();
        }
    }
}
