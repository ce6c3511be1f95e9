/*
 * Checks each installable runtime package against the model and the machine, and returns the best
 * match along with a diagnostic line for every candidate. A candidate counts as compatible only if
 * it passes all checks: active lifecycle, Windows platform, matching architecture, matching
 * runtime family, a llama-server.exe entry point, and a backend family that appears in
 * rankedFamilies. Compatible packages are sorted by their position in rankedFamilies, and the
 * first one becomes the selected runtime.
 */
using System.Runtime.InteropServices;
using SoldeRen.Repository.Contracts.Models;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;
namespace NorraVio.WinUI.Services.Ai.Runtime;
public static class RepositoryAutomaticRuntimeSelector
{
    public static RepositoryAutomaticRuntimeSelection Select(
        IReadOnlyList<ContractsInstallableRuntime> candidates,
        SoldeRen.Repository.Contracts.Models.ModelManifestV1 model,
        Architecture architecture,
        IReadOnlyList<string> rankedFamilies)
    {
        var diagnostics = new List<string>();
        var compatible = new List<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1>();
        // Arm64 maps to "arm64" and X64 to "x64". Any other value becomes its lowercased enum
        // name, for example X86 becomes "x86", which is then compared with the manifest's
        // Architecture.
        string architectureName = architecture == Architecture.Arm64 ? "arm64" : architecture == Architecture.X64 ? "x64" : architecture.ToString().ToLowerInvariant();

        foreach (var candidate in candidates)
        {
            var manifest = candidate.Manifest;
            // All reasons are collected rather than stopping at the first failure, so the
            // diagnostic line can list every reason a candidate was rejected.
            var rejections = new List<string>();
            if (!Active(candidate.CatalogEntry.LifecycleStatus))
            {
                rejections.Add("RuntimeManifestMismatch");
            }

            if (!manifest.Platform.Equals("windows", StringComparison.OrdinalIgnoreCase)) rejections.Add("UnsupportedOS");
            if (!manifest.Architecture.Equals(architectureName, StringComparison.OrdinalIgnoreCase)) rejections.Add("UnsupportedArchitecture");
            if (!manifest.RuntimeFamily.Equals(model.RuntimeFamily, StringComparison.OrdinalIgnoreCase)) rejections.Add("RuntimeManifestMismatch");
            // Backslashes become forward slashes so that GetFileName splits Windows-style paths,
            // for example "bin\\llama-server.exe" becomes "llama-server.exe". The match ignores
            // case.
            if (!manifest.EntryPoints.Values.Any(path => Path.GetFileName(path.Replace('\\', '/')).Equals("llama-server.exe", StringComparison.OrdinalIgnoreCase))) rejections.Add("MissingRuntimeEntryPoint");
            // The backend and architecture are turned into a family name. A candidate whose
            // backend cannot be mapped is rejected in the same way as one whose family is not
            // ranked.
            if (!TaiRuntimeFamily.TryFromBackend(manifest.Backend, manifest.Architecture, out var family) || !rankedFamilies.Contains(family, StringComparer.OrdinalIgnoreCase))
            {
                rejections.Add("NotSelectedByRuntimeSelector");
            }

            bool ok = rejections.Count == 0;
            // The "GPU required" flag only reflects whether Backend differs from "cpu"; no device
            // is probed.
            diagnostics.Add($"Runtime candidate: {manifest.PackageId}; OS: {(rejections.Contains("UnsupportedOS") ? "rejected" : "compatible")}; Architecture: {architectureName} -> {(rejections.Contains("UnsupportedArchitecture") ? "rejected" : "compatible")}; GPU required: {!manifest.Backend.Equals("cpu", StringComparison.OrdinalIgnoreCase)}; Result: {(ok ? "compatible" : "rejected")}{(rejections.Count == 0 ? string.Empty : "; Reason: " + string.Join(",", rejections))}");
            if (ok) compatible.Add(manifest);
        }

        var selected = compatible
            .OrderBy(x => { TaiRuntimeFamily.TryFromBackend(x.Backend, x.Architecture, out var family); return Array.FindIndex(rankedFamilies.ToArray(), y => string.Equals(y, family, StringComparison.OrdinalIgnoreCase)); })
            .ThenBy(x => x.PackageId, StringComparer.Ordinal)
            .ToArray();
        // Runtime is null when nothing is compatible. Candidates holds the full ordered list.
        return new RepositoryAutomaticRuntimeSelection(selected.FirstOrDefault(), diagnostics, selected.Length == 0 ? "No active package matches the Runtime Selector's compatible families and the model." : "A compatible runtime package is available.", selected);
    }

    /// <summary>
    /// Only these four exact spellings of the lifecycle's ToString count as active; "ACTIVE", for
    /// example, does not.
    /// </summary>
    private static bool Active(object lifecycle) => lifecycle.ToString() is "Active" or "active" or "Stable" or "stable";
}
public sealed record RepositoryAutomaticRuntimeSelection(SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1? Runtime, IReadOnlyList<string> Diagnostics, string UserMessage, IReadOnlyList<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1> Candidates);
