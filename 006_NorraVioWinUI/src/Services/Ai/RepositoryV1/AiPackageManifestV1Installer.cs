/*
 * Defines the request and result shapes for installing a package archive, from archive location
 * and expected identity through signature data and consent to the reported outcome.
 */
using System.IO.Compression;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public sealed record AiPackageManifestV1InstallRequest(
    string ArchivePath,
    string InstallRoot,
    string ExpectedPackageId,
    string ExpectedPackageVersion,
    byte[] DetachedManifestSignature,
    string SigningKeyId,
    string SigningAlgorithm,
    bool ExplicitUserConsent,
    AiPackageManifestV1Action Action = AiPackageManifestV1Action.Install,
    byte[]? ArchiveData = null);

public sealed record AiPackageManifestV1InstallResult(
    AiPackageManifestV1? Manifest,
    string? InstallPath,
    AiPackageManifestV1Failure? Failure)
{
    /// <summary>
    /// Success needs both a manifest and an install path with no failure.
    /// </summary>
    public bool Success => Manifest is not null && InstallPath is not null && Failure is null;
}
