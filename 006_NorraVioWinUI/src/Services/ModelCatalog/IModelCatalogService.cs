/*
 * Contracts for the local model catalog: a built-in list of known models, scans of a model folder
 * for installed ones, and resolution of the selected Whisper speech model.
 */
using System.Text.Json;
using NorraVio.WinUI.Models.ModelCatalog;

namespace NorraVio.WinUI.Services.ModelCatalog;

public interface IModelCatalogService
{
    IReadOnlyList<ModelCatalogEntry> GetBuiltInCatalog();
    Task<IReadOnlyList<InstalledModelInfo>> ScanInstalledModelsAsync(string? modelFolderRoot, CancellationToken cancellationToken = default);
    string? GetManagedSpeechWhisperFolder(string? modelFolderRoot);
    void EnsureManagedModelFolders(string? modelFolderRoot);
    InstalledModelInfo? ResolveSelectedWhisperModel(string? modelFolderRoot, string? selectedModelPath);
}

public interface IInstalledModelScanner
{
    /// <summary>
    /// Unlike the catalog service's scan, this one takes a non-null root folder.
    /// </summary>
    Task<IReadOnlyList<InstalledModelInfo>> ScanInstalledModelsAsync(string modelFolderRoot, CancellationToken cancellationToken = default);
}
