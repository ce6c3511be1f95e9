/*
 * Runs a V2 repository reset asynchronously and returns its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiRepositoryV2ResetService
{
    Task<AiRepositoryV2ResetResult> ExecuteAsync(CancellationToken cancellationToken = default);
}
