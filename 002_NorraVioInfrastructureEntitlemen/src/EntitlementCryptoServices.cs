/*
 * Provides the three V1 cryptographic steps, with parameters matching ValidateHeader. Argon2id
 * derives a 32-byte key from an offline code, AES-256-GCM encrypts and decrypts with a 16-byte tag
 * and caller-supplied associated data, and ECDSA P-256 verifies 64-byte P1363 signatures over
 * containers and issuer certificates. Inputs are length-checked up front, and temporary secret
 * buffers are zeroed in finally blocks. The verifier turns cryptographic and platform failures
 * into false.
 */
using System.Security.Cryptography;
using System.Text;
using NorraVio.Security.Entitlements;
using Konscious.Security.Cryptography;

namespace NorraVio.Infrastructure.Entitlements;

public sealed class Argon2idSecretDerivationService
{
    /// <summary>
    /// Requires a 16-byte salt and a 12-character payload drawn from the given 32-symbol alphabet.
    /// It then builds an ASCII secret of a fixed label, the upper-cased prefix and the payload,
    /// separated by NUL bytes, and runs Argon2id to get a 32-byte key.
    /// </summary>
    public async Task<byte[]> DeriveKeyAsync(string prefix, string normalizedPayload, ReadOnlyMemory<byte> salt, CancellationToken cancellationToken = default)
    {
        if (salt.Length != 16)
        {
            throw new ArgumentException("The V1 Argon2id salt must be 16 bytes.", nameof(salt));
        }

        if (normalizedPayload.Length != 12 ||
            normalizedPayload.Any(character => !"0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(character, StringComparison.Ordinal)))
        {
            throw new ArgumentException("The normalized offline payload is invalid.", nameof(normalizedPayload));
        }

        // ToUpperInvariant makes the prefix case-insensitive, while the NUL separators keep the
        // boundaries between the parts unambiguous.
        var secret = Encoding.ASCII.GetBytes("TAA-OFFLINE-CODE-V1\0" + prefix.ToUpperInvariant() + "\0" + normalizedPayload);
        // A private copy of the salt is handed to Argon2id so that it can be zeroed afterwards.
        var saltBytes = salt.ToArray();
        try
        {
            using var argon2 = new Argon2id(secret)
            {
                Salt = saltBytes,
                MemorySize = 65536,
                Iterations = 3,
                DegreeOfParallelism = 1
            };
            // The token is checked only before and after derivation; GetBytesAsync is not given
            // the token, so a derivation already running finishes first.
            cancellationToken.ThrowIfCancellationRequested();
            var key = await argon2.GetBytesAsync(32);
            cancellationToken.ThrowIfCancellationRequested();
            return key;
        }
        finally
        {
            // This runs on success, exception and cancellation alike; the returned key is left for
            // the caller to clear.
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(saltBytes);
        }
    }
}

public sealed class AesGcmEntitlementEncryptionService
{
    /// <summary>
    /// The ciphertext has the same length as the plaintext and the tag is fixed at 16 bytes.
    /// Decryption succeeds only with byte-identical authenticatedData.
    /// </summary>
    public (byte[] Ciphertext, byte[] Tag) Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> authenticatedData)
    {
        Validate(key, nonce);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, authenticatedData);
        return (ciphertext, tag);
    }

    public byte[] Decrypt(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> authenticationTag, ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> authenticatedData)
    {
        Validate(key, nonce);
        // The AesGcm instance is built for 16-byte tags, so any other tag length is refused early
        // with a CryptographicException.
        if (authenticationTag.Length != 16)
        {
            throw new CryptographicException("Invalid AES-GCM authentication-tag length.");
        }

        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(nonce, ciphertext, authenticationTag, plaintext, authenticatedData);
        return plaintext;
    }

    private static void Validate(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce)
    {
        if (key.Length != 32)
        {
            throw new CryptographicException("Invalid AES-256 key length.");
        }

        if (nonce.Length != 12)
        {
            throw new CryptographicException("Invalid AES-GCM nonce length.");
        }
    }
}

public sealed class EcdsaEntitlementSignatureVerifier
{
    /// <summary>
    /// Imports the SPKI key, requires the whole buffer to be consumed and the key to be P-256, then
    /// verifies the signature over the input that EntitlementSignatureInputs.ForContainer builds
    /// from the unsigned bytes.
    /// </summary>
    public bool VerifyContainer(ReadOnlySpan<byte> publicKeySpki, ReadOnlySpan<byte> unsignedContainer, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64)
        {
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKeySpki, out var bytesRead);
            // Trailing bytes after the key structure cause rejection rather than being ignored.
            if (bytesRead != publicKeySpki.Length)
            {
                return false;
            }

            if (!HasP256Parameters(key))
            {
                return false;
            }

            var input = EntitlementSignatureInputs.ForContainer(unsignedContainer);
            try
            {
                return key.VerifyData(input, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(input);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Follows the same steps as VerifyContainer, but uses the root key and the input built by
    /// ForIssuerCertificate.
    /// </summary>
    public bool VerifyIssuerCertificate(ReadOnlySpan<byte> rootPublicKeySpki, ReadOnlySpan<byte> unsignedCertificate, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64)
        {
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(rootPublicKeySpki, out var bytesRead);
            if (bytesRead != rootPublicKeySpki.Length || !HasP256Parameters(key))
            {
                return false;
            }

            var input = EntitlementSignatureInputs.ForIssuerCertificate(unsignedCertificate);
            try
            {
                return key.VerifyData(input, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(input);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    public bool IsP256PublicKey(ReadOnlySpan<byte> publicKeySpki)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKeySpki, out var bytesRead);
            return bytesRead == publicKeySpki.Length && HasP256Parameters(key);
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares curve OIDs by their dotted value and requires 32-byte X and Y coordinates, the size
    /// of P-256 field elements.
    /// </summary>
    private static bool HasP256Parameters(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        return parameters.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value &&
            parameters.Q.X is { Length: 32 } &&
            parameters.Q.Y is { Length: 32 };
    }
}
