/*
 * Checks an offline entitlement payload against its issuer certificate's policy and the running
 * application's state, and returns the first failure category found, or None. Validate runs its
 * checks in a fixed order: schema and product, then family, then the issuer window, clock
 * rollback, the validity window, device binding, features, app version, and last the rules for
 * specific families. Helpers match feature names against namespace patterns, compare dotted
 * versions, and compare binding text through SHA-256 digests in fixed time. A record at the end
 * carries the header and byte sections of a parsed version-2 container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed class EntitlementPolicyValidator
{
    /// <summary>
    /// Each check returns at once, so a payload that breaks several rules reports only the earliest
    /// category in this order.
    /// </summary>
    public EntitlementFailureCategory Validate(OfflineEntitlementPayload payload, IssuerCertificate issuer, OfflineEntitlementFamily expectedFamily, EntitlementEvaluationPolicy applicationPolicy)
    {
        if (payload.PayloadSchemaVersion != 1) return EntitlementFailureCategory.UnsupportedPayloadSchema;
        if (!string.Equals(payload.ProductId, "NorraVio", StringComparison.Ordinal)) return EntitlementFailureCategory.ProductMismatch;
        if (payload.EntitlementFamily != expectedFamily || !issuer.Policy.AllowedFamilies.Contains(payload.EntitlementFamily)) return EntitlementFailureCategory.FamilyMismatch;
        // Issue and start instants must fall inside the issuer's half-open window [NotBefore,
        // NotAfter), while an explicit end may equal NotAfter because it is exclusive. The
        // serial-number match ties the payload to this exact certificate.
        if (!string.Equals(payload.IssuerPolicyReference, issuer.SerialNumber, StringComparison.Ordinal) || payload.IssuedAtUtc < issuer.Policy.NotBeforeUtc || payload.IssuedAtUtc >= issuer.Policy.NotAfterUtc || payload.ValidFromUtc < issuer.Policy.NotBeforeUtc || payload.ValidFromUtc >= issuer.Policy.NotAfterUtc || payload.ValidUntilExclusiveUtc is { } until && until > issuer.Policy.NotAfterUtc) return EntitlementFailureCategory.PolicyConstraintFailure;
        // An end at or before the start is reported as a schema problem, not expiry, because this
        // runs before the current time is consulted.
        if (payload.ValidUntilExclusiveUtc is { } explicitUntil && explicitUntil <= payload.ValidFromUtc) return EntitlementFailureCategory.UnsupportedPayloadSchema;
        // Any of three reference instants lying more than the tolerance ahead of NowUtc counts as
        // rollback. Example: highest observed 10:00 with a 5-minute tolerance fails at now 09:54
        // and passes at 09:56.
        if (applicationPolicy.HighestObservedUtc is { } highest && applicationPolicy.NowUtc < highest.Subtract(applicationPolicy.ClockRollbackTolerance) ||
            applicationPolicy.LastSuccessfulEvaluationUtc is { } last && applicationPolicy.NowUtc < last.Subtract(applicationPolicy.ClockRollbackTolerance) ||
            applicationPolicy.TrustedApplicationBuildUtc is { } build && applicationPolicy.NowUtc < build.Subtract(applicationPolicy.ClockRollbackTolerance)) return EntitlementFailureCategory.ClockRollbackDetected;
        if (applicationPolicy.NowUtc < payload.ValidFromUtc) return EntitlementFailureCategory.NotYetValid;
        // Issued-at may run ahead of now by up to the same tolerance, which allows small skew
        // between issuer and device clocks.
        if (payload.IssuedAtUtc > applicationPolicy.NowUtc.Add(applicationPolicy.ClockRollbackTolerance)) return EntitlementFailureCategory.NotYetValid;
        if (payload.ValidUntilExclusiveUtc is { } current && applicationPolicy.NowUtc >= current) return EntitlementFailureCategory.Expired;
        // A payload with no end is perpetual and is accepted only when the issuer policy allows
        // that.
        if (payload.ValidUntilExclusiveUtc is null && !issuer.Policy.AllowPerpetualEntitlements) return EntitlementFailureCategory.PolicyConstraintFailure;
        if (payload.ValidUntilExclusiveUtc is { } limited && issuer.Policy.MaximumEntitlementValidUntilUtc is { } maximum && limited > maximum) return EntitlementFailureCategory.PolicyConstraintFailure;
        if (!issuer.Policy.AllowedDeviceBindingModes.Contains(payload.DeviceBindingMode) || payload.AllowMultipleDevices && !issuer.Policy.AllowMultipleDevices) return EntitlementFailureCategory.PolicyConstraintFailure;
        // The binding value is compared only in SingleInstallationId mode; other modes skip this
        // check.
        if (payload.DeviceBindingMode == DeviceBindingMode.SingleInstallationId && !FixedTimeTextEquals(payload.DeviceBindingValue, applicationPolicy.DeviceBinding)) return EntitlementFailureCategory.DeviceBindingFailure;
        if (payload.FeatureSet.Any(feature => !FeatureAllowed(feature, issuer.Policy.AllowedFeatureNamespaces))) return EntitlementFailureCategory.FeatureUnavailable;
        if (!VersionAllowed(applicationPolicy.ApplicationVersion, payload.MinimumAppVersion, payload.MaximumAppVersion) || !VersionAllowed(applicationPolicy.ApplicationVersion, issuer.Policy.MinimumAppVersion, issuer.Policy.MaximumAppVersion)) return EntitlementFailureCategory.UnsupportedAppVersion;
        if (expectedFamily == OfflineEntitlementFamily.Beta2026Public)
        {
            // Evaluates to false for a perpetual payload, since the pattern does not match null.
            bool bounded = payload.ValidUntilExclusiveUtc is { } tested && tested <= EntitlementAlgorithms.Beta2026HardLimitUtc;
            // Requires no device binding together with permission for multiple devices.
            bool singleLicense = payload.DeviceBindingMode == DeviceBindingMode.None && payload.AllowMultipleDevices;
            bool issuerBounded = issuer.Policy.MaximumEntitlementValidUntilUtc is { } ceiling && ceiling <= EntitlementAlgorithms.Beta2026HardLimitUtc && !issuer.Policy.AllowPerpetualEntitlements;
            if (!string.Equals(payload.Edition, "Beta", StringComparison.Ordinal) || !string.Equals(payload.CampaignOrProgramId, "public-beta-2026", StringComparison.Ordinal) || !bounded || !singleLicense || !issuerBounded) return EntitlementFailureCategory.BetaProgramConstraintFailure;
        }
        // Add-on payloads need the SubjectModule edition, a non-blank module id and at least one
        // prerequisite, and every prerequisite must be one of the three listed base editions.
        if (expectedFamily == OfflineEntitlementFamily.SubjectModuleAddingOn && (!string.Equals(payload.Edition, "SubjectModule", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(payload.SubjectModuleId) || payload.PrerequisiteBaseEntitlements.Count == 0 || payload.PrerequisiteBaseEntitlements.Any(prerequisite => prerequisite is not ("Beta" or "Professional" or "Developer")))) return EntitlementFailureCategory.PolicyConstraintFailure;
        return EntitlementFailureCategory.None;
    }
    private static bool FeatureAllowed(string feature, IReadOnlySet<string> allowed)
    {
        foreach (string namespaceText in allowed)
        {
            // "*" admits every feature; otherwise an entry must equal the feature exactly under
            // ordinal comparison.
            if (namespaceText == "*" || string.Equals(namespaceText, feature, StringComparison.Ordinal)) return true;
            // A pattern such as "a.b.*" is trimmed to "a.b.", so it matches "a.b.c" but neither
            // "a.bc" nor "a.b" itself.
            if (namespaceText.EndsWith(".*", StringComparison.Ordinal) && feature.StartsWith(namespaceText[..^1], StringComparison.Ordinal)) return true;
        }
        return false;
    }
    private static bool VersionAllowed(string current, string? minimum, string? maximum)
    {
        // A current version that does not parse is rejected. A null bound leaves that side open,
        // but a bound that is present and does not parse also rejects. Example: current "2.1" with
        // minimum "2.0" and no maximum is allowed.
        if (!Version.TryParse(current, out Version? value)) return false;
        if (minimum is not null && (!Version.TryParse(minimum, out Version? lower) || value < lower)) return false;
        if (maximum is not null && (!Version.TryParse(maximum, out Version? upper) || value > upper)) return false;
        return true;
    }
    private static bool FixedTimeTextEquals(string left, string right)
    {
        if (left is null || right is null) return false;
        // Hashing first gives both inputs the same 32-byte length, so the fixed-time comparison
        // never depends on the original text lengths.
        byte[] leftHash = SHA256.HashData(Encoding.UTF8.GetBytes(left));
        byte[] rightHash = SHA256.HashData(Encoding.UTF8.GetBytes(right));
        try { return CryptographicOperations.FixedTimeEquals(leftHash, rightHash); }
        finally
        {
            // The digests are cleared in finally, so they are wiped whether the comparison returns
            // or throws.
            CryptographicOperations.ZeroMemory(leftHash);
            CryptographicOperations.ZeroMemory(rightHash);
        }
    }
}

/// <summary>
/// Holds a version-2 container's header and each of its sections as separate byte arrays; it
/// performs no checks itself.
/// </summary>
public sealed record ParsedOfflineEntitlementContainerV2(OfflineEntitlementContainerHeader Header, byte[] IssuerCertificateBytes, byte[] PublicRepositoryEntitlementBytes, byte[] PublicRepositoryEntitlementSignature, byte[] Ciphertext, byte[] AuthenticationTag, byte[] Signature, byte[] UnsignedContainerBytes, byte[] AuthenticatedData);
