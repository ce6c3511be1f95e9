/*
 * Declares asynchronous validation of a signed entitlement token into a validated online grant.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IOnlineEntitlementTokenValidator
{
    Task<ValidatedOnlineEntitlementGrant> ValidateAsync(
        string signedEntitlementToken,
        CancellationToken cancellationToken = default);
}
