using NorraVio.Security.Entitlements;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Provider that exposes a preview (validation result without activation registration)
/// for a candidate offline package.
/// </summary>
public interface IOfflineFileEntitlementProvider : IEntitlementProvider
{
    /// <summary>
    /// Offline package family this provider accepts.
    /// </summary>
    OfflineEntitlementFamily Family { get; }

    /// <summary>
    /// Validates candidatePath with the activation code but registers nothing; use ActivateAsync to
    /// commit.
    /// </summary>
    Task<EntitlementValidationResult> PreviewAsync(
        string activationCode,
        string candidatePath,
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default);
}
