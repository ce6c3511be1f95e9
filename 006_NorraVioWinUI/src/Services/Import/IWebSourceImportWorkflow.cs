/*
 * Loads a preview for a web address and returns a web import result.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IWebSourceImportWorkflow
{
    Task<WebImportResult> LoadPreviewAsync(
        string address,
        CancellationToken cancellationToken = default);
}
