/*
 * Picks a local AI runtime executable and model files to launch, working from a validated
 * repository snapshot and an integrity-checked artifact inventory. The service first defers to a
 * manual runtime binding when one is configured. Otherwise it acquires the snapshot and inventory
 * and passes them to the selector. The selector resolves model files from intact receipts, filters
 * runtime manifests paired with catalog entries, ranks the survivors by backend, and returns a
 * launch plan for the first candidate that has a usable receipt. Every result carries a
 * diagnostics list, and failures also carry a failure kind and detail text.
 */
using System.Diagnostics;
using SoldeRen.Repository.Contracts;
using SoldeRen.Repository.Contracts.Artifacts;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Holds no state, so one instance can serve any number of selections.
/// </summary>
public sealed class RepositoryRuntimeLaunchSelector
{
    public RepositoryRuntimeLaunchSelectionResult Select(ValidatedRepositorySnapshot snapshot, IReadOnlyList<RepositoryArtifactInventoryItem> inventory, RepositoryRuntimeDeviceEvidence device, string modelPackageId = "gemma-4-e4b-q4-0")
    {
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentNullException.ThrowIfNull(inventory); ArgumentNullException.ThrowIfNull(device);
        // Diagnostics start with the catalog revision, so even the earliest failure records which
        // catalog it was judged against.
        var diagnostics = new List<string> { $"catalogRevision={snapshot.Catalog.Revision}" };
        // SingleOrDefault throws if two manifests share the package id; if none matches, the
        // result is null and leads to ModelNotInstalled.
        var model = snapshot.ModelManifests.SingleOrDefault(x => x.PackageId == modelPackageId);
        var modelCatalog = snapshot.Catalog.Models.SingleOrDefault(x => x.PackageId == modelPackageId);
        if (model is null || modelCatalog is null || !IsLaunchable(modelCatalog.LifecycleStatus))
        {
            return Failed(RepositoryRuntimeLaunchFailure.ModelNotInstalled, "The requested model is not active in the validated catalog.", diagnostics);
        }
        // Whenever ResolveModelFiles returns null, it has set both out values.
        var modelFiles = ResolveModelFiles(model, inventory, diagnostics, out var modelFailure, out var modelFailureDetail);
        if (modelFiles is null) return Failed(modelFailure!.Value, modelFailureDetail!, diagnostics);
        // This is an inner join: a manifest with no catalog entry, or a catalog entry with no
        // manifest, silently drops out, and a duplicated package id yields one pair per
        // combination.
        var launchable = snapshot.RuntimeManifests.Join(snapshot.Catalog.Runtimes, m => m.PackageId, c => c.PackageId, (manifest, catalog) => new { manifest, catalog }).ToArray();
        // This loop only records why each candidate would be rejected; the same checks are
        // repeated as filters below.
        foreach (var candidate in launchable)
        {
            var reasons = new List<string>();
            if (!IsLaunchable(candidate.catalog.LifecycleStatus)) reasons.Add("RuntimeManifestMismatch");
            if (!string.Equals(candidate.manifest.Platform, "windows", StringComparison.OrdinalIgnoreCase)) reasons.Add("UnsupportedOS");
            if (!string.Equals(candidate.manifest.Architecture, "x64", StringComparison.OrdinalIgnoreCase)) reasons.Add("UnsupportedArchitecture");
            if (!string.Equals(candidate.manifest.RuntimeFamily, model.RuntimeFamily, StringComparison.OrdinalIgnoreCase)) reasons.Add("RuntimeManifestMismatch");
            // A backend such as "cuda12" is labelled NoCompatibleGpu; any other unsupported
            // backend is labelled BackendUnavailable.
            if (!device.Supports(candidate.manifest.Backend)) reasons.Add(candidate.manifest.Backend.StartsWith("cuda", StringComparison.OrdinalIgnoreCase) ? "NoCompatibleGpu" : "BackendUnavailable");
            diagnostics.Add($"Runtime candidate: {candidate.manifest.PackageId}; OS: {(reasons.Contains("UnsupportedOS") ? "rejected" : "compatible")}; Architecture: x64 -> {(reasons.Contains("UnsupportedArchitecture") ? "rejected" : "compatible")}; GPU required: {!candidate.manifest.Backend.Equals("cpu", StringComparison.OrdinalIgnoreCase)}; Result: {(reasons.Count == 0 ? "compatible" : "rejected")}{(reasons.Count == 0 ? string.Empty : "; Reason: " + string.Join(",", reasons))}");
        }
        // Survivors are sorted by BackendRank, then by ordinal package id. For example, "vulkan-a"
        // and "cpu-b" order as vulkan-a first, while a "cuda12" backend ranks 99 and sorts after
        // cpu.
        var ordered = launchable
            .Where(candidate => IsLaunchable(candidate.catalog.LifecycleStatus))
            .Where(candidate => string.Equals(candidate.manifest.Platform, "windows", StringComparison.OrdinalIgnoreCase) && string.Equals(candidate.manifest.Architecture, "x64", StringComparison.OrdinalIgnoreCase))
            .Where(candidate => string.Equals(candidate.manifest.RuntimeFamily, model.RuntimeFamily, StringComparison.OrdinalIgnoreCase))
            .Where(candidate => device.Supports(candidate.manifest.Backend))
            .OrderBy(candidate => BackendRank(candidate.manifest.Backend))
            .ThenBy(candidate => candidate.manifest.PackageId, StringComparer.Ordinal)
            .ToArray();
        if (ordered.Length == 0) return Failed(RepositoryRuntimeLaunchFailure.NoCompatibleRuntime, "No active Windows x64 runtime is compatible with the advisor evidence and model runtime family.", diagnostics);
        foreach (var candidate in ordered)
        {
            diagnostics.Add("runtimeCandidate=" + candidate.manifest.PackageId + ";backend=" + candidate.manifest.Backend);
            // The receipt must be intact and match the package id, the runtime version and the
            // artifact hash.
            var receipt = FindIntactReceipt(inventory, "runtime", candidate.manifest.PackageId, candidate.manifest.RuntimeVersion, candidate.manifest.Artifact);
            if (receipt is not null && !RepositoryArtifactAcquisitionService.ReceiptMatchesRuntime(candidate.manifest, receipt.Receipt)) receipt = null;
            // A missing or mismatched receipt does not end selection; the next-ranked candidate is
            // tried.
            if (receipt is null) { diagnostics.Add("rejected=" + candidate.manifest.PackageId + ":RuntimeNotInstalledOrIntegrityInvalid"); continue; }
            // Entry points whose file name is llama-server.exe sort first, because true orders
            // above false in a descending sort; ties fall back to the ordinal key. For example,
            // {"a":"bin/main.exe","b":"bin\\llama-server.exe"} picks b's value.
            var entryPoint = candidate.manifest.EntryPoints.OrderByDescending(x => Path.GetFileName(x.Value.Replace('\\', '/')).Equals("llama-server.exe", StringComparison.OrdinalIgnoreCase)).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Value).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(entryPoint)) { diagnostics.Add("rejected=" + candidate.manifest.PackageId + ":MissingRuntimeEntryPoint"); continue; }
            var launchPath = ReceiptPath(receipt.Receipt, entryPoint);
            // Unlike a missing receipt, an entry point absent from the receipt ends the whole
            // selection without trying lower-ranked candidates.
            if (launchPath is null) { diagnostics.Add("rejected=" + candidate.manifest.PackageId + ":EntryPointNotInReceipt"); return Failed(RepositoryRuntimeLaunchFailure.MissingRuntimeEntryPoint, "The normative runtime entry point is absent from its intact receipt.", diagnostics); }
            // The working directory is the directory of the launch path, and the argument list
            // starts empty.
            var plan = new ResolvedAiLaunchPlan(candidate.manifest.PackageId, launchPath, model.PackageId, modelFiles.Value.Model, modelFiles.Value.Mmproj, candidate.manifest.RuntimeFamily, candidate.manifest.Backend, Array.Empty<string>(), Path.GetDirectoryName(launchPath), snapshot.Catalog.Revision);
            return new RepositoryRuntimeLaunchSelectionResult(plan, null, null, diagnostics);
        }
        // This is reached when every ranked candidate lacked a usable receipt or entry point. The
        // family test here compares case-sensitively, unlike the filters above, and it decides
        // which failure kind is reported.
        return Failed(snapshot.RuntimeManifests.Any(x => x.RuntimeFamily == model.RuntimeFamily) ? RepositoryRuntimeLaunchFailure.MissingRuntimeEntryPoint : RepositoryRuntimeLaunchFailure.NoCompatibleRuntime, "No compatible runtime has an intact receipt with its normative entry point.", diagnostics);
    }

    /// <summary>
    /// Returns the chat model path and an optional mmproj path. On the first artifact that cannot
    /// be resolved, it returns null with failure and detail set.
    /// </summary>
    private static (string Model, string? Mmproj)? ResolveModelFiles(ModelManifestV1 model, IReadOnlyList<RepositoryArtifactInventoryItem> inventory, List<string> diagnostics, out RepositoryRuntimeLaunchFailure? failure, out string? detail)
    {
        failure = null; detail = null; string? chatModel = null; string? mmproj = null;
        foreach (var artifact in model.Artifacts)
        {
            // The version is passed as null, so a receipt of any package version matches as long
            // as the hash agrees.
            var receipt = FindIntactReceipt(inventory, "model", model.PackageId, null, artifact);
            // When no intact receipt matches, the failure is ModelIntegrityInvalid if any model
            // receipt for this package exists, intact or not, and ModelNotInstalled otherwise. The
            // first failing artifact stops the resolution.
            if (receipt is null) { failure = inventory.Any(x => x.Receipt.PackageType == "model" && x.Receipt.PackageId == model.PackageId) ? RepositoryRuntimeLaunchFailure.ModelIntegrityInvalid : RepositoryRuntimeLaunchFailure.ModelNotInstalled; detail = "Required model artifact '" + artifact.Role + "' is not installed intact."; return null; }
            // The manifest's file name must appear in the receipt's file list.
            var path = ReceiptPath(receipt.Receipt, artifact.FileName);
            if (path is null) { failure = RepositoryRuntimeLaunchFailure.MissingModelArtifact; detail = "Model artifact '" + artifact.Role + "' is absent from its receipt."; return null; }
            // Artifacts with other roles must still resolve, but their paths are not returned. If
            // two artifacts share a role, the later one wins.
            if (string.Equals(artifact.Role, "model", StringComparison.OrdinalIgnoreCase)) chatModel = path; else if (string.Equals(artifact.Role, "mmproj", StringComparison.OrdinalIgnoreCase)) mmproj = path;
            diagnostics.Add("modelArtifact=" + artifact.Role + ";package=" + model.PackageId);
        }
        // A manifest with no "model" role, including one with an empty artifact list, fails here.
        if (chatModel is null) { failure = RepositoryRuntimeLaunchFailure.MissingModelArtifact; detail = "The validated model manifest has no artifact with role 'model'."; }
        return chatModel is null ? null : (chatModel, mmproj);
    }

    /// <summary>
    /// SingleOrDefault throws if more than one intact receipt matches the same package, version and
    /// hash.
    /// </summary>
    private static RepositoryArtifactInventoryItem? FindIntactReceipt(IReadOnlyList<RepositoryArtifactInventoryItem> inventory, string type, string packageId, string? version, ArtifactV1 artifact) => inventory.SingleOrDefault(x => x.IsIntact && x.Receipt.PackageType == type && x.Receipt.PackageId == packageId && (version is null || x.Receipt.PackageVersion == version) && string.Equals(x.Receipt.ExpectedSha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The lookup normalises backslashes to forward slashes and ignores case, so
    /// "bin\\llama-server.exe" matches a receipt entry "BIN/llama-server.exe". The returned path
    /// joins the installation path with the relative path rewritten to the platform separator.
    /// </summary>
    private static string? ReceiptPath(RepositoryArtifactReceipt receipt, string relativePath) => receipt.Files.Any(x => string.Equals(x.RelativePath, relativePath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)) ? Path.Combine(receipt.InstallationPath, relativePath.Replace('/', Path.DirectorySeparatorChar)) : null;
    /// <summary>
    /// Only these four exact spellings pass, so "ACTIVE" or any other status is rejected; enum
    /// values are compared by their ToString name.
    /// </summary>
    private static bool IsLaunchable(object lifecycle) { var value = lifecycle.ToString(); return value == "Active" || value == "active" || value == "Stable" || value == "stable"; }
    /// <summary>
    /// Matching is on the exact lowercased name, so variants such as "cuda12" get rank 99.
    /// </summary>
    private static int BackendRank(string backend) => backend.ToLowerInvariant() switch { "cuda" => 0, "vulkan" => 1, "cpu" => 2, _ => 99 };
    private static RepositoryRuntimeLaunchSelectionResult Failed(RepositoryRuntimeLaunchFailure failure, string detail, IReadOnlyList<string> diagnostics) => new(null, failure, detail, diagnostics);
}

/// <summary>
/// Turns configuration, repository acquisition and artifact inventory into one selection result for
/// the caller.
/// </summary>
public sealed class RepositoryRuntimeLaunchSelectionService : IRepositoryRuntimeLaunchSelectionService
{
    private readonly IContractsRepositoryAcquisitionService _repository; private readonly IRepositoryArtifactAcquisitionService _artifacts; private readonly RepositoryRuntimeLaunchSelector _selector; private readonly IMachineAiConfigurationService _configuration; private readonly RepositoryRuntimeAdvisorEvidenceProjector _advisorEvidence;
    public RepositoryRuntimeLaunchSelectionService(IContractsRepositoryAcquisitionService repository, IRepositoryArtifactAcquisitionService artifacts, RepositoryRuntimeLaunchSelector selector, IMachineAiConfigurationService configuration, RepositoryRuntimeAdvisorEvidenceProjector advisorEvidence) { _repository = repository; _artifacts = artifacts; _selector = selector; _configuration = configuration; _advisorEvidence = advisorEvidence; }
    /// <summary>
    /// Uses the advisor's current device evidence when the caller supplies none.
    /// </summary>
    public Task<RepositoryRuntimeLaunchSelectionResult> SelectAsync(CancellationToken cancellationToken = default) => SelectAsync(_advisorEvidence.GetEvidence(), cancellationToken);
    public async Task<RepositoryRuntimeLaunchSelectionResult> SelectAsync(RepositoryRuntimeDeviceEvidence device, CancellationToken cancellationToken = default)
    {
        // Manual mode short-circuits before any repository work. Both outcomes return no plan, and
        // the binding is judged only by whether the configured file exists. This check applies
        // only once configuration is initialized.
        if (_configuration.IsInitialized && _configuration.Current.Runtime.Mode == NorraVio.WinUI.Models.Ai.Runtime.MachineAiRuntimeMode.Manual) return File.Exists(_configuration.Current.Runtime.ConfiguredRuntimePath) ? new RepositoryRuntimeLaunchSelectionResult(null, RepositoryRuntimeLaunchFailure.ManualBindingActive, "A valid manual runtime binding is authoritative.", Array.Empty<string>()) : new RepositoryRuntimeLaunchSelectionResult(null, RepositoryRuntimeLaunchFailure.ManualBindingInvalid, "The configured manual runtime binding is invalid.", Array.Empty<string>());
        var acquired = await _repository.AcquireAsync(cancellationToken).ConfigureAwait(false);
        // An acquisition failure is reported as NoCompatibleRuntime, using the failure's
        // SafeMessage when one is present.
        if (!acquired.Success || acquired.Snapshot is null) return new RepositoryRuntimeLaunchSelectionResult(null, RepositoryRuntimeLaunchFailure.NoCompatibleRuntime, acquired.Failure?.SafeMessage ?? "A validated repository snapshot is unavailable.", Array.Empty<string>());
        // Requests integrity verification, because the selector only accepts receipts marked
        // intact.
        var inventory = await _artifacts.GetInventoryAsync(verifyIntegrity: true, cancellationToken).ConfigureAwait(false);
        return _selector.Select(acquired.Snapshot, inventory, device);
    }
}

/// <summary>
/// Success requires a process and no error; a result holding both counts as a failure.
/// </summary>
public sealed record RepositoryRuntimeProcessResult(System.Diagnostics.Process? Process, RepositoryRuntimeLaunchError? Error, string? Detail) { public bool Success => Process is not null && Error is null; }
