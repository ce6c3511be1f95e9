/*
 * Checks an issuer certificate, given as canonical CBOR bytes, against the container header, the
 * caller's expected prefix and extension, and a root trust bundle. Validate decodes the bytes and
 * requires them to re-encode exactly. It then checks fixed fields, finds the root anchor by the
 * certificate's root key id, and verifies the root signature over the encoding without that
 * signature. Last come the validity window and the policy allow-lists. The first failing step
 * returns its failure category, and success also returns the decoded certificate.
 */
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed record IssuerCertificateValidation(
    bool IsValid,
    EntitlementFailureCategory FailureCategory,
    IssuerCertificate? Certificate = null);

public sealed class RootTrustBundleService
{
    /// <summary>
    /// Keyed by RootKeyId with ordinal comparison; ToDictionary throws if two anchors share an id.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RootTrustAnchor> _anchors;

    public RootTrustBundleService(IEnumerable<RootTrustAnchor> anchors)
        => _anchors = anchors.ToDictionary(anchor => anchor.RootKeyId, StringComparer.Ordinal);

    public bool TryGetVerificationAnchor(string rootKeyId, out RootTrustAnchor anchor)
    {
        // Only Active, Retiring and Quarantined anchors can verify; an unknown id or any other
        // state returns false, which Validate reports as RootKeyRevoked.
        if (_anchors.TryGetValue(rootKeyId, out var value) &&
            value.State is RootTrustState.Active or RootTrustState.Retiring or RootTrustState.Quarantined)
        {
            anchor = value;
            return true;
        }
        anchor = null!;
        return false;
    }

    /// <summary>
    /// Returns every anchor whatever its state, as a new array; LoadPinned compares this full set
    /// against its pins.
    /// </summary>
    public IReadOnlyCollection<RootTrustAnchor> GetPublicAnchors() => _anchors.Values.ToArray();
}

public sealed class IssuerCertificateValidator
{
    private readonly RootTrustBundleService _trustBundle;
    private readonly EcdsaEntitlementSignatureVerifier _signatureVerifier;

    public IssuerCertificateValidator(
        RootTrustBundleService trustBundle,
        EcdsaEntitlementSignatureVerifier signatureVerifier)
    {
        _trustBundle = trustBundle;
        _signatureVerifier = signatureVerifier;
    }

    public IssuerCertificateValidation Validate(
        ReadOnlyMemory<byte> certificateBytes,
        OfflineEntitlementContainerHeader header,
        string expectedPrefix,
        string expectedExtension,
        DateTimeOffset nowUtc)
    {
        IssuerCertificate certificate;
        try
        {
            certificate = CanonicalCborSerializer.DeserializeIssuerCertificate(certificateBytes);
            // The re-encoding must equal the input byte for byte, so any input that is not the
            // serializer's exact canonical form is rejected.
            var recanonicalized = CanonicalCborSerializer.SerializeIssuerCertificate(certificate, includeRootSignature: true);
            if (!recanonicalized.AsSpan().SequenceEqual(certificateBytes.Span))
            {
                return Failure(EntitlementFailureCategory.BadSignature);
            }
        }
        catch (Exception exception) when (
            exception is FormatException or System.Formats.Cbor.CborContentException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types become BadSignature; any other exception from
            // decoding propagates to the caller.
            return Failure(EntitlementFailureCategory.BadSignature);
        }

        // The 64-byte length matches a P1363 signature on P-256, which is two 32-byte values r and
        // s.
        if (certificate.CertificateSchemaVersion != 1 ||
            !string.Equals(certificate.ProductId, "NorraVio", StringComparison.Ordinal) ||
            !string.Equals(certificate.IssuerKeyId, header.IssuerKeyId, StringComparison.Ordinal) ||
            !string.Equals(certificate.RootSignatureAlgorithm, "ECDSA-P256-SHA256-P1363", StringComparison.Ordinal) ||
            !_signatureVerifier.IsP256PublicKey(certificate.IssuerPublicKeySpki) ||
            certificate.RootSignature.Length != 64)
        {
            return Failure(EntitlementFailureCategory.BadSignature);
        }

        if (!_trustBundle.TryGetVerificationAnchor(certificate.RootKeyId, out var rootAnchor))
        {
            return Failure(EntitlementFailureCategory.RootKeyRevoked);
        }

        // The root signature covers the canonical encoding with the signature field left out, so
        // it is re-serialized rather than sliced from the input.
        var canonicalCertificateWithoutSignature =
            CanonicalCborSerializer.SerializeIssuerCertificate(certificate, includeRootSignature: false);
        if (!_signatureVerifier.VerifyIssuerCertificate(
                rootAnchor.PublicKeySpki, canonicalCertificateWithoutSignature, certificate.RootSignature))
        {
            return Failure(EntitlementFailureCategory.BadSignature);
        }

        // The window is half-open: valid when NotBeforeUtc <= now < NotAfterUtc, so now equal to
        // NotAfterUtc counts as expired.
        if (nowUtc < certificate.Policy.NotBeforeUtc)
        {
            return Failure(EntitlementFailureCategory.IssuerCertificateNotYetValid);
        }
        if (nowUtc >= certificate.Policy.NotAfterUtc)
        {
            return Failure(EntitlementFailureCategory.IssuerCertificateExpired);
        }
        // All three lists must allow their value; a miss in any one yields WrongProductOrPrefix.
        if (!certificate.Policy.AllowedFamilies.Contains(header.EntitlementFamily) ||
            !certificate.Policy.AllowedCodePrefixes.Contains(expectedPrefix) ||
            !certificate.Policy.AllowedFileExtensions.Contains(expectedExtension))
        {
            return Failure(EntitlementFailureCategory.WrongProductOrPrefix);
        }

        return new IssuerCertificateValidation(true, EntitlementFailureCategory.None, certificate);
    }

    /// <summary>
    /// A failure never carries a certificate.
    /// </summary>
    private static IssuerCertificateValidation Failure(EntitlementFailureCategory category)
        => new(false, category);
}
