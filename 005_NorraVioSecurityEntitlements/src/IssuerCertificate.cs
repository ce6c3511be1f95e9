using System.Security.Cryptography;

namespace NorraVio.Security.Entitlements;

/// <summary>
/// A root-signed certificate delegating entitlement issuance authority
/// to a specific issuer key, bound by <see cref="IssuerPolicy"/>.
/// </summary>
/// <remarks>
/// The certificate is a self-contained artifact. Verifying it requires
/// only the root public key embedded in the app, never any network access.
/// </remarks>
public sealed record IssuerCertificate
{
    /// <summary>Schema version of this certificate format. Current value: 1.</summary>
    public required int CertificateSchemaVersion { get; init; } = 1;

    /// <summary>Product identifier the certificate authorizes. Must match embedded ProductId at verification.</summary>
    public required string ProductId { get; init; } = "NorraVio";

    /// <summary>Stable identifier for the issuer key whose public key this certificate certifies.</summary>
    public required string IssuerKeyId { get; init; } = string.Empty;

    /// <summary>Human-readable display name for the issuer (e.g., a production issuer).</summary>
    public required string IssuerDisplayName { get; init; } = string.Empty;

    /// <summary>SubjectPublicKeyInfo-encoded ECDSA P-256 public key of the issuer.</summary>
    public required byte[] IssuerPublicKeySpki { get; init; } = [];

    /// <summary>Policy bounding what this certificate may issue: families, prefixes, validity, feature namespaces.</summary>
    public required IssuerPolicy Policy { get; init; }

    /// <summary>Monotonic serial number within the root key's lineage.</summary>
    public required string SerialNumber { get; init; } = string.Empty;

    /// <summary>Stable identifier for the root key that signed this certificate.</summary>
    public required string RootKeyId { get; init; } = string.Empty;

    /// <summary>Primary signature algorithm identifier. Defaults to "ECDSA-P256-SHA256-P1363".</summary>
    public required string RootSignatureAlgorithm { get; init; } = "ECDSA-P256-SHA256-P1363";

    /// <summary>ECDSA P-256 root signature over the certificate's canonical signing bytes.</summary>
    public required byte[] RootSignature { get; init; } = [];
}
