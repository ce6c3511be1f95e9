/*
 * Installs a text model and a compatible runtime from a validated repository snapshot, then
 * applies the resulting launch plan through the text AI setup service. The flow refuses to act
 * when the text capability is in manual mode unless takeover is explicit. It then confirms the
 * model is active in the catalog, ranks hardware families and picks runtime candidates. Intact
 * earlier downloads are reused and anything else is acquired, and the files are resolved into
 * paths by a launch selector. The configuration captured at the start is compared with the current
 * one before applying, so a concurrent change aborts the install. Expected failures come back as
 * unsuccessful results with messages, while exception types other than the caught ones still
 * propagate.
 */
using System.Runtime.InteropServices;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;
namespace NorraVio.WinUI.Services.Ai.Runtime;
/// <summary>Installs a signed ContractsInstallationCatalog model, verifies it, and applies it through the authoritative SetupService.</summary>
public sealed class RepositoryTextAiSetupService
{
    /// <summary>
    /// The package bridge is optional and is only invalidated once a runtime candidate has been
    /// acquired or reused.
    /// </summary>
    private IRepositoryArtifactAcquisitionService artifacts; private TextAiSetupService setup; private IRepositoryRuntimeCandidateRanker ranker; private TaiRuntimePackageCatalogBridge? packageBridge;
    public RepositoryTextAiSetupService(IRepositoryArtifactAcquisitionService artifacts, TextAiSetupService setup, IRepositoryRuntimeCandidateRanker ranker, TaiRuntimePackageCatalogBridge? packageBridge = null) { this.artifacts = artifacts; this.setup = setup; this.ranker = ranker; this.packageBridge = packageBridge; }
    /// <summary>
    /// Passing no runtime lets the automatic selection try each compatible candidate in order.
    /// </summary>
    public async Task<TextAiSetupResult> InstallAsync(ValidatedRepositorySnapshot snapshot, SoldeRen.Repository.Contracts.Models.ModelManifestV1 model, IProgress<string> progress, CancellationToken ct) => await InstallCoreAsync(snapshot, model, null, progress, ct).ConfigureAwait(false);
    /// <summary>
    /// The supplied runtime must be one of the selector's candidates, and explicitManualTakeover
    /// skips the manual-mode refusal.
    /// </summary>
    public async Task<TextAiSetupResult> InstallAsync(ValidatedRepositorySnapshot snapshot, SoldeRen.Repository.Contracts.Models.ModelManifestV1 model, SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1 selectedRuntime, IProgress<string> progress, CancellationToken ct, bool explicitManualTakeover = false) => await InstallCoreAsync(snapshot, model, selectedRuntime, progress, ct, explicitManualTakeover).ConfigureAwait(false);
    private async Task<TextAiSetupResult> InstallCoreAsync(ValidatedRepositorySnapshot snapshot, SoldeRen.Repository.Contracts.Models.ModelManifestV1 model, SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1? selectedRuntime, IProgress<string> progress, CancellationToken ct, bool explicitManualTakeover = false)
    {
        try {
        // The configuration captured here is the baseline for the concurrent-change check made
        // just before applying.
        MachineAiConfiguration before = setup.Current; if (!explicitManualTakeover && AiCapabilityManagementAuthority.EffectiveMode(before, TaiAbility.CreateAndEditText) == AiCapabilityManagementMode.Manual) return new(false, "Text AI is managed manually. Select Auto and explicitly Apply the takeover in Installation Manager.");
        // ReferenceEquals means the model must be the very manifest object held by this snapshot,
        // not an equal copy from elsewhere.
        ContractsInstallationCatalog catalog = ContractsInstallationCatalog.Create(snapshot); if (!catalog.Models.Any(x => ReferenceEquals(x.Manifest, model) && Active(x.CatalogEntry.LifecycleStatus))) return new(false, "This model is not active in the validated repository.");
        IReadOnlyList<string> turingFamilies;
        // Ranker errors become a failed result, but cancellation is left to reach the outer
        // handler.
        try { turingFamilies=await ranker.RankFamiliesAsync(catalog,ct).ConfigureAwait(false); } catch(Exception ex) when(ex is not OperationCanceledException){ return new(false,"Runtime Selector could not evaluate this machine. Check the runtime policy and hardware probe."); }
        // The selection uses the machine's OS architecture together with the ranked families.
        RepositoryAutomaticRuntimeSelection runtimeSelection = RepositoryAutomaticRuntimeSelector.Select(catalog.Runtimes, model, RuntimeInformation.OSArchitecture, turingFamilies); foreach(string diagnostic in runtimeSelection.Diagnostics) _ = diagnostic;
        if (runtimeSelection.Runtime is null) return new(false, "The signed repository has no runnable Windows runtime for this model. " + runtimeSelection.UserMessage);
        // Both the package id and object identity must match, so an equal-looking manifest from
        // another snapshot is rejected.
        if (selectedRuntime is not null && !runtimeSelection.Candidates.Any(x=>x.PackageId==selectedRuntime.PackageId && ReferenceEquals(x,selectedRuntime))) return new(false, "The selected runtime is not in the current compatible, signed recommendation set.");
        // With an explicit runtime there is exactly one candidate, so no fallback happens if it
        // fails.
        IReadOnlyList<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1> runtimeCandidates=selectedRuntime is null ? runtimeSelection.Candidates : new[] { selectedRuntime };
        progress?.Report("UserConsent");
        progress?.Report("PlanFrozen:model=" + model.PackageId + ";runtime=" + runtimeCandidates[0].PackageId);
        // The progress sink reports sizes in MB, for example 52428800 bytes received of 104857600
        // shows as 50.0 MB / 100.0 MB; the total is omitted when unknown.
        var inventory = await artifacts.GetInventoryAsync(false, ct); var receipts = new List<RepositoryArtifactInventoryItem>(); var progressSink = new Progress<RepositoryArtifactAcquisitionProgress>(p=> progress?.Report($"{p.Stage}: {p.BytesReceived/1048576d:N1} MB{(p.TotalBytes is { } t ? $" / {t/1048576d:N1} MB" : "")}"));
        progress?.Report("Preparing eldeNor"); RepositoryArtifactReceipt? runtimeReceipt=null; SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1? acquiredRuntime=null;string? lastFailure=null;
        // A receipt is reused only when package type, id and SHA-256 (case-insensitive) all match
        // and the integrity check on disk passes; otherwise null forces a fresh download.
        async Task<RepositoryArtifactReceipt?> Intact(string kind,string id,string hash){var r=inventory.FirstOrDefault(x=>x.Receipt.PackageType==kind&&x.Receipt.PackageId==id&&x.Receipt.ExpectedSha256.Equals(hash,StringComparison.OrdinalIgnoreCase))?.Receipt; if(r is null)return null; progress?.Report("Checking downloaded " + id + "…"); return await artifacts.IsReceiptIntactAsync(r,ct) ? r : null; }
        // Candidates are tried in order and the first one reused or acquired wins. Cancellation
        // returns immediately, while any other failure records its message and moves on to the
        // next candidate.
        foreach (var candidate in runtimeCandidates){ progress?.Report("Downloading runtime "+candidate.PackageId); var reusable = await Intact("runtime",candidate.PackageId,candidate.Artifact.Sha256); if(reusable!=null && !RepositoryArtifactAcquisitionService.ReceiptMatchesRuntime(candidate,reusable))reusable=null; if(reusable is null){var runtime = await artifacts.AcquireRuntimeAsync(snapshot,candidate,progressSink,ct); if(!runtime.Success){if(runtime.Failure?.Code==RepositoryArtifactAcquisitionError.Cancelled)return new(false,"Installation cancelled.");lastFailure=runtime.Failure?.SafeMessage??"Runtime installation failed.";progress?.Report("Candidate " + candidate.PackageId + " failed; trying selector fallback.");continue;}reusable=runtime.Receipt;} runtimeReceipt=reusable;acquiredRuntime=candidate;packageBridge?.Invalidate();break;}
        // When every candidate failed, the last recorded failure message is reported.
        if(runtimeReceipt is null||acquiredRuntime is null)return new(false,lastFailure??"No compatible runtime candidate could be installed.");
        receipts.Add(new(runtimeReceipt,true,null,true));
        // Each model artifact is reused or downloaded, and a single failed artifact aborts the
        // whole install without any fallback.
        foreach(var artifact in model.Artifacts){ progress?.Report("Downloading model"); var receipt = await Intact("model",model.PackageId,artifact.Sha256); if(receipt is null){var download=await artifacts.AcquireModelArtifactAsync(snapshot,model,artifact,progressSink,ct); if(!download.Success)return new(false, download.Failure?.SafeMessage ?? "Model installation failed."); receipt=download.Receipt;} receipts.Add(new(receipt,true,null,true));}
        // Backend flags come from the runtime's backend string, so "cuda12" sets the CUDA flag
        // through the prefix test, while vulkan, rocm and sycl need an exact case-insensitive
        // match.
        progress?.Report("Verifying files"); var selectorResult = new RepositoryRuntimeLaunchSelector().Select(snapshot,receipts,new(true,acquiredRuntime.Backend.Equals("vulkan",StringComparison.OrdinalIgnoreCase),acquiredRuntime.Backend.StartsWith("cuda",StringComparison.OrdinalIgnoreCase),acquiredRuntime.Backend.Equals("rocm",StringComparison.OrdinalIgnoreCase),acquiredRuntime.Backend.Equals("sycl",StringComparison.OrdinalIgnoreCase)),model.PackageId);
        if(!selectorResult.Success)return new(false,selectorResult.Detail??"Downloaded files could not be assigned to Text AI.");
        ResolvedAiLaunchPlan plan = selectorResult.LaunchPlan!; MachineAiConfiguration current=setup.Current;
        // A change to the provider, either llama.cpp path or the update timestamp since the start
        // means another writer acted, so nothing is applied.
        if(before.SelectedProvider!=current.SelectedProvider||before.LlamaCppSettings.ExecutablePath!=current.LlamaCppSettings.ExecutablePath||before.LlamaCppSettings.DefaultModelPath!=current.LlamaCppSettings.DefaultModelPath||before.UpdatedAtUtc!=current.UpdatedAtUtc)return new(false,"The active configuration changed during installation. Review the plan and Apply again; the active configuration was preserved.");
        // The model is assigned under the single name "Standard", and "Ready" is reported only
        // when verification succeeds.
        progress?.Report("Configuring NorraVio"); var result = await setup.VerifyAndUseLocalAsync(plan.RuntimeEntryPointPath, new[] { new TextAiModelAssignment("Standard", plan.ModelFilePath) }, MachineAiRuntimeMode.Managed, progress, ct, null, acquiredRuntime);if(result.Success)progress?.Report("Ready");return result;
        } catch(OperationCanceledException){ return new(false,"Installation cancelled. The previous configuration is unchanged; completed downloads can be reused.");} catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidOperationException){ return new(false,"Installation failed: "+ex.Message);}
    }
    /// <summary>
    /// Only the four listed spellings count as active, so a value such as "ACTIVE" or "Deprecated"
    /// is treated as inactive.
    /// </summary>
    private static bool Active(object lifecycle)=>lifecycle.ToString() is "Active" or "active" or "Stable" or "stable";
}
