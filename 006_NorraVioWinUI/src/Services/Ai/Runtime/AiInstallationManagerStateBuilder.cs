/*
 * Assembles the installation manager's view state from the catalog, the machine configuration, the
 * local artifact inventory and the ranked runtime families. Build first works out the text
 * capability's current and desired management mode, whether text is active, and the recommended
 * core text model and runtime. From these it decides whether a change is pending and, for
 * Automatic, freezes an install plan and sizes its download. It then writes the reason and status
 * messages and projects each capability row with install evidence, corruption flags and display
 * labels. BackendLabel formats backend names for all these strings, and Record and Dump write
 * diagnostics only in DEBUG or SOLDEREN_VERIFY builds.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class AiInstallationManagerStateBuilder
{
    /// <summary>
    /// A null desiredMode means no mode change is requested. A null textSelected is derived from
    /// the projection. When recommendationReady is false, the reason becomes a progress message.
    /// hardwarePreference only adds a line to the text rows' health text.
    /// </summary>
    public static AiInstallationManagerState Build(ContractsInstallationCatalog catalog, MachineAiConfiguration config,
        IReadOnlyList<RepositoryArtifactInventoryItem> inventory, IReadOnlyList<string> rankedFamilies, AiCapabilityManagementMode? desiredMode = null,
        bool? textSelected = null, bool recommendationReady = true, IReadOnlyList<string>? hardwarePreference = null)
    {
        // The text capability's mode also drives the image-evaluation row, because both count as
        // text switches in the row projection below.
        var mode = AiCapabilityManagementAuthority.EffectiveMode(config, TaiAbility.CreateAndEditText);
        var desired = desiredMode ?? mode; var active = AiCapabilityManagementAuthority.HasEffectiveText(config);
        // Used only for text-switch rows: an active text setup without completed setup is reported
        // as "readiness not confirmed".
        var healthy = active && config.HasCompletedSetup();
        var tm = RepositoryRecommendationAuthority.SelectCoreTextModel(catalog);
        // A runtime is selected only when a core text model exists, and auto also supplies the
        // candidate list passed into the state.
        var auto = tm is null ? null : RepositoryRecommendationAuthority.SelectRuntime(catalog, tm, rankedFamilies);
        var rt = auto?.Runtime;
// A text selection only counts as pending while text is not yet active and Automatic is desired.
// For example, with textSelected null, text inactive and the projected text row enabled, selected
// is true under Auto and false under Manual.
bool pendingMode = desired != mode; bool selected = (textSelected ?? (active || AiCapabilityInstallProjection.Project(catalog, inventory).Any(x => x.Ability == TaiAbility.CreateAndEditText && x.CurrentEnabled))) && !active && desired == AiCapabilityManagementMode.Auto;
var pending = pendingMode || selected;
var manualAvailable = (active && mode == AiCapabilityManagementMode.Manual) || config.SavedManualTextConfiguration?.IsAvailable == true;
// Under Auto a change is only actionable with both model and runtime; under Manual it needs an
// active or saved manual configuration.
var managedChange = pending && (desired == AiCapabilityManagementMode.Auto ? (rt is not null && tm is not null) : manualAvailable);
        // The rt! here is non-null, because managedChange under Auto already required rt and tm.
        var plan = managedChange && desired == AiCapabilityManagementMode.Auto ? RepositoryBeginnerInstallPlanner.Freeze(catalog.Snapshot, tm, rt!, inventory) : null;
        // Stays 0 whenever no plan was frozen, which makes the action label "Apply changes" rather
        // than "Download and Install".
        var bytes = plan is null ? 0 : RepositoryBeginnerInstallPlanner.CalculateDownloadBytes(tm, rt!, inventory);
// Checked in order: recommendation still running, no model, no runtime, then success with the live
// revision.
var reason = recommendationReady ? (tm is null ? "No compatible Text model is currently available in the trusted catalog." : rt is null ? "No compatible signed engine is available for the recommended model." : $"Using live repository revision {catalog.Snapshot.Catalog.Revision}. Available AI components are ready.") : "Choosing the best runtime for this PC…";
// A cached (LastKnownGood) snapshot replaces the reason once the recommendation is ready,
// appending the missing-runtime note and remote failure details when present.
if (recommendationReady && catalog.Snapshot.Source == ContractsRepositorySource.LastKnownGood)
{
    var cached = $"Using validated cached repository revision {catalog.Snapshot.Catalog.Revision}. Live repository is unavailable; newer engines may be missing.";
    var noSelection = rt is null ? " No compatible runtime was selected from this cached revision." : "";
    // Produces, for example, " Remote failure: stage/category (HTTP 503)." with a status code, or
    // ends in "." without one.
    var failure = catalog.Snapshot.RemoteFailure is { } f ? $" Remote failure: {f.Stage}/{f.Category}" + (f.HttpStatus is { } s ? $" (HTTP {s})." : ".") : "";
    reason = cached + noSelection + failure;
}
        // The size is bytes divided by 1,048,576 with one decimal, so 157,286,400 bytes reads as
        // "150.0 MB".
        var status = !pending ? "Changes remain pending until Apply." : desired == AiCapabilityManagementMode.Manual && !manualAvailable ? "Choose a manual configuration in Advanced Setup first."
 : desired == AiCapabilityManagementMode.Manual ? "Text and Image Understanding will switch to Manual. No downloads needed."
 : rt is null ? reason : $"Text and Image Understanding will switch to Automatic. Recommended engine: {BackendLabel(rt.Backend)}" + (bytes > 0 ? $". NorraVio will download {bytes/1_048_576.0:N1} MB." : ". All required components are already installed.");
        var activeDescription = AiCapabilityManagementAuthority.DescribeEffectiveText(config);
        // A saved runtime manifest is found only when the configuration is repository-owned and
        // its RuntimeId matches a catalog PackageId.
        var saved = AiCapabilityManagementAuthority.IsRepositoryOwned(config) ? catalog.Runtimes.FirstOrDefault(x => x.Manifest.PackageId == config.Runtime.RuntimeId)?.Manifest : null;
        // Keeps only the last line of the effective description and puts a runtime line in front
        // of it, so activeModel below takes that runtime line as its first line.
        if (saved is not null) activeDescription = "Runtime: llama.cpp " + BackendLabel(saved.Backend) + "\n" + activeDescription.Split('\n').Last();
        var activeModel = active ? activeDescription.Split('\n')[0] : "Not configured";
// Holds only tiers with non-blank paths, in Light, Standard, Performance order. When more than one
// remains, the active text row lists each by file name.
var configuredModels = new[] { ("Light", config.LlamaCppSettings.LightModelPath), ("Standard", config.LlamaCppSettings.DefaultModelPath), ("Performance", config.LlamaCppSettings.PerformanceModelPath) }.Where(x => !string.IsNullOrWhiteSpace(x.Item2)).ToArray();
        // Calls the description again, so it is not affected by the runtime rewrite above.
        string effectiveModel = active ? AiCapabilityManagementAuthority.DescribeEffectiveText(config).Split('\n').Last() : "Not configured";
        return new AiInstallationManagerState(AiCapabilityInstallProjection.Project(catalog, inventory).Select(row =>
        {
            var textSwitch = row.Ability is TaiAbility.CreateAndEditText or TaiAbility.EvaluateStudentWorkImages;
            var currentMode = textSwitch ? mode : AiCapabilityManagementAuthority.EffectiveMode(config, row.Ability);
            var current = row.CurrentEnabled || (textSwitch && active);
// Non-text rows take the first catalog runtime for Windows on this OS architecture (arm64,
// otherwise x64) whose family matches any of the row's models.
var rowRuntime = textSwitch ? rt : catalog.Runtimes.Select(x => x.Manifest).FirstOrDefault(x => x.Platform.Equals("windows", StringComparison.OrdinalIgnoreCase) && x.Architecture.Equals(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64", StringComparison.OrdinalIgnoreCase) && row.Models.Any(m => m.RuntimeFamily == x.RuntimeFamily));
            // Counts as installed only if an intact runtime receipt matches the package id,
            // version and SHA-256 (case-insensitive) and ReceiptMatchesRuntime accepts it.
            var runtimeInstalled = rowRuntime is not null && inventory.Any(x => x.IsIntact && x.Receipt.PackageType == "runtime" && x.Receipt.PackageId == rowRuntime.PackageId && x.Receipt.PackageVersion == rowRuntime.RuntimeVersion && x.Receipt.ExpectedSha256.Equals(rowRuntime.Artifact.Sha256, StringComparison.OrdinalIgnoreCase) && RepositoryArtifactAcquisitionService.ReceiptMatchesRuntime(rowRuntime, x.Receipt));
// While text is active, the corruption flags are cleared for every row, since active is global.
var runtimeCorrupt = !active && rowRuntime is not null && inventory.Any(x => !x.IsIntact && x.Receipt.PackageType == "runtime" && x.Receipt.PackageId == rowRuntime.PackageId);
            var modelCorrupt = !active && inventory.Any(x => !x.IsIntact && x.Receipt.PackageType == "model" && row.Models.Any(m => m.PackageId == x.Receipt.PackageId));
            // Active text rows report the active configuration and readiness, and other rows
            // report the recommended runtime and install status. The display labels that follow
            // show ✓ for active or installed, ⚠ for corrupt, and otherwise "Available".
            var health = !(textSwitch && active) ? $"Management: {currentMode}\nRecommended runtime: {(rowRuntime is null ? "Unavailable" : "llama.cpp " + BackendLabel(rowRuntime.Backend))}\nStatus: {(runtimeInstalled ? "Installed" : "Available")}"
                : $"Management: {mode}\nActive {activeDescription}\nStatus: {(healthy ? "Active (previous readiness evidence)" : "Configured; readiness not confirmed")}";
            (string Freshness, string Engine, string Models) display = (textSwitch && active ? "✓" : runtimeCorrupt ? "⚠" : runtimeInstalled ? "✓" : "Available", textSwitch && active ? "✓" : modelCorrupt ? "⚠" : row.CurrentEnabled ? "✓" : "Available", textSwitch && active ? (configuredModels.Length > 1 ? "Models:\n" + string.Join("\n", configuredModels.Select(x => x.Item1 + ": " + System.IO.Path.GetFileNameWithoutExtension(x.Item2))) : effectiveModel) + "\nStatus: " + (healthy ? "Active (previous readiness evidence)" : "Configured; readiness not confirmed") : "Models: " + string.Join("\n", row.Models.Select(x => x.DisplayName)) + (modelCorrupt ? "\nAttention: local model evidence is unhealthy." : ""));
            // Adds the automatic recommendation to text rows whenever one exists, marking the
            // revision as cached for a LastKnownGood snapshot.
            if (textSwitch && rt is not null) health += "\n\nAutomatic recommendation: llama.cpp " + BackendLabel(rt.Backend) + "\nRepository: " + (catalog.Snapshot.Source == ContractsRepositorySource.LastKnownGood ? "cached " : "") + "revision " + catalog.Snapshot.Catalog.Revision;
// Each preference keeps its last dot-separated segment before labelling, so "x.cuda12" becomes
// "CUDA 12".
if (textSwitch && hardwarePreference?.Count > 0)
    health += "\nHardware preference: " + string.Join(", ", hardwarePreference.Select(x => x.Split('.').Last()).Select(BackendLabel));
            // Non-text rows use their current mode as the desired mode and are never pending, and
            // only text rows carry the engine and model health flags.
            return new AiInstallationManagerCapabilityState(row, currentMode, textSwitch ? desired : currentMode, current, textSwitch, textSwitch && pendingMode, display.Freshness, health + (runtimeCorrupt ? "\nAttention: local runtime evidence is unhealthy." : ""), display.Engine, display.Models) { EngineHealthy = textSwitch && healthy, ModelHealthy = textSwitch && healthy };
        }).ToArray(), mode, activeModel, effectiveModel,
            tm is null ? null : rt,
            auto?.Candidates ?? Array.Empty<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1>(), pending, bytes, pending ? bytes > 0 ? "Download and Install" : "Apply changes" : "Close", managedChange, reason, status, plan) { AutomaticModel = tm };
    }

    /// <summary>
    /// The match ignores case, and an unknown backend is returned unchanged.
    /// </summary>
    public static string BackendLabel(string backend) => backend.ToLowerInvariant() switch
    {
        "cuda13" => "CUDA 13", "cuda12" => "CUDA 12", "vulkan" => "Vulkan", "cpu" => "CPU", _ => backend
    };

    /// <summary>
    /// Calls are removed unless DEBUG or SOLDEREN_VERIFY is defined. IO and access errors are
    /// swallowed so logging never breaks the caller.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG"), System.Diagnostics.Conditional("SOLDEREN_VERIFY")] internal static void Record(string message) { try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "installation-manager-field-debug.log"), message + Environment.NewLine); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// For each catalog runtime, the rank is its index among the compatible automatic engines, or
    /// -1 when it is not one of them.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG"), System.Diagnostics.Conditional("SOLDEREN_VERIFY")] public static void Dump(AiInstallationManagerState state, MachineAiConfiguration config, ContractsInstallationCatalog catalog)
    {
        foreach (var r in state.CapabilityRows) System.Diagnostics.Debug.WriteLine($"IM ROW {r.Capability.Ability}: Enabled={r.Enabled} Mode={r.EffectiveManagementMode}/{r.DesiredManagementMode} Toggle={r.ManagementEnabled} Pending={r.Pending} Engine={r.EngineLabel} EngineHealthy={r.EngineHealthy} Models={r.ModelLabel} ModelHealthy={r.ModelHealthy}");
        foreach (var c in catalog.Runtimes) System.Diagnostics.Debug.WriteLine($"CANDIDATE {c.Manifest.RuntimeFamily}/{c.Manifest.Backend}/{c.Manifest.RuntimeVersion} rank={state.CompatibleAutomaticEngines.ToList().FindIndex(x => x.PackageId == c.Manifest.PackageId)}");
    }
}
