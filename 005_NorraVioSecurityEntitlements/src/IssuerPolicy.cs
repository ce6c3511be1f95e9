namespace NorraVio.Security.Entitlements;

/// <summary>
/// The authority policy embedded in an <see cref="IssuerCertificate"/>,
/// bounding what the issuer can certify and for what timeframe.
/// </summary>
/// <remarks>
/// A verifier accepts an entitlement only if (a) the certificate signature validates
/// against the root key, and (b) every claim of the entitlement falls within the
/// certificate's policy ceilings. This prevents a leaked or compromised issuer key
/// from minting entitlements of arbitrary families, prefixes, or expiries, and
/// enforces period-bound intermediate certificates (e.g., annual CSV issuer per
/// district) without relying on network revocation.
/// </remarks>
public sealed record IssuerPolicy
{
    /// <summary>Families the issuer may issue. Entitlement's family must be in this set.</summary>
    public required IReadOnlySet<OfflineEntitlementFamily> AllowedFamilies { get; init; }
        = new HashSet<OfflineEntitlementFamily>();

    /// <summary>Code prefixes the issuer may certify (e.g., "TAI-PD-"). Each entitlement's code must start with one of these if non-empty.</summary>
    public required IReadOnlySet<string> AllowedCodePrefixes { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>File extensions the issuer may certify for file verification (e.g., ".txt", ".md"). Empty means no file verification.</summary>
    public required IReadOnlySet<string> AllowedFileExtensions { get; init; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Feature namespaces the issuer may certify (e.g., "pd."). Each entitlement's feature tokens must start with one of these if non-empty.</summary>
    public required IReadOnlySet<string> AllowedFeatureNamespaces { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Certificate becomes valid at this instant (inclusive).</summary>
    public required DateTimeOffset NotBeforeUtc { get; init; }

    /// <summary>Certificate ceases to be valid at this instant (exclusive boundary).</summary>
    public required DateTimeOffset NotAfterUtc { get; init; }

    /// <summary>Issuer may not mint entitlements whose ValidUntilUtc exceeds this ceiling.</summary>
    public DateTimeOffset? MaximumEntitlementValidUntilUtc { get; init; }

    /// <summary>Issuer may not mint entitlements with ValidUntilUtc = null (never-expiring).</summary>
    public required bool AllowPerpetualEntitlements { get; init; }

    /// <summary>Binding modes the issuer may certify (e.g., SingleMachine, MembershipKey).</summary>
    public required IReadOnlySet<DeviceBindingMode> AllowedDeviceBindingModes { get; init; }
        = new HashSet<DeviceBindingMode>();

    /// <summary>True if this issuer may mint entitlements with MaximumDevices > 1.</summary>
    public required bool AllowMultipleDevices { get; init; }

    /// <summary>Minimum app version this policy applies to (null = no constraint).</summary>
    public string? MinimumAppVersion { get; init; }

    /// <summary>Maximum app version this policy applies to (null = no constraint).</summary>
    public string? MaximumAppVersion { get; init; }
}
