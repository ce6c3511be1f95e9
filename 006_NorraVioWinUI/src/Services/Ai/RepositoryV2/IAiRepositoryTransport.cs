/*
 * Fetches a repository document by relative path, capped at maximumBytes, asynchronously and with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryTransport
{
    Task<AiRepositoryTransportResult> GetAsync(
        string relativePath,
        long maximumBytes,
        CancellationToken cancellationToken);
}
