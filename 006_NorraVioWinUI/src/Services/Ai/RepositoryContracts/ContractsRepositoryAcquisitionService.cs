/*
 * Obtains a signed contracts repository (a catalog, its model and runtime manifests, and two
 * policies) from a remote service, and falls back to a stored last-known-good copy when the remote
 * path does not succeed. The remote path fetches a status document and a catalog envelope,
 * validates everything through ValidateAsync, rejects revision rollbacks and only then commits the
 * bytes to the store. ValidateAsync serves both paths: with downloading enabled it fetches any
 * manifest or policy whose stored bytes are missing or fail the catalog hash, and without it any
 * gap is a failure. Failures become result records with a stage and category, and diagnostics
 * captured during the call are attached to the result on the normal return path.
 */
using System.Diagnostics;
using System.Text.Json;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Policies;
using SoldeRen.Repository.Contracts.Security;
using SoldeRen.Repository.Contracts.Serialization;
using SoldeRen.Repository.Contracts.Validation;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class ContractsRepositoryAcquisitionService : IContractsRepositoryAcquisitionService
{
    /// <summary>
    /// Source of every HTTP fetch: status, catalog envelope, manifests and policies.
    /// </summary>
    private IContractsRepositoryTransport transport;
    /// <summary>
    /// Resolves the verification key from the signature's key id, algorithm, catalog revision and
    /// current time.
    /// </summary>
    private IContractsRepositoryTrustStore trust;
    /// <summary>
    /// Holds the last-known-good bytes and the active revision metadata used for rollback checks.
    /// </summary>
    private IContractsRepositoryLastKnownGoodStore store;
    /// <summary>
    /// Byte caps passed to each transport fetch: 16 KiB for status, 2 MiB for the catalog envelope,
    /// 8 MiB per manifest and 4 MiB per policy.
    /// </summary>
    private const long StatusLimit = 16L * 1024;
    private const long CatalogLimit = 2L * 1024 * 1024;
    private const long ManifestLimit = 8L * 1024 * 1024;
    private const long PolicyLimit = 4L * 1024 * 1024;
    public ContractsRepositoryAcquisitionService(
        IContractsRepositoryTransport transport,
        IContractsRepositoryTrustStore trust,
        IContractsRepositoryLastKnownGoodStore lkg)
    { this.transport = transport; this.trust = trust; this.store = lkg; }
    public async Task<ContractsRepositoryResult> AcquireAsync(CancellationToken cancellationToken = default)
    {
        // Measures only the remote attempt, because the clock is stopped before the
        // last-known-good load starts.
        var clock = Stopwatch.StartNew();
        var credentials = new List<ContractsRepositoryCredentialObservation>();
        var requests = new List<ContractsMetadataRequestObservation>();
        // The captures stay active until the method returns, so credential and request events from
        // both the remote and cached paths are recorded into these lists.
        using var credentialCapture = ContractsRepositoryCredentialDiagnostics.Capture(credentials.Add);
        using var requestCapture = ContractsRepositoryTransportDiagnostics.Capture(requests.Add);
        ContractsRepositoryResult remote;
        try { remote = await AcquireRemoteAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return Fail(ContractsRepositoryError.Cancelled, "Repository acquisition was cancelled."); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { remote = Fail(ContractsRepositoryError.StorageFailure, "Repository storage is unavailable."); }
        clock.Stop();
        var remoteFailure = remote.Failure;
        // Stamps the remote duration onto the failure so it survives into the snapshot's
        // RemoteFailure when the cache is used.
        if (remoteFailure != null) remote = remote with { Failure = remoteFailure with { RemoteElapsed = clock.Elapsed } };
        var result = remote;
        // If the cached copy is unavailable, invalid, or throws a storage exception, result keeps
        // the remote failure.
        if (!remote.Success) try
        {
            var cached = await LoadLkgAsync(cancellationToken).ConfigureAwait(false);
            // A usable cached snapshot becomes the result but keeps the remote failure, so callers
            // can tell the data is a fallback and why.
            if (cached.Success) result = cached with
            {
                Snapshot = cached.Snapshot! with { RemoteFailure = remote.Failure }
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { return Fail(ContractsRepositoryError.Cancelled, "Repository acquisition was cancelled."); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { }
        // Records both the remote revision (null when the remote attempt failed) and the revision
        // actually returned, so a fallback shows up as a difference between them.
        var diagnostic = new ContractsRepositoryAcquisitionDiagnostic(
            credentials.ToArray(), requests.ToArray(), remote.Failure,
            remote.Snapshot?.Catalog.Revision, result.Snapshot?.Catalog.Revision,
            result.Snapshot?.Source) { RemoteElapsed = clock.Elapsed };
        return result with { Diagnostic = diagnostic };
    }
    /// <summary>
    /// Each step stops at its first failure, and the store is written only after validation and the
    /// rollback check pass.
    /// </summary>
    private async Task<ContractsRepositoryResult> AcquireRemoteAsync(CancellationToken ct)
    {
        var status = await transport.GetAsync("api/v1/repository-status", StatusLimit, ct).ConfigureAwait(false);
        // Transport failures are relabelled with this stage name by AtStage.
        if (!status.Success) return new(null, AtStage(status.Failure!, "RepositoryStatus"));
        // The status body must be a JSON object with status exactly "ready"; anything else ends
        // the attempt before the catalog is requested.
        if (!Ready(status.Bytes!)) return Fail(ContractsRepositoryError.RepositoryStatusInvalid, "The repository is not ready.");
        var document = await transport.GetAsync("api/v1/catalog", CatalogLimit, ct).ConfigureAwait(false);
        if (!document.Success) return new(null, AtStage(document.Failure!, "Catalog"));
        if (!TryEnvelope(document.Bytes!, out var catalogBytes, out var signatureBytes)) return Fail(ContractsRepositoryError.CatalogEnvelopeInvalid, "The catalog response envelope is invalid.");
        // Stored manifests and policies are reused as download candidates, so only entries whose
        // hashes no longer match the new catalog are fetched again.
        var cached = await store.LoadAsync(ct).ConfigureAwait(false);
        var current = cached?.Item2;
        var downloaded = new ContractsRepositoryLkgBytes(
            catalogBytes, signatureBytes,
            current?.Models ?? new Dictionary<string, byte[]>(StringComparer.Ordinal),
            current?.Runtimes ?? new Dictionary<string, byte[]>(StringComparer.Ordinal),
            current?.ModelSelection ?? Array.Empty<byte>(),
            current?.PromptInstructors ?? Array.Empty<byte>());
        // Passing true lets ValidateAsync download missing entries and write them back into
        // downloaded, which is what gets committed below.
        var validated = await ValidateAsync(downloaded, ct, true).ConfigureAwait(false);
        if (!validated.Success) return validated;
        var snapshot = validated.Snapshot!;
        var active = await store.ReadActiveMetadataAsync(ct).ConfigureAwait(false);
        // Rejects an older revision, and also the same revision with a different canonical hash.
        // Example: active revision 7 rejects 6, and rejects 7 unless its hash matches; 8 is
        // accepted.
        if (active != null && (snapshot.Catalog.Revision < active.Revision ||
            (snapshot.Catalog.Revision == active.Revision && snapshot.CanonicalCatalogSha256 != active.CanonicalCatalogSha256)))
            return Fail(ContractsRepositoryError.CatalogRollbackRejected, "Repository rollback was rejected.");
        // The commit metadata carries the new revision and canonical hash used by the next
        // rollback check.
        await store.CommitAsync(new(snapshot.Catalog.Revision, snapshot.CanonicalCatalogSha256, "", DateTimeOffset.UtcNow), downloaded, ct).ConfigureAwait(false);
        return validated;
    }
    private async Task<ContractsRepositoryResult> LoadLkgAsync(CancellationToken ct)
    {
        var cached = await store.LoadAsync(ct).ConfigureAwait(false);
        if (cached == null) return Fail(ContractsRepositoryError.LastKnownGoodUnavailable, "No valid cached repository is available.");
        var result = await ValidateAsync(cached.Value.Item2, ct, false).ConfigureAwait(false);
        // Any validation failure of the stored copy is reported as a generic
        // LastKnownGoodUnavailable; a success is marked as stale and sourced from the
        // last-known-good store.
        return !result.Success ? Fail(ContractsRepositoryError.LastKnownGoodUnavailable, "No valid cached repository is available.") :
            result with { Snapshot = result.Snapshot! with { Source = ContractsRepositorySource.LastKnownGood, IsStale = true } };
    }
    /// <summary>
    /// Checks run in order: contract shape, product id, trusted key, signature, then manifests and
    /// policies. Manifests are fetched only after the signature is verified, so the hashes they are
    /// checked against come from a signed catalog.
    /// </summary>
    private async Task<ContractsRepositoryResult> ValidateAsync(ContractsRepositoryLkgBytes bytes, CancellationToken ct, bool downloadMissing)
    {
        try
        {
            var catalog = RepositoryJson.Deserialize<CatalogV1>(bytes.Catalog);
            var signature = RepositoryJson.Deserialize<CatalogSignatureV1>(bytes.Signature);
            if (!RepositoryContractValidator.Validate(catalog).IsValid || !RepositoryContractValidator.Validate(signature).IsValid)
                return Fail(ContractsRepositoryError.CatalogContractInvalid, "The catalog contract is invalid.");
            if (!string.Equals(catalog.ProductId, "norravio", StringComparison.Ordinal))
                return Fail(ContractsRepositoryError.CatalogProductMismatch, "The catalog is not for this product.");
            // The key is resolved per revision and time, so a key id that is known may still be
            // refused for this catalog.
            if (!trust.TryResolve(signature.KeyId, signature.Algorithm, catalog.Revision, DateTimeOffset.UtcNow, out var key))
                return Fail(ContractsRepositoryError.UnknownSigningKey, "The catalog signing key is not trusted for this catalog revision.");
            if (!Ed25519CatalogSigner.Verify(catalog, signature, key, signature.KeyId))
                return Fail(ContractsRepositoryError.CatalogSignatureInvalid, "The catalog signature is invalid.");
            var models = new List<ModelManifestV1>();
            var runtimes = new List<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1>();
            // When the incoming collection is already a Dictionary, that same instance is filled
            // with downloads; otherwise an ordinal copy is made and later written back.
            var modelBytes = bytes.Models as Dictionary<string, byte[]> ??
                             new Dictionary<string, byte[]>(bytes.Models, StringComparer.Ordinal);
            var runtimeBytes = bytes.Runtimes as Dictionary<string, byte[]> ??
                               new Dictionary<string, byte[]>(bytes.Runtimes, StringComparer.Ordinal);
            foreach (var entry in catalog.Models)
            {
                // Returns the cached bytes when their hash matches this entry, or downloads them
                // when allowed.
                var document = await Document(entry.PackageId, "models", entry.ManifestSha256, modelBytes, downloadMissing, ct);
                if (document.Failure != null) return new(null, document.Failure);
                var model = RepositoryJson.Deserialize<ModelManifestV1>(document.Bytes!);
                if (!RepositoryContractValidator.Validate(model).IsValid) return Fail(ContractsRepositoryError.ManifestContractInvalid, "A model manifest contract is invalid.");
                // A manifest whose hash matches but names another package is still refused,
                // because the catalog entry and the manifest must agree on identity.
                if (!string.Equals(model.PackageId, entry.PackageId, StringComparison.Ordinal)) return Fail(ContractsRepositoryError.ManifestIdentityMismatch, "A model manifest identity is invalid.");
                models.Add(model);
            }
            foreach (var entry in catalog.Runtimes)
            {
                var document = await Document(entry.PackageId, "runtimes", entry.ManifestSha256, runtimeBytes, downloadMissing, ct);
                if (document.Failure != null) return new(null, document.Failure);
                var runtime = RepositoryJson.Deserialize<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1>(document.Bytes!);
                if (!RepositoryContractValidator.Validate(runtime).IsValid) return Fail(ContractsRepositoryError.ManifestContractInvalid, "A runtime manifest contract is invalid.");
                if (!string.Equals(runtime.PackageId, entry.PackageId, StringComparison.Ordinal)) return Fail(ContractsRepositoryError.ManifestIdentityMismatch, "A runtime manifest identity is invalid.");
                runtimes.Add(runtime);
            }
            // An empty byte array counts as absent, so the first remote run downloads both
            // policies.
            var modelPolicy = await Policy("model-selection", catalog.Policies.ModelSelection.Sha256, bytes.ModelSelection, downloadMissing, ct);
            if (modelPolicy.Failure != null) return new(null, modelPolicy.Failure);
            var prompt = await Policy("prompt-instructors", catalog.Policies.PromptInstructors.Sha256, bytes.PromptInstructors, downloadMissing, ct);
            if (prompt.Failure != null) return new(null, prompt.Failure);
            ModelSelectionPolicyV1 selection; PromptInstructorsPolicyV1 instructors;
            // Policy parse errors get their own PolicyContractInvalid result here instead of
            // reaching the outer catch, which would report them as catalog errors.
            try
            {
                selection = RepositoryContractSerializer.ParseModelSelectionPolicy(modelPolicy.Bytes!);
                instructors = RepositoryContractSerializer.ParsePromptInstructorsPolicy(prompt.Bytes!);
                if (!RepositoryContractValidator.ValidatePolicyReferences(catalog, selection, modelPolicy.Bytes!, instructors, prompt.Bytes!).IsValid) return Fail(ContractsRepositoryError.PolicyContractInvalid, "Repository policy validation failed.");
            }
            catch (Exception exception) when (exception is JsonException or RepositoryContractValidationException or FormatException or ArgumentException)
            { return Fail(ContractsRepositoryError.PolicyContractInvalid, "Repository policy contract is invalid."); }
            // Write-back happens only on the download path, and only once every entry has
            // validated.
            if (downloadMissing)
            {
                bytes.Models = modelBytes; bytes.Runtimes = runtimeBytes;
                bytes.ModelSelection = modelPolicy.Bytes!; bytes.PromptInstructors = prompt.Bytes!;
            }
            // The snapshot is stamped Remote and not stale. LoadLkgAsync overrides both, and the
            // canonical catalog hash computed here feeds the rollback check and the commit.
            return new(new(catalog, signature, models, runtimes, selection, instructors, ContractsRepositorySource.Remote, false, DateTimeOffset.UtcNow, Sha256Digest.ComputeHex(RepositoryContractSerializer.SerializeCanonical(catalog))), null);
        }
        catch (Exception exception) when (exception is JsonException or RepositoryContractValidationException or FormatException or ArgumentException)
        { return Fail(ContractsRepositoryError.CatalogContractInvalid, "Repository contract data is invalid."); }
    }
    /// <summary>
    /// The returned tuple holds either the bytes or a failure.
    /// </summary>
    private async Task<(byte[]? Bytes, ContractsRepositoryFailure? Failure)> Document(string id, string kind, string hash, Dictionary<string, byte[]> available, bool remote, CancellationToken ct)
    {
        available.TryGetValue(id, out var bytes);
        if (bytes != null && string.Equals(Sha256Digest.ComputeHex(bytes), hash, StringComparison.Ordinal)) return (bytes, null);
        // Without download permission a missing or mismatched entry means the stored copy is
        // incomplete.
        if (!remote) return (null, new ContractsRepositoryFailure(ContractsRepositoryError.LastKnownGoodUnavailable, "Cached repository is incomplete."));
        // The package id is URI-escaped so ids with reserved characters stay inside one path
        // segment.
        var result = await transport.GetAsync($"api/v1/manifests/{kind}/{Uri.EscapeDataString(id)}", ManifestLimit, ct);
        if (!result.Success) return (null, result.Failure);
        // Downloaded bytes are stored in the dictionary before the hash check; a mismatch still
        // fails validation, so the store is not committed.
        bytes = result.Bytes!; available[id] = bytes;
        // Hex digests are compared ordinally, so the catalog hash must match the case produced by
        // ComputeHex.
        return string.Equals(Sha256Digest.ComputeHex(bytes), hash, StringComparison.Ordinal) ? (bytes, null) :
            (null, Fail(ContractsRepositoryError.ManifestHashMismatch, "A manifest hash does not match the catalog.").Failure);
    }
    /// <summary>
    /// Works like Document, except that the caller receives the bytes and nothing is written into a
    /// cache here.
    /// </summary>
    private async Task<(byte[]? Bytes, ContractsRepositoryFailure? Failure)> Policy(string name, string hash, byte[] available, bool remote, CancellationToken ct)
    {
        if (available.Length != 0 && string.Equals(Sha256Digest.ComputeHex(available), hash, StringComparison.Ordinal)) return (available, null);
        if (!remote) return (null, new ContractsRepositoryFailure(ContractsRepositoryError.LastKnownGoodUnavailable, "Cached repository is incomplete."));
        var result = await transport.GetAsync($"api/v1/policies/{name}", PolicyLimit, ct);
        if (!result.Success) return (null, result.Failure);
        return string.Equals(Sha256Digest.ComputeHex(result.Bytes!), hash, StringComparison.Ordinal) ? (result.Bytes, null) :
            (null, Fail(ContractsRepositoryError.PolicyHashMismatch, "A policy hash does not match the catalog.").Failure);
    }
    /// <summary>
    /// Malformed JSON counts as not ready, not as an exception.
    /// </summary>
    private static bool Ready(byte[] b)
    {
        try
        {
            using var d = JsonDocument.Parse(b);
            // The comparison is exact and case-sensitive: "Ready" or a non-string status gives
            // false.
            return d.RootElement.ValueKind == JsonValueKind.Object && d.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() == "ready";
        }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// Splits the envelope into the raw catalog and signature JSON, re-encoded as UTF-8 bytes for
    /// separate deserialization and storage.
    /// </summary>
    private static bool TryEnvelope(byte[] b, out byte[] catalog, out byte[] signature)
    {
        catalog = Array.Empty<byte>(); signature = Array.Empty<byte>();
        try
        {
            using var d = JsonDocument.Parse(b);
            if (d.RootElement.ValueKind != JsonValueKind.Object) return false;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in d.RootElement.EnumerateObject())
            {
                // Rejects duplicate or unexpected properties. Example:
                // {"catalog":{},"signature":{},"x":1} fails, and so does a second "catalog".
                if (!names.Add(p.Name) || p.Name is not "catalog" and not "signature") return false;
                if (p.Name == "catalog") catalog = System.Text.Encoding.UTF8.GetBytes(p.Value.GetRawText()); else signature = System.Text.Encoding.UTF8.GetBytes(p.Value.GetRawText());
            }
            // Also fails when either property is missing, since both names must be present.
            return names.SetEquals(new[] { "catalog", "signature" });
        }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// Only failures whose stage is "Validation" are relabelled. Example: stage "Catalog" gives
    /// category "CatalogHttpFailure"; any other stage passes through unchanged.
    /// </summary>
    private static ContractsRepositoryFailure AtStage(ContractsRepositoryFailure failure, string stage)
    {
        if (failure.Stage != "Validation") return failure;
        return failure with { Stage = stage, Category = stage + "HttpFailure" };
    }
    /// <summary>
    /// Derives stage and category from the error code. Codes with no arm, such as Cancelled,
    /// LastKnownGoodUnavailable or CatalogProductMismatch, fall to ContractValidation and
    /// ContractValidationFailure.
    /// </summary>
    private static ContractsRepositoryResult Fail(ContractsRepositoryError c, string m)
    {
        var failure = new ContractsRepositoryFailure(c, m) {
            Stage = c switch {
                ContractsRepositoryError.UnknownSigningKey or ContractsRepositoryError.CatalogSignatureInvalid => "SignatureValidation",
                ContractsRepositoryError.ManifestHashMismatch or
                    ContractsRepositoryError.ManifestContractInvalid or
                    ContractsRepositoryError.ManifestIdentityMismatch => "ManifestValidation",
                ContractsRepositoryError.PolicyHashMismatch or
                    ContractsRepositoryError.PolicyContractInvalid => "PolicyValidation",
                ContractsRepositoryError.CatalogRollbackRejected => "Rollback",
                ContractsRepositoryError.RepositoryStatusInvalid => "RepositoryStatus",
                ContractsRepositoryError.StorageFailure => "LkgCommit",
                _ => "ContractValidation"
            },
            Category = c switch {
                ContractsRepositoryError.UnknownSigningKey or ContractsRepositoryError.CatalogSignatureInvalid => "CatalogSignatureFailure",
                ContractsRepositoryError.ManifestHashMismatch => "ManifestHashFailure",
                ContractsRepositoryError.PolicyHashMismatch => "PolicyHashFailure",
                ContractsRepositoryError.CatalogRollbackRejected => "RollbackRejected",
                _ => "ContractValidationFailure"
            }
        };
        return new(null, failure);
    }
}
