/*
 * Downloads one index release's archive to the given part path, reporting the outcome as a
 * manifest failure value.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public interface IAiRepositoryIndexV1ArchiveDownloader
{
    Task<AiPackageManifestV1Failure> DownloadAsync(AiRepositoryIndexV1Release release, string partPath, CancellationToken cancellationToken = default);
}
