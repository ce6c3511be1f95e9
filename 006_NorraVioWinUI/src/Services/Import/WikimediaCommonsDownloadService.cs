using System.Security.Cryptography;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Downloads one validated Commons file into a folder. Only safe wikimedia.org HTTPS addresses are
/// fetched, the size may not exceed the announced size or the Commons limit, and a SHA-1 that
/// Commons reported must match the received bytes; otherwise nothing is kept.
/// </summary>
public sealed class WikimediaCommonsDownloadService
{
    private readonly HttpClient _client;

    public WikimediaCommonsDownloadService(HttpClient? client = null)
    {
        _client = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(5) };
    }

    public async Task<(string? FilePath, WikimediaCommonsError? Error)> DownloadAsync(
        WikimediaCommonsMediaContract media,
        string targetDirectory,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(media);
        if (!WikimediaCommonsPolicy.IsSafeDownloadUri(media.DownloadUri))
        {
            return (null, WikimediaCommonsError.UnsafeDownloadUrl);
        }

        var limit = Math.Min(media.FileSizeBytes, WikimediaCommonsPolicy.MaximumFileSizeBytes);
        Directory.CreateDirectory(targetDirectory);
        var fileName = NorraVio.WinUI.Services.FileSystem.SafeFileNamePolicy.SanitizeSegment(media.DisplayTitle, "commons-media");
        var targetPath = Path.Combine(targetDirectory, $"{media.PageId}-{fileName}");
        var temporaryPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using var response = await _client.GetAsync(media.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                return (null, WikimediaCommonsError.RedirectRejected);
            }

            if (!response.IsSuccessStatusCode)
            {
                return (null, WikimediaCommonsError.DownloadFailed);
            }

            if (response.Content.Headers.ContentLength is { } announced && announced > limit)
            {
                return (null, WikimediaCommonsError.FileTooLarge);
            }

            using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(temporaryPath))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > limit)
                    {
                        return (null, WikimediaCommonsError.FileTooLarge);
                    }

                    sha1.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress?.Report(total);
                }
            }

            var digest = Convert.ToHexString(sha1.GetHashAndReset());
            if (!string.IsNullOrWhiteSpace(media.WikimediaSha1) &&
                !string.Equals(digest, media.WikimediaSha1, StringComparison.OrdinalIgnoreCase))
            {
                return (null, WikimediaCommonsError.HashMismatch);
            }

            File.Move(temporaryPath, targetPath, overwrite: true);
            return (targetPath, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return (null, WikimediaCommonsError.Cancelled);
        }
        catch (TaskCanceledException)
        {
            return (null, WikimediaCommonsError.RequestTimeout);
        }
        catch (HttpRequestException)
        {
            return (null, WikimediaCommonsError.TransportFailure);
        }
        catch (IOException)
        {
            return (null, WikimediaCommonsError.StorageFailed);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
