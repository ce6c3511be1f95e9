/*
 * Resolves a capability to a status asynchronously. The token defaults to none, so a caller can
 * leave cancellation out.
 */
using NorraVio.WinUI.Models.Creative;

namespace NorraVio.WinUI.Services.Creative;

public interface ICreativeCapabilityResolver
{
    /// <summary>
    /// Assesses a creative capability.
    /// </summary>
    Task<CreativeCapabilityStatus> AssessAsync(
        CreativeCapability capability,
        CancellationToken cancellationToken = default);
}
