/*
 * Activates an execution profile from one activation request asynchronously and returns the
 * activation result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiExecutionProfileActivationService
{
    Task<AiProfileActivationResult> ActivateAsync(
        AiProfileActivationRequest request,
        CancellationToken cancellationToken = default);
}
