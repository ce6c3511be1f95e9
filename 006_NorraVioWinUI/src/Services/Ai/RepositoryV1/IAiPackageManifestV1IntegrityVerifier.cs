/*
 * Verifies V1 packages through two separate checks. The first checks manifest bytes against a
 * detached signature with a key id and algorithm. The second checks the payload under a package
 * root against the expected package id and version.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public interface IAiPackageManifestV1IntegrityVerifier
{
    AiPackageManifestV1Failure VerifyManifestSignature(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> signature, string keyId, string algorithm);

    Task<AiPackageManifestV1Failure> VerifyPayloadAsync(
        AiPackageManifestV1 manifest,
        string packageRoot,
        string expectedPackageId,
        string expectedPackageVersion,
        CancellationToken cancellationToken = default);
}
