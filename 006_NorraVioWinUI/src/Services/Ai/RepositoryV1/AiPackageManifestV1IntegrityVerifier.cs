/*
 * Checks a fetched AI package in two independent stages: a signature check over the raw manifest
 * bytes, using a key resolved from the trust store by id and algorithm, and a payload check that a
 * parsed manifest's declared files exist on disk with the right sizes and SHA-256 hashes. Each
 * method stops at the first problem and returns a failure with an error code and message, or null
 * when everything passed. The two methods share only the injected trust store and signature
 * verifier, so either can be called on its own.
 */
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Ai.RepositoryV1;
using NorraVio.WinUI.Services.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public sealed class AiPackageManifestV1IntegrityVerifier : IAiPackageManifestV1IntegrityVerifier
{
    private readonly IAiRepositoryTrustStore trustStore;
    private readonly IAiRepositorySignatureVerifier signatures;

    public AiPackageManifestV1IntegrityVerifier(
        IAiRepositoryTrustStore trustStore,
        IAiRepositorySignatureVerifier signatures)
    {
        this.trustStore = trustStore;
        this.signatures = signatures;
    }

    /// <summary>
    /// Verifies the signature envelope against exactly the manifest bytes that were fetched.
    /// </summary>
    public AiPackageManifestV1Failure? VerifyManifestSignature(
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> signature,
        string keyId,
        string algorithm)
    {
        // The current UTC time is passed into the lookup, so whether the same key id resolves can
        // depend on when this runs; any failed lookup is reported as an untrusted key.
        if (!trustStore.TryResolve(
                keyId,
                algorithm,
                DateTimeOffset.UtcNow,
                out AiRepositoryTrustedKey? key))
        {
            return new(
                AiPackageManifestV1Error.UnknownSigningKey,
                "The package signing key is not trusted.");
        }

        // The null-forgiving key relies on TryResolve having returned true. The signature is
        // checked against the given span, so a manifest that was re-serialized after fetching
        // would not verify.
        return signatures.VerifyExactBytes(manifest, signature, key!)
            ? null
            : new(
                AiPackageManifestV1Error.InvalidSignature,
                "The package manifest signature is invalid.");
    }

    /// <summary>
    /// Verifies the package payload files against the sizes and SHA-256 hashes declared in the manifest.
    /// </summary>
    public async Task<AiPackageManifestV1Failure?> VerifyPayloadAsync(
        AiPackageManifestV1 manifest,
        string packageRoot,
        string expectedPackageId,
        string expectedPackageVersion,
        CancellationToken cancellationToken = default)
    {
        // Revocation and identity are checked before any disk access, so a revoked or mismatched
        // manifest fails without reading a payload.
        if (manifest.LifecycleStatus == AiPackageLifecycleStatusV1.Revoked)
            return new(
                AiPackageManifestV1Error.Revoked,
                "A revoked package cannot be installed.");
        // Ordinal comparison makes matching exact and case-sensitive: "1.0" and "1.0.0" count as
        // different versions.
        if (!string.Equals(
                manifest.PackageId,
                expectedPackageId,
                StringComparison.Ordinal)
            || !string.Equals(
                manifest.PackageVersion,
                expectedPackageVersion,
                StringComparison.Ordinal))
            return new(
                AiPackageManifestV1Error.IdentityMismatch,
                "The manifest does not match the requested package identity.");

        // All trailing separators are trimmed and exactly one is added back, so the prefix test
        // below cannot match a sibling folder. For example, root C:\pkg\ does not prefix
        // C:\pkg2\file.
        string root = Path.GetFullPath(packageRoot).TrimEnd(
            Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (AiPackageFileV1 file in manifest.Files)
        {
            // GetFullPath collapses ".." segments, so "..\x" resolves outside root and fails the
            // prefix check. Path.Combine lets an absolute file.Path replace root entirely, and
            // that path fails the same check.
            string path = Path.GetFullPath(Path.Combine(root, file.Path));
            if (!path.StartsWith(
                    root,
                    StringComparison.OrdinalIgnoreCase))
                return new(
                    AiPackageManifestV1Error.UnsafePath,
                    "A package payload path escapes the package root.");
            if (!File.Exists(path))
                return new(
                    AiPackageManifestV1Error.PayloadMissing,
                    "A declared package payload file is missing.");
            // The size check comes before hashing, so a truncated or padded file is rejected
            // without reading its contents.
            var info = new FileInfo(path);
            if (info.Length != file.SizeBytes)
                return new(
                    AiPackageManifestV1Error.PayloadSizeMismatch,
                    "A package payload file has an unexpected size.");

            await using FileStream stream = File.OpenRead(path);
            // The digest becomes lowercase hex and is compared ordinally, so the manifest's Sha256
            // value must also be lowercase to match.
            string actual = Convert.ToHexString(
                await SHA256.HashDataAsync(stream, cancellationToken)
                    .ConfigureAwait(false))
                .ToLowerInvariant();
            if (!string.Equals(actual, file.Sha256, StringComparison.Ordinal))
                return new(
                    AiPackageManifestV1Error.PayloadHashMismatch,
                    "A package payload file failed SHA-256 verification.");
        }

        // A manifest whose Files list is empty also reaches this point and passes.
        return null;
    }
}
