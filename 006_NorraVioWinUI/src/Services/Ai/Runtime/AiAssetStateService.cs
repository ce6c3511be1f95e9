/*
 * For each standard AI asset definition, works out where its file is expected, whether the path
 * configured in the llama.cpp settings exists, and which files in the standard model folder match
 * its patterns. From those facts it derives a per-asset install state and message. Both public
 * methods share BuildStandardState. One returns a detailed state that also folds in the manifest
 * entry's download flags; the other returns the bare standard state. Both run on the thread pool
 * because they touch the file system. Both read settings afresh on each call, using normalized
 * defaults until the machine configuration is initialized.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Reads the configured paths from the machine AI configuration and looks for matching files in
/// the standard model folder. Nothing is downloaded, verified or changed here.
/// </summary>
public sealed class AiAssetStateService : IAiAssetStateService, IStandardAiAssetStateService
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly IAiAssetManifestService _manifestService;

    public AiAssetStateService(IMachineAiConfigurationService machineConfiguration, IAiAssetManifestService manifestService)
    {
        _machineConfiguration = machineConfiguration;
        _manifestService = manifestService;
    }

    /// <summary>
    /// Definitions come from the static catalog, and the manifest lookup throws
    /// KeyNotFoundException when the manifest service has no entry for a definition's id, faulting
    /// the whole task.
    /// </summary>
    public Task<IReadOnlyList<AiAssetState>> GetAssetStatesAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<AiAssetState>>(() =>
        {
            // Settings are read once per call, so every asset in one result sees the same
            // configuration.
            var settings = CurrentSettings();
            return StandardAiAssetCatalog.GetDefinitions().Select(definition =>
            {
                // The token passed to Task.Run only prevents a start that has not begun, so
                // cancellation is also checked per definition.
                cancellationToken.ThrowIfCancellationRequested();
                var standard = BuildStandardState(settings, definition);
                var manifest = _manifestService.GetManifestEntry(definition.Id);
                var matches = StandardAiAssetCatalog.FindMatchingFiles(settings.ModelFolder, definition);
                // LocalState prefers an existing configured file (Configured), then any match
                // (PresentUnconfigured), else NotPresent; e.g. no configured path and two matching
                // files give PresentUnconfigured with DetectedFileCount 2. The Missing count is 1
                // only when the configured file is gone, and the Configured count is then 0. An
                // existing file outside the model folder counts as 1 in both Configured and
                // External. DownloadAvailable, CanDownload and an empty InstallUnavailableReason
                // all follow the manifest's DownloadEnabled.
                return new AiAssetState
                {
                    AssetId = definition.AssetId,
                    StandardAssetId = definition.Id,
                    ModuleKind = definition.ModuleKind,
                    AssetKind = definition.AssetKind,
                    LocalState = standard.ConfiguredPathExists
                        ? AiAssetLocalState.Configured
                        : matches.Count > 0 ? AiAssetLocalState.PresentUnconfigured : AiAssetLocalState.NotPresent,
                    StandardInstallState = standard.State,
                    ConfiguredPathExists = standard.ConfiguredPathExists,
                    Exists = standard.ConfiguredPathExists || matches.Count > 0,
                    DownloadAvailable = manifest.DownloadEnabled,
                    DisplayName = definition.DisplayName,
                    ExpectedFolderDisplay = definition.RecommendedRelativeFolder,
                    ExpectedFolderPath = standard.ExpectedFolderPath,
                    ConfiguredPath = standard.ConfiguredPath,
                    ConfiguredFileName = standard.ConfiguredFileName,
                    RecommendedCandidatePath = standard.RecommendedCandidatePath,
                    RecommendedCandidateFileName = standard.RecommendedCandidateFileName,
                    DetectedFileSummary = string.Join(", ", matches.Select(Path.GetFileName)),
                    DetectedFileCount = matches.Count,
                    ConfiguredFileSummary = standard.ConfiguredPathExists ? standard.ConfiguredFileName : string.Empty,
                    ConfiguredFileCount = standard.ConfiguredPathExists ? 1 : 0,
                    MissingConfiguredFileSummary = standard.State == StandardAiAssetInstallState.ConfiguredMissing ? standard.ConfiguredFileName : string.Empty,
                    MissingConfiguredFileCount = standard.State == StandardAiAssetInstallState.ConfiguredMissing ? 1 : 0,
                    ExternalConfiguredFileSummary = standard.State == StandardAiAssetInstallState.ConfiguredExternal ? standard.ConfiguredFileName : string.Empty,
                    ExternalConfiguredFileCount = standard.State == StandardAiAssetInstallState.ConfiguredExternal ? 1 : 0,
                    RecommendedAction = standard.UserMessage,
                    CanOpenFolder = standard.CanOpenFolder,
                    CanOpenSettings = true,
                    CanRunSetupAssistant = !standard.ConfiguredPathExists,
                    CanDownload = manifest.DownloadEnabled,
                    CanInstall = standard.CanInstall,
                    ManifestPackagePresent = manifest.ManifestPackagePresent,
                    ManifestPackageValid = manifest.ManifestPackageValid,
                    PathSource = standard.PathSource.ToString(),
                    ExpectedRelativeFolder = definition.RecommendedRelativeFolder,
                    FileNamePattern = manifest.FileNamePattern,
                    LicenseSummary = definition.LicenseNotice,
                    SourceLabel = manifest.SourceLabel,
                    DownloadPackageId = definition.DownloadPackageId,
                    InstallUnavailableReason = manifest.DownloadEnabled ? string.Empty : "No approved download package is available in this version.",
                    TargetRelativePath = manifest.TargetRelativePath,
                    ManifestValidationStatus = manifest.ManifestValidationStatus
                };
            }).ToList();
        }, cancellationToken);

    /// <summary>
    /// Uses the same settings snapshot and state logic without manifest data or per-definition
    /// cancellation checks.
    /// </summary>
    public Task<IReadOnlyList<StandardAiAssetState>> GetStandardAssetStatesAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<StandardAiAssetState>>(() =>
        {
            var settings = CurrentSettings();
            return StandardAiAssetCatalog.GetDefinitions().Select(definition => BuildStandardState(settings, definition)).ToList();
        }, cancellationToken);

    /// <summary>
    /// The loaded configuration is already normalized; before it loads, defaults point at the
    /// standard model folder.
    /// </summary>
    private LlamaCppSettings CurrentSettings() =>
        _machineConfiguration.IsInitialized ? _machineConfiguration.Current.LlamaCppSettings : new LlamaCppSettings().Normalize();

    /// <summary>
    /// The state depends on whether a path is configured, whether it exists, and where it lives.
    /// With no path, any matching file in the standard folder gives Installed, otherwise Missing. A
    /// path to a missing file gives ConfiguredMissing. An existing file under the model folder
    /// gives Installed; anywhere else gives ConfiguredExternal.
    /// </summary>
    private static StandardAiAssetState BuildStandardState(LlamaCppSettings settings, StandardAiAssetDefinition definition)
    {
        var expectedFolder = StandardAiAssetCatalog.ExpectedFolder(settings.ModelFolder, definition);
        var configuredPath = ConfiguredPath(settings, definition.Id);
        // Whitespace-only paths count as unconfigured, and File.Exists is false for a directory,
        // so a folder path reads as ConfiguredMissing.
        var configuredExists = !string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath);
        var candidates = StandardAiAssetCatalog.FindMatchingFiles(settings.ModelFolder, definition);
        // The first matching file becomes the recommended candidate, or an empty string when none
        // match.
        var candidate = candidates.FirstOrDefault() ?? string.Empty;
        // Containment is tested only for an existing file, so a missing configured file never
        // counts as inside the standard folder.
        var insideStandardFolder = configuredExists && IsUnder(configuredPath, settings.ModelFolder);
        var state = string.IsNullOrWhiteSpace(configuredPath)
            ? candidates.Count > 0 ? StandardAiAssetInstallState.Installed : StandardAiAssetInstallState.Missing
            : !configuredExists
                ? StandardAiAssetInstallState.ConfiguredMissing
                : insideStandardFolder ? StandardAiAssetInstallState.Installed : StandardAiAssetInstallState.ConfiguredExternal;
        // Because insideStandardFolder needs the file to exist, a configured file that has
        // vanished is reported as ManualOverride even when its path pointed into the model folder.
        var pathSource = string.IsNullOrWhiteSpace(configuredPath)
            ? LocalPathSource.Empty
            : insideStandardFolder ? LocalPathSource.InheritedFromStandardFolder : LocalPathSource.ManualOverride;
        // The message separates Installed with an existing configured file from Installed found
        // only by scanning. CanInstall is fixed false, CanSelectManually is fixed true, and folder
        // opening needs a non-blank expected folder.
        return new StandardAiAssetState
        {
            Id = definition.Id,
            DisplayName = definition.DisplayName,
            Capability = definition.Capability,
            ExpectedRelativeFolder = definition.RecommendedRelativeFolder,
            ExpectedFolderPath = expectedFolder,
            ConfiguredPath = configuredPath,
            ConfiguredFileName = string.IsNullOrWhiteSpace(configuredPath) ? string.Empty : Path.GetFileName(configuredPath),
            RecommendedCandidatePath = candidate,
            RecommendedCandidateFileName = string.IsNullOrEmpty(candidate) ? string.Empty : Path.GetFileName(candidate),
            State = state,
            UserMessage = state switch
            {
                StandardAiAssetInstallState.Installed when configuredExists => $"{definition.DisplayName} is installed and configured.",
                StandardAiAssetInstallState.Installed => $"{definition.DisplayName} was found in the standard folder and can be used.",
                StandardAiAssetInstallState.ConfiguredExternal => $"{definition.DisplayName} is configured from a folder outside the standard model folder.",
                StandardAiAssetInstallState.ConfiguredMissing => $"The configured {definition.DisplayName} file no longer exists.",
                _ => $"Add {definition.DisplayName} to {definition.RecommendedRelativeFolder} in the standard model folder or select a file manually."
            },
            ConfiguredPathExists = configuredExists,
            PathSource = pathSource,
            IsInheritedFromStandardFolder = pathSource == LocalPathSource.InheritedFromStandardFolder,
            IsManualOverride = pathSource == LocalPathSource.ManualOverride,
            CandidateCount = candidates.Count,
            CanUseStandard = candidates.Count > 0,
            CanSelectManually = true,
            CanInstall = false,
            CanOpenFolder = !string.IsNullOrWhiteSpace(expectedFolder)
        };
    }

    /// <summary>
    /// Maps each standard asset id to its settings property; unknown ids and null properties both
    /// give an empty string, which callers treat as unconfigured.
    /// </summary>
    private static string ConfiguredPath(LlamaCppSettings settings, StandardAiAssetId id) => id switch
    {
        StandardAiAssetId.LlamaServerRuntime => settings.ExecutablePath,
        StandardAiAssetId.TextModelLight => settings.LightModelPath,
        StandardAiAssetId.TextModelDefault => settings.DefaultModelPath,
        StandardAiAssetId.TextModelPerformance => settings.PerformanceModelPath,
        StandardAiAssetId.VisionModel => settings.VisionModelPath,
        StandardAiAssetId.VisionProjector => settings.MmprojPath,
        StandardAiAssetId.WhisperRuntime => settings.WhisperExecutablePath,
        StandardAiAssetId.WhisperModel => settings.WhisperModelPath,
        _ => string.Empty
    } ?? string.Empty;

    /// <summary>
    /// A separator is appended to the normalized folder so a sibling that only shares a prefix is
    /// rejected. For example, folder C:\Models gives root C:\Models\; C:\ModelsOld\a.gguf then
    /// fails while C:\Models\llm\a.gguf passes. The comparison ignores case.
    /// </summary>
    private static bool IsUnder(string path, string folder)
    {
        // A blank model folder contains nothing, so no path counts as inside it.
        if (string.IsNullOrWhiteSpace(folder)) return false;
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
