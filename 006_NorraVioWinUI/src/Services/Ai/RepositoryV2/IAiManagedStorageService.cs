/*
 * Exposes managed storage paths: the root, each category, artifacts by category, identity and
 * package hash, and the downloads and staging folders.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiManagedStorageService
{
    string RootPath { get; }
    string CategoryPath(AiInstallCategory category);
    string ArtifactPath(AiInstallCategory category, AiArtifactReleaseIdentity identity, string packageSha256);
    string DownloadsPath { get; }
    string StagingPath { get; }
}
