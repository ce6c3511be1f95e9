/*
 * Checks offline entitlement containers in two layouts and returns either a valid result with the
 * decoded entitlement or a failure category paired with a user-facing message. Each entry point
 * reads the container version first: version 2 goes through the V2 path, and any other value goes
 * through the first path. Both paths follow the same order. They parse the container, confirm the
 * entitlement family, validate the issuer certificate and verify the container signature. Only
 * then do they decrypt with a key, either derived from an activation code or supplied by the
 * caller, and check the payload against policy. The V2 path also checks a separately signed public
 * repository entitlement and can sign a repository proof challenge. Key, plaintext and private-key
 * buffers are zeroed once they are no longer needed.
 */
using System.Linq;
using System.Security.Cryptography;
using NorraVio.Security.Entitlements;
namespace NorraVio.Infrastructure.Entitlements;

public sealed class OfflineEntitlementContainerService
{
    private readonly Argon2idSecretDerivationService _derivation;
    private readonly AesGcmEntitlementEncryptionService _encryption;
    private readonly EcdsaEntitlementSignatureVerifier _signatures;
    private readonly IssuerCertificateValidator _issuerValidator;
    private readonly EntitlementPolicyValidator _policyValidator;

    public OfflineEntitlementContainerService(
        Argon2idSecretDerivationService derivation,
        AesGcmEntitlementEncryptionService encryption,
        EcdsaEntitlementSignatureVerifier signatures,
        IssuerCertificateValidator issuerValidator,
        EntitlementPolicyValidator policyValidator)
    {
        _derivation = derivation; _encryption = encryption; _signatures = signatures; _issuerValidator = issuerValidator; _policyValidator = policyValidator;
    }

    public async Task<OfflineEntitlementVerificationOutcome> VerifyWithCodeAsync(ReadOnlyMemory<byte> containerBytes, ActivationCodeClassification activationCode, string candidateExtension, EntitlementEvaluationPolicy policy, bool retainDerivedKey, CancellationToken cancellationToken = default)
    {
        // A classification that is not offline, or that lacks a prefix or payload, stops here. If
        // the classifier reported no failure of its own, MalformedContainer is used, so a failed
        // outcome never carries None. This check also lets the V2 path use Prefix! and
        // NormalizedPayload! later.
        if (!activationCode.IsOffline || activationCode.Prefix is null || activationCode.NormalizedPayload is null)
            return Failure(activationCode.FailureCategory == EntitlementFailureCategory.None ? EntitlementFailureCategory.MalformedContainer : activationCode.FailureCategory);
        var expectedFamily = ActivationCodeClassifier.ToOfflineFamily(activationCode.Family);
        var expectedExtension = ActivationCodeClassifier.GetExtension(expectedFamily);
        // The file extension must match the family named by the code, ignoring letter case. A file
        // for one family therefore cannot be paired with a code for another.
        if (!string.Equals(candidateExtension, expectedExtension, StringComparison.OrdinalIgnoreCase))
            return Failure(EntitlementFailureCategory.LicenceEntitlementCodeMismatch);
        // Version is read before any full parse, because the two layouts are parsed by different
        // codecs.
        if (EntitlementContainerCodec.ReadContainerVersion(containerBytes.Span) == 2)
            return await VerifyV2WithCodeAsync(containerBytes, activationCode, expectedFamily, expectedExtension, policy, retainDerivedKey, cancellationToken);
        var preflight = Preflight(containerBytes, expectedFamily, activationCode.Prefix, expectedExtension, policy.NowUtc);
        // Preflight returns either a parsed container with its issuer or a failure, never both.
        // The null-forgiving uses below rely on that.
        if (preflight.Failure is { } failure) return Failure(failure);
        byte[]? key = null;
        try
        {
            // The salt comes from the signed header, so derivation only runs once the container
            // signature has been checked.
            key = await _derivation.DeriveKeyAsync(activationCode.Prefix, activationCode.NormalizedPayload, preflight.Parsed!.Header.Salt, cancellationToken);
            // When retention is requested, the outcome holds a copy made in VerifyDecrypted, not
            // this array.
            return VerifyDecrypted(preflight.Parsed!, preflight.Issuer!, expectedFamily, key, policy, retainDerivedKey);
        }
        catch (OperationCanceledException) { throw; }
        catch (CryptographicException) { return Failure(EntitlementFailureCategory.DecryptionFailed); }
        finally { if (!retainDerivedKey && key != null) CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// With no activation code, the expected prefix and extension come from the family alone.
    /// Outcomes from this method never retain the key.
    /// </summary>
    public OfflineEntitlementVerificationOutcome VerifyWithDerivedKey(ReadOnlyMemory<byte> containerBytes, OfflineEntitlementFamily expectedFamily, ReadOnlySpan<byte> derivedKey, EntitlementEvaluationPolicy policy)
    {
        if (EntitlementContainerCodec.ReadContainerVersion(containerBytes.Span) == 2) return VerifyV2WithDerivedKey(containerBytes, expectedFamily, derivedKey, policy, false);
        var prefix = ActivationCodeClassifier.GetPrefix(expectedFamily);
        var ext = ActivationCodeClassifier.GetExtension(expectedFamily);
        var preflight = Preflight(containerBytes, expectedFamily, prefix, ext, policy.NowUtc);
        if (preflight.Failure is { } failure) return Failure(failure);
        try { return VerifyDecrypted(preflight.Parsed!, preflight.Issuer!, expectedFamily, derivedKey, policy, false); }
        catch (CryptographicException) { return Failure(EntitlementFailureCategory.DerivedKeyInvalid); }
    }

    /// <summary>
    /// The steps run in a fixed order: parse and header validation, family match, issuer
    /// certificate, then signature over the unsigned container bytes. The first check that fails
    /// decides the category.
    /// </summary>
    private (ParsedOfflineEntitlementContainer? Parsed, IssuerCertificate? Issuer, EntitlementFailureCategory? Failure) Preflight(ReadOnlyMemory<byte> bytes, OfflineEntitlementFamily expectedFamily, string expectedPrefix, string expectedExtension, DateTimeOffset nowUtc)
    {
        ParsedOfflineEntitlementContainer parsed;
        // Parse and header errors arrive as EntitlementContainerException, which carries its own
        // failure category.
        try { parsed = EntitlementContainerCodec.Parse(bytes.Span); EntitlementContainerCodec.ValidateHeader(parsed.Header); }
        catch (EntitlementContainerException ex) { return (null, null, ex.FailureCategory); }
        if (parsed.Header.EntitlementFamily != expectedFamily) return (null, null, EntitlementFailureCategory.LicenceEntitlementCodeMismatch);
        var cert = _issuerValidator.Validate(parsed.IssuerCertificateBytes, parsed.Header, expectedPrefix, expectedExtension, nowUtc);
        if (!cert.IsValid) return (null, null, cert.FailureCategory);
        // The signature is checked with the key from the validated certificate, not with any key
        // read straight from the container.
        if (!_signatures.VerifyContainer(cert.Certificate!.IssuerPublicKeySpki, parsed.UnsignedContainerBytes, parsed.Signature)) return (null, null, EntitlementFailureCategory.SignatureInvalid);
        return (parsed, cert.Certificate, null);
    }

    private OfflineEntitlementVerificationOutcome VerifyDecrypted(ParsedOfflineEntitlementContainer parsed, IssuerCertificate issuer, OfflineEntitlementFamily expectedFamily, ReadOnlySpan<byte> key, EntitlementEvaluationPolicy policy, bool retainKey)
    {
        byte[]? plain = null;
        try
        {
            // The authenticated header bytes are passed as associated data, so decryption depends
            // on the header as well as the ciphertext.
            plain = _encryption.Decrypt(parsed.Ciphertext, parsed.AuthenticationTag, key, parsed.Header.Nonce, parsed.AuthenticatedHeaderBytes);
            var payload = CanonicalCborSerializer.DeserializePayload(plain);
            // The payload is re-serialized and compared byte for byte with the plaintext. Any
            // encoding that decodes but does not reproduce the exact same bytes is rejected as
            // non-canonical.
            if (!CanonicalCborSerializer.SerializePayload(payload).AsSpan().SequenceEqual(plain)) return Failure(EntitlementFailureCategory.InvalidCanonicalCbor);
            var validation = _policyValidator.Validate(payload, issuer, expectedFamily, policy);
            if (validation != EntitlementFailureCategory.None) return Failure(validation);
            // A fingerprint is the first 16 lowercase hex characters of the SHA-256 hash, covering
            // 8 of its 32 bytes. For example, a hash starting 0x3A 0xF0 gives "3af0…".
            var container = Convert.ToHexString(SHA256.HashData(parsed.UnsignedContainerBytes)).ToLowerInvariant()[..16];
            var issuerKey = Convert.ToHexString(SHA256.HashData(issuer.IssuerPublicKeySpki)).ToLowerInvariant()[..16];
            var result = new EntitlementValidationResult { IsValid = true, FailureCategory = EntitlementFailureCategory.None, SafeMessage = "The offline entitlement is valid.", Payload = payload, ContainerFingerprint = container, IssuerKeyFingerprint = issuerKey };
            return new OfflineEntitlementVerificationOutcome { Result = result, DerivedKey = retainKey ? key.ToArray() : null };
        }
        catch (Exception ex) when (ex is FormatException or System.Formats.Cbor.CborContentException or ArgumentException or InvalidOperationException) { return Failure(EntitlementFailureCategory.InvalidCanonicalCbor); }
        finally { if (plain != null) CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Unlike the verify methods, this one throws on failure instead of returning a failure
    /// outcome. It re-runs the full V2 preflight and decrypt, checks that the decrypted private key
    /// matches the signed public key, and only then signs the challenge.
    /// </summary>
    public V2RepositoryProofMaterial CreateV2RepositoryProof(ReadOnlyMemory<byte> containerBytes, OfflineEntitlementFamily expectedFamily, ReadOnlySpan<byte> derivedKey, EntitlementEvaluationPolicy policy, ReadOnlySpan<byte> canonicalChallenge)
    {
        var preflight = PreflightV2(containerBytes, expectedFamily, policy.NowUtc);
        if (preflight.Failure is { } failure) throw new EntitlementContainerException(failure);
        var privatePayload = DecryptV2(preflight.Parsed!, derivedKey);
        try
        {
            ValidateV2Private(privatePayload, preflight.Public!, preflight.Issuer!, expectedFamily, policy);
            using var ecdsa = ECDsa.Create(); ecdsa.ImportPkcs8PrivateKey(privatePayload.RepositoryProofPrivateKeyPkcs8, out var read);
            // Trailing bytes after the PKCS#8 structure are rejected, so the imported key must use
            // the whole field.
            if (read != privatePayload.RepositoryProofPrivateKeyPkcs8.Length) throw new CryptographicException();
            byte[] spki = ecdsa.ExportSubjectPublicKeyInfo();
            // The key derived from the private half must equal the signed public key. The
            // comparison takes the same time whatever the contents, and the exported copy is wiped
            // afterwards.
            try { if (!CryptographicOperations.FixedTimeEquals(spki, preflight.Public!.RepositoryProofPublicKeySpki)) throw new CryptographicException(); } finally { CryptographicOperations.ZeroMemory(spki); }
            var signingInput = RepositoryProofSerialization.EntitlementProofSigningInput(canonicalChallenge);
            try
            {
                // The returned bytes are copies, so they stay valid after the parsed container
                // goes away. The signature uses SHA-256 in fixed-width r‖s form.
                return new V2RepositoryProofMaterial(preflight.Public!, preflight.Parsed!.PublicRepositoryEntitlementBytes.ToArray(), preflight.Parsed!.PublicRepositoryEntitlementSignature.ToArray(), preflight.Parsed!.IssuerCertificateBytes.ToArray(), ecdsa.SignData(signingInput, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            }
            finally { CryptographicOperations.ZeroMemory(signingInput); }
        }
        finally { CryptographicOperations.ZeroMemory(privatePayload.RepositoryProofPrivateKeyPkcs8); }
    }

    private async Task<OfflineEntitlementVerificationOutcome> VerifyV2WithCodeAsync(
        ReadOnlyMemory<byte> bytes,
        ActivationCodeClassification code,
        OfflineEntitlementFamily family,
        string extension,
        EntitlementEvaluationPolicy policy,
        bool retainKey,
        CancellationToken ct)
    {
        var preflight = PreflightV2(bytes, family, policy.NowUtc);
        if (preflight.Failure is { } failure) return Failure(failure);
        byte[]? key = null;
        try
        {
            key = await _derivation.DeriveKeyAsync(code.Prefix!, code.NormalizedPayload!, preflight.Parsed!.Header.Salt, ct);
            return VerifyV2(preflight, key, policy, retainKey);
        }
        catch (CryptographicException) { return Failure(EntitlementFailureCategory.DecryptionFailed); }
        finally { if (!retainKey && key is not null) CryptographicOperations.ZeroMemory(key); }
    }

    private OfflineEntitlementVerificationOutcome VerifyV2WithDerivedKey(
        ReadOnlyMemory<byte> bytes,
        OfflineEntitlementFamily family,
        ReadOnlySpan<byte> key,
        EntitlementEvaluationPolicy policy,
        bool retainKey)
    {
        var preflight = PreflightV2(bytes, family, policy.NowUtc);
        if (preflight.Failure is { } failure) return Failure(failure);
        return VerifyV2(preflight, key, policy, retainKey);
    }

    /// <summary>
    /// Callers pass the preflight tuple only when its failure slot is null. The family read from
    /// the parsed header has already been checked against the expected one.
    /// </summary>
    private OfflineEntitlementVerificationOutcome VerifyV2(
        (ParsedOfflineEntitlementContainerV2? Parsed, IssuerCertificate? Issuer, PublicRepositoryEntitlementV1? Public, EntitlementFailureCategory? _) preflight,
        ReadOnlySpan<byte> key,
        EntitlementEvaluationPolicy policy,
        bool retainKey)
    {
        try
        {
            var privatePayload = DecryptV2(preflight.Parsed!, key);
            try
            {
                ValidateV2Private(privatePayload, preflight.Public!, preflight.Issuer!, preflight.Parsed!.Header.EntitlementFamily, policy);
                var result = new EntitlementValidationResult
                {
                    IsValid = true,
                    SafeMessage = "The offline entitlement is valid.",
                    Payload = privatePayload.LocalEntitlement,
                    IssuerKeyFingerprint = Convert.ToHexString(SHA256.HashData(preflight.Issuer!.IssuerPublicKeySpki)).ToLowerInvariant()[..16],
                    ContainerFingerprint = Convert.ToHexString(SHA256.HashData(preflight.Parsed!.UnsignedContainerBytes)).ToLowerInvariant()[..16],
                    ContainerVersion = 2,
                    PublicRepositoryEntitlement = preflight.Public
                };

                return new OfflineEntitlementVerificationOutcome
                {
                    Result = result,
                    DerivedKey = retainKey ? key.ToArray() : null
                };
            }
            finally
            {
                // The repository-proof private key is wiped even on success. The result exposes
                // only the local entitlement.
                CryptographicOperations.ZeroMemory(privatePayload.RepositoryProofPrivateKeyPkcs8);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException or InvalidOperationException)
        {
            // Decryption, decoding and public/private mismatch errors all collapse into one
            // category here.
            return Failure(EntitlementFailureCategory.InvalidCanonicalCbor);
        }
    }

    /// <summary>
    /// On top of the version 1 checks, this requires the embedded public repository entitlement to
    /// name this product, family and header issuer key id. It must also carry its own valid
    /// signature from the same issuer key. Any of these mismatches is reported as SignatureInvalid.
    /// </summary>
    private (ParsedOfflineEntitlementContainerV2? Parsed, IssuerCertificate? Issuer, PublicRepositoryEntitlementV1? Public, EntitlementFailureCategory? Failure) PreflightV2(
        ReadOnlyMemory<byte> bytes,
        OfflineEntitlementFamily family,
        DateTimeOffset now)
    {
        ParsedOfflineEntitlementContainerV2 parsed;
        try { parsed = V2EntitlementContainerCodec.Parse(bytes.Span); }
        catch (EntitlementContainerException ex) { return (null, null, null, ex.FailureCategory); }
        if (parsed.Header.EntitlementFamily != family) return (null, null, null, EntitlementFailureCategory.LicenceEntitlementCodeMismatch);
        var cert = _issuerValidator.Validate(parsed.IssuerCertificateBytes, parsed.Header, ActivationCodeClassifier.GetPrefix(family), ActivationCodeClassifier.GetExtension(family), now);
        if (!cert.IsValid) return (null, null, null, cert.FailureCategory);
        if (!_signatures.VerifyContainer(cert.Certificate!.IssuerPublicKeySpki, parsed.UnsignedContainerBytes, parsed.Signature)) return (null, null, null, EntitlementFailureCategory.SignatureInvalid);
        try
        {
            var pub = RepositoryProofSerialization.DeserializePublic(parsed.PublicRepositoryEntitlementBytes);
            if (pub.ProductId != "NorraVio" || pub.EntitlementFamily != family || pub.IssuerKeyId != parsed.Header.IssuerKeyId ||
                !Verify(cert.Certificate!.IssuerPublicKeySpki, RepositoryProofSerialization.PublicSigningInput(parsed.PublicRepositoryEntitlementBytes), parsed.PublicRepositoryEntitlementSignature))
                return (null, null, null, EntitlementFailureCategory.SignatureInvalid);
            return (parsed, cert.Certificate, pub, null);
        }
        catch (FormatException) { return (null, null, null, EntitlementFailureCategory.InvalidCanonicalCbor); }
    }

    private OfflineEntitlementPrivatePayloadV2 DecryptV2(ParsedOfflineEntitlementContainerV2 p, ReadOnlySpan<byte> key)
    {
        // The container's authenticated data is bound in as associated data.
        var plain = _encryption.Decrypt(p.Ciphertext, p.AuthenticationTag, key, p.Header.Nonce, p.AuthenticatedData);
        // The plaintext is wiped after deserialization. The payload's private-key array then
        // belongs to the caller, which wipes it.
        try { return RepositoryProofSerialization.DeserializePrivate(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// The private entitlement must pass policy validation and agree with the signed public
    /// entitlement on family and issue time. Its "repositoryUpdatesUntil" claim must equal the
    /// public date converted to UTC in round-trip "O" text, compared ordinally. If the public date
    /// is null, the claim must be present and empty. A missing claim fails the check.
    /// </summary>
    private void ValidateV2Private(OfflineEntitlementPrivatePayloadV2 privatePayload, PublicRepositoryEntitlementV1 pub, IssuerCertificate issuer, OfflineEntitlementFamily family, EntitlementEvaluationPolicy policy)
    {
        if (_policyValidator.Validate(privatePayload.LocalEntitlement, issuer, family, policy) != EntitlementFailureCategory.None ||
            privatePayload.LocalEntitlement.EntitlementFamily != pub.EntitlementFamily || privatePayload.LocalEntitlement.IssuedAtUtc != pub.IssuedAtUtc ||
            !privatePayload.LocalEntitlement.CustomClaims.TryGetValue("repositoryUpdatesUntil", out var until) ||
            !string.Equals(until, pub.RepositoryUpdatesUntilExclusiveUtc?.ToUniversalTime().ToString("O") ?? string.Empty, StringComparison.Ordinal))
            throw new InvalidOperationException("V2 public/private entitlement mismatch.");
    }

    private static bool Verify(byte[] key, byte[] input, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out var read);
            // The key must fill the whole buffer with no trailing bytes. The signature must be
            // fixed-width r‖s over a SHA-256 digest.
            return read == key.Length && ecdsa.VerifyData(input, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
        finally { CryptographicOperations.ZeroMemory(input); }
    }

    /// <summary>
    /// Failure outcomes never carry a derived key.
    /// </summary>
    private static OfflineEntitlementVerificationOutcome Failure(EntitlementFailureCategory category) => new() { Result = EntitlementValidationResult.Failure(category, SafeMessage(category)) };
    private static string SafeMessage(EntitlementFailureCategory category) => category switch
    {
        EntitlementFailureCategory.NoMatchingOfflineFile => "No matching offline entitlement file was found.",
        EntitlementFailureCategory.MultipleMatchingOfflineFiles => "Several entitlement files were found. Choose one file manually.",
        EntitlementFailureCategory.EntitlementExpired => "The offline entitlement has expired. NorraVio Free remains available.",
        EntitlementFailureCategory.EntitlementNotYetValid => "The offline entitlement is not valid yet.",
        EntitlementFailureCategory.ClockMovedBackwards => "The system clock appears to have moved backward. Correct it and check again.",
        EntitlementFailureCategory.OnlineActivationUnavailable => "Online license activation is not available in this build.",
        _ when category is EntitlementFailureCategory.DecryptionFailed or EntitlementFailureCategory.AuthenticationTagInvalid or EntitlementFailureCategory.KeyDerivationFailed => "The activation code or entitlement file could not be verified.",
        _ => "The offline entitlement could not be verified. NorraVio Free remains available."
    };

    /// <summary>
    /// Everything a caller needs to present a repository proof: the parsed public entitlement, its
    /// raw bytes and signature, the issuer certificate, and the challenge signature from the
    /// entitlement's private key.
    /// </summary>
    public sealed record V2RepositoryProofMaterial(PublicRepositoryEntitlementV1 PublicEntitlement, byte[] PublicEntitlementBytes, byte[] PublicEntitlementSignature, byte[] IssuerCertificateBytes, byte[] EntitlementProofSignature);
}
