/*
 * Returns the states of the standard AI assets from a single asynchronous call.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IStandardAiAssetStateService
{
    Task<IReadOnlyList<StandardAiAssetState>> GetStandardAssetStatesAsync(CancellationToken cancellationToken = default);
}
