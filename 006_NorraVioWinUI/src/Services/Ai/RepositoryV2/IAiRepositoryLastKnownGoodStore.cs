/*
 * Keeps the last known good V2 repository: read the active metadata alone, load the full bundle,
 * or commit new metadata with candidate bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryLastKnownGoodStore
{
    Task<AiRepositoryLkgMetadata> ReadActiveMetadataAsync(CancellationToken cancellationToken);

    Task<AiRepositoryLkgBundle> LoadAsync(CancellationToken cancellationToken);

    Task CommitAsync(
        AiRepositoryLkgMetadata metadata,
        AiRepositoryCandidateBytes bytes,
        CancellationToken cancellationToken);
}
