/*
 * Finds whisper.cpp model files in a managed model folder and matches them against a fixed
 * built-in catalog. ScanInstalledModelsAsync first creates the managed folder tree, then lists
 * .bin and .gguf files directly inside speech/whisper, sorted by name. It emits one record per
 * catalog entry, marked Installed or Missing, followed by one UnknownLocalModel record for each
 * file that no catalog entry claimed. ResolveSelectedWhisperModel reuses that scan to map a chosen
 * file path back to a record. A blank root falls back to a default folder through NormalizeRoot,
 * and all state is static and read-only.
 */
using NorraVio.WinUI.Models.ModelCatalog;

namespace NorraVio.WinUI.Services.ModelCatalog;

public sealed class ModelCatalogService : IModelCatalogService, IInstalledModelScanner
{
    private const string WhisperProviderKind = "whisper.cpp";
    private const string WhisperRelativeInstallPath = "speech/whisper";

    /// <summary>
    /// Five whisper.cpp speech entries, all flagged recommended; each entry's expected file names
    /// are tried in the order listed here.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogEntry> BuiltInCatalog = new[]
    {
        CreateWhisperEntry("whisper-small-q8_0", "Whisper small q8_0", "Fast / lower accuracy", true, "ggml-small-q8_0.bin", "whisper-small-q8_0.bin", "whisper-small-q8_0.gguf"),
        CreateWhisperEntry("whisper-medium-q5_0", "Whisper medium q5_0", "Balanced", true, "ggml-medium-q5_0.bin", "whisper-medium-q5_0.bin", "whisper-medium-q5_0.gguf"),
        CreateWhisperEntry("whisper-medium-q8_0", "Whisper medium q8_0", "Balanced", true, "ggml-medium-q8_0.bin", "whisper-medium-q8_0.bin", "whisper-medium-q8_0.gguf"),
        CreateWhisperEntry("whisper-large-v3-turbo-q5_0", "Whisper large-v3-turbo q5_0", "Accurate / slower", true, "ggml-large-v3-turbo-q5_0.bin", "whisper-large-v3-turbo-q5_0.bin", "whisper-large-v3-turbo-q5_0.gguf"),
        CreateWhisperEntry("whisper-large-v3-turbo-q8_0", "Whisper large-v3-turbo q8_0", "Accurate / slower", true, "ggml-large-v3-turbo-q8_0.bin", "whisper-large-v3-turbo-q8_0.bin", "whisper-large-v3-turbo-q8_0.gguf")
    };

    public IReadOnlyList<ModelCatalogEntry> GetBuiltInCatalog()
    {
        return BuiltInCatalog;
    }

    public Task<IReadOnlyList<InstalledModelInfo>> ScanInstalledModelsAsync(
        string modelFolderRoot,
        CancellationToken cancellationToken = default)
    {
        EnsureManagedModelFolders(modelFolderRoot);
        var whisperFolder = GetManagedSpeechWhisperFolder(modelFolderRoot);
        // Every built-in entry passes this filter as built, since CreateWhisperEntry fixes both
        // the capability and the provider kind.
        var knownWhisperCatalog = BuiltInCatalog
            .Where(entry => entry.Capability == ModelCapability.SpeechTranscription
                            && string.Equals(entry.ProviderKind, WhisperProviderKind, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Only the top level is searched, so models in subfolders are not seen. Sorting by file
        // name makes FindCatalogMatch pick the alphabetically first candidate when several files
        // qualify.
        var scannedFiles = Directory.Exists(whisperFolder)
            ? Directory.EnumerateFiles(whisperFolder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path => IsWhisperModelFile(path))
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToList()
            : new List<string>();

        // Matching does not consult this set. It only decides which scanned files are left over
        // afterwards as unknown local models; the comparison is case-insensitive, like the
        // file-name checks.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var models = new List<InstalledModelInfo>();

        foreach (var catalogEntry in knownWhisperCatalog)
        {
            // The method is not async, so a cancelled token throws here directly instead of
            // returning a faulted task.
            cancellationToken.ThrowIfCancellationRequested();
            var match = FindCatalogMatch(catalogEntry, scannedFiles);
            if (!string.IsNullOrWhiteSpace(match))
            {
                usedPaths.Add(match);
            }

            // A row is added even when no file matched, so the result always starts with the five
            // catalog rows in catalog order. A missing entry gets an empty FilePath and FileName.
            models.Add(new InstalledModelInfo
            {
                Id = catalogEntry.Id,
                DisplayName = catalogEntry.DisplayName,
                Capability = catalogEntry.Capability,
                ProviderKind = catalogEntry.ProviderKind,
                RecommendedProfile = catalogEntry.RecommendedProfile,
                RelativeInstallPath = catalogEntry.RelativeInstallPath,
                FilePath = match ?? string.Empty,
                FileName = string.IsNullOrWhiteSpace(match) ? string.Empty : Path.GetFileName(match),
                DetectedProfile = WhisperModelProfileDetector.DetectProfile(string.IsNullOrWhiteSpace(match) ? string.Empty : Path.GetFileName(match)),
                InstallState = string.IsNullOrWhiteSpace(match)
                    ? ModelInstallState.Missing
                    : ModelInstallState.Installed,
                IsKnownCatalogEntry = true,
                IsDownloadImplemented = catalogEntry.IsDownloadImplemented,
                IsRecommended = catalogEntry.IsRecommended
            });
        }

        // Leftover files get an Id built from the name without its extension, for example
        // "my-model.gguf" becomes "local-whisper-my-model".
        foreach (var file in scannedFiles.Where(path => !usedPaths.Contains(path)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            models.Add(new InstalledModelInfo
            {
                Id = $"local-whisper-{Path.GetFileNameWithoutExtension(file)}",
                DisplayName = "Local Whisper model",
                Capability = ModelCapability.SpeechTranscription,
                ProviderKind = WhisperProviderKind,
                RelativeInstallPath = WhisperRelativeInstallPath,
                FilePath = file,
                FileName = Path.GetFileName(file),
                DetectedProfile = WhisperModelProfileDetector.DetectProfile(Path.GetFileName(file)),
                InstallState = ModelInstallState.UnknownLocalModel
            });
        }

        // All work is already done at this point, so the returned task is completed.
        return Task.FromResult<IReadOnlyList<InstalledModelInfo>>(models);
    }

    /// <summary>
    /// Builds the same folder that EnsureManagedModelFolders creates and that
    /// WhisperRelativeInstallPath names, under the normalized root.
    /// </summary>
    public string GetManagedSpeechWhisperFolder(string modelFolderRoot)
    {
        return Path.Combine(NormalizeRoot(modelFolderRoot), "speech", "whisper");
    }

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so this can run on every scan.
    /// Only speech/whisper is read by this class.
    /// </summary>
    public void EnsureManagedModelFolders(string modelFolderRoot)
    {
        var root = NormalizeRoot(modelFolderRoot);
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "llm"));
        Directory.CreateDirectory(Path.Combine(root, "vision"));
        Directory.CreateDirectory(Path.Combine(root, "speech"));
        Directory.CreateDirectory(Path.Combine(root, "speech", "whisper"));
        Directory.CreateDirectory(Path.Combine(root, "creative", "image-generation"));
        Directory.CreateDirectory(Path.Combine(root, "creative", "music-generation"));
        Directory.CreateDirectory(Path.Combine(root, "creative", "text-to-speech"));
        Directory.CreateDirectory(Path.Combine(root, "downloads"));
        Directory.CreateDirectory(Path.Combine(root, "manifests"));
    }

    public InstalledModelInfo ResolveSelectedWhisperModel(string modelFolderRoot, string selectedModelPath)
    {
        // A blank selection returns a Missing placeholder without touching the disk or running a
        // scan.
        if (string.IsNullOrWhiteSpace(selectedModelPath))
        {
            return new InstalledModelInfo
            {
                Id = string.Empty,
                DisplayName = "No Whisper model selected",
                Capability = ModelCapability.SpeechTranscription,
                ProviderKind = WhisperProviderKind,
                InstallState = ModelInstallState.Missing
            };
        }

        // A relative selection is resolved against the process's current directory before it is
        // compared.
        var selectedFullPath = Path.GetFullPath(selectedModelPath);
        // The scan returns a completed task, so GetResult does not wait here. The scan still
        // creates the managed folders as a side effect.
        var scan = ScanInstalledModelsAsync(modelFolderRoot).GetAwaiter().GetResult();
        // Missing rows have empty paths and are skipped. Catalog rows come before unknown rows, so
        // a catalog match wins. An unmatched selection falls back to a custom-path record built
        // from the path as given.
        return scan.FirstOrDefault(model =>
                   !string.IsNullOrWhiteSpace(model.FilePath)
                   && string.Equals(Path.GetFullPath(model.FilePath), selectedFullPath, StringComparison.OrdinalIgnoreCase))
               ?? InstalledModelInfo.FromCustomPath(selectedModelPath);
    }

    /// <summary>
    /// IsDownloadImplemented is false for every entry built here, and all of them share the
    /// speech/whisper install path.
    /// </summary>
    private static ModelCatalogEntry CreateWhisperEntry(
        string id,
        string displayName,
        string recommendedProfile,
        bool isRecommended,
        params string[] expectedFileNames)
    {
        return new ModelCatalogEntry
        {
            Id = id,
            DisplayName = displayName,
            Capability = ModelCapability.SpeechTranscription,
            ProviderKind = WhisperProviderKind,
            RecommendedProfile = recommendedProfile,
            RelativeInstallPath = WhisperRelativeInstallPath,
            ExpectedFileNames = expectedFileNames,
            SourceRepository = "ggml-org/whisper.cpp",
            LicenseLabel = "See selected model source and whisper.cpp documentation",
            IsDownloadImplemented = false,
            IsRecommended = isRecommended
        };
    }

    private static string NormalizeRoot(string modelFolderRoot)
    {
        // Trimming applies only to a non-blank root; an empty or whitespace root switches to the
        // default model folder.
        return string.IsNullOrWhiteSpace(modelFolderRoot)
            ? global::NorraVio.Models.LlamaCppSettings.GetDefaultModelFolder()
            : modelFolderRoot.Trim();
    }

    /// <summary>
    /// Matching runs in two passes: first an exact, case-insensitive file name from
    /// ExpectedFileNames, then a fallback substring match on the Id. For example,
    /// "whisper-medium-q5_0" becomes the needle "medium-q5_0", so "custom-medium-q5_0-v2.bin"
    /// matches. Returns null when neither pass finds a file, which the caller reports as Missing.
    /// </summary>
    private static string? FindCatalogMatch(ModelCatalogEntry entry, IReadOnlyList<string> scannedPaths)
    {
        foreach (var expected in entry.ExpectedFileNames)
        {
            var match = scannedPaths.FirstOrDefault(path => string.Equals(Path.GetFileName(path), expected, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
            {
                return match;
            }
        }

        // This Replace overload removes every occurrence of "whisper-", ignoring case.
        var idNeedle = entry.Id.Replace("whisper-", string.Empty, StringComparison.OrdinalIgnoreCase);
        return scannedPaths.FirstOrDefault(path => Path.GetFileNameWithoutExtension(path).Contains(idNeedle, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsWhisperModelFile(string path)
    {
        // Only the extension is checked, case-insensitively, so ".BIN" qualifies and the file
        // contents are never inspected.
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".bin", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".gguf", StringComparison.OrdinalIgnoreCase);
    }
}
