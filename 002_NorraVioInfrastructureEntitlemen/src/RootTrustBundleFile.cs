/*
 * Reads and writes a JSON trust bundle of root public keys and builds a RootTrustBundleService
 * from it. Load rejects a wrong schema version, blank fields, undefined states, duplicate ids and
 * any key that is not a P-256 SPKI. LoadPinned checks the pins first, then loads the file and
 * requires its roots to match the pins one to one by id, state and key fingerprint. SavePublicOnly
 * writes the same document shape that Load reads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed record PinnedRootTrustAnchor(
    string RootKeyId,
    byte[] PublicKeyFingerprintSha256,
    RootTrustState State);

/// <summary>
/// Loads and saves ONLY non-secret public trust material.
/// </summary>
public static class RootTrustBundleFile
{
    /// <summary>
    /// Load and SavePublicOnly share these options so a saved file reads back alike; enum states
    /// are written and read as names such as "Active".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Missing JSON properties keep these defaults, so "{}" reads as schema 1 with no roots, passes
    /// every check and yields an empty service.
    /// </summary>
    private sealed record TrustBundleDocument
    {
        public int SchemaVersion { get; init; } = 1;
        public IReadOnlyList<TrustAnchorDocument> Roots { get; init; } = Array.Empty<TrustAnchorDocument>();
    }

    private sealed record TrustAnchorDocument
    {
        public string RootKeyId { get; init; } = string.Empty;
        public string PublicKeySpkiBase64 { get; init; } = string.Empty;
        public RootTrustState State { get; init; }
    }

    public static RootTrustBundleService Load(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            // A JSON literal null deserializes to null and is reported as an empty bundle.
            var document = JsonSerializer.Deserialize<TrustBundleDocument>(json, Options)
                ?? throw new InvalidDataException("The public trust bundle is empty.");
            // Duplicate ids shrink the distinct count; for example, ids a, a, b give 2 distinct
            // against 3 roots, and the bundle is rejected.
            if (document.SchemaVersion != 1 || document.Roots.Any(root =>
                    string.IsNullOrWhiteSpace(root.RootKeyId) ||
                    string.IsNullOrWhiteSpace(root.PublicKeySpkiBase64) ||
                    !Enum.IsDefined(root.State)) ||
                document.Roots.Select(root => root.RootKeyId).Distinct(StringComparer.Ordinal).Count() != document.Roots.Count)
            {
                throw new InvalidDataException("The public trust bundle is malformed.");
            }

            var anchors = document.Roots.Select(root =>
            {
                // Bad base64 throws FormatException and a non-P-256 key throws
                // CryptographicException; the catch below turns both into InvalidDataException.
                var publicKey = Convert.FromBase64String(root.PublicKeySpkiBase64);
                ValidateP256PublicKey(publicKey);
                return new RootTrustAnchor(root.RootKeyId, publicKey, root.State);
            }).ToArray();

            return new RootTrustBundleService(anchors);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            // The InvalidDataException thrown by the checks above is not in the filter and passes
            // through unchanged, as do file I/O errors.
            throw new InvalidDataException("The public trust bundle is malformed.", exception);
        }
    }

    public static RootTrustBundleService LoadPinned(
        string path,
        IReadOnlyCollection<PinnedRootTrustAnchor> pinnedAnchors)
    {
        ArgumentNullException.ThrowIfNull(pinnedAnchors);
        // The pins are checked before the file is read; 32 is the length of a SHA-256 digest.
        if (pinnedAnchors.Count == 0 ||
            pinnedAnchors.Any(pin => string.IsNullOrWhiteSpace(pin.RootKeyId) ||
                pin.PublicKeyFingerprintSha256.Length != 32 || !Enum.IsDefined(pin.State)) ||
            pinnedAnchors.Select(pin => pin.RootKeyId).Distinct(StringComparer.Ordinal).Count() != pinnedAnchors.Count)
        {
            throw new InvalidDataException("The compiled offline-entitlement root policy is malformed.");
        }

        var bundle = Load(path);
        var publicAnchors = bundle.GetPublicAnchors();
        // Load guarantees distinct file ids, so equal counts plus every file id being found in the
        // pins give an exact one-to-one match.
        if (publicAnchors.Count != pinnedAnchors.Count)
        {
            throw new InvalidDataException("The public trust bundle does not match the compiled root policy.");
        }
        var pins = pinnedAnchors.ToDictionary(pin => pin.RootKeyId, StringComparer.Ordinal);
        foreach (var anchor in publicAnchors)
        {
            if (!pins.TryGetValue(anchor.RootKeyId, out var pin) ||
                anchor.State != pin.State)
            {
                throw new InvalidDataException("The public trust bundle does not match the compiled root policy.");
            }
            // The fingerprint is SHA-256 over the whole SPKI encoding of the key.
            var fingerprint = SHA256.HashData(anchor.PublicKeySpki);
            if (!CryptographicOperations.FixedTimeEquals(fingerprint, pin.PublicKeyFingerprintSha256))
            {
                throw new InvalidDataException("The public trust bundle does not match the compiled root policy.");
            }
        }
        return bundle;
    }

    public static void SavePublicOnly(
        string path,
        IEnumerable<RootTrustAnchor> anchors)
    {
        // SchemaVersion keeps its default of 1; the anchors are not validated here, so Load can
        // still reject a file written from bad input.
        var document = new TrustBundleDocument
        {
            Roots = anchors.Select(anchor => new TrustAnchorDocument
            {
                RootKeyId = anchor.RootKeyId,
                PublicKeySpkiBase64 = Convert.ToBase64String(anchor.PublicKeySpki),
                State = anchor.State
            }).ToArray()
        };

        // Overwrites any existing file at the path.
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(document, Options));
    }

    private static void ValidateP256PublicKey(ReadOnlySpan<byte> publicKeySpki)
    {
        using var ecdsa = ECDsa.Create();
        // Comparing bytesRead with the input length rejects keys with trailing bytes after the
        // SPKI structure.
        ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out var bytesRead);
        var parameters = ecdsa.ExportParameters(includePrivateParameters: false);
        if (bytesRead != publicKeySpki.Length ||
            parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value ||
            parameters.Q.X?.Length != 32 || parameters.Q.Y?.Length != 32)
        {
            throw new CryptographicException("The trust anchor is not an ECDSA P-256 public key.");
        }
    }
}
