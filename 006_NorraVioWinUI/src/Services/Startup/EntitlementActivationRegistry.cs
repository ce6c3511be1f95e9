/*
 * Confirms an activated entitlement in two steps: it first checks the snapshot itself, then asks
 * the entitlement service for a fresh evaluation and accepts that result only when it matches the
 * activated one. Any rejection returns a copy of the activated snapshot marked invalid, rather
 * than throwing.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Verifies an activated package through the normal offline issuer-trust path before bootstrap readiness
/// can persist trusted entitlement snapshots.
/// </summary>
public sealed class EntitlementActivationRegistry : IEntitlementActivationRegistry
{
    private readonly IEntitlementService _entitlements;

    public EntitlementActivationRegistry(IEntitlementService entitlements)
        => _entitlements = entitlements;

    public async Task<EntitlementSnapshot> RegisterAsync(
        EntitlementSnapshot activatedEntitlement,
        CancellationToken cancellationToken = default)
    {
        // Only Active or InternalValidation snapshots with a valid signature go on. Any other
        // snapshot is rejected without calling the service.
        if (activatedEntitlement.Status is not EntitlementStatus.Active and not EntitlementStatus.InternalValidation
            || !activatedEntitlement.IsSignatureValid)
        {
            return RegistrationFailure(activatedEntitlement);
        }

        var evaluated = await _entitlements.EvaluateAsync(cancellationToken);
        return IsSameRegisteredEntitlement(activatedEntitlement, evaluated)
            ? evaluated
            : RegistrationFailure(activatedEntitlement);
    }

    private static bool IsSameRegisteredEntitlement(
        EntitlementSnapshot activated,
        EntitlementSnapshot registered)
    {
        if (registered.Status is not EntitlementStatus.Active and not EntitlementStatus.InternalValidation
            || !registered.IsSignatureValid)
        {
            return false;
        }

        // For the SubjectModule family only the modules are compared. The activated set must be
        // non-empty and each of its modules must appear in the registered set, so {A,B} against
        // {A,B,C} passes and an empty set fails. Family and issuer fingerprint are not checked
        // here.
        if (string.Equals(
            activated.EntitlementFamily,
            nameof(Security.Entitlements.OfflineEntitlementFamily.SubjectModule),
            StringComparison.Ordinal))
        {
            return activated.ActiveSubjectModules.Count > 0
                && activated.ActiveSubjectModules.All(registered.ActiveSubjectModules.Contains);
        }

        // Other families need an exact ordinal match on both family and issuer key fingerprint.
        return string.Equals(registered.EntitlementFamily, activated.EntitlementFamily, StringComparison.Ordinal)
            && string.Equals(
                registered.IssuerKeyFingerprint,
                activated.IssuerKeyFingerprint,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// The copy keeps the activated snapshot's other fields but drops every feature and records a
    /// failure category.
    /// </summary>
    private static EntitlementSnapshot RegistrationFailure(EntitlementSnapshot activated)
        => activated with
        {
            Status = EntitlementStatus.Invalid,
            FeatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            IsSignatureValid = false,
            SafeFailureCategory = "ActivationRegistrationFailed"
        };
}
