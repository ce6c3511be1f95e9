using System.Security.Cryptography;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Verifies a DER-encoded ECDSA P-256/SHA-256 signature with the public key of a trust anchor that
/// was resolved for the signed document's purpose. Malformed keys or signatures verify as false.
/// </summary>
public static class PurposeBoundSignatureVerifier
{
    public static bool VerifyEcdsaP256(byte[] signedBytes, string signatureBase64, ReleaseTrustAnchor anchor)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(anchor.PublicKeyPem);
            return ecdsa.KeySize == 256
                   && ecdsa.VerifyData(signedBytes, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256,
                       DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }
}
