namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

/// <summary>
/// Install needs a new package folder; the repair actions replace only the runtimes/ or models/
/// files of an installed package.
/// </summary>
public enum AiPackageManifestV1Action
{
    Install,
    RepairRuntime,
    RepairModel,
}
