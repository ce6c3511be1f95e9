// Second declarations of import types that the build declares once elsewhere, from the first
// commit; kept out of the build.
namespace NorraVio.WinUI.Services.Import;

public interface IWebSourceRefreshService
{
    Task<WebImportResult> LoadCandidateAsync(ContextItem item,CancellationToken cancellationToken=default);
}

public enum WikimediaCommonsMediaFilter
{
    Any,
    Audio,
    Video
}
