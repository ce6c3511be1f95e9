/*
 * Flattens an evaluated entitlement into a small record of access path, status, repository
 * eligibility, portfolio, update expiry and failure category for diagnostic output.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record EffectiveEntitlementDiagnostic(
    EntitlementAccessPath Source,
    EntitlementStatus Status,
    bool RepositoryEligible,
    RepositoryPortfolioClass Portfolio,
    DateTimeOffset? UpdatesValidUntil,
    string SafeFailureCategory);

public static class EffectiveEntitlementDiagnostics
{
    /// <summary>
    /// Copies each field one to one; SafeDiagnosticState is carried over as SafeFailureCategory.
    /// </summary>
    public static EffectiveEntitlementDiagnostic Project(EffectiveEntitlement entitlement)
        => new(entitlement.Source, entitlement.Status, entitlement.RepositoryAccessEligible, entitlement.RepositoryPortfolio, entitlement.RepositoryUpdatesUntil, entitlement.SafeDiagnosticState);
}
