/*
 * Signs and verifies a catalog with Ed25519 over its canonical JSON bytes, and computes lowercase
 * SHA-256 hex digests. Sign and Verify both rebuild those bytes from the CatalogV1 object through
 * CanonicalJson, so the key order and whitespace of any source file play no part. The envelope
 * carries the base64 signature together with the algorithm name and key id. DerivePublicKey yields
 * the 32-byte key that Verify expects from the same seed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Serialization;

namespace SoldeRen.Repository.Contracts.Security;

public sealed class CatalogSignatureV1
{
    public int SchemaVersion { get; init; }
    public required string Algorithm { get; init; }
    public required string KeyId { get; init; }
    public required string Signature { get; init; }
}

/// <summary>Ed25519 signer for the catalog.</summary>
public static class Ed25519CatalogSigner
{
    public const string AlgorithmName = "ed25519";
    public const int PrivateKeySeedSize = 32;
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;

    public static CatalogSignatureV1 Sign(CatalogV1 catalog, ReadOnlySpan<byte> privateKeySeed, string keyId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (privateKeySeed.Length != PrivateKeySeedSize)
            throw new ArgumentException($"Ed25519 private key seed must be {PrivateKeySeedSize} bytes.", nameof(privateKeySeed));
        // A null, empty or blank key id is rejected with ArgumentException.
        if (string.IsNullOrWhiteSpace(keyId)) throw new ArgumentException("A non-empty keyId is required.", nameof(keyId));

        // Canonical form sorts members and drops nulls, so an equal catalog always produces the
        // same signed bytes however it was built.
        var bytes = CanonicalJson.SerializeToUtf8Bytes(catalog);
        var parameters = new Ed25519PrivateKeyParameters(privateKeySeed.ToArray(), 0);
        var signer = new Ed25519Signer();
        signer.Init(true, parameters);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var signature = signer.GenerateSignature();
        return new CatalogSignatureV1
        {
            SchemaVersion = 1,
            Algorithm = AlgorithmName,
            KeyId = keyId,
            Signature = Convert.ToBase64String(signature)
        };
    }

    public static bool Verify(CatalogV1 catalog, CatalogSignatureV1 signatureEnvelope, ReadOnlySpan<byte> publicKey, string? expectedKeyId = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(signatureEnvelope);
        // A wrong envelope version, a wrong algorithm, a key of the wrong length or a key id
        // mismatch returns false instead of throwing. The algorithm check is case-sensitive, so
        // "Ed25519" fails.
        if (signatureEnvelope.SchemaVersion != 1 ||
            !string.Equals(signatureEnvelope.Algorithm, AlgorithmName, StringComparison.Ordinal) ||
            publicKey.Length != PublicKeySize ||
            expectedKeyId is not null && !string.Equals(signatureEnvelope.KeyId, expectedKeyId, StringComparison.Ordinal))
        {
            return false;
        }

        byte[] signature;
        try { signature = Convert.FromBase64String(signatureEnvelope.Signature); }
        catch (FormatException) { return false; }
        // A valid base64 string that decodes to anything other than 64 bytes is refused before
        // verification.
        if (signature.Length != SignatureSize) return false;

        var bytes = CanonicalJson.SerializeToUtf8Bytes(catalog);
        var parameters = new Ed25519PublicKeyParameters(publicKey.ToArray(), 0);
        var verifier = new Ed25519Signer();
        verifier.Init(false, parameters);
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        return verifier.VerifySignature(signature);
    }

    public static byte[] DerivePublicKey(ReadOnlySpan<byte> privateKeySeed)
    {
        if (privateKeySeed.Length != PrivateKeySeedSize)
            throw new ArgumentException($"Ed25519 private key seed must be {PrivateKeySeedSize} bytes.", nameof(privateKeySeed));
        return new Ed25519PrivateKeyParameters(privateKeySeed.ToArray(), 0).GeneratePublicKey().GetEncoded();
    }
}

public static class Sha256Digest
{
    /// <summary>
    /// The output is always 64 lowercase hex characters, two per digest byte.
    /// </summary>
    public static string ComputeHex(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Hashes from the stream's current position to its end; the stream is not disposed here and
    /// stays with the caller.
    /// </summary>
    public static string ComputeHex(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static string ComputeFileHex(string path)
    {
        using var stream = File.OpenRead(path);
        return ComputeHex(stream);
    }

    /// <summary>
    /// Hashes the canonical JSON of value, so two objects that serialize alike give the same digest
    /// whatever member order their source JSON used.
    /// </summary>
    public static string ComputeCanonicalHex<T>(T value) => ComputeHex(CanonicalJson.SerializeToUtf8Bytes(value));
}
