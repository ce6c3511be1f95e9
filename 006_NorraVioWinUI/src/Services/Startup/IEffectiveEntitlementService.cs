/*
 * Declares an asynchronous, cancellable evaluation that yields an EffectiveEntitlement.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IEffectiveEntitlementService
{
    Task<EffectiveEntitlement> EvaluateAsync(CancellationToken cancellationToken = default);
}
