/*
 * Checks a URI and reports the outcome as a web import result.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IWebFetchSecurityPolicy
{
    WebImportResult Validate(Uri uri);
}
