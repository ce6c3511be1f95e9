/*
 * Handles the settings screen's work of choosing, verifying, installing and reporting local AI
 * components. It writes audio-backend and processing-mode choices into the shared machine AI
 * configuration, runs verification per pipeline card, and joins catalog entries with pipeline
 * summaries to produce module status rows. Most changing paths follow one order: change
 * `_machineAiConfiguration.Current` or view-model properties, persist, rescan or reload
 * preferences, call RefreshAiPipelineCards so the cards match, then write a support snapshot and
 * set StatusText. Snapshot failures are swallowed so they never interrupt these paths, and
 * IsTestingAiConnection makes a second text verification return while one is already running.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.ModelCatalog;
using System.IO;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Card-bound variant of SetAudioSpeechBackendSelection: besides persisting the backend, it
    /// keeps the card's provider label in step and forces the card into manual local endpoint mode.
    /// </summary>
    private void SetAudioSpeechBackend(AiPipelineCardViewModel card, string providerDisplayName)
    {
        // Only an exact case-insensitive match on the experimental label selects it; any other
        // input, including null or a misspelling, falls back to the whisper.cpp label, so the
        // stored backend is always one of these two strings.
        var backend = string.Equals(providerDisplayName, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            ? "Gemma 4 mtmd CLI (experimental, currently blocked)"
            : "whisper.cpp CLI (recommended)";

        // When the backend is already current nothing is saved or refreshed, but the card label is
        // still reset so a stale selection in the UI snaps back to the stored value.
        if (string.Equals(LlamaCppAudioBackend, backend, StringComparison.OrdinalIgnoreCase))
        {
            card.SelectedProviderDisplayName = backend;
            return;
        }

        // These two properties mirror what SaveAudioBackendSelection writes into the machine
        // configuration, so the view model and the stored settings agree whether or not the save
        // succeeds.
        LlamaCppSupportsAudioTranscription = true;
        LlamaCppAudioBackend = backend;
        // A false result does not roll back the view-model properties; the status message then
        // asks the user to click Save instead.
        var saved = SaveAudioBackendSelection(backend);
        card.SelectedProviderDisplayName = backend;
        if (card.SelectedMode != "Manual local endpoint")
        {
            card.SelectedMode = "Manual local endpoint";
        }

        // Cards are rebuilt only after both the backend and the mode have changed, so they read
        // the final state.
        RefreshAiPipelineCards();
        StatusText = saved
            ? $"Audio/Speech backend changed to {backend}."
            : $"Audio/Speech backend changed to {backend}. Click Save to apply.";
        // Not awaited; the helper catches every exception itself, so the discarded task cannot
        // fault into this caller.
        _ = TryWriteSupportConfigurationSnapshotAsync();
    }




    /// <summary>
    /// Applies the same selection rules and persistence as the card-bound variant, but has no card
    /// to update and no label reset on the early return.
    /// </summary>
    public void SetAudioSpeechBackendSelection(string providerDisplayName)
    {
        var backend = string.Equals(providerDisplayName, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            ? "Gemma 4 mtmd CLI (experimental, currently blocked)"
            : "whisper.cpp CLI (recommended)";

        if (string.Equals(LlamaCppAudioBackend, backend, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        LlamaCppSupportsAudioTranscription = true;
        LlamaCppAudioBackend = backend;
        var saved = SaveAudioBackendSelection(backend);
        RefreshAiPipelineCards();
        StatusText = saved
            ? $"Audio/Speech backend changed to {backend}."
            : $"Audio/Speech backend changed to {backend}. Click Save to apply.";
        _ = TryWriteSupportConfigurationSnapshotAsync();
    }

    /// <summary>
    /// Writes the backend straight into the machine AI configuration and blocks until UpdateAsync
    /// finishes. It returns false on an unsuccessful update or on any exception, so it never throws
    /// to the caller.
    /// </summary>
    private bool SaveAudioBackendSelection(string backend)
    {
        try
        {
            var current = _machineAiConfiguration.Current;
            // The normalized settings are changed and then assigned back to current, so the update
            // carries them whether or not Normalize returned the same instance.
            var llama = current.LlamaCppSettings.Normalize();
            llama.SupportsAudioTranscription = true;
            llama.AudioBackend = backend;
            current.LlamaCppSettings = llama;
            var result = _machineAiConfiguration.UpdateAsync(current).GetAwaiter().GetResult();
            return result.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the normalized mode as SelectedProvider and derives the provider label from it. For
    /// example, if NormalizeAiProcessingMode returns "ControlledLlamaCppServer", AiProvider gets
    /// the runtime label, while any other result, such as "LocalHttpApi", gets the other label.
    /// Returns false on failure or exception.
    /// </summary>
    private bool SaveAiProcessingModeSelection(string mode)
    {
        try
        {
            var current = _machineAiConfiguration.Current;
            current.SelectedProvider = NormalizeAiProcessingMode(mode);
            current.AiProvider = current.SelectedProvider == "ControlledLlamaCppServer"
                ? "NorraVio llama.cpp runtime"
                : "LM Studio";
            var result = _machineAiConfiguration.UpdateAsync(current).GetAwaiter().GetResult();
            return result.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Routes verification by pipeline kind, and a null card is ignored. The audio path refreshes
    /// the cards here after its test, while the text path refreshes inside
    /// VerifyTextPipelineAsync's finally block.
    /// </summary>
    public async Task VerifyPipelineAsync(AiPipelineCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        if (card.Kind == AiPipelineKind.AudioSpeech)
        {
            await TestAudioRuntimeAsync();
            RefreshAiPipelineCards();
            return;
        }

        if (card.Kind == AiPipelineKind.LargeLanguageModel)
        {
            await VerifyTextPipelineAsync();
            return;
        }

        // Image vision gets a hint to test manually; every remaining kind is treated as a planned
        // pipeline and only gets a message.
        StatusText = card.Kind == AiPipelineKind.ImageVision
            ? "Automatic verification for this pipeline is not implemented yet. Open Settings to test the runtime manually."
            : "Verification is not available for this planned pipeline yet.";
    }

    /// <summary>
    /// Verifies either the configured HTTP endpoint or the local llama.cpp model files. On success
    /// it reloads preferences so the view model shows the configuration the setup service adopted.
    /// </summary>
    public async Task VerifyTextPipelineAsync()
    {
        // Re-entrancy guard: a second call while a test is running returns at once without
        // touching status.
        if (IsTestingAiConnection)
        {
            return;
        }

        IsTestingAiConnection = true;
        try
        {
            var setupService = App.Services.GetRequiredService<TextAiSetupService>();
            var current = _machineAiConfiguration.Current;
            // Any provider other than "LocalHttpApi" takes the local path. Tiers with blank paths
            // are dropped, so with only the Standard path set a single assignment is sent, and
            // with none set an empty array is passed.
            var result = current.SelectedProvider == "LocalHttpApi"
                ? await setupService.VerifyAndUseEndpointAsync(current.LocalHttpBaseUrl, current.LocalHttpModelName)
                : await setupService.VerifyAndUseLocalAsync(
                    current.LlamaCppSettings.ExecutablePath,
                    new[]
                    {
                        new TextAiModelAssignment("Light", current.LlamaCppSettings.LightModelPath),
                        new TextAiModelAssignment("Standard", current.LlamaCppSettings.DefaultModelPath),
                        new TextAiModelAssignment("Performance", current.LlamaCppSettings.PerformanceModelPath)
                    }.Where(x => !string.IsNullOrWhiteSpace(x.Path)).ToArray(),
                    current.Runtime.Mode);
            if (result.Success)
            {
                await ReloadTextAiConfigurationAsync(result.Message);
            }

            // Set on both success and failure; on success the reload above has already written the
            // same message.
            StatusText = AiConnectionStatusText = result.Message;
        }
        finally
        {
            // Runs even when verification throws, so the guard is released and the cards show the
            // final state; the exception still reaches the caller.
            IsTestingAiConnection = false;
            RefreshAiPipelineCards();
        }
    }

    /// <summary>
    /// Re-reads teaching preferences merged with the machine configuration into the view model,
    /// then updates status and cards. All of this runs synchronously and an already completed task
    /// is returned.
    /// </summary>
    public Task ReloadTextAiConfigurationAsync(string message)
    {
        ApplyPreferences(GetTeachingPreferencesWithMachineAiConfiguration());
        StatusText = AiConnectionStatusText = message;
        RefreshAiPipelineCards();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Assigns a model path to one tier as a manual override and switches model selection to
    /// manual; blank paths are ignored.
    /// </summary>
    public void SetTextModelRolePath(string role, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // For choosing the path property, the role is trimmed and null is treated as empty.
        // Anything other than "Light" or "Performance", including empty, goes to the default tier.
        var normalizedRole = (role ?? string.Empty).Trim();
        switch (normalizedRole)
        {
            case "Light":
                LlamaCppLightModelPath = path;
                LlamaCppLightModelPathSource = LocalPathSource.ManualOverride;
                break;
            case "Performance":
                LlamaCppPerformanceModelPath = path;
                LlamaCppPerformanceModelPathSource = LocalPathSource.ManualOverride;
                break;
            default:
                LlamaCppDefaultModelPath = path;
                LlamaCppDefaultModelPathSource = LocalPathSource.ManualOverride;
                break;
        }

        LlamaCppModelSelectionMode = "Manual";
        // The tier is taken from the untrimmed role, so it reads "Light" or "Performance" only on
        // an exact match and "Default" otherwise.
        LlamaCppManualModelTier = role is "Light" or "Performance" ? role : "Default";
    }

    /// <summary>
    /// Builds one status row per catalog entry by joining it to the pipeline summary of the
    /// matching kind.
    /// </summary>
    public async Task<IReadOnlyList<AiModuleStatusSummary>> GetModuleStatusSummariesAsync()
    {
        // ToDictionary throws if the service returns two summaries of the same kind, so the join
        // relies on one summary per kind.
        var summaries = (await _pipelineSummaryService.GetSummariesAsync(ToPreferences()))
            .ToDictionary(summary => summary.Kind);

        var result = new List<AiModuleStatusSummary>();

        foreach (var entry in _moduleCatalogService.GetCatalogEntries())
        {
            // A missing summary leaves pipelineSummary null. That maps the row to
            // PlannedUnavailable and gives it the generic details text below.
            summaries.TryGetValue(ToPipelineKind(entry.Kind), out var pipelineSummary);
            var installState = pipelineSummary == null
                ? AiModuleInstallState.PlannedUnavailable
                : ToModuleInstallState(pipelineSummary.InstallState);

            // Unimplemented entries are forced to PlannedUnavailable even when their summary says
            // installed, so the status text, the action text and the disabled action all agree.
            if (!entry.IsImplementedInThisVersion)
            {
                installState = AiModuleInstallState.PlannedUnavailable;
            }

            result.Add(new AiModuleStatusSummary
            {
                CatalogEntry = entry,
                InstallState = installState,
                StatusText = FormatModuleStatus(entry, installState),
                ModelDetails = pipelineSummary?.TechnicalSummary ?? "No runtime, download, cloud, or API configuration is implemented for this module yet.",
                ActionText = FormatModuleActionText(entry, installState),
                ActionEnabled = entry.IsImplementedInThisVersion
            });
        }

        return result;
    }

    public Task<IReadOnlyList<AiModuleScanResult>> ScanAiModulesAsync(CancellationToken cancellationToken = default)
        => _moduleScannerService.ScanAsync(cancellationToken);

    public Task<IReadOnlyList<AiAssetState>> GetAiAssetStatesAsync(CancellationToken cancellationToken = default)
        => _assetStateService.GetAssetStatesAsync(cancellationToken);

    public Task<StandardAssetInstallPlan> BuildStandardAssetInstallPlanAsync(StandardAiAssetId assetId, CancellationToken cancellationToken = default)
        => _standardAssetDownloadService.BuildInstallPlanAsync(assetId, cancellationToken);

    /// <summary>
    /// Installs a standard asset. Only on success does it run the follow-up chain in this order:
    /// apply folder-derived paths, persist preferences with the machine configuration, rescan local
    /// models, refresh cards, write the snapshot. Failure categories are matched as exact strings;
    /// any other category falls through to the service's error message, or to a generic text when
    /// that is blank. The result is returned as received.
    /// </summary>
    public async Task<StandardAssetInstallResult> InstallStandardAssetAsync(
        StandardAiAssetId assetId,
        bool replaceExisting,
        IProgress<StandardAssetInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = await _standardAssetDownloadService.InstallAsync(assetId, replaceExisting, progress, cancellationToken);
        if (result.Success)
        {
            await ApplyStandardFolderInheritedPathsAsync();
            await SavePreferencesWithMachineAiConfigurationAsync();
            await RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromInstallationManager, cancellationToken);
            RefreshAiPipelineCards();
            await TryWriteSupportConfigurationSnapshotAsync();
            StatusText = "Installed. Use setup or Advanced Settings if you want to apply this capability.";
        }
        else if (result.FailureCategory == "ChecksumMismatch")
        {
            StatusText = "Download failed. Incorrect checksum.";
        }
        else if (result.FailureCategory == "Canceled")
        {
            StatusText = "Install canceled.";
        }
        else
        {
            StatusText = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Install failed." : result.ErrorMessage!;
        }

        return result;
    }

    /// <summary>
    /// Blank input is ignored. Otherwise the trimmed folder is stored, then inherited paths are
    /// applied, preferences persisted and the folder rescanned, in that order.
    /// </summary>
    public async Task SetModelLibraryFolderAsync(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        LlamaCppModelFolder = folderPath.Trim();
        await ApplyStandardFolderInheritedPathsAsync();
        await SavePreferencesWithMachineAiConfigurationAsync();
        await RefreshLocalModelScanAsync(LocalModelScanReason.ModelFolderChanged);
        StatusText = "Local model folder updated. Existing model files were not moved.";
    }

    public async Task CreateMissingModelLibraryFoldersAsync()
    {
        // Creates the managed folder layout under the current model folder before rescanning, so
        // the scan runs against folders that exist.
        _modelCatalogService.EnsureManagedModelFolders(LlamaCppModelFolder);
        await RefreshLocalModelScanAsync(LocalModelScanReason.FolderCreationSucceeded);
        StatusText = "Expected local model folders are ready.";
    }

    public LocalHardwareRecommendation? LatestHardwareRecommendation { get; private set; }

    /// <summary>
    /// Set by EnsureInitializedAsync and replaced on each of its calls.
    /// </summary>
    public EldeNorAutoConfigurationResult? EldeNorAutoConfigurationResult { get; private set; }

    /// <summary>
    /// Loads the page state once, then builds a fresh text recommendation for guided setup.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        if (!PreferencesLoaded)
        {
            await LoadAsync();
        }

        EldeNorAutoConfigurationResult = await _eldeNorAutoConfigurator.BuildTextRecommendationAsync(ToPreferences(), cancellationToken);
    }

    /// <summary>
    /// These three builders pass the current preferences and return the recommendation without
    /// storing it, unlike EnsureInitializedAsync.
    /// </summary>
    public Task<EldeNorAutoConfigurationResult> BuildTextAutoConfigurationRecommendationAsync()
        => _eldeNorAutoConfigurator.BuildTextRecommendationAsync(ToPreferences());

    public Task<EldeNorAutoConfigurationResult> BuildVisionAutoConfigurationRecommendationAsync()
        => _eldeNorAutoConfigurator.BuildVisionRecommendationAsync(ToPreferences());

    public Task<EldeNorAutoConfigurationResult> BuildAudioAutoConfigurationRecommendationAsync()
        => _eldeNorAutoConfigurator.BuildAudioRecommendationAsync(ToPreferences());

    /// <summary>
    /// Applies a recommendation through the auto-configurator for its module, then reloads the view
    /// model from the machine configuration so the written settings appear, rescans and writes a
    /// snapshot. An unrecognized module skips the apply step but still reloads and gets the generic
    /// status.
    /// </summary>
    public async Task ApplyEldeNorRecommendationAsync(EldeNorAutoConfigurationResult recommendation)
    {
        switch (recommendation.Module)
        {
            case EldeNorModuleKind.Text:
                await _eldeNorAutoConfigurator.ApplyTextRecommendationAsync(recommendation);
                break;
            case EldeNorModuleKind.Vision:
                await _eldeNorAutoConfigurator.ApplyVisionRecommendationAsync(recommendation);
                break;
            case EldeNorModuleKind.Audio:
                await _eldeNorAutoConfigurator.ApplyAudioRecommendationAsync(recommendation);
                break;
        }

        ApplyPreferences(GetTeachingPreferencesWithMachineAiConfiguration());
        await RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromSetupAssistant);
        await TryWriteSupportConfigurationSnapshotAsync();

        StatusText = recommendation.Module switch
        {
            EldeNorModuleKind.Text => "Text AI recommended setup applied.",
            EldeNorModuleKind.Vision => "Image/Vision recommended setup applied.",
            EldeNorModuleKind.Audio => "Audio/Speech recommended setup applied. Run Test audio runtime before processing teacher audio.",
            _ => "Recommended setup applied."
        };
    }

    public async Task ApplyStandardFolderInheritedPathsAsync()
    {
        await Task.Yield();
    }

    /// <summary>
    /// Records whether a path field now holds a manual value: a blank path becomes Empty and any
    /// other value becomes ManualOverride. Names outside the eight listed cases are ignored.
    /// </summary>
    public void MarkAdvancedPathManual(string propertyName)
    {
        switch (propertyName)
        {
            case nameof(LlamaCppExecutablePath):
                LlamaCppExecutablePathSource = SourceForManualPath(LlamaCppExecutablePath);
                break;
            case nameof(LlamaCppLightModelPath):
                LlamaCppLightModelPathSource = SourceForManualPath(LlamaCppLightModelPath);
                break;
            case nameof(LlamaCppDefaultModelPath):
                LlamaCppDefaultModelPathSource = SourceForManualPath(LlamaCppDefaultModelPath);
                break;
            case nameof(LlamaCppPerformanceModelPath):
                LlamaCppPerformanceModelPathSource = SourceForManualPath(LlamaCppPerformanceModelPath);
                break;
            case nameof(LlamaCppVisionModelPath):
                LlamaCppVisionModelPathSource = SourceForManualPath(LlamaCppVisionModelPath);
                break;
            case nameof(LlamaCppMmprojPath):
                LlamaCppMmprojPathSource = SourceForManualPath(LlamaCppMmprojPath);
                break;
            case nameof(LlamaCppWhisperExecutablePath):
                LlamaCppWhisperExecutablePathSource = SourceForManualPath(LlamaCppWhisperExecutablePath);
                break;
            case nameof(LlamaCppWhisperModelPath):
                LlamaCppWhisperModelPathSource = SourceForManualPath(LlamaCppWhisperModelPath);
                break;
        }
    }

    /// <summary>
    /// Clears the manual marker for the named path by resetting its source to Empty, leaving the
    /// path value itself unchanged; unknown names do nothing.
    /// </summary>
    public void UseStandardPathSource(string propertyName)
    {
        switch (propertyName)
        {
            case nameof(LlamaCppExecutablePath):
                LlamaCppExecutablePathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppLightModelPath):
                LlamaCppLightModelPathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppDefaultModelPath):
                LlamaCppDefaultModelPathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppPerformanceModelPath):
                LlamaCppPerformanceModelPathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppVisionModelPath):
                LlamaCppVisionModelPathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppMmprojPath):
                LlamaCppMmprojPathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppWhisperExecutablePath):
                LlamaCppWhisperExecutablePathSource = LocalPathSource.Empty;
                break;
            case nameof(LlamaCppWhisperModelPath):
                LlamaCppWhisperModelPathSource = LocalPathSource.Empty;
                break;
        }
    }

    private static LocalPathSource SourceForManualPath(string path)
        => string.IsNullOrWhiteSpace(path) ? LocalPathSource.Empty : LocalPathSource.ManualOverride;

    /// <summary>
    /// Unlike the private Try variant, exceptions from the snapshot service reach the caller. On
    /// success the written path is shown in status and returned.
    /// </summary>
    public async Task<string> WriteSupportConfigurationSnapshotAsync()
    {
        var path = await _supportConfigurationSnapshotService.WriteSnapshotAsync();
        StatusText = $"Support configuration written: {path}";
        return path;
    }

    public Task<string> GetSupportConfigurationClipboardTextAsync()
        => _supportConfigurationSnapshotService.CopySnapshotToClipboardAsync();

    public Task<string> GetSupportFolderPathAsync()
        => _supportConfigurationSnapshotService.GetSupportFolderPathAsync();

    /// <summary>
    /// Swallowing every exception lets the synchronous setters above discard this task and keeps a
    /// failed snapshot from ending any setup flow.
    /// </summary>
    private async Task TryWriteSupportConfigurationSnapshotAsync()
    {
        try
        {
            await _supportConfigurationSnapshotService.WriteSnapshotAsync();
        }
        catch
        {
            // Snapshot is a support convenience; never block the teacher workflow.
        }
    }

    public Task<LocalHardwareSummary> GetLocalHardwareSummaryAsync(CancellationToken ct = default)
        => _localHardwareSummaryService.GetSummaryAsync(ct);

    /// <summary>
    /// Stores the recommended device only when a recommendation exists, can be applied, and names a
    /// non-blank device id; otherwise nothing changes.
    /// </summary>
    public async Task ApplyHardwareRecommendationAsync(LocalHardwareRecommendation? recommendation)
    {
        if (recommendation == null || !recommendation.CanApplyToLlamaCppSettings || string.IsNullOrWhiteSpace(recommendation.RecommendedDeviceId))
        {
            return;
        }

        var current = _machineAiConfiguration.Current;
        var settings = current.LlamaCppSettings.Normalize();
        // Captured before the overwrite so the status message can show both the old and the new
        // device id.
        var previous = settings.SelectedDeviceId;
        settings.SelectedDeviceId = recommendation.RecommendedDeviceId.Trim();
        current.LlamaCppSettings = settings;
        await _machineAiConfiguration.UpdateAsync(current);

        // The view-model property and the device picker are set from the same trimmed id that was
        // stored, and the device list is re-read after that.
        LlamaCppSelectedDeviceId = settings.SelectedDeviceId;
        SelectDeviceOptionById(settings.SelectedDeviceId);
        RefreshAiPipelineCards();
        await RefreshLlamaCppDevicesAsync();
        await TryWriteSupportConfigurationSnapshotAsync();
        StatusText = $"Hardware recommendation applied. llama.cpp device changed from {previous} to {settings.SelectedDeviceId}.";
    }

    /// <summary>
    /// Writes one runtime log line as "event; metadata" with both parts trimmed, or just the event
    /// when metadata is blank. Blank events are dropped and the logging task is not awaited. The
    /// audio and vision variants below format lines the same way.
    /// </summary>
    public void LogLlmSetupAssistantEvent(string eventName, string metadata = "")
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        var suffix = string.IsNullOrWhiteSpace(metadata) ? string.Empty : $"; {metadata.Trim()}";
        _ = _runtimeLoggingService.LogRuntimeEventAsync($"{eventName.Trim()}{suffix}");
    }

    public void LogAudioSetupAssistantEvent(string eventName, string metadata = "")
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        var suffix = string.IsNullOrWhiteSpace(metadata) ? string.Empty : $"; {metadata.Trim()}";
        _ = _runtimeLoggingService.LogRuntimeEventAsync($"{eventName.Trim()}{suffix}");
    }

    public void LogVisionSetupAssistantEvent(string eventName, string metadata = "")
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        var suffix = string.IsNullOrWhiteSpace(metadata) ? string.Empty : $"; {metadata.Trim()}";
        _ = _runtimeLoggingService.LogRuntimeEventAsync($"{eventName.Trim()}{suffix}");
    }

    /// <summary>
    /// Maps catalog module kinds onto pipeline kinds one to one. An unlisted value falls back to
    /// LargeLanguageModel, so it would be joined to the text pipeline's summary.
    /// </summary>
    private static AiPipelineKind ToPipelineKind(AiModuleKind kind) => kind switch
    {
        AiModuleKind.LargeLanguageModel => AiPipelineKind.LargeLanguageModel,
        AiModuleKind.ImageVision => AiPipelineKind.ImageVision,
        AiModuleKind.AudioSpeech => AiPipelineKind.AudioSpeech,
        AiModuleKind.ImageGeneration => AiPipelineKind.ImageGeneration,
        AiModuleKind.VideoGeneration => AiPipelineKind.VideoGeneration,
        AiModuleKind.TextToSpeech => AiPipelineKind.TextToSpeech,
        AiModuleKind.Songwriting => AiPipelineKind.Songwriting,
        _ => AiPipelineKind.LargeLanguageModel
    };

    /// <summary>
    /// Pipeline states without a direct counterpart, for example any not listed here, become
    /// NotInstalled.
    /// </summary>
    private static AiModuleInstallState ToModuleInstallState(AiPipelineInstallState state) => state switch
    {
        AiPipelineInstallState.Installed => AiModuleInstallState.Installed,
        AiPipelineInstallState.ConfiguredExternal => AiModuleInstallState.ConfiguredExternal,
        AiPipelineInstallState.PlannedUnavailable => AiModuleInstallState.PlannedUnavailable,
        _ => AiModuleInstallState.NotInstalled
    };

    /// <summary>
    /// For example, an implemented entry in state ConfiguredExternal yields the manual endpoint
    /// text, while the same entry in PlannedUnavailable, or any unimplemented entry, yields the
    /// planned text.
    /// </summary>
    private static string FormatModuleStatus(AiModuleCatalogEntry entry, AiModuleInstallState state)
    {
        if (!entry.IsImplementedInThisVersion || state == AiModuleInstallState.PlannedUnavailable)
        {
            return "Planned for a later version. No runtime, download, cloud, or API path is enabled yet.";
        }

        return state switch
        {
            AiModuleInstallState.Installed => "Installed locally. Verification may still be required from the pipeline card.",
            AiModuleInstallState.ConfiguredExternal => "Configured through a manual local endpoint.",
            _ => "Not installed. Automatic downloads are not available in this version."
        };
    }

    /// <summary>
    /// Gives three outcomes: planned entries get "Coming later", installed or externally configured
    /// entries get "Open settings", and all others get "Configure manually".
    /// </summary>
    private static string FormatModuleActionText(AiModuleCatalogEntry entry, AiModuleInstallState state)
    {
        if (!entry.IsImplementedInThisVersion || state == AiModuleInstallState.PlannedUnavailable)
        {
            return "Coming later";
        }

        return state is AiModuleInstallState.Installed or AiModuleInstallState.ConfiguredExternal
            ? "Open settings"
            : "Configure manually";
    }

    /// <summary>
    /// The connection test and the model refresh run the same core refresh with the same success
    /// message.
    /// </summary>
    public async Task TestEldeNorConnectionAsync()
    {
        await RefreshEldeNorModelsCoreAsync("LM Studio is reachable.");
    }

    public async Task RefreshEldeNorModelsAsync()

    {
        await RefreshEldeNorModelsCoreAsync("LM Studio is reachable.");
    }

    /// <summary>
    /// Replaces the installed whisper model list with a fresh scan of the model folder, keeps a
    /// custom selected model in the list, and resyncs the selection from the configured path.
    /// </summary>
    public async Task RefreshInstalledWhisperModelsAsync()
    {
        // Held true for the whole scan and cleared in finally, even when the scan throws.
        _isRefreshingWhisperModels = true;
        try
        {
            var models = await _modelCatalogService.ScanInstalledModelsAsync(LlamaCppModelFolder);

            // Cleared only after the scan has returned, so a scan that throws leaves the previous
            // list in place.
            InstalledWhisperModels.Clear();

            foreach (var model in models)
            {
                InstalledWhisperModels.Add(model);
            }

            AddCustomSelectedWhisperModelIfNeeded();
            RefreshSelectedWhisperModelFromPath();

            // Counts only Installed and LegacyInstalled entries, so the number can be lower than
            // the list size when it holds a custom selection or entries in other states.
            StatusText =
                $"Whisper model scan complete. Installed local models: {InstalledWhisperModels.Count(model => model.InstallState is ModelInstallState.Installed or ModelInstallState.LegacyInstalled)}.";
        }
        catch (Exception)
        {
            WhisperModelInstallStateText = "Whisper model scan failed.";
            StatusText = "Whisper model scan failed. Check the configured model folder.";
        }
        finally
        {
            _isRefreshingWhisperModels = false;
        }
    }

    /// <summary>
    /// Creates the managed folders under the model folder before returning the speech whisper
    /// folder path.
    /// </summary>
    public string GetWhisperModelFolderPath()
    {
        _modelCatalogService.EnsureManagedModelFolders(LlamaCppModelFolder);
        return _modelCatalogService.GetManagedSpeechWhisperFolder(LlamaCppModelFolder);
    }
}
