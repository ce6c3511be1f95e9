/*
 * Downloads a package by repository-relative path into a part file, given the expected byte count
 * and a required progress sink counting bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiArtifactPackageDownloader
{
    Task<AiArtifactDownloadResult> DownloadAsync(
        string repositoryRelativePath,
        string partPath,
        long expectedBytes,
        IProgress<long> progress,
        CancellationToken cancellationToken);
}
