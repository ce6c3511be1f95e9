/*
 * Decides how far an AI execution profile has come toward being runnable, installs missing or
 * damaged artifacts for a profile, maps managed storage paths and scans installed receipts.
 * Readiness runs a fixed chain of gates: catalog lookup, lifecycle, target resolution, installed
 * receipts, receipt integrity, machine binding, adapter support, exact component binding,
 * verification evidence and binding state. The first gate that fails decides the reported stage
 * and reason. The inventory asks the storage service for each category folder, keeps only
 * generation-2 receipts whose category matches that folder, and checks every file the receipt
 * lists. The readiness check takes a list of such inventory entries as input.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed class AiExecutionProfileReadinessService : IAiExecutionProfileReadinessService
{
    private readonly IAiExecutionProfileResolver _resolver;
    private readonly IAiExecutionProfileBinder _binder;
    public AiExecutionProfileReadinessService(IAiExecutionProfileResolver resolver, IAiExecutionProfileBinder binder) { _resolver = resolver; _binder = binder; }
    /// <summary>
    /// Each early return reports the stage reached so far. The installed, configured and verified
    /// flags turn true only after their matching gate passes. For example, a missing binding gives
    /// stage IntegrityValid with installed true, configured false and verified false. Only the last
    /// return has no reasons.
    /// </summary>
    public AiProfileReadinessResult Evaluate(NormalizedAiCatalog catalog, AiExecutionProfileIdentity identity, AiExecutionTarget target, IReadOnlyList<AiInstalledArtifact> inventory, MachineAiConfiguration configuration, string capability)
    {
        if (!catalog.ExecutionProfiles.TryGetValue(identity, out var profile)) return Result(identity, AiProfileReadinessStage.Unknown, false, false, false, ["ProfileNotFound"]);
        if (catalog.Lifecycle.ProfileState(identity) == AiLifecycleState.Revoked) return Result(identity, AiProfileReadinessStage.Known, false, false, false, ["ProfileRevoked"]);
        var resolved = _resolver.Resolve(catalog, identity, target);
        if (!resolved.Success) return Result(identity, AiProfileReadinessStage.TargetCompatible, false, false, false, resolved.BlockingIssues);
        var required = resolved.Components.Where(component => component.Component.Required).ToArray();
        // For each required component, finds the one inventory entry with the same release
        // identity and package hash. A component with no artifact maps to null. More than one
        // matching entry makes SingleOrDefault throw.
        var receipts = required.Select(component => component.Artifact is null ? null : inventory.SingleOrDefault(item => item.Receipt.Identity == component.Artifact.Identity && item.Receipt.PackageSha256 == component.Artifact.PackageSha256)).ToArray();
        // Any null here, from no artifact or no installed match, stops the check, so the later
        // steps can treat the receipts as non-null.
        if (receipts.Any(item => item is null)) return Result(identity, AiProfileReadinessStage.ComponentsComplete, false, false, false, ["MissingReceipt"]);
        // Every receipt exists but at least one is not reusable, so installed is reported true
        // while the stage stays at ReceiptsValid.
        if (receipts.Any(item => item is not null && !item.IsReusable)) return Result(identity, AiProfileReadinessStage.ReceiptsValid, true, false, false, ["InstalledIntegrityInvalid"]);
        // The binding must match capability, profile id and version, and the target's platform,
        // architecture and backend. The enum values are turned into the lower-case strings below,
        // and unlisted values become "any". More than one match throws.
        var binding = configuration.ExecutionProfileBindings.SingleOrDefault(x => x.Capability == capability && x.ProfileId == identity.ProfileId && x.ProfileVersion == identity.ProfileVersion && x.Platform == Platform(target.Platform) && x.Architecture == Architecture(target.Architecture) && x.BackendId == target.BackendId);
        if (binding is null) return Result(identity, AiProfileReadinessStage.IntegrityValid, true, false, false, ["ProfileNotBound"]);
        if (!_binder.Supports(profile.AdapterId)) return Result(identity, AiProfileReadinessStage.Bound, true, true, false, ["AdapterUnavailable"]);
        // This runs after the adapter check, so an unsupported adapter is reported even when the
        // component bindings also differ.
        if (!BindingsExact(binding, required, receipts!)) return Result(identity, AiProfileReadinessStage.Bound, true, true, false, ["ComponentBindingMismatch"]);
        if (binding.VerificationEvidence is null) return Result(identity, AiProfileReadinessStage.RuntimeAvailable, true, true, false, ["VerificationMissing"]);
        // Rebuilds the expected evidence from the current profile, binding, receipts and
        // configuration, using the probe version stored with the binding. All six compared fields
        // must equal the stored ones, or the evidence counts as stale.
        var expected = AiExecutionProfileActivationService.BuildEvidence(profile, binding, receipts!.Select(x => x!).ToArray(), configuration, binding.VerificationEvidence.ProbeVersion);
        if (binding.VerificationEvidence.ProfileIdentityHash != expected.ProfileIdentityHash || binding.VerificationEvidence.ComponentReceiptSetHash != expected.ComponentReceiptSetHash || binding.VerificationEvidence.RuntimeIdentityHash != expected.RuntimeIdentityHash || binding.VerificationEvidence.DeviceBackendHash != expected.DeviceBackendHash || binding.VerificationEvidence.ProbeId != expected.ProbeId || binding.VerificationEvidence.EvidenceId != expected.EvidenceId) return Result(identity, AiProfileReadinessStage.RuntimeAvailable, true, true, false, ["VerificationStale"]);
        // Verification is current, so verified is true even though the stored binding state is not
        // Ready.
        if (binding.State != MachineAiComponentState.Ready) return Result(identity, AiProfileReadinessStage.CapabilityVerified, true, true, true, ["BindingNotReady"]);
        return Result(identity, AiProfileReadinessStage.Ready, true, true, true, []);
    }
    /// <summary>
    /// True only when the binding lists exactly as many components as are required, and each
    /// required component has a bound entry with the same id. That entry's receipt id must belong
    /// to an installed entry with the component's artifact identity. Example: two required
    /// components and three bound ones fail on the count alone.
    /// </summary>
    private static bool BindingsExact(MachineAiExecutionProfileBinding binding, IReadOnlyList<ResolvedExecutionProfileComponent> components, IReadOnlyList<AiInstalledArtifact> installed) => binding.Components.Count == components.Count && components.All(component => binding.Components.Any(bound => bound.ComponentId == component.Component.ComponentId && installed.Any(item => item?.Receipt.ReceiptId == bound.InstallationReceiptId && item.Receipt.Identity == component.Artifact!.Identity)));
    /// <summary>
    /// The ready flag is true exactly when the stage is Ready. Reasons are passed through
    /// unchanged.
    /// </summary>
    private static AiProfileReadinessResult Result(AiExecutionProfileIdentity identity, AiProfileReadinessStage stage, bool installed, bool configured, bool verified, IReadOnlyList<string> reasons) => new(identity, stage, installed, configured, verified, stage == AiProfileReadinessStage.Ready, reasons);
    /// <summary>
    /// Produces the lower-case names that are compared against the binding fields. Enum values not
    /// listed fall back to "any".
    /// </summary>
    private static string Platform(AiPlatform value) => value switch { AiPlatform.Windows => "windows", AiPlatform.Linux => "linux", AiPlatform.MacOS => "macos", _ => "any" };
    private static string Architecture(AiArchitecture value) => value switch { AiArchitecture.X64 => "x64", AiArchitecture.Arm64 => "arm64", _ => "any" };
}

public sealed class AiExecutionProfileRepairService : IAiExecutionProfileRepairService
{
    public async Task<IReadOnlyList<AiArtifactInstallResult>> RepairAsync(AiExecutionProfileInstallPlan plan, Func<AiArtifactRelease, AiArtifactInstallRequest> requestFactory, IAiArtifactPackageInstaller installer, CancellationToken cancellationToken = default)
    {
        // A blocked plan returns one failed result with no artifact instead of an empty list, so a
        // block is distinct from having nothing to install.
        if (!plan.CanInstall) return [new AiArtifactInstallResult(null, new AiRepositoryV2Failure(AiRepositoryV2Error.ProfileIncomplete, "The Profile repair plan is blocked."))];
        var results = new List<AiArtifactInstallResult>();
        // Only Install and Repair actions run. An artifact shared by several components is
        // installed once, keyed by release identity, using its first occurrence.
        foreach (var artifact in plan.Components.Where(x => x.Action is AiProfileInstallActionKind.Install or AiProfileInstallActionKind.Repair).Select(x => x.Artifact).DistinctBy(x => x.Identity))
        {
            var result = await installer.InstallAsync(requestFactory(artifact), cancellationToken: cancellationToken).ConfigureAwait(false);
            // Stops at the first failure, so the list holds the successes followed by the failing
            // result, and the remaining artifacts are not attempted.
            results.Add(result); if (!result.Success) break;
        }
        return results;
    }
}

public sealed class AiManagedStorageService : IAiManagedStorageService
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    public AiManagedStorageService(IMachineAiConfigurationService machineConfiguration) => _machineConfiguration = machineConfiguration;
    /// <summary>
    /// Uses the configured model folder when machine configuration is initialized and the value is
    /// not blank, otherwise the default folder. The result is normalized to a full path. It is read
    /// again on every access, so a configuration change moves every derived path.
    /// </summary>
    public string RootPath { get { string value = _machineConfiguration.IsInitialized ? _machineConfiguration.Current.LlamaCppSettings.ModelFolder : string.Empty; return Path.GetFullPath(string.IsNullOrWhiteSpace(value) ? NorraVio.Models.LlamaCppSettings.GetDefaultModelFolder() : value); } }
    public string CategoryPath(AiInstallCategory category) => InsideRoot(CategoryName(category));
    public string DownloadsPath => InsideRoot("downloads"); public string StagingPath => InsideRoot(".staging-v2");
    /// <summary>
    /// Builds category, package, version, platform, architecture and the first 12 characters of the
    /// hash, for example llm/pkg/1.0/windows/x64/abcdef012345. A hash shorter than 12 characters
    /// throws.
    /// </summary>
    public string ArtifactPath(AiInstallCategory category, AiArtifactReleaseIdentity identity, string packageSha256) => InsideRoot(CategoryName(category), identity.PackageId, identity.PackageVersion, Platform(identity.Platform), Architecture(identity.Architecture), packageSha256[..12]);
    /// <summary>
    /// Combines the segments onto the root, normalizes the result, and throws IOException unless it
    /// lies below the root plus a separator. Segments such as ".." therefore cannot leave managed
    /// storage. The comparison ignores case.
    /// </summary>
    private string InsideRoot(params string[] segments) { string root = RootPath, full = Path.GetFullPath(segments.Aggregate(root, Path.Combine)); string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Managed AI storage path escaped its root."); return full; }
    /// <summary>
    /// Any category value not listed shares the profiles folder.
    /// </summary>
    public static string CategoryName(AiInstallCategory category) => category switch { AiInstallCategory.Llm => "llm", AiInstallCategory.Vision => "vision", AiInstallCategory.Image => "image", AiInstallCategory.Speech => "speech", AiInstallCategory.Music => "music", AiInstallCategory.Video => "video", AiInstallCategory.Runtime => "runtime", _ => "profiles" };
    private static string Platform(AiPlatform value) => value switch { AiPlatform.Windows => "windows", AiPlatform.Linux => "linux", AiPlatform.MacOS => "macos", _ => "any" };
    private static string Architecture(AiArchitecture value) => value switch { AiArchitecture.X64 => "x64", AiArchitecture.Arm64 => "arm64", _ => "any" };
}

public sealed class AiInstalledArtifactInventory : IAiInstalledArtifactInventory
{
    /// <summary>
    /// Web defaults read camelCase property names, which match the required list checked below, and
    /// enums are read as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    private readonly IAiManagedStorageService _storage;
    public AiInstalledArtifactInventory(IAiManagedStorageService storage) => _storage = storage;
    /// <summary>
    /// Passing false skips SHA-256 hashing, but file existence and size are still checked.
    /// </summary>
    public async Task<IReadOnlyList<AiInstalledArtifact>> GetAsync(bool verifyFileHashes = true, CancellationToken cancellationToken = default)
    {
        var result = new List<AiInstalledArtifact>();
        foreach (var category in Enum.GetValues<AiInstallCategory>())
        {
            var categoryRoot = _storage.CategoryPath(category);
            if (!Directory.Exists(categoryRoot)) continue;
            // Every installed.json at any depth under the category folder is a candidate receipt.
            foreach (var receiptPath in Directory.EnumerateFiles(categoryRoot, "installed.json", System.IO.SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                AiInstalledArtifactReceiptV2? receipt = null;
                try
                {
                    var json = await File.ReadAllBytesAsync(receiptPath, cancellationToken).ConfigureAwait(false);
                    // Files missing a required property are skipped before deserializing. Invalid
                    // JSON makes the parse throw JsonException, which is caught below like read
                    // failures, so one bad receipt is skipped rather than ending the scan.
                    if (!HasV2ReceiptShape(json)) continue;
                    receipt = JsonSerializer.Deserialize<AiInstalledArtifactReceiptV2>(json, JsonOptions);
                }
                catch (JsonException) { continue; }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // A receipt found in one category folder that names another category, or that has
                // a different repository generation, is ignored.
                if (receipt is not null && receipt.RepositoryGeneration == 2 && receipt.InstallCategory == category)
                    result.Add(await Validate(receipt, categoryRoot, verifyFileHashes, cancellationToken).ConfigureAwait(false));
            }
        }
        return result;
    }
    private static bool HasV2ReceiptShape(ReadOnlyMemory<byte> bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return false;
        string[] required = ["receiptId", "repositoryId", "packageId", "packageVersion", "platform", "architecture", "packageSha256", "packageSizeBytes", "installCategory", "installationPath", "packageManifestHash", "installedAtUtc", "sourceCatalogRevision", "sourceChannel", "sourceSnapshotRevision"];
        // A property that is present but null fails the shape check. Any other value, including an
        // empty string, passes.
        return required.All(name => root.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null));
    }
    private static async Task<AiInstalledArtifact> Validate(AiInstalledArtifactReceiptV2 receipt, string categoryRoot, bool hashes, CancellationToken cancellationToken)
    {
        var issues = new List<string>(); string installation;
        // If the installation path cannot be resolved, the whole receipt is marked invalid and no
        // file is checked.
        try { installation = Path.GetFullPath(receipt.InstallationPath); } catch { return new AiInstalledArtifact(receipt, AiArtifactIntegrityState.InvalidReceipt, ["InstallationPathInvalid"]); }
        // The installation must sit strictly inside the category folder. A path equal to the
        // folder itself fails.
        if (!installation.StartsWith(Path.GetFullPath(categoryRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return new AiInstalledArtifact(receipt, AiArtifactIntegrityState.InvalidReceipt, ["InstallationPathOutsideManagedCategory"]);
        foreach (var file in receipt.Files)
        {
            // Each problem is recorded and the loop moves on to the next file, so the result lists
            // every issue rather than only the first.
            if (!AiRepositoryPathSafety.IsSafeRelativePath(file.RelativePath)) { issues.Add("ReceiptPathUnsafe"); continue; }
            // Receipt paths use forward slashes, which are converted before combining.
            var path = Path.GetFullPath(Path.Combine(installation, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(installation.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { issues.Add("ReceiptPathEscape"); continue; }
            if (!File.Exists(path)) { issues.Add("Missing:" + file.RelativePath); continue; }
            // Size is checked before hashing, so only files of the expected length are read in
            // full.
            var info = new FileInfo(path); if (info.Length != file.SizeBytes) { issues.Add("Size:" + file.RelativePath); continue; }
            if (hashes)
            {
                await using var stream = File.OpenRead(path);
                // The stored hash must be lower-case hex for this ordinal comparison to match.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
                if (!string.Equals(hash, file.Sha256, StringComparison.Ordinal)) issues.Add("Hash:" + file.RelativePath);
            }
        }
        // Any missing file makes the state Missing even when other files are corrupt. Any other
        // issue, including unsafe or escaping paths, gives Corrupt. Example: issues Size:a and
        // Missing:b give Missing.
        var state = issues.Count == 0 ? AiArtifactIntegrityState.Valid : issues.Any(x => x.StartsWith("Missing:", StringComparison.Ordinal)) ? AiArtifactIntegrityState.Missing : AiArtifactIntegrityState.Corrupt;
        return new AiInstalledArtifact(receipt, state, issues);
    }
}
