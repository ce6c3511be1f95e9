/*
 * Downloads one document from the official repository by relative path and returns either its
 * bytes or a typed failure. Unsafe paths, HTTP errors, size limits, empty bodies, timeouts and
 * request failures are reported as failure results instead of exceptions. The path is checked
 * first and then resolved against the contract base. The body is streamed into memory in chunks,
 * so the size cap holds even when no length header is sent.
 */
using System.Net.Http;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Success is true only when there are bytes and no failure.
/// </summary>
public sealed record AiRepositoryTransportResult(byte[]? Bytes, AiRepositoryV2Failure? Failure)
{
    public bool Success => Failure is null && Bytes is not null;
}

/// <summary>
/// The sole Generation-2 repository HTTP boundary. It fetches only safe relative
/// paths from the contract-pinned official repository base.
/// </summary>
public sealed class OfficialAiRepositoryTransport : IAiRepositoryTransport
{
    private readonly HttpClient httpClient;

    public OfficialAiRepositoryTransport(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<AiRepositoryTransportResult> GetAsync(string relativePath, long maximumBytes, CancellationToken cancellationToken)
    {
        if (!AiRepositoryPathSafety.IsSafeRelativePath(relativePath))
            return new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.UnsafeRepositoryPath, "The repository path is unsafe.", null));

        try
        {
            using var response = await httpClient.GetAsync(
                AiRepositoryContract.ResolveRepositoryRelativePath(relativePath),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.RepositoryUnavailable, "The AI repository is unavailable.", null));

            // A declared length of zero, or one above the cap, is rejected at once; a missing
            // header falls through to the streamed check.
            if (response.Content.Headers.ContentLength is { } declared && (declared <= 0 || declared > maximumBytes))
                return new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.ResponseTooLarge, "The repository response exceeds its permitted size.", null));

            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            while (true)
            {
                var count = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (count == 0) break;
                // The check runs before each write, so the buffer never grows past maximumBytes.
                // With a cap of 100000, a second read of 81920 bytes is refused.
                if (output.Length + count > maximumBytes)
                    return new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.ResponseTooLarge, "The repository response exceeds its permitted size.", null));
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            }

            // A body with no bytes is treated as unavailable rather than as success.
            return output.Length == 0
                ? new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.RepositoryUnavailable, "The repository returned an empty document.", null))
                : new AiRepositoryTransportResult(output.ToArray(), null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.RepositoryUnavailable, "The repository request timed out.", null));
        }
        catch (HttpRequestException)
        {
            return new AiRepositoryTransportResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.RepositoryUnavailable, "The AI repository is unavailable.", null));
        }
    }
}
