/*
 * Runs a caller-supplied operation for a capability with a reason string, handing it a token and
 * returning its result.
 */
using NorraVio.WinUI.Models.Creative;

namespace NorraVio.WinUI.Services.Creative;

public interface ICreativeJobCoordinator
{
    Task<T> ExecuteHeavyAsync<T>(
        CreativeCapability capability,
        string reason,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default);
}
