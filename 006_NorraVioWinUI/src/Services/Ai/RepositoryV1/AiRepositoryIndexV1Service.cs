/*
 * Downloads the repository index over HTTPS and parses it. It then downloads each listed release's
 * manifest and detached signature document and passes them to the catalog builder as candidates. A
 * semaphore lets only one acquisition run at a time. The first successful result is stored and
 * returned on every later call without any network access. A parse failure, or one of the listed
 * transport, size and format exceptions, becomes a result with a null index and catalog plus a
 * message. Failures are not cached, so the next call tries again.
 */
using System.Net.Http;
using System.Text.Json;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

/// <summary>
/// Fetches the official index, then each release's manifest and detached signature, and builds the
/// verified catalog. A successful acquisition is kept and returned unchanged on later calls.
/// </summary>
public sealed class AiRepositoryIndexV1Service : IAiRepositoryIndexV1Service
{
    /// <summary>
    /// Each document is capped at 2 × 1024 × 1024 = 2,097,152 bytes, checked against both the
    /// declared length and the bytes actually read.
    /// </summary>
    private const long MaximumDocumentBytes = 2L * 1024 * 1024;
    private readonly HttpClient _httpClient;
    private readonly IAiRepositoryIndexV1Parser _parser;
    private readonly IAiPackageManifestV1CatalogBuilder _catalogBuilder;
    /// <summary>
    /// Single-slot gate, so a caller that arrives during a fetch waits and then receives the cached
    /// result if the fetch succeeded.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only on success; failure paths return a fresh result and leave this null.
    /// </summary>
    private AiRepositoryIndexV1Acquisition? _cached;

    public AiRepositoryIndexV1Service(
        HttpClient httpClient,
        IAiRepositoryIndexV1Parser parser,
        IAiPackageManifestV1CatalogBuilder catalogBuilder)
    {
        _httpClient = httpClient;
        _parser = parser;
        _catalogBuilder = catalogBuilder;
    }

    public async Task<AiRepositoryIndexV1Acquisition> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cached is not null)
            {
                return _cached;
            }

            var indexBytes = await GetBytesAsync(AiRepositoryV1Contract.IndexUri, cancellationToken).ConfigureAwait(false);
            var index = _parser.Parse(indexBytes, AiRepositoryV1Contract.IndexUri);
            if (!index.Success)
            {
                // When the index fails to parse, only the parser's message is surfaced and nothing
                // is cached.
                return new(null, null, index.Failure!.SafeMessage);
            }

            var candidates = new List<AiPackageManifestV1CatalogCandidate>();
            // Releases are fetched one after another in index order. A failed download or
            // malformed signature aborts the whole acquisition through the catch below rather than
            // skipping that release.
            foreach (var release in index.Value!.Releases)
            {
                var manifest = await GetBytesAsync(release.ManifestUri, cancellationToken).ConfigureAwait(false);
                var signature = ReadSignature(await GetBytesAsync(release.SignatureUri, cancellationToken).ConfigureAwait(false));
                // The candidate path is built from package id and version, e.g. id "pkg" and
                // version "1.2.0" give "pkg/1.2.0/package.json".
                candidates.Add(new AiPackageManifestV1CatalogCandidate(
                    $"{release.PackageId}/{release.PackageVersion}/package.json",
                    manifest,
                    signature.Signature,
                    signature.KeyId,
                    signature.Algorithm));
            }

            _cached = new(index.Value, _catalogBuilder.Build(candidates), null);
            return _cached;
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException or FormatException)
        {
            // Exceptions outside this filter, including cancellation, propagate to the caller,
            // while the finally block still releases the gate.
            return new(null, null, "The AI repository could not be reached or returned invalid data.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        // Manifest and signature addresses come from the index, so this check also rejects a
        // non-HTTPS release entry before any request is sent.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Only HTTPS repository addresses are accepted.");
        }

        // Reading only the headers first lets the declared Content-Length be rejected before the
        // body is buffered.
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A response without Content-Length passes this check, which is why the buffered length is
        // tested again below.
        if (response.Content.Headers.ContentLength is > MaximumDocumentBytes)
        {
            throw new InvalidDataException("A repository document is too large.");
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        return bytes.Length > MaximumDocumentBytes ? throw new InvalidDataException("A repository document is too large.") : bytes;
    }

    /// <summary>
    /// The detached signature document names its algorithm and key and carries the signature in
    /// Base64, like the other repository signature documents.
    /// </summary>
    private static (string Algorithm, string KeyId, byte[] Signature) ReadSignature(byte[] bytes)
    {
        // A JSON null in any of the three properties becomes InvalidDataException, and malformed
        // Base64 throws FormatException; AcquireAsync turns both into a failure result.
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        return (
            root.GetProperty("algorithm").GetString() ?? throw new InvalidDataException(),
            root.GetProperty("keyId").GetString() ?? throw new InvalidDataException(),
            Convert.FromBase64String(root.GetProperty("signature").GetString() ?? throw new InvalidDataException()));
    }
}
