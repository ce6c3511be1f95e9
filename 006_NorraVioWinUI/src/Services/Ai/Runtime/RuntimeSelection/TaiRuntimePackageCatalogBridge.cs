/*
 * Turns repository runtime manifests and local install inventory into a list of runtime package
 * evidence entries. Each entry carries a runtime family, whether the package is installed, whether
 * it may be selected, and its lifecycle text. GetSnapshotAsync collects installed artifacts, the
 * managed inventory and an acquired repository snapshot under a one-at-a-time gate, builds
 * evidence plus diagnostics, and caches the result for five minutes. The Select and Get methods
 * all read through that cache. Two static builders, one for contracts snapshots and one for
 * normalized catalogs, both end by appending locally installed runtimes that the repository data
 * did not already report as installed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.RepositoryV2;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed class TaiRuntimePackageCatalogBridge
{
    private readonly IAiInstalledArtifactInventory _installedInventory;
    private readonly IRepositoryArtifactAcquisitionService _contractsInventory;
    private readonly IContractsRepositoryAcquisitionService _repository;
    private readonly IAiRepositoryReleaseSelector _releaseSelector;
    /// <summary>
    /// Lets only one caller refresh at a time; a caller that waits behind a refresh then sees the
    /// fresh cache and returns without fetching again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced on every refresh with the acquired snapshot, which can be null.
    /// SelectRepositoryAsync answers null while this is null.
    /// </summary>
    private ValidatedRepositorySnapshot? _catalog;
    private IReadOnlyList<AiInstalledArtifact> _installed = Array.Empty<AiInstalledArtifact>();
    private TaiRuntimePackageEvidenceSnapshot? _cachedSnapshot;
    /// <summary>
    /// Starts at MinValue so the age check can never pass before a first build; the null snapshot
    /// check already forces that build.
    /// </summary>
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;

    public TaiRuntimePackageCatalogBridge(IAiInstalledArtifactInventory installedInventory, IRepositoryArtifactAcquisitionService contractsInventory, IContractsRepositoryAcquisitionService repository, IAiRepositoryReleaseSelector releaseSelector) { _installedInventory = installedInventory; _contractsInventory = contractsInventory; _repository = repository; _releaseSelector = releaseSelector; }

    public async Task<IReadOnlyList<TaiRuntimePackageEvidence>> GetEvidenceAsync(CancellationToken ct = default) => (await GetSnapshotAsync(ct).ConfigureAwait(false)).Evidence;
    public async Task<TaiRuntimePackageEvidenceSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Serves the cache while it is under five minutes old. A snapshot built at 10:00 is
            // returned at 10:04 and rebuilt at 10:05. Snapshots built from a failed acquisition
            // are cached the same way.
            if (_cachedSnapshot is not null && DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromMinutes(5)) return _cachedSnapshot;
            _installed = await _installedInventory.GetAsync(true, ct).ConfigureAwait(false);
            var managed = await _contractsInventory.GetInventoryAsync(false, ct).ConfigureAwait(false);
            // The acquired snapshot is stored before the evidence is built, so _catalog and
            // _cachedSnapshot always come from the same acquisition.
            var acquired = await _repository.AcquireAsync(ct).ConfigureAwait(false);
            _catalog = acquired.Snapshot;
            _cachedSnapshot = BuildContractsSnapshot(acquired, _installed, managed);
            _cachedAt = DateTimeOffset.UtcNow;
            return _cachedSnapshot;
        }
        finally { _gate.Release(); }
    }

    public void Invalidate()
    {
        _cachedSnapshot = null;
        _catalog = null;
    }

    public async Task<IReadOnlyList<TaiRuntimePackageEvidence>> GetInstalledEvidenceAsync(CancellationToken ct = default) => (await GetEvidenceAsync(ct).ConfigureAwait(false)).Where(x => x.Installed).ToArray();
    /// <summary>
    /// Keeps installed entries whose family matches exactly (ordinal, case-sensitive) and returns
    /// the highest version under the release selector's comparison, or null when none match.
    /// </summary>
    public async Task<TaiRuntimePackageEvidence?> SelectInstalledAsync(string family, CancellationToken ct = default) => (await GetEvidenceAsync(ct).ConfigureAwait(false)).Where(x => x.Installed && x.RuntimeFamilyId == family).OrderByDescending(x => x.PackageVersion, Comparer<string>.Create(_releaseSelector.CompareVersions)).FirstOrDefault();
    public async Task<TaiRuntimePackageEvidence?> SelectRepositoryAsync(string family, CancellationToken ct = default)
    {
        var evidence = await GetEvidenceAsync(ct).ConfigureAwait(false);
        // Evidence is fetched first because that call refreshes _catalog; checking _catalog before
        // it could read a stale or cleared value.
        return _catalog is null ? null : evidence.Where(x => x.RepositoryAvailable && x.RuntimeFamilyId == family).OrderByDescending(x => x.PackageVersion, Comparer<string>.Create(_releaseSelector.CompareVersions)).FirstOrDefault();
    }

    /// <summary>
    /// Builds evidence from a contracts snapshot, with one entry per Windows runtime manifest whose
    /// backend maps to a family.
    /// </summary>
    public static IReadOnlyList<TaiRuntimePackageEvidence> BuildEvidence(ValidatedRepositorySnapshot? snapshot, IReadOnlyList<AiInstalledArtifact> installed, IReadOnlyList<RepositoryArtifactInventoryItem>? managed = null)
    {
        // Only reusable installed artifacts count, matched by full release identity.
        var installedByIdentity = installed.Where(x => x.IsReusable).Select(x => x.Receipt.Identity).ToHashSet();
        // Catalog entries are keyed by package id with ordinal comparison. Duplicate ids in the
        // catalog make ToDictionary throw, and a null snapshot yields an empty map.
        var catalogEntries = snapshot?.Catalog.Runtimes.ToDictionary(x => x.PackageId, StringComparer.Ordinal) ?? new Dictionary<string, SoldeRen.Repository.Contracts.Catalog.RuntimeCatalogEntryV1>();
        // Platform must equal "windows" ignoring case; manifests for other platforms are dropped.
        var result = (snapshot?.RuntimeManifests ?? Array.Empty<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1>()).Where(runtime => string.Equals(runtime.Platform, "windows", StringComparison.OrdinalIgnoreCase)).SelectMany(runtime =>
        {
            // A backend and architecture that cannot be mapped to a family produce no entry rather
            // than an error.
            if (!TaiRuntimeFamily.TryFromBackend(runtime.Backend, runtime.Architecture, out var family)) return Array.Empty<TaiRuntimePackageEvidence>();
            // The indexer requires every Windows manifest that maps to a family to have a catalog
            // entry with the same package id; otherwise it throws.
            var catalogEntry = catalogEntries[runtime.PackageId];
            // A package stays selectable unless its lifecycle status text equals "Revoked"
            // ignoring case.
            var selectable = !string.Equals(catalogEntry.LifecycleStatus.ToString(), "Revoked", StringComparison.OrdinalIgnoreCase);
            // Any architecture other than "arm64" ignoring case becomes X64, so the identity
            // matches receipts recorded that way.
            var identity = new AiArtifactReleaseIdentity(runtime.PackageId, runtime.RuntimeVersion, AiPlatform.Windows, string.Equals(runtime.Architecture, "arm64", StringComparison.OrdinalIgnoreCase) ? AiArchitecture.Arm64 : AiArchitecture.X64);
            // A package counts as installed when its identity is in the reusable set. It also
            // counts when a managed item is intact, has type "runtime", the same id and version, a
            // SHA-256 equal ignoring case, and passes ReceiptMatchesRuntime. The == true
            // comparison treats a null managed list as not installed.
            return new[] { new TaiRuntimePackageEvidence(family, runtime.PackageId, runtime.RuntimeVersion, runtime.Architecture, installedByIdentity.Contains(identity) || managed?.Any(x => x.IsIntact && x.Receipt.PackageType == "runtime" && x.Receipt.PackageId == runtime.PackageId && x.Receipt.PackageVersion == runtime.RuntimeVersion && string.Equals(x.Receipt.ExpectedSha256, runtime.Artifact.Sha256, StringComparison.OrdinalIgnoreCase) && RepositoryArtifactAcquisitionService.ReceiptMatchesRuntime(runtime, x.Receipt)) == true, selectable, catalogEntry.LifecycleStatus.ToString().ToLowerInvariant(), Backend: runtime.Backend, Channel: "authenticated-contracts") };
        }).ToList();
        // Added after the catalog entries, so packages the catalog already marks as installed are
        // not duplicated.
        AddInstalledOnlyEvidence(result, installed);
        return result;
    }

    public static IReadOnlyList<TaiRuntimePackageEvidence> BuildEvidence(NormalizedAiCatalog? catalog, IReadOnlyList<AiInstalledArtifact> installed)
    {
        var installedByIdentity = installed.Where(x => x.IsReusable).Select(x => x.Receipt.Identity).ToHashSet();
        // Accepts runtime-role releases for Windows or Any platform. Each release can yield
        // several families, one entry per family.
        var result = (catalog?.ArtifactReleases.Values ?? Array.Empty<AiArtifactRelease>()).Where(x => x.PackageRole == AiPackageRole.Runtime && x.Identity.Platform is AiPlatform.Windows or AiPlatform.Any).SelectMany(artifact => Families(artifact).Select(family =>
        {
            // The catalog cannot be null here, because a null catalog leaves the source sequence
            // empty.
            var state = catalog!.Lifecycle.ArtifactState(artifact.Identity);
            return new TaiRuntimePackageEvidence(family, artifact.Identity.PackageId, artifact.Identity.PackageVersion, artifact.Identity.Architecture.ToString(), installedByIdentity.Contains(artifact.Identity), state != AiLifecycleState.Revoked, state.ToString().ToLowerInvariant(), Backend: artifact.Compatibility.BackendIds.FirstOrDefault(), Channel: artifact.SourceChannel.ToString().ToLowerInvariant());
        })).GroupBy(x => $"{x.RuntimeFamilyId}|{x.PackageId}|{x.PackageVersion}|{x.Architecture}", StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
        AddInstalledOnlyEvidence(result, installed);
        return result;
    }
    /// <summary>
    /// Adds reusable runtime-category receipts whose legacy package id maps to a family, unless an
    /// installed entry with the same family, id and version already exists. Architecture is not
    /// part of that check. Added entries are not selectable and use the lifecycle
    /// "installed-local".
    /// </summary>
    private static void AddInstalledOnlyEvidence(List<TaiRuntimePackageEvidence> result, IReadOnlyList<AiInstalledArtifact> installed) { foreach (var item in installed.Where(x => x.IsReusable && x.Receipt.InstallCategory == AiInstallCategory.Runtime)) { var arch = item.Receipt.Architecture == AiArchitecture.Arm64 ? "arm64" : "x64"; if (TaiRuntimeFamily.TryFromLegacyPackageId(item.Receipt.PackageId, arch, out var family) && !result.Any(x => x.RuntimeFamilyId == family && x.PackageId == item.Receipt.PackageId && x.PackageVersion == item.Receipt.PackageVersion && x.Installed)) result.Add(new TaiRuntimePackageEvidence(family, item.Receipt.PackageId, item.Receipt.PackageVersion, arch, true, false, "installed-local", Backend: TaiRuntimeFamily.Backend(family), Channel: item.Receipt.SourceChannel.ToString().ToLowerInvariant())); } }
    /// <summary>
    /// Pairs evidence with one mapping diagnostic per manifest and a repository diagnostic. Unlike
    /// BuildEvidence, this includes non-Windows manifests.
    /// </summary>
    public static TaiRuntimePackageEvidenceSnapshot BuildContractsSnapshot(ContractsRepositoryResult acquired, IReadOnlyList<AiInstalledArtifact> installed, IReadOnlyList<RepositoryArtifactInventoryItem>? managed = null)
    {
        var snapshot = acquired.Snapshot;
        var evidence = BuildEvidence(snapshot, installed, managed);
        var runtimes = snapshot?.RuntimeManifests ?? Array.Empty<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1>();
        var mapping = runtimes.Select(runtime =>
        {
            var mapped = TaiRuntimeFamily.TryFromBackend(runtime.Backend, runtime.Architecture, out var family);
            // Single throws unless exactly one catalog entry has the package id. Using snapshot!
            // is sound because runtimes is empty when the snapshot is null.
            return new TaiRuntimeArtifactMappingDiagnostic(runtime.PackageId, runtime.Architecture, [runtime.Backend], [runtime.RuntimeFamily], "authenticated-contracts", snapshot!.Catalog.Runtimes.Single(x => x.PackageId == runtime.PackageId).LifecycleStatus.ToString(), mapped ? [family] : [], mapped ? "Mapped" : "MetadataInsufficient");
        }).ToArray();
        var unsupported = new List<string>();
        // Only the first matching reason is recorded, in this order: acquisition failure (its
        // code, or "Unknown"), no runtimes, then no runtime mapped to a family.
        if (!acquired.Success) unsupported.Add($"RepositoryEvidenceUnavailable:{acquired.Failure?.Code.ToString() ?? "Unknown"}");
        else if (runtimes.Count == 0) unsupported.Add("CatalogContainsNoRuntimeArtifacts");
        else if (mapping.All(x => x.MappedLogicalFamilies.Count == 0)) unsupported.Add("RuntimeArtifactMetadataInsufficient");
        // The artifact total adds model and runtime manifests. All runtimes are counted as the
        // first channel count and zero as the second.
        var diagnostic = new RuntimeSelectionRepositoryEvidenceDiagnostic(acquired.Success, "AuthenticatedContracts", snapshot is not null, snapshot?.Source.ToString() ?? "Unavailable", (snapshot?.ModelManifests.Count ?? 0) + runtimes.Count, runtimes.Count, runtimes.Count, 0, installed.Count, installed.Count(x => x.Receipt.InstallCategory == AiInstallCategory.Runtime), false, false, acquired.Failure?.Code.ToString(), acquired.Failure?.SafeMessage, unsupported);
        return new TaiRuntimePackageEvidenceSnapshot(evidence, installed, diagnostic, mapping);
    }

    /// <summary>
    /// Builds the same snapshot shape from a normalized catalog acquisition, with per-channel
    /// runtime counts.
    /// </summary>
    public static TaiRuntimePackageEvidenceSnapshot BuildSnapshot(AiRepositoryAcquisitionResult acquired, IReadOnlyList<AiInstalledArtifact> installed)
    {
        var catalog = acquired.Catalog;
        var runtimes = (catalog?.ArtifactReleases.Values ?? Array.Empty<AiArtifactRelease>()).Where(x => x.PackageRole == AiPackageRole.Runtime).ToArray();
        var mapping = runtimes.Select(artifact =>
        {
            // Families are deduplicated ignoring case and sorted, so diagnostics list each family
            // once in a stable order.
            var families = Families(artifact).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
            return new TaiRuntimeArtifactMappingDiagnostic(artifact.Identity.PackageId, artifact.Identity.Architecture.ToString(), artifact.Compatibility.BackendIds.Order().ToArray(), artifact.Compatibility.RuntimeIds.Order().ToArray(), artifact.SourceChannel.ToString(), catalog!.Lifecycle.ArtifactState(artifact.Identity).ToString(), families, families.Length == 0 ? "MetadataInsufficient" : "Mapped");
        }).ToArray();
        var unsupported = new List<string>();
        // The reasons are checked in order and only the first applies: failure, empty catalog, no
        // runtime releases, then none mapped.
        if (!acquired.Success) unsupported.Add($"RepositoryEvidenceUnavailable:{acquired.Failure?.Code.ToString() ?? "Unknown"}");
        else if (catalog.ArtifactReleases.Count == 0) unsupported.Add("CatalogEmpty");
        else if (runtimes.Length == 0) unsupported.Add("CatalogContainsNoRuntimeArtifacts");
        else if (mapping.All(x => x.MappedLogicalFamilies.Count == 0)) unsupported.Add("RuntimeArtifactMetadataInsufficient");
        // Counts Stable and Beta runtime releases separately, and counts installed runtimes by
        // receipt category.
        var diagnostic = new RuntimeSelectionRepositoryEvidenceDiagnostic(acquired.Success, AiRepositoryMode.StablePlusBeta.ToString(), catalog is not null, acquired.Source?.ToString() ?? "Unavailable", catalog?.ArtifactReleases.Count ?? 0, runtimes.Length, runtimes.Count(x => x.SourceChannel == AiRepositoryChannel.Stable), runtimes.Count(x => x.SourceChannel == AiRepositoryChannel.Beta), installed.Count, installed.Count(x => x.Receipt.InstallCategory == AiInstallCategory.Runtime), false, false, acquired.Failure?.Code.ToString(), acquired.Failure?.SafeMessage, unsupported);
        return new TaiRuntimePackageEvidenceSnapshot(BuildEvidence(catalog, installed), installed, diagnostic, mapping);
    }
    /// <summary>
    /// Maps a release to families in three steps. Each backend id is tried together with the
    /// package id, then each runtime id is used as both id and backend. The legacy package-id
    /// mapping is used only when both lists are empty. Duplicates are possible, and callers remove
    /// them.
    /// </summary>
    private static IEnumerable<string> Families(AiArtifactRelease artifact)
    {
        var architecture = artifact.Identity.Architecture == AiArchitecture.Arm64 ? "arm64" : "x64";
        foreach (var backend in artifact.Compatibility.BackendIds)
            if (TaiRuntimeFamily.TryFromPackageMetadata(artifact.Identity.PackageId, backend, "windows", architecture, out var family)) yield return family;
        foreach (var runtime in artifact.Compatibility.RuntimeIds)
            if (TaiRuntimeFamily.TryFromPackageMetadata(runtime, runtime, "windows", architecture, out var family)) yield return family;
        if (!artifact.Compatibility.BackendIds.Any() && !artifact.Compatibility.RuntimeIds.Any() && TaiRuntimeFamily.TryFromLegacyPackageId(artifact.Identity.PackageId, architecture, out var legacy)) yield return legacy;
    }
}
