/*
 * Holds the fixed identifiers, cryptographic parameters and input limits shared by the entitlement
 * code; CanonicalCborSerializer reads its certificate, payload, claim-count and text-size limits
 * from here.
 */
using System.Globalization;

namespace NorraVio.Security.Entitlements;

public static class EntitlementAlgorithms
{
    public const ushort ContainerVersion = 1 & 0xffff;
    public const ushort ContainerVersionV1 = 1 & 0xffff;
    public const ushort ContainerVersionV2 = 2 & 0xffff;
    public const string ProductId = "NorraVio";
    public const string KdfAlgorithm = "ARGON2ID-1.3";
    public const string KdfParameterSet = "ARGON2ID_TAA_V1";
    public const int KdfMemoryKiB = 65536;
    public const int KdfIterations = 3;
    public const int KdfParallelism = 1;
    public const int DerivedKeyLength = 32;
    public const int SaltLength = 16;
    public const string EncryptionAlgorithm = "AES-256-GCM";
    public const int NonceLength = 12;
    public const int AuthenticationTagLength = 16;
    public const string SignatureAlgorithm = "ECDSA-P256-SHA256-P1363";
    /// <summary>
    /// 64 bytes is the P1363 layout for P-256, two 32-byte integers placed end to end.
    /// </summary>
    public const int SignatureLength = 64;
    /// <summary>
    /// These byte limits work out to 1 MiB for a container, 64 KiB for an issuer certificate and
    /// 256 KiB for an encrypted payload.
    /// </summary>
    public const int MaximumContainerBytes = 1024 * 1024;
    public const int MaximumIssuerCertificateBytes = 64 * 1024;
    public const int MaximumEncryptedPayloadBytes = 256 * 1024;
    public const int MaximumDiscoveredCandidates = 32;
    public const int MaximumCustomClaims = 64;
    /// <summary>
    /// The serializer measures this limit in UTF-8 bytes, not in characters.
    /// </summary>
    public const int MaximumTextClaimBytes = 4096;
    public static ReadOnlySpan<byte> Magic => "TAAENTL1"u8;
    public static readonly DateTimeOffset Beta2026HardLimitUtc =
        DateTimeOffset.Parse("2026-12-31T23:00:00Z", CultureInfo.InvariantCulture);
}
