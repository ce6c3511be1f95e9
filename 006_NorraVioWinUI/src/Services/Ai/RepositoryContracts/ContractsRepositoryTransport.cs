/*
 * Fetches one repository metadata file over HTTPS with a Bearer token and returns either its bytes
 * or a typed failure. GetAsync first checks the relative path and the origin. It then gets a token
 * from the credential provider while capturing any failure diagnostics the provider reports. Next
 * it sends a GET, made conditional with an ETag kept per path, and reads the body under a byte
 * limit. Successful bodies are cached for later 304 answers. Failures carry a stage and a category
 * derived from the path and the HTTP status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class ContractsRepositoryTransport(
    HttpClient client,
    Uri apiBase,
    IRepositoryReadCredentialProvider credentials) : IContractsRepositoryTransport
{
    private readonly HttpClient httpClient = client;
    private readonly Uri? apiBase = apiBase;
    private readonly IRepositoryReadCredentialProvider credentials = credentials;
    /// <summary>
    /// Keyed by the exact relative path. Each entry holds the last body and its ETag so a later
    /// request can send If-None-Match and answer a 304 from memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, (byte[] Bytes, EntityTagHeaderValue? ETag)> _cache = new(StringComparer.Ordinal);

    public async Task<ContractsTransportResult> GetAsync(string relativePath, long maximumBytes, CancellationToken cancellationToken)
    {
        // Configuration and path failures return before any credential work, so nothing is
        // recorded to either diagnostics channel.
        if (this.apiBase == null) return ConfigurationFail(ContractsRepositoryError.ConfigurationInvalid, "Repository endpoint configuration is unavailable.");
        if (!IsSafe(relativePath)) return ConfigurationFail(ContractsRepositoryError.RepositoryUnavailable, "The repository request is invalid.");
        var target = new Uri(this.apiBase, relativePath);
        // Metadata requests are accepted only over HTTPS on the configured origin.
        if (target.Scheme != Uri.UriSchemeHttps || !SameOrigin(this.apiBase, target))
            return ConfigurationFail(ContractsRepositoryError.ConfigurationInvalid, "Repository endpoint configuration is invalid.");
        // Times only token acquisition; its elapsed time becomes RemoteElapsed on credential
        // failures.
        var credentialClock = Stopwatch.StartNew();
        ContractsRepositoryCredentialObservation? credentialFailure = null;
        // Keeps the first failure observation from a stage other than "Credential", since this
        // method's own records always use that default stage. A later observation replaces it only
        // while the kept one has no HTTP status and is not Timeout or NetworkFailure, and the new
        // one is not from BrokerAccess. Example: a kept observation without a status is replaced
        // by one with status 500, after which nothing replaces it. Capture chains onto any outer
        // observer through AsyncLocal.
        var credentialCapture = ContractsRepositoryCredentialDiagnostics.Capture(x =>
        {
            if (x.FailureCategory is not null &&
                x.Stage != "Credential" &&
                (credentialFailure is null ||
                 (!credentialFailure.HttpStatus.HasValue &&
                  credentialFailure.FailureCategory is not ("Timeout" or "NetworkFailure") &&
                  x.Stage != "BrokerAccess")))
                credentialFailure = x;
        });
        try
        {
            ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation("started"));
            string? accessToken;
            try
            {
                // A blank token is recorded as a failure here but is turned into a result only
                // after the catch blocks.
                accessToken = await credentials.GetReadTokenAsync(cancellationToken).ConfigureAwait(false);
                credentialClock.Stop();
                ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation(
                    string.IsNullOrWhiteSpace(accessToken) ? "failure" : "completed",
                    credentialClock.Elapsed.TotalMilliseconds,
                    string.IsNullOrWhiteSpace(accessToken) ? "AuthenticationRequired" : null));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                credentialClock.Stop();
                // Caller cancellation is recorded and rethrown instead of becoming a result.
                ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation("cancelled", credentialClock.Elapsed.TotalMilliseconds, nameof(OperationCanceledException)));
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes an AuthenticationRequired result. An
                // OperationCanceledException not caused by the caller's token is categorised as
                // Timeout.
                credentialClock.Stop();
                ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation("failure", credentialClock.Elapsed.TotalMilliseconds, "CredentialUnavailable"));
                return new ContractsTransportResult(null, new ContractsRepositoryFailure(ContractsRepositoryError.AuthenticationRequired, "Repository credential acquisition failed.") { Stage = "Credential", Category = ex is OperationCanceledException ? "Timeout" : "CredentialUnavailable", RemoteElapsed = credentialClock.Elapsed });
            }

            // Uses the provider's captured stage, category, status and reason when one was kept;
            // otherwise falls back to Credential and CredentialUnavailable.
            if (string.IsNullOrWhiteSpace(accessToken))
                return new ContractsTransportResult(null, new ContractsRepositoryFailure(ContractsRepositoryError.AuthenticationRequired, "Repository access requires authentication.") { Stage = credentialFailure?.Stage ?? "Credential", Category = credentialFailure?.FailureCategory ?? "CredentialUnavailable", HttpStatus = credentialFailure?.HttpStatus, SafeReason = credentialFailure?.SafeReason, RemoteElapsed = credentialClock.Elapsed });
            // A failure may begin only after credential acquisition has returned one
            // opaque Bearer header representation; no alternate credential exists.
            var started = Stopwatch.StartNew();
            // Set as the request progresses, so the observation in finally shows how far it got;
            // downloaded stays 0 unless the body was read completely.
            long downloaded = 0;
            int? statusCode = null;
            bool used304 = false;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, target);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // If-None-Match is sent only when an earlier response for this path carried an
                // ETag.
                if (_cache.TryGetValue(relativePath, out var cached) && cached.ETag is not null) request.Headers.IfNoneMatch.Add(cached.ETag);
                // Reading headers first lets the status and Content-Length checks reject a
                // response before its body is streamed.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                statusCode = (int)response.StatusCode;
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    used304 = true;
                    // The spread makes a new array, so callers cannot change the cached bytes.
                    if (_cache.TryGetValue(relativePath, out cached)) return new ContractsTransportResult([.. cached.Bytes], null);
                    return Fail(ContractsRepositoryError.RepositoryUnavailable, "The repository returned an uncached 304 response.");
                }
                // Any 3xx other than 304 is refused rather than followed.
                if ((int)response.StatusCode is >= 300 and <= 399) return Fail(ContractsRepositoryError.RepositoryUnavailable, "Repository redirect was rejected.");
                if (response.StatusCode == HttpStatusCode.Unauthorized) return Fail(ContractsRepositoryError.Unauthorized, "Repository authentication was rejected.");
                if (response.StatusCode == HttpStatusCode.Forbidden) return Fail(ContractsRepositoryError.AuthenticationRequired, "Repository access is not authorized.");
                if (!response.IsSuccessStatusCode) return Fail(ContractsRepositoryError.RepositoryUnavailable, "The repository is unavailable.");
                // A declared length must be from 1 to maximumBytes; when no length is declared,
                // the check falls to the streaming loop below.
                if (response.Content.Headers.ContentLength is { } declared && (declared <= 0 || declared > maximumBytes)) return Fail(ContractsRepositoryError.ResponseTooLarge, "The repository response exceeds its permitted size.");
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var output = new MemoryStream();
                var buffer = new byte[81920];
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    // Checked before writing, so the buffer never exceeds the limit. With a limit
                    // of 100000, a second read of 20000 after 81920 gives 101920 and fails.
                    if (output.Length + read > maximumBytes) return Fail(ContractsRepositoryError.ResponseTooLarge, "The repository response exceeds its permitted size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
                downloaded = output.Length;
                // Empty bodies are never cached.
                if (output.Length == 0) return Fail(ContractsRepositoryError.RepositoryUnavailable, "The repository returned an empty response.");
                // Each ToArray call makes its own copy, so the cache entry and the returned array
                // are independent. A null ETag means later requests send no If-None-Match.
                _cache[relativePath] = (output.ToArray(), response.Headers.ETag);
                return new ContractsTransportResult(output.ToArray(), null);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { return Fail(ContractsRepositoryError.RepositoryUnavailable, "The repository metadata request timed out.", "Timeout"); }
            catch (HttpRequestException) { return Fail(ContractsRepositoryError.RepositoryUnavailable, "The repository is unavailable.", "NetworkFailure"); }
            finally
            {
                started.Stop();
                // Runs for every outcome after the request starts, including exceptions.
                ContractsRepositoryTransportDiagnostics.Record(new ContractsMetadataRequestObservation(relativePath, statusCode, downloaded, used304, started.Elapsed));
            }
            // Stage is chosen by path. With status 500, "x/policies/a.json" gives Stage Policy and
            // Category RepositoryStatusHttpFailure, because it matches neither suffix, contains
            // "/policies/", and 500 is neither 401 nor 403.
            ContractsTransportResult Fail(ContractsRepositoryError error, string message, string? category = null) => new(null, new ContractsRepositoryFailure(error, message)
            {
                Stage = relativePath.EndsWith("repository-status", StringComparison.Ordinal) ? "RepositoryStatus"
                    : relativePath.EndsWith("catalog", StringComparison.Ordinal) ? "Catalog"
                    : relativePath.Contains("/policies/", StringComparison.Ordinal) ? "Policy"
                    : "Manifest",
                Category = category ?? (statusCode == (int)HttpStatusCode.Unauthorized ? "Unauthorized" : statusCode == (int)HttpStatusCode.Forbidden ? "Forbidden" : relativePath.EndsWith("catalog", StringComparison.Ordinal) ? "CatalogHttpFailure" : "RepositoryStatusHttpFailure"),
                HttpStatus = statusCode,
                RemoteElapsed = started.Elapsed
            });
        }
        finally { credentialCapture.Dispose(); }
    }

    /// <summary>
    /// Compares host (ignoring case) and port; the scheme is checked separately before this call.
    /// </summary>
    private static bool SameOrigin(Uri a, Uri b) => string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;
    /// <summary>
    /// Rejects blank paths, backslashes, a leading slash, empty or dot segments ("a//b", "a/",
    /// "a/../b") and absolute URIs; "v1/catalog" passes.
    /// </summary>
    private static bool IsSafe(string path) => !string.IsNullOrWhiteSpace(path) && !path.Contains('\\') && !path.StartsWith('/') && !path.Split('/').Any(x => x is "" or "." or "..") && !Uri.TryCreate(path, UriKind.Absolute, out _);
    /// <summary>
    /// Configuration failures carry no HTTP status or elapsed time.
    /// </summary>
    private static ContractsTransportResult ConfigurationFail(ContractsRepositoryError error, string message) => new(null, new ContractsRepositoryFailure(error, message) { Stage = "Configuration", Category = "CredentialUnavailable" });
}
