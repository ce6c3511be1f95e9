/*
 * Builds an import result from fetched page data plus the originally requested address.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IWebContentExtractor
{
    WebImportResult Extract(WebFetchResult fetch, string originalAddress);
}
