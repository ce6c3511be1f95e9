/*
 * Builds one status report per AI module listed in the module catalog. ScanAsync reads the saved
 * preferences, or defaults if the machine configuration is not initialized, and normalizes the
 * llama.cpp settings. It fetches the hardware summary once, then sends each catalog entry to a
 * scanner chosen by its kind. Each scanner checks files on disk and saved runtime or speech status
 * to pick an AiModuleStatus, then builds the result through Create. BuildDiagnostics runs after
 * each result exists, because it reads the status, status text and folder path stored on it. The
 * injected services are only read, and the class keeps no mutable state between scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.ModelCatalog;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// The six services are stored once and only queried, so separate ScanAsync calls share nothing
/// except what those services themselves return.
/// </summary>
public sealed class AiModuleScannerService : IAiModuleScannerService
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly IAiModuleCatalogService _catalogService;
    private readonly IAiRuntimeStatusService _runtimeStatusService;
    private readonly ILocalAudioRuntimeProbeService _audioRuntimeProbeService;
    private readonly ILocalHardwareSummaryService _hardwareSummaryService;
    private readonly IModelCatalogService _modelCatalogService;

    public AiModuleScannerService(
        IMachineAiConfigurationService machineConfiguration,
        IAiModuleCatalogService catalogService,
        IAiRuntimeStatusService runtimeStatusService,
        ILocalAudioRuntimeProbeService audioRuntimeProbeService,
        ILocalHardwareSummaryService hardwareSummaryService,
        IModelCatalogService modelCatalogService)
    {
        _machineConfiguration = machineConfiguration;
        _catalogService = catalogService;
        _runtimeStatusService = runtimeStatusService;
        _audioRuntimeProbeService = audioRuntimeProbeService;
        _hardwareSummaryService = hardwareSummaryService;
        _modelCatalogService = modelCatalogService;
    }

    /// <summary>
    /// Returns one result per catalog entry, in the order the catalog gives them. Cancellation is
    /// checked before each entry and also passed to the hardware and audio scans, so a cancelled
    /// scan throws rather than returning a partial list.
    /// </summary>
    public async Task<IReadOnlyList<AiModuleScanResult>> ScanAsync(CancellationToken cancellationToken = default)
    {
        // Falls back to default preferences when the machine configuration is not initialized, so
        // a scan can still run and mostly report missing setup.
        var preferences = _machineConfiguration.IsInitialized
            ? _machineConfiguration.Current.CreateRuntimeProjection()
            : new AppPreferences();
        // A null LlamaCppSettings is replaced by defaults before Normalize, so every scanner below
        // can read settings without null checks on the object itself.
        var settings = (preferences.LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        // Fetched once before the loop even though only the large language model scan uses it.
        var hardware = await SafeHardwareSummaryAsync(cancellationToken);
        var entries = _catalogService.GetCatalogEntries();
        var results = new List<AiModuleScanResult>();

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any kind without a dedicated scanner is reported as a planned, unavailable module.
            var result = entry.Kind switch
            {
                AiModuleKind.LargeLanguageModel => ScanLargeLanguageModel(entry, preferences, settings, hardware),
                AiModuleKind.ImageVision => ScanVision(entry, settings),
                AiModuleKind.AudioSpeech => await ScanAudioSpeechAsync(entry, settings, cancellationToken),
                _ => BuildPlanned(entry, settings)
            };
            // Must run after the scanner, because the diagnostics line reads Status, StatusText,
            // ExpectedFolderPath and RecommendedNextStep from the finished result.
            result.DiagnosticsSummary = BuildDiagnostics(result, preferences, settings);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Has two branches. Only an AiProcessingMode equal to "ControlledLlamaCppServer" (any casing)
    /// uses the controlled llama.cpp checks; any other value, including null, is treated as an
    /// external local HTTP provider.
    /// </summary>
    private AiModuleScanResult ScanLargeLanguageModel(
        AiModuleCatalogEntry entry,
        AppPreferences preferences,
        LlamaCppSettings settings,
        LocalHardwareSummary hardware)
    {
        var expectedFolder = ExpectedFolder(settings, entry.ExpectedRelativeFolder);
        var ggufCount = CountFiles(expectedFolder, "*.gguf");
        var externalMode = string.Equals(preferences.AiProcessingMode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase)
            ? "Controlled llama.cpp"
            : "LM Studio / Local HTTP API";

        // External HTTP branch: status comes only from the saved endpoint and the last saved
        // connection test, not from files on disk.
        if (!string.Equals(externalMode, "Controlled llama.cpp", StringComparison.OrdinalIgnoreCase))
        {
            // The endpoint must parse as an absolute URI whose scheme begins with "http", so both
            // http and https pass while an ftp URL or a blank value fails.
            var uri = Uri.TryCreate(preferences.AiBaseUrl, UriKind.Absolute, out var parsed) &&
                      parsed.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            // A valid endpoint with saved status "Connected" gives VerifiedLocally, "Offline"
            // gives Failed, and any other saved status gives ConfiguredNotVerified. An invalid
            // endpoint gives InstalledNotConfigured whatever the saved status says.
            var connectionStatus = uri
                ? string.Equals(preferences.AiConnectionStatus, "Connected", StringComparison.OrdinalIgnoreCase)
                    ? AiModuleStatus.VerifiedLocally
                    : string.Equals(preferences.AiConnectionStatus, "Offline", StringComparison.OrdinalIgnoreCase)
                        ? AiModuleStatus.Failed
                        : AiModuleStatus.ConfiguredNotVerified
                : AiModuleStatus.InstalledNotConfigured;
            // The Blank fallbacks only change the displayed text. The GGUF count is shown but
            // plays no part in the status in this branch.
            return Create(
                entry,
                connectionStatus,
                settings,
                expectedFolder,
                configured: $"Provider: {externalMode}\nEndpoint: {Blank(preferences.AiBaseUrl, "http://127.0.0.1:1234/v1")}\nModel: {Blank(preferences.AiModelName, "first loaded LM Studio model")}\nContext: {preferences.LocalHttpContextWindow}",
                detected: $"Detected GGUF files in expected folder: {ggufCount}",
                verification: connectionStatus == AiModuleStatus.VerifiedLocally
                    ? "Last saved Test Connection status is reachable."
                    : connectionStatus == AiModuleStatus.Failed
                        ? "Last saved Test Connection status is offline."
                        : "Configured, connection not verified in this page.",
                next: connectionStatus == AiModuleStatus.VerifiedLocally
                    ? "Open settings to review the endpoint or loaded model."
                    : "Open LM Studio settings and run Test Connection.",
                canOpenSettings: true,
                canVerify: true,
                canOpenFolder: Directory.Exists(expectedFolder),
                canShowDiagnostics: true);
        }

        // Controlled branch: status depends on the llama-server executable, the three tier model
        // paths, GGUF files in the expected folder and the live runtime status.
        var executableExists = ExistingFile(settings.ExecutablePath);
        // Blank tier paths are dropped, so the count means configured tiers. For example, with
        // light and default set and performance blank, the count is 2 even if neither file exists.
        var configuredModels = new[]
            {
                settings.LightModelPath,
                settings.DefaultModelPath,
                settings.PerformanceModelPath
            }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();
        // Of the configured tiers, counts those whose file is present on disk.
        var existingConfiguredModels = configuredModels.Count(ExistingFile);
        var runtimeStatus = _runtimeStatusService.CurrentStatus;
        var status = ResolveControlledLlmStatus(
            executableExists,
            configuredModels.Count,
            existingConfiguredModels,
            ggufCount,
            runtimeStatus);
        // The hardware recommendation is appended only when one exists and it differs from the
        // current device selection; otherwise nothing is added.
        var hardwareSummary = hardware.Recommendation.HasRecommendation && hardware.Recommendation.IsDifferentFromCurrentSelection
            ? $"\nHardware recommendation:\n{hardware.Recommendation.Reason} Consider using {hardware.Recommendation.RecommendedDeviceId} {hardware.Recommendation.RecommendedDeviceName} instead of {hardware.Recommendation.CurrentSelectionDisplay}."
            : string.Empty;
        // Shown only when both an integrated and a discrete GPU are reported and the device id is
        // exactly "auto". A blank device id is displayed as Auto by FormatDevice but does not
        // trigger this advisory.
        var mixedAdvisory = hardware.HasIntegratedGpu &&
                            hardware.HasDiscreteGpu &&
                            string.Equals(settings.SelectedDeviceId, "auto", StringComparison.OrdinalIgnoreCase)
            ? "\nAdvisory: This computer appears to have both an integrated and a dedicated GPU. If Auto uses the slower integrated GPU, select the dedicated GPU manually in llama.cpp settings."
            : "";

        return Create(
            entry,
            status,
            settings,
            expectedFolder,
            configured: $"Provider: Controlled llama.cpp\nllama-server executable: {FileNameOrNone(settings.ExecutablePath)} ({ExistsText(executableExists)})\nLight model: {FileNameOrNone(settings.LightModelPath)}\nDefault model: {FileNameOrNone(settings.DefaultModelPath)}\nPerformance model: {FileNameOrNone(settings.PerformanceModelPath)}\nSelected/manual model tier: {settings.ModelSelectionMode} / {settings.ManualModelTier}\nContext sizes: Light {settings.LightContextSize}, Default {settings.DefaultContextSize}, Performance {settings.PerformanceContextSize}\nDevice: {FormatDevice(settings.SelectedDeviceId)}{mixedAdvisory}{hardwareSummary}",
            detected: $"Detected GGUF files in expected folder: {ggufCount}",
            verification: status == AiModuleStatus.VerifiedLocally
                ? "Current controlled llama.cpp runtime reports a loaded model."
                : status == AiModuleStatus.Failed
                    ? "Current controlled llama.cpp runtime reports a failed state."
                    : "Runtime health not verified in Module Management.",
            next: status == AiModuleStatus.VerifiedLocally
                ? "Open settings to review runtime details."
                : "Open settings or run a startup test from llama.cpp settings.",
            canOpenSettings: true,
            canVerify: true,
            canOpenFolder: Directory.Exists(expectedFolder),
            canShowDiagnostics: true);
    }

    /// <summary>
    /// Status is never VerifiedLocally here. At best, both files present gives
    /// ConfiguredNotVerified, because pairing and OCR quality are not tested.
    /// </summary>
    private AiModuleScanResult ScanVision(AiModuleCatalogEntry entry, LlamaCppSettings settings)
    {
        var expectedFolder = ExpectedFolder(settings, entry.ExpectedRelativeFolder);
        var ggufCount = CountFiles(expectedFolder, "*.gguf");
        // Counts top-level files of any extension whose name contains "mmproj" or "projector". An
        // mmproj file with a .gguf extension is counted both here and in ggufCount.
        var projectorFiles = Directory.Exists(expectedFolder)
            ? Directory.EnumerateFiles(expectedFolder, "*.*", SearchOption.TopDirectoryOnly)
                .Count(path => LooksLikeProjector(Path.GetFileName(path)))
            : 0;
        var visionConfigured = !string.IsNullOrWhiteSpace(settings.VisionModelPath);
        var projectorConfigured = !string.IsNullOrWhiteSpace(settings.MmprojPath);
        var visionExists = ExistingFile(settings.VisionModelPath);
        var projectorExists = ExistingFile(settings.MmprojPath);
        // Checks in order: nothing configured and no GGUF files gives NotInstalled. A configured
        // vision path whose file is missing gives Failed, then the same check for the projector.
        // Both files present gives ConfiguredNotVerified. Anything else gives
        // InstalledNotConfigured, for example a vision file that exists with a blank projector
        // path.
        var status = !visionConfigured && !projectorConfigured && ggufCount == 0
            ? AiModuleStatus.NotInstalled
            : visionConfigured && !visionExists
                ? AiModuleStatus.Failed
                : projectorConfigured && !projectorExists
                    ? AiModuleStatus.Failed
                    : visionExists && projectorExists
                        ? AiModuleStatus.ConfiguredNotVerified
                        : AiModuleStatus.InstalledNotConfigured;
        var recommendationText = "Recommended for image text transcription: 12B QAT vision model with matching QAT multimodal projector.";
        // Plain substring test on the configured file name; it only adds an advisory and does not
        // change the status.
        var lessUsefulAdvisory = ModelLooksBelowVisionRecommendation(settings.VisionModelPath)
            ? "\nConfigured model may work for image descriptions but may be weak for long image text transcription."
            : "";

        return Create(
            entry,
            status,
            settings,
            expectedFolder,
            configured: $"Vision model: {FileNameOrNone(settings.VisionModelPath)} ({ExistsText(visionExists)})\nProjector/mmproj: {FileNameOrNone(settings.MmprojPath)} ({ExistsText(projectorExists)})\nImage description preset: {settings.DefaultImageDescriptionVisionProfileId}\nText recognition/OCR preset: {settings.DefaultOcrVisionProfileId}\nDetail: {settings.VisionDetailLevel}\n{recommendationText}{lessUsefulAdvisory}",
            detected: $"Detected vision GGUF files: {ggufCount}; projector-looking files: {projectorFiles}",
            verification: visionExists && projectorExists
                ? "Files are present, but model/projector pairing and OCR quality are not verified here."
                : "Vision setup is incomplete.",
            next: visionExists && projectorExists
                ? "Open settings to test the vision configuration."
                : "Open settings and choose a vision GGUF plus matching mmproj.",
            canOpenSettings: true,
            canVerify: true,
            canOpenFolder: Directory.Exists(expectedFolder),
            canShowDiagnostics: true);
    }

    /// <summary>
    /// Only the whisper.cpp backend can reach an installed or verified status. Any other backend is
    /// reported as PlannedUnavailable by ResolveAudioStatus.
    /// </summary>
    private async Task<AiModuleScanResult> ScanAudioSpeechAsync(
        AiModuleCatalogEntry entry,
        LlamaCppSettings settings,
        CancellationToken cancellationToken)
    {
        var expectedFolder = ExpectedFolder(settings, entry.ExpectedRelativeFolder);
        // Scans the whole configured model folder through the model catalog, not just the expected
        // audio subfolder. Only entries with a non-blank FilePath are counted.
        var scannedModels = await _modelCatalogService.ScanInstalledModelsAsync(settings.ModelFolder, cancellationToken);
        var detectedModels = scannedModels.Count(model => !string.IsNullOrWhiteSpace(model.FilePath));
        var speechStatus = _audioRuntimeProbeService.GetSpeechStatusForCurrentConfiguration();
        // Maps the saved backend onto one of four canonical labels, matched in any casing. Any
        // unrecognized or blank value becomes the whisper.cpp label, so the switches below only
        // ever see these four strings.
        var backend = string.Equals(settings.AudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            ? "Gemma 4 mtmd CLI (experimental, currently blocked)"
            : string.Equals(settings.AudioBackend, "llama.cpp server audio API (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
                ? "llama.cpp server audio API (experimental, currently blocked)"
                : string.Equals(settings.AudioBackend, "Faster Whisper (future, disabled)", StringComparison.OrdinalIgnoreCase)
                    ? "Faster Whisper (future, disabled)"
                    : "whisper.cpp CLI (recommended)";
        var executableExists = ExistingFile(settings.WhisperExecutablePath);
        var modelExists = ExistingFile(settings.WhisperModelPath);
        // The detected count only separates NotInstalled from InstalledNotConfigured when both
        // configured files are missing.
        var status = ResolveAudioStatus(backend, executableExists, modelExists, speechStatus, detectedModels);
        // Keyed on the canonical label, so the default arm covers the whisper.cpp backend and
        // every value that was mapped to it.
        var backendAdvisory = backend switch
        {
            "Gemma 4 mtmd CLI (experimental, currently blocked)" => "Gemma 4 mtmd CLI: experimental, currently blocked",
            "llama.cpp server audio API (experimental, currently blocked)" => "llama.cpp server audio API: experimental diagnostic history, not production",
            "Faster Whisper (future, disabled)" => "Faster Whisper: future disabled",
            _ => "whisper.cpp CLI is the recommended production speech backend."
        };

        // Verification text priority: verified, then stale (with its reason), then a Failed status
        // using the probe's failure reason or a generic message, then a request to verify. Verify
        // is offered only for the whisper.cpp backend.
        return Create(
            entry,
            status,
            settings,
            expectedFolder,
            configured: $"Backend: {backend}\nExecutable: {FileNameOrNone(settings.WhisperExecutablePath)} ({ExistsText(executableExists)})\nModel: {FileNameOrNone(settings.WhisperModelPath)} ({ExistsText(modelExists)})\nModel preset/profile: {settings.WhisperModelPreset}\nLanguage: {settings.AudioDefaultLanguage}\nTranslate to English: {(settings.WhisperTranslateToEnglish ? "yes" : "no")}\nThreads: {settings.WhisperThreads}\nGPU mode: {settings.WhisperGpuMode}\n{backendAdvisory}",
            detected: $"Detected local Whisper model files: {detectedModels}",
            verification: speechStatus.IsVerified
                ? "Speech transcription is verified on this computer for the current whisper.cpp settings."
                : speechStatus.IsStale
                    ? "Saved speech verification is stale. " + speechStatus.StaleReason
                    : status == AiModuleStatus.Failed
                        ? Blank(speechStatus.FailureReason, "Speech runtime verification failed or the selected files are missing.")
                        : "Speech transcription needs verification before teacher audio can be processed.",
            next: speechStatus.IsVerified
                ? "Open settings to review speech configuration or verify again."
                : "Open settings and run Test audio runtime.",
            canOpenSettings: true,
            canVerify: string.Equals(backend, "whisper.cpp CLI (recommended)", StringComparison.OrdinalIgnoreCase),
            canOpenFolder: Directory.Exists(expectedFolder),
            canShowDiagnostics: true);
    }

    /// <summary>
    /// Used for catalog kinds that have no scanner. The settings are read only to compute the
    /// expected folder path shown in the result.
    /// </summary>
    private AiModuleScanResult BuildPlanned(AiModuleCatalogEntry entry, LlamaCppSettings settings)
    {
        var expectedFolder = ExpectedFolder(settings, entry.ExpectedRelativeFolder);
        return Create(
            entry,
            AiModuleStatus.PlannedUnavailable,
            settings,
            expectedFolder,
            configured: "Settings: not available\nDownloads: not available in this version",
            detected: "No local scanner or runtime is available for this planned module.",
            verification: "This module is planned and not available in this version.",
            next: "Coming later.",
            canOpenSettings: false,
            canVerify: false,
            canOpenFolder: false,
            canShowDiagnostics: true,
            isPlanned: true);
    }

    /// <summary>
    /// Central builder for every result. The folder display hides the real model folder behind a
    /// "&lt;ModelFolder&gt;" placeholder and trims slashes from the relative part, so "/vision/"
    /// shows as "&lt;ModelFolder&gt;/vision/ (exists)". IsPlanned is also set whenever the status
    /// is PlannedUnavailable, so an audio module with a blocked backend is flagged as planned
    /// without passing isPlanned.
    /// </summary>
    private static AiModuleScanResult Create(
        AiModuleCatalogEntry entry,
        AiModuleStatus status,
        LlamaCppSettings settings,
        string expectedFolder,
        string configured,
        string detected,
        string verification,
        string next,
        bool canOpenSettings,
        bool canVerify,
        bool canOpenFolder,
        bool canShowDiagnostics,
        bool isPlanned = false)
    {
        return new AiModuleScanResult
        {
            Kind = entry.Kind,
            Status = status,
            DisplayName = entry.DisplayName,
            ShortPurpose = entry.ShortPurpose,
            StatusText = ToStatusText(status),
            StatusGroup = ToStatusGroup(status),
            ExpectedFolderPath = expectedFolder,
            ExpectedFolderDisplay = string.IsNullOrWhiteSpace(settings.ModelFolder)
                ? "Model folder is not configured yet."
                : $"<ModelFolder>/{entry.ExpectedRelativeFolder.Trim('/')}/ ({(Directory.Exists(expectedFolder) ? "exists" : "missing")})",
            ExpectedFolderExists = Directory.Exists(expectedFolder),
            ConfiguredSummary = configured,
            DetectedSummary = detected,
            VerificationSummary = verification,
            RecommendedNextStep = next,
            CanOpenSettings = canOpenSettings,
            CanVerify = canVerify,
            CanOpenFolder = canOpenFolder,
            CanShowDiagnostics = canShowDiagnostics,
            IsPlanned = isPlanned || status == AiModuleStatus.PlannedUnavailable
        };
    }

    /// <summary>
    /// Order of checks matters. Missing setup is reported before any runtime failure, so a failed
    /// runtime with no existing model file still reads InstalledNotConfigured.
    /// </summary>
    private static AiModuleStatus ResolveControlledLlmStatus(
        bool executableExists,
        int configuredModelCount,
        int existingConfiguredModels,
        int detectedModels,
        AiRuntimeStatusUpdate runtimeStatus)
    {
        // Nothing at all: no executable, no configured tier paths and no GGUF files in the folder.
        if (!executableExists && configuredModelCount == 0 && detectedModels == 0)
        {
            return AiModuleStatus.NotInstalled;
        }

        // Partial setup. For example: executable present, two tiers configured, neither file on
        // disk, giving InstalledNotConfigured.
        if (!executableExists || configuredModelCount == 0 || existingConfiguredModels == 0)
        {
            return AiModuleStatus.InstalledNotConfigured;
        }

        // Either the phase or the runtime state reporting Failed is enough.
        if (runtimeStatus.Phase == AiRuntimePhase.Failed ||
            runtimeStatus.RuntimeState == LlamaCppRuntimeState.Failed)
        {
            return AiModuleStatus.Failed;
        }

        // Verified requires both a Ready or Running state and a phase at or after model load. A
        // Ready state in any earlier phase stays ConfiguredNotVerified.
        var runtimeLoaded = (runtimeStatus.RuntimeState == LlamaCppRuntimeState.Ready ||
                             runtimeStatus.RuntimeState == LlamaCppRuntimeState.Running) &&
                            runtimeStatus.Phase is AiRuntimePhase.ModelLoaded or AiRuntimePhase.SendingPrompt or AiRuntimePhase.GeneratingResponse or AiRuntimePhase.Completed;
        return runtimeLoaded ? AiModuleStatus.VerifiedLocally : AiModuleStatus.ConfiguredNotVerified;
    }

    /// <summary>
    /// The backend check comes first, so a blocked backend is reported as planned even when whisper
    /// files exist on disk.
    /// </summary>
    private static AiModuleStatus ResolveAudioStatus(
        string backend,
        bool executableExists,
        bool modelExists,
        AudioRuntimeSpeechStatus speechStatus,
        int detectedModels)
    {
        if (!string.Equals(backend, "whisper.cpp CLI (recommended)", StringComparison.OrdinalIgnoreCase))
        {
            return AiModuleStatus.PlannedUnavailable;
        }

        // Detected catalog models keep the status at InstalledNotConfigured rather than
        // NotInstalled even when neither configured file exists.
        if (!executableExists && !modelExists && detectedModels == 0)
        {
            return AiModuleStatus.NotInstalled;
        }

        if (!executableExists || !modelExists)
        {
            return AiModuleStatus.InstalledNotConfigured;
        }

        // A verified probe wins over a stale flag; Failed is recognized only from the probe's
        // State string.
        if (speechStatus.IsVerified)
        {
            return AiModuleStatus.VerifiedLocally;
        }

        if (speechStatus.IsStale)
        {
            return AiModuleStatus.Stale;
        }

        return string.Equals(speechStatus.State, "Failed", StringComparison.OrdinalIgnoreCase)
            ? AiModuleStatus.Failed
            : AiModuleStatus.ConfiguredNotVerified;
    }

    /// <summary>
    /// Only IO, access and invalid-operation errors are swallowed and turned into a placeholder
    /// summary with a warning. Other exceptions, including cancellation, propagate out of
    /// ScanAsync.
    /// </summary>
    private async Task<LocalHardwareSummary> SafeHardwareSummaryAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _hardwareSummaryService.GetSummaryAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new LocalHardwareSummary { HardwareWarning = "Hardware summary not available." };
        }
    }

    /// <summary>
    /// Splits the relative folder on '/' and drops empty parts before combining. For example, model
    /// folder "Models" with "/llm/gemma/" becomes the platform path Models, llm, gemma.
    /// </summary>
    private static string ExpectedFolder(LlamaCppSettings settings, string relative)
    {
        return Path.Combine(new[] { settings.ModelFolder }.Concat(relative.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray());
    }

    /// <summary>
    /// Top-level files only; a missing folder gives 0 instead of an exception.
    /// </summary>
    private static int CountFiles(string folder, string pattern)
    {
        return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, pattern, SearchOption.TopDirectoryOnly).Count() : 0;
    }

    /// <summary>
    /// A blank path counts as not existing without touching the file system.
    /// </summary>
    private static bool ExistingFile(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    private static string ExistsText(bool exists)
    {
        return exists ? "exists" : "missing/not configured";
    }

    private static string FileNameOrNone(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? "not configured" : Path.GetFileName(path);
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace.
    /// </summary>
    private static string Blank(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Blank and "auto" both show as Auto, "none" shows as CPU-only, and any other id is shown
    /// trimmed.
    /// </summary>
    private static string FormatDevice(string deviceId)
    {
        return string.IsNullOrWhiteSpace(deviceId) || string.Equals(deviceId, "auto", StringComparison.OrdinalIgnoreCase)
            ? "Auto recommended"
            : string.Equals(deviceId, "none", StringComparison.OrdinalIgnoreCase)
                ? "CPU/no GPU"
                : deviceId.Trim();
    }

    private static bool LooksLikeProjector(string fileName)
    {
        return fileName.Contains("mmproj", StringComparison.OrdinalIgnoreCase) ||
               fileName.Contains("projector", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null path is treated as empty, giving false. Matching is by substring on the file name
    /// only, so "model-7b-q4.gguf" matches on "7b".
    /// </summary>
    private static bool ModelLooksBelowVisionRecommendation(string modelPath)
    {
        var value = Path.GetFileName(modelPath ?? string.Empty);
        return value.Contains("4b", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("7b", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("small", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// PlannedUnavailable is shown as "Coming later"; any status value not listed shows "Unknown".
    /// </summary>
    private static string ToStatusText(AiModuleStatus status)
    {
        return status switch
        {
            AiModuleStatus.NotInstalled => "Not installed",
            AiModuleStatus.InstalledNotConfigured => "Installed, not configured",
            AiModuleStatus.ConfiguredNotVerified => "Configured, not verified",
            AiModuleStatus.VerifiedLocally => "Verified locally",
            AiModuleStatus.Stale => "Stale",
            AiModuleStatus.Failed => "Failed",
            AiModuleStatus.PlannedUnavailable => "Coming later",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Collapses statuses into four groups. NotInstalled, InstalledNotConfigured, Stale and Failed
    /// all fall into "Needs setup".
    /// </summary>
    private static string ToStatusGroup(AiModuleStatus status)
    {
        return status switch
        {
            AiModuleStatus.VerifiedLocally => "Ready",
            AiModuleStatus.ConfiguredNotVerified => "Needs verification",
            AiModuleStatus.PlannedUnavailable => "Coming later",
            _ => "Needs setup"
        };
    }

    /// <summary>
    /// Rechecks file existence from settings on its own instead of reusing the scanners' values.
    /// For the large language model, it needs the executable plus at least one tier file, whatever
    /// the provider mode.
    /// </summary>
    private static string BuildDiagnostics(
        AiModuleScanResult result,
        AppPreferences preferences,
        LlamaCppSettings settings)
    {
        var configuredExists = result.Kind switch
        {
            AiModuleKind.LargeLanguageModel => ExistingFile(settings.ExecutablePath) &&
                                               (ExistingFile(settings.LightModelPath) ||
                                                ExistingFile(settings.DefaultModelPath) ||
                                                ExistingFile(settings.PerformanceModelPath)),
            AiModuleKind.ImageVision => ExistingFile(settings.VisionModelPath) && ExistingFile(settings.MmprojPath),
            AiModuleKind.AudioSpeech => ExistingFile(settings.WhisperExecutablePath) && ExistingFile(settings.WhisperModelPath),
            _ => false
        };
        // The audio count here covers .bin and .gguf files in the expected subfolder, so it can
        // differ from the catalog-based count shown in the audio result.
        var detectedFileCount = result.Kind switch
        {
            AiModuleKind.LargeLanguageModel or AiModuleKind.ImageVision => CountFiles(result.ExpectedFolderPath, "*.gguf"),
            AiModuleKind.AudioSpeech => Directory.Exists(result.ExpectedFolderPath)
                ? Directory.EnumerateFiles(result.ExpectedFolderPath, "*.*", SearchOption.TopDirectoryOnly)
                    .Count(path => path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) ||
                                   path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
                : 0,
            _ => 0
        };
        // Provider mode is filled only for the large language model, and the audio backend only
        // for speech. The backend is the raw saved value, not the canonical label.
        var mode = result.Kind == AiModuleKind.LargeLanguageModel
            ? string.Equals(preferences.AiProcessingMode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase)
                ? "ControlledLlamaCppServer"
                : "LocalHttpApi"
            : string.Empty;
        var backend = result.Kind == AiModuleKind.AudioSpeech ? settings.AudioBackend : string.Empty;

        // Semicolon-separated key=value pairs. Values are not escaped, so a next-step text
        // containing ';' or '=' flows into the line as is.
        return $"ModuleKind={result.Kind}; ModuleStatus={result.Status}; ModelFolderConfigured={!string.IsNullOrWhiteSpace(settings.ModelFolder)}; ExpectedFolderExists={result.ExpectedFolderExists}; ConfiguredFileExists={configuredExists}; DetectedFileCount={detectedFileCount}; ProviderMode={mode}; AudioBackend={backend}; VerificationState={result.StatusText}; ModuleRecommendedNextStep={result.RecommendedNextStep}";
    }
}
