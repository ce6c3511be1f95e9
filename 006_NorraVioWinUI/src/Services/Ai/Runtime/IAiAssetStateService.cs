/*
 * Reports the state of each asset asynchronously as a read-only list.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiAssetStateService
{
    Task<IReadOnlyList<AiAssetState>> GetAssetStatesAsync(CancellationToken cancellationToken = default);
}
