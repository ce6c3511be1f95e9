/*
 * Streams one repository package over HTTP into a newly created part file, holding the byte count
 * to the size the caller expects. The path is checked, then the response is rejected on a failed
 * status or a declared length that differs from that size. Bytes are copied in 81920-byte chunks,
 * with progress reported after each write. Expected failures return a result carrying an
 * AiRepositoryV2Failure, while cancellation propagates.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>Result of one Artifact Package download.</summary>
public sealed record AiArtifactDownloadResult(bool Success, AiRepositoryV2Failure? Failure);

/// <summary>Artifact Package downloader with mandatory expected-size confirmation.</summary>
public sealed class OfficialAiArtifactPackageDownloader : IAiArtifactPackageDownloader
{
    private readonly HttpClient _httpClient;

    /// <summary>Initializes the downloader.</summary>
    public OfficialAiArtifactPackageDownloader(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>Downloads one approved package path into a new part file.</summary>
    public async Task<AiArtifactDownloadResult> DownloadAsync(
        string repositoryRelativePath,
        string partPath,
        long expectedBytes,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        if (!AiRepositoryPathSafety.IsSafeRelativePath(repositoryRelativePath))
            return new AiArtifactDownloadResult(false, new AiRepositoryV2Failure(AiRepositoryV2Error.UnsafeRepositoryPath, "The package path is unsafe.", null));
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the length check below can
            // reject a package before its body is read, and the body is streamed rather than
            // buffered.
            using var response = await _httpClient.GetAsync(
                AiRepositoryContract.ResolveRepositoryRelativePath(repositoryRelativePath),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new AiArtifactDownloadResult(false, new AiRepositoryV2Failure(AiRepositoryV2Error.PackageDownloadFailed, "The Artifact Package download failed.", null));
            // A missing Content-Length skips this check, and the loop's running total still limits
            // the size. With 100 expected and 120 declared, this fails before any file is created.
            if (response.Content.Headers.ContentLength is long actual && actual != expectedBytes)
                return new AiArtifactDownloadResult(false, new AiRepositoryV2Failure(AiRepositoryV2Error.PackageHashMismatch, "The package size does not match its signed Artifact Release.", null));

            Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // CreateNew throws IOException if the part file already exists, which the catch below
            // turns into PackageDownloadFailed instead of overwriting it.
            await using var output = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var buffer = new byte[81920];
            long total = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                // The check comes before the write, so the chunk that crosses the limit never
                // reaches the part file.
                if (total > expectedBytes)
                    return new AiArtifactDownloadResult(false, new AiRepositoryV2Failure(AiRepositoryV2Error.PackageHashMismatch, "The package exceeds its signed size.", null));
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                progress?.Report(total);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            // A body that ends short also fails. With 100000 expected, reads of 81920 and 18080
            // reach exactly 100000 and succeed, while a body ending at 90000 fails.
            return total == expectedBytes
                ? new AiArtifactDownloadResult(true, null)
                : new AiArtifactDownloadResult(false, new AiRepositoryV2Failure(AiRepositoryV2Error.PackageHashMismatch, "The package size does not match its signed Artifact Release.", null));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            return new AiArtifactDownloadResult(false, new AiRepositoryV2Failure(AiRepositoryV2Error.PackageDownloadFailed, "The Artifact Package download failed.", null));
        }
    }
}
