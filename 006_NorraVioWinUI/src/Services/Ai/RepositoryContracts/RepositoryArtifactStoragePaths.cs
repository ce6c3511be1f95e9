using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// The only application-owned root choice for repository artifacts and their authority receipts.
/// The beginner plan, installer, and readiness evaluator must use this exact artifact root.
/// Separate runtime and model receipt folders stop equal version or package keys from colliding.
/// </summary>
public static class RepositoryArtifactStoragePaths
{
    /// <summary>
    /// Every artifact path hangs off this root, so changing any segment orphans artifacts already
    /// installed under the old one.
    /// </summary>
    public static string GetArtifactRoot(ILocalMachineRuntimeStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return Path.GetFullPath(Path.Combine(
            store.StoreFolderPath,
            "AiRepository",
            "contracts-v1",
            "artifacts"));
    }

    /// <summary>
    /// Runtime receipts get their own folder so a runtime and a model with equal keys do not
    /// collide.
    /// </summary>
    public static string GetRuntimeReceiptRoot(string artifactRoot) =>
        Path.GetFullPath(Path.Combine(artifactRoot, "runtimes"));

    public static string GetModelReceiptRoot(string artifactRoot) =>
        Path.GetFullPath(Path.Combine(artifactRoot, "models"));
}
