/*
 * Builds a candidate machine AI configuration and a binding record from a resolved execution
 * profile and the installed artifact inventory. BuildCandidate checks the adapter and capability,
 * then for each required component finds the one reusable installation whose receipt identity and
 * package hash match. It picks the single export of the type the component role implies, resolves
 * its path inside the installation folder, and writes that path into the DeepClone of the current
 * configuration. Any failed check returns a result that carries only a failure. Two records at the
 * end describe a verification outcome and an activation request.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiExecutionProfileBinder : IAiExecutionProfileBinder
{
    /// <summary>
    /// The ordinal comparer makes adapter lookup case-sensitive, so "LLaMA-CPP" is not supported.
    /// </summary>
    private static readonly HashSet<string> Supported = new(["llama-cpp", "whisper-cpp"], StringComparer.Ordinal);

    public bool Supports(string adapterId) => Supported.Contains(adapterId);

    public AiProfileBindingBuildResult BuildCandidate(string capability, ResolvedExecutionProfile profile, IReadOnlyList<AiInstalledArtifact> inventory, MachineAiConfiguration current)
    {
        // Adapter support is checked before capability, so a profile failing both reports
        // AdapterUnavailable.
        if (!Supports(profile.Profile.AdapterId)) return Fail(AiRepositoryV2Error.AdapterUnavailable, "The execution profile adapter is not available.");
        if (!profile.Profile.Capabilities.Contains(capability, StringComparer.Ordinal)) return Fail(AiRepositoryV2Error.ProfileTargetUnsupported, "The Profile does not expose the requested capability.");
        var candidate = current.DeepClone();
        List<MachineAiProfileComponentBinding> bindings = new();
        // Optional components are skipped and get neither a binding nor a configured path. The
        // first failing component returns at once, discarding the bindings and clone built so far.
        foreach (var resolved in profile.Components.Where(x => x.Component.Required))
        {
            if (resolved.Artifact is null) return Fail(AiRepositoryV2Error.ProfileIncomplete, "A required component is unresolved.");
            // SingleOrDefault yields null when nothing matches, which becomes a failure below. It
            // throws if two reusable installations share the same identity and hash.
            var selectedInstallation = inventory.SingleOrDefault(x => x.IsReusable && x.Receipt.Identity == resolved.Artifact.Identity && x.Receipt.PackageSha256 == resolved.Artifact.PackageSha256);
            if (selectedInstallation is null) return Fail(AiRepositoryV2Error.ProfileIncomplete, "A required component has no exact valid Generation-2 receipt.");
            var export = SelectExport(resolved.Component.ComponentRole, selectedInstallation.Receipt.Exports);
            if(export is null) return Fail(AiRepositoryV2Error.PackageIntegrityInvalid, "A required component has no unambiguous typed export.");
            var path = ResolveExportPath(selectedInstallation.Receipt, export);
            // A path rejected as unsafe and a file missing from disk give the same error.
            if (path is null || !File.Exists(path)) return Fail(AiRepositoryV2Error.PackageIntegrityInvalid, "A bound export is missing or unsafe.");
            bindings.Add(new MachineAiProfileComponentBinding { ComponentId = resolved.Component.ComponentId, ComponentRole = resolved.Component.ComponentRole, PackageId = resolved.Artifact.Identity.PackageId, PackageVersion = resolved.Artifact.Identity.PackageVersion, Platform = Platform(resolved.Artifact.Identity.Platform), Architecture = Architecture(resolved.Artifact.Identity.Architecture), InstallationReceiptId = selectedInstallation.Receipt.ReceiptId, ExportId = export.ExportId });
            // If two components map to the same setting, the later component's path overwrites the
            // earlier one.
            ApplyExport(candidate, profile.Profile.AdapterId, resolved.Component.ComponentRole, export.Type, path);
        }
        // The binding starts as ConfiguredUnverified, and its timestamp is taken at build time.
        var binding = new MachineAiExecutionProfileBinding { Capability = capability, ProfileId = profile.Profile.Identity.ProfileId, ProfileVersion = profile.Profile.Identity.ProfileVersion, Platform = Platform(profile.Target.Platform), Architecture = Architecture(profile.Target.Architecture), BackendId = profile.Target.BackendId, AdapterId = profile.Profile.AdapterId, Authority = MachineAiBindingAuthority.ManagedV2, Components = bindings, State = MachineAiComponentState.ConfiguredUnverified, ActivatedAtUtc = DateTimeOffset.UtcNow };
        return new AiProfileBindingBuildResult(candidate, binding, null);
    }

    private static AiInstalledExportReceipt? SelectExport(string componentRole, IReadOnlyList<AiInstalledExportReceipt> exports)
    {
        // Roles not listed fall to Model, so "vision-projector" and "vision-model" components need
        // a Model-typed export.
        AiPackageExportType preferred = componentRole switch { "runtime" or "inference-runtime" => AiPackageExportType.Executable, "prompt-instructor" => AiPackageExportType.PromptInstructor, "configuration" => AiPackageExportType.Configuration, _ => AiPackageExportType.Model };
        var matches = exports.Where(x => x.Type == preferred).ToArray();
        // Two exports of the preferred type count as ambiguous and give null, just as none does.
        return matches.Length == 1 ? matches[0] : null;
    }
    private static string? ResolveExportPath(AiInstalledArtifactReceiptV2 receipt, AiInstalledExportReceipt export)
    {
        if (!AiRepositoryPathSafety.IsSafeRelativePath(export.RelativePath)) return null;
        // The trailing separator stops prefix tricks: with root "C:\pkg\", a resolved "C:\pkg2\x"
        // fails StartsWith, where "C:\pkg" alone would pass it.
        var root = Path.GetFullPath(receipt.InstallationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Forward slashes in the receipt path are converted before combining. GetFullPath
        // collapses ".." segments, so any escape shows up in the prefix check.
        var candidate = Path.GetFullPath(Path.Combine(receipt.InstallationPath, export.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? candidate : null;
    }
    private static void ApplyExport(MachineAiConfiguration candidate, string adapterId, string role, AiPackageExportType type, string path)
    {
        // Branch order matters. A Model export with a projector or vision role goes to its own
        // setting, and only the remaining Model exports become DefaultModelPath.
        if (adapterId == "llama-cpp")
        {
            // Only the llama executable marks the runtime as managed generation 2 and sets both
            // the configured and effective runtime paths.
            if (type == AiPackageExportType.Executable) { candidate.Runtime.RepositoryGeneration = 2; candidate.Runtime.RuntimeId = "llama-cpp"; candidate.Runtime.Mode = MachineAiRuntimeMode.Managed; candidate.Runtime.ConfiguredRuntimePath = path; candidate.Runtime.EffectiveRuntimePath = path; candidate.LlamaCppSettings.ExecutablePath = path; candidate.LlamaCppSettings.ExecutablePathSource = NorraVio.Models.LocalPathSource.InheritedFromStandardFolder; }
            else if (role is "vision-projector" or "multimodal-projector") { candidate.LlamaCppSettings.MmprojPath = path; candidate.LlamaCppSettings.MmprojPathSource = NorraVio.Models.LocalPathSource.InheritedFromStandardFolder; }
            else if (role == "vision-model") { candidate.LlamaCppSettings.VisionModelPath = path; candidate.LlamaCppSettings.VisionModelPathSource = NorraVio.Models.LocalPathSource.InheritedFromStandardFolder; }
            else if (type == AiPackageExportType.Model) { candidate.LlamaCppSettings.DefaultModelPath = path; candidate.LlamaCppSettings.DefaultModelPathSource = NorraVio.Models.LocalPathSource.InheritedFromStandardFolder; }
        }
        else if (adapterId == "whisper-cpp")
        {
            // Whisper paths are stored in LlamaCppSettings too. Export types other than Executable
            // and Model are ignored for this adapter.
            if (type == AiPackageExportType.Executable) { candidate.LlamaCppSettings.WhisperExecutablePath = path; candidate.LlamaCppSettings.WhisperExecutablePathSource = NorraVio.Models.LocalPathSource.InheritedFromStandardFolder; }
            else if (type == AiPackageExportType.Model) { candidate.LlamaCppSettings.WhisperModelPath = path; candidate.LlamaCppSettings.WhisperModelPathSource = NorraVio.Models.LocalPathSource.InheritedFromStandardFolder; }
        }
    }
    /// <summary>
    /// Enum values without a case, including any generic value, map to "any".
    /// </summary>
    private static string Platform(AiPlatform value) => value switch { AiPlatform.Windows => "windows", AiPlatform.Linux => "linux", AiPlatform.MacOS => "macos", _ => "any" };
    private static string Architecture(AiArchitecture value) => value switch { AiArchitecture.X64 => "x64", AiArchitecture.Arm64 => "arm64", _ => "any" };
    /// <summary>
    /// A failed result has null for both the configuration and the binding.
    /// </summary>
    private static AiProfileBindingBuildResult Fail(AiRepositoryV2Error code, string message) => new(null, null, new AiRepositoryV2Failure(code, message, null));
}

public sealed record AiProfileCandidateVerificationResult(bool RuntimeVerified, bool CapabilityVerified, string? ProbeVersion, IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// Success needs both checks to pass. ProbeVersion and Reasons do not affect it.
    /// </summary>
    public bool Success => RuntimeVerified && CapabilityVerified;
}

public sealed record AiProfileActivationRequest(string Capability, NormalizedAiCatalog Catalog, AiExecutionProfileIdentity Profile, AiExecutionTarget Target, IReadOnlyList<AiInstalledArtifact> Inventory, bool ExplicitActivationConsent, bool AllowReplaceManualBinding);
