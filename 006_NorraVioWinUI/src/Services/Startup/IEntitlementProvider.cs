/*
 * Declares a pluggable entitlement provider identified by ProviderKind. Callers can ask
 * CanHandleAsync whether the provider applies to a context. They can then evaluate, activate from
 * a request, refresh an existing snapshot, or deactivate. Evaluation, activation and refresh each
 * return an EntitlementSnapshot, and all five methods accept a cancellation token.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IEntitlementProvider
{
    string ProviderKind { get; }

    Task<bool> CanHandleAsync(
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default);

    Task<EntitlementSnapshot> EvaluateAsync(
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default);

    Task<EntitlementSnapshot> ActivateAsync(
        EntitlementActivationRequest request,
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default);

    Task<EntitlementSnapshot> RefreshAsync(
        EntitlementSnapshot currentEntitlement,
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default);

    Task DeactivateAsync(
        EntitlementDeactivationRequest request,
        CancellationToken cancellationToken = default);
}
