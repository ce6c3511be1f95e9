/*
 * Freezes a beginner install plan from a model and runtime chosen elsewhere, together with the
 * bytes still to download. Freeze accepts the pair only when both are the very manifest instances
 * the validated snapshot holds. CalculateDownloadBytes then checks the intact receipts in the
 * local artifact inventory for each package.
 */
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// ExpectedDownloadBytes is the figure computed at freeze time; later changes to the inventory do
/// not alter it.
/// </summary>
public sealed record RepositoryBeginnerInstallPlan(
    ValidatedRepositorySnapshot Snapshot,
    ModelManifestV1 Model,
    RuntimeManifestV1 Runtime,
    long ExpectedDownloadBytes);

public static class RepositoryBeginnerInstallPlanner
{
    /// <summary>
    /// Freezes the exact model and compatible runtime already selected for beginner presentation.
    /// </summary>
    public static RepositoryBeginnerInstallPlan? Freeze(
        ValidatedRepositorySnapshot snapshot,
        ModelManifestV1? selectedModel,
        RuntimeManifestV1? selectedRuntime,
        IReadOnlyList<RepositoryArtifactInventoryItem> inventory)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(inventory);
        // Identity is compared by reference, so an equal copy of a manifest that did not come from
        // this snapshot is refused with null.
        if (selectedModel is null || selectedRuntime is null ||
            !snapshot.ModelManifests.Any(x => ReferenceEquals(x, selectedModel)) ||
            !snapshot.RuntimeManifests.Any(x => ReferenceEquals(x, selectedRuntime)))
        {
            return null;
        }

        return new RepositoryBeginnerInstallPlan(
            snapshot,
            selectedModel,
            selectedRuntime,
            CalculateDownloadBytes(selectedModel, selectedRuntime, inventory));
    }

    /// <summary>
    /// Complete receipts allow reuse, including across versions containing the same hash.
    /// </summary>
    public static long CalculateDownloadBytes(
        ModelManifestV1 model,
        RuntimeManifestV1 runtime,
        IReadOnlyList<RepositoryArtifactInventoryItem> inventory)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(inventory);

        // The model is ready when every artifact hash, compared without regard to case, matches an
        // intact model receipt for the same package id. Package version is not compared, so
        // another version carrying the same hash reuses the file. A model with no artifacts counts
        // as ready.
        var modelReady = model.Artifacts.All(artifact => inventory.Any(item =>
            item.IsIntact &&
            item.Receipt.PackageType == "model" &&
            item.Receipt.PackageId == model.PackageId &&
            string.Equals(item.Receipt.ExpectedSha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase)));

        // The runtime instead needs one intact receipt with the exact package id and version that
        // also passes ReceiptMatchesRuntime.
        var runtimeReady = inventory.Any(item =>
            item.IsIntact &&
            item.Receipt.PackageType == "runtime" &&
            item.Receipt.PackageId == runtime.PackageId &&
            item.Receipt.PackageVersion == runtime.RuntimeVersion &&
            RepositoryArtifactAcquisitionService.ReceiptMatchesRuntime(runtime, item.Receipt));

        // Readiness is all-or-nothing per package. With model artifacts of 4 GB and 1 GB, only the
        // first present and the runtime ready, the result is 5 GB. checked throws
        // OverflowException instead of wrapping.
        return checked((modelReady ? 0 : model.Artifacts.Sum(x => x.SizeBytes)) +
            (runtimeReady ? 0 : RepositoryArtifactAcquisitionService.InstallationArtifacts(runtime).Sum(x => x.SizeBytes)));
    }
}
