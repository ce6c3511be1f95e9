/*
 * Acquires the remote repository for a given repository mode asynchronously and returns an
 * acquisition result.
 */
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRemoteRepositoryService
{
    Task<AiRepositoryAcquisitionResult> AcquireAsync(
        AiRepositoryMode mode,
        CancellationToken cancellationToken = default);
}
