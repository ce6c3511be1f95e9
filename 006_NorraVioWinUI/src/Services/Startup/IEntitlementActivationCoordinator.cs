/*
 * Declares a two-step offline activation. PreviewAsync checks an activation code against an
 * explicit candidate path, or one found through the discovery context, and returns a preview.
 * ConfirmAsync then takes that preview type with an activation code to produce an
 * EntitlementSnapshot.
 */
using NorraVio.Infrastructure.Entitlements;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IEntitlementActivationCoordinator
{
    Task<OfflineEntitlementActivationPreview> PreviewAsync(
        string activationCode,
        string? explicitCandidatePath,
        OfflineEntitlementDiscoveryContext discoveryContext,
        EntitlementEvaluationContext evaluationContext,
        CancellationToken cancellationToken = default);
    Task<EntitlementSnapshot> ConfirmAsync(
        OfflineEntitlementActivationPreview preview,
        string activationCode,
        EntitlementEvaluationContext evaluationContext,
        CancellationToken cancellationToken = default);
}
