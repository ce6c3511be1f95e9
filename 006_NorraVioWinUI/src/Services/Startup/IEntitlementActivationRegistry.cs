/*
 * Declares a registry that takes an activated entitlement snapshot and asynchronously returns the
 * registered snapshot.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IEntitlementActivationRegistry
{
    Task<EntitlementSnapshot> RegisterAsync(
        EntitlementSnapshot activatedEntitlement,
        CancellationToken cancellationToken = default);
}
