/*
 * Builds the text and card state of the settings screen from the hardware summary, the machine AI
 * configuration and the local model folder. It also handles manual runtime and text-model
 * verification, LLM provider switching, saving, and restoring defaults. The pipeline cards are
 * rebuilt from service summaries by a rebuild that is started but not awaited. The local model
 * cards built in that pass read the count properties set by the folder scan, so the scan sets its
 * counts before it starts the rebuild. The busy flags IsTestingAiConnection, IsBusy and
 * IsLocalModelScanRunning wrap the longer operations, and StatusText carries the last user-facing
 * result.
 */
using System.Globalization;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Reads the hardware summary first, so the system text is filled even when the machine
    /// configuration is unavailable. Only IO, invalid-operation and access errors are caught, and
    /// they replace just the integrity text; other texts keep their previous values. Cancellation
    /// and any other exceptions propagate to the caller.
    /// </summary>
    public async Task RefreshAutomaticManagerAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            LocalHardwareSummary hardware = await _localHardwareSummaryService.GetSummaryAsync(cancellationToken);
            // An empty GPU list shows a fixed message; otherwise each entry renders as "name
            // (backend)" joined by commas, so two GPUs give "X (K1), Y (K2)".
            string gpus = hardware.Gpus.Count == 0
                ? "No accelerator GPU detected"
                : string.Join(", ", hardware.Gpus.Select(gpu => gpu.DisplayName + " (" + gpu.BackendKind + ")"));

            // N0 formats RAM with the current culture's group separators and no decimals, for
            // example 16384 becomes "16,384" under en-US.
            AutoManagerSystemText =
                $"{hardware.OperatingSystem} / {hardware.Architecture} / {hardware.TotalRamMiB:N0} MiB RAM\n" +
                $"{gpus}\n" +
                $"CUDA: {(hardware.CudaAvailable ? "available" : "not confirmed")}; Vulkan: {(hardware.VulkanAvailable ? "available" : "not confirmed")}\n" +
                $"Profile: {hardware.CapabilityProfile.DisplayName} ({hardware.CapabilityProfile.ClassId})\n" +
                $"Recommended compute: {hardware.Recommendation.RecommendedBackendKind}";

            // This guard has to come before Current is read. Placeholders replace all four manager
            // texts so stale values from an earlier configuration are not left on screen.
            if (!_machineAiConfiguration.IsInitialized)
            {
                AutoManagerRuntimeText = "Machine configuration is unavailable.";
                AutoManagerModelsText = "No managed models are active.";
                AutoManagerCatalogText = "Official catalog has not been checked.";
                AutoManagerIntegrityText = "Setup or repair is required.";
                return;
            }

            MachineAiConfiguration configuration = _machineAiConfiguration.Current;
            MachineAiRuntimeConfiguration runtime = configuration.Runtime;
            string product = runtime.Product;
            string backend = runtime.Backend.ToString();
            string mode = runtime.Mode.ToString();
            // ValueOr treats blank or whitespace-only values as missing and trims the rest, so "
            // b1234 " shows as "b1234".
            string version = ValueOr(runtime.Version, "unknown");
            string path = ValueOr(runtime.EffectiveRuntimePath, "not configured");
            string state = runtime.State.ToString();
            // A null timestamp renders as "never"; otherwise it is converted to local time and
            // shown in the current culture's short date and time pattern.
            string validated = FormatTimestamp(runtime.LastValidatedAtUtc);
            AutoManagerRuntimeText =
                $"{product} / {backend} / {mode}\n" +
                $"Version: {version}\n" +
                $"Path: {path}\n" +
                $"Status: {state}; last validation: {validated}";
            // Each installed model shows only the file name of its local path, one model per line.
            AutoManagerModelsText = configuration.ModelInstallations.Count == 0
                ? "No catalog-managed models are installed."
                : string.Join("\n", configuration.ModelInstallations.Select(model =>
                    $"{model.Capability}: {model.Version} / {model.State} / {Path.GetFileName(model.LocalPath)}"));
            AutoManagerCatalogText =
                $"Catalog: {configuration.CatalogSource}; manifest: {ValueOr(configuration.CatalogManifestId, "unknown")}\n" +
                $"Last check: {FormatTimestamp(configuration.LastCatalogCheckAtUtc)}";
            // LastError is appended on its own line only when it is non-blank, so a clean runtime
            // shows a single line.
            AutoManagerIntegrityText = "Runtime integrity: " + runtime.IntegrityStatus +
                "; setup complete: " + (configuration.HasCompletedSetup() ? "yes" : "no") +
                (string.IsNullOrWhiteSpace(runtime.LastError) ? string.Empty : "\nWarning: " + runtime.LastError);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            AutoManagerIntegrityText = "Automatic manager status could not be refreshed.";
        }
    }

    /// <summary>
    /// Selects the manual runtime with a fixed ten-second limit, then re-reads the machine
    /// configuration's llama.cpp settings into this view model when the configuration is
    /// initialized. It then refreshes the manager texts and device list. The service's message is
    /// written to StatusText after both refreshes, so the status line ends on the selection result.
    /// </summary>
    public async Task<RuntimeResolution> ValidateAndPersistManualRuntimeAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        RuntimeResolution result = await _runtimeSelectionService.SelectManualRuntimeAsync(
            path,
            TimeSpan.FromSeconds(10),
            cancellationToken);
        if (_machineAiConfiguration.IsInitialized)
        {
            ApplyLlamaCppSettings(_machineAiConfiguration.Current.LlamaCppSettings);
        }
        await RefreshAutomaticManagerAsync(cancellationToken);
        await RefreshLlamaCppDevicesAsync();
        StatusText = result.Message;
        return result;
    }

    /// <summary>
    /// Returns false at once if a connection test is already running. The flag is cleared in
    /// finally even when the service throws, but exceptions are not caught here. The Standard
    /// assignment is always sent, even with a blank path; Light and Performance are sent only when
    /// their paths are non-blank, so with only a Light path set the array is Standard then Light.
    /// </summary>
    public async Task<bool> VerifyAndUseManualTextAiAsync(CancellationToken cancellationToken = default)
    {
        if (IsTestingAiConnection) { return false; }
        IsTestingAiConnection = true;
        ManualTextVerificationState = "Verifying runtime and files…";
        try
        {
            // The setup service is resolved from the application container on every call rather
            // than held in a field.
            TextAiSetupService setup = App.Services.GetRequiredService<TextAiSetupService>();
            TextAiSetupResult result = await setup.VerifyAndUseLocalAsync(
                ManualTextRuntimePath,
                new[]
                {
                    new TextAiModelAssignment("Standard", ManualTextModelPath),
                    new TextAiModelAssignment("Light", LlamaCppLightModelPath),
                    new TextAiModelAssignment("Performance", LlamaCppPerformanceModelPath)
                }.Where(x => x.Role == "Standard" || !string.IsNullOrWhiteSpace(x.Path)).ToArray(),
                MachineAiRuntimeMode.Manual,
                cancellationToken: cancellationToken,
                llamaCppSettings: CreateCurrentLlamaCppSettings());
            // On failure the service message reaches three status properties through one helper,
            // and no configuration reload happens.
            if (!result.Success)
            {
                return FailManualTextVerification(result.Message);
            }
            // The text AI configuration is reloaded before the verification state is marked as
            // passed, so the success text appears only after the reload finishes.
            await ReloadTextAiConfigurationAsync(result.Message);
            ManualTextVerificationState = "Quick verified — model loads on first use";
            return true;
        }
        finally { IsTestingAiConnection = false; }
    }

    /// <summary>
    /// Writes one message to the verification state, with a prefix, and to the general and
    /// connection status texts. It returns false so callers can return its result directly.
    /// </summary>
    private bool FailManualTextVerification(string message)
    {
        ManualTextVerificationState = "Verification failed: " + message;
        StatusText = message;
        AiConnectionStatusText = message;
        return false;
    }

    /// <summary>
    /// Reads the backing fields and checks only that both paths are non-blank; whether the files
    /// exist is not checked. A blank runtime or model path gives "Not configured".
    /// </summary>
    private void SetManualTextCandidateState()
    {
        ManualTextVerificationState = string.IsNullOrWhiteSpace(_manualTextRuntimePath) || string.IsNullOrWhiteSpace(_manualTextModelPath)
            ? "Not configured"
            : "Candidate selected / not verified";
    }

    /// <summary>
    /// Produces "normalizedPath|length|lastWriteTicks", which changes whenever the file's size or
    /// last write time changes. A missing file gives an empty string, and so does a path that
    /// FileInfo rejects. A null path throws ArgumentNullException, which is an ArgumentException
    /// and is caught.
    /// </summary>
    private static string BuildFileIdentity(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists
                ? $"{NormalizeSelectedPath(path)}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"
                : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return string.Empty;
        }
    }

    private static string FormatTimestamp(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "never";

    private static string ValueOr(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Forwards unchanged, so both names share one behaviour.
    /// </summary>
    public void SetLlmConcreteProvider(AiPipelineCardViewModel card, string providerDisplayName)
        => SetPipelineConcreteProvider(card, providerDisplayName);

    /// <summary>
    /// For a non-LLM card, only AudioSpeech does anything, through SetAudioSpeechBackend; any other
    /// kind returns with nothing changed. A null card is treated as an LLM selection, so the mode
    /// still changes and only the card updates are skipped. When the mode is unchanged, the card's
    /// display name is resynced and nothing is saved, refreshed or logged.
    /// </summary>
    public void SetPipelineConcreteProvider(AiPipelineCardViewModel card, string providerDisplayName)
    {
        if (card is not null && card.Kind != AiPipelineKind.LargeLanguageModel)
        {
            if (card?.Kind == AiPipelineKind.AudioSpeech)
            {
                SetAudioSpeechBackend(card!, providerDisplayName);
            }

            return;
        }

        // Captured before AiProcessingMode is overwritten so the log can record both the old and
        // the new provider.
        var previousProviderDisplayName = ToLlmConcreteProviderDisplayName(AiProcessingMode);
        var mode = ToAiProcessingModeFromLlmProvider(providerDisplayName);
        // The comparison ignores case, so "local" and "Local" count as the same mode and nothing
        // is saved.
        if (string.Equals(AiProcessingMode, mode, StringComparison.OrdinalIgnoreCase))
        {
            if (card is not null)
            {
                // Resets the card to the canonical display name for the mode, which matters when
                // several display names map to one mode.
                card.SelectedProviderDisplayName = ToLlmConcreteProviderDisplayName(mode);
            }

            return;
        }

        AiProcessingMode = mode;
        // The mode is already changed in memory. A false save result only changes the status
        // wording to ask the user to click Save.
        bool saved = SaveAiProcessingModeSelection(mode);

        if (card is not null)
        {
            card.SelectedProviderDisplayName = ToLlmConcreteProviderDisplayName(mode);
            // Choosing a concrete provider always leaves the LLM card in "Manual local endpoint"
            // mode.
            if (card.SelectedMode != "Manual local endpoint")
            {
                card.SelectedMode = "Manual local endpoint";
            }
        }

        RefreshAiPipelineCards();
        var selectedProviderDisplayName = ToLlmConcreteProviderDisplayName(mode);
        StatusText = saved
            ? "LLM provider changed to " + selectedProviderDisplayName + "."
            : "LLM provider changed to " + selectedProviderDisplayName + ". Click Save to apply.";
        TryWriteSupportConfigurationSnapshotAsync();
        // The log call is discarded rather than awaited, so logging does not delay or affect the
        // selection.
        _ = _runtimeLoggingService.LogRuntimeEventAsync(
            "Settings provider selection changed: " +
            $"ProviderSelectionChangedFrom={previousProviderDisplayName}; " +
            $"ProviderSelectionChangedTo={selectedProviderDisplayName}; " +
            $"SettingsProviderSelectorValue={selectedProviderDisplayName}; " +
            $"ProviderSelectionSaved={saved}");
    }

    /// <summary>
    /// Any failure while saving shows an error message and is not rethrown. The AI settings go to
    /// the machine AI configuration, which LoadAsync lays over the stored preferences.
    /// </summary>
    public async Task SaveAsync()
    {
        // A validation failure returns before IsBusy is set, and this method shows no message for
        // it.
        if (!ValidateGeneralSettings()) return;
        IsBusy = true;
        try
        {
            // Preferences are saved before the backup settings, so if the first step throws, the
            // backups are not saved. In that case the catch below replaces the success path, and
            // no snapshot or log is written.
            await SavePreferencesWithMachineAiConfigurationAsync();
            // A null cloud folder is passed whenever cloud backup is off, whatever folder text is
            // held.
            SaveBackupSettings(BackupRepositoryPath, CloudBackupEnabled ? CloudBackupFolder : null);
            RefreshAiPipelineCards();
            TryWriteSupportConfigurationSnapshotAsync();
            StatusText = "Settings saved.";
            _appStatusMessageService.ShowSuccess("Settings saved.", "settings-save", sourceArea: "Settings");
            _ = _runtimeLoggingService.LogRuntimeEventAsync(
                "Settings provider selection saved: " +
                $"ProviderSelectionSaved=True; " +
                $"SettingsLoadedAiProcessingMode={NormalizeAiProcessingMode(AiProcessingMode)}; " +
                $"SettingsProviderSelectorValue={LlmConcreteProviderDisplayName}");
        }
        catch (Exception)
        {
            StatusText = "Settings could not be saved.";
            _appStatusMessageService.ShowError("Settings could not be saved.", "settings-save", sourceArea: "Settings");
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Blocks on the save and returns an already completed task, so the caller's await never
    /// yields. GetResult rethrows the original exception rather than an AggregateException. Unlike
    /// SaveAsync, it skips ValidateGeneralSettings and logs the failure's type name.
    /// </summary>
    public Task SaveAiSettingsAsync()
    {
        IsBusy = true;
        try
        {
            SavePreferencesWithMachineAiConfigurationAsync().GetAwaiter().GetResult();
            RefreshAiPipelineCards();
            TryWriteSupportConfigurationSnapshotAsync();
            StatusText = "AI settings saved. Unconfigured optional features remain unavailable until their runtime and model are verified.";
            _appStatusMessageService.ShowSuccess("Settings saved.", "ai-settings-save", sourceArea: "AI Settings");
        }
        catch (Exception ex)
        {
            StatusText = "AI settings could not be saved.";
            _appStatusMessageService.ShowError("Settings could not be saved.", "ai-settings-save", sourceArea: "AI Settings");
            // Only the exception type name is logged, not its message.
            _ = _runtimeLoggingService.LogRuntimeEventAsync("AI settings save failed: " + ex.GetType().Name);
        }
        finally { IsBusy = false; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Exceptions from the save are not caught here. The three path properties are raised only
    /// after a successful save so bindings re-read them.
    /// </summary>
    public async Task PersistMachineAiDraftAsync()
    {
        await SavePreferencesWithMachineAiConfigurationAsync();
        RaisePropertyChanged(nameof(ConfiguredRuntimePath));
        RaisePropertyChanged(nameof(EffectiveRuntimePath));
        RaisePropertyChanged(nameof(RunningRuntimePath));
    }
    /// <summary>
    /// Applies fresh preferences where only the school year, taken from today's date, and the
    /// default term are set; every other setting takes the AppPreferences defaults. Nothing is
    /// saved until the user clicks Save.
    /// </summary>
    public void RestoreDefaults()
    {
        LoadDynamicOptions();
        ApplyPreferences(new AppPreferences
        {
            PreferredSchoolYear = _schoolYearService.GetCurrentSchoolYear(DateTime.Today),
            PreferredTerm = _termSuggestionService.GetDefaultTerm()
        });
        RefreshAiPipelineCards();
        StatusText = "Defaults restored. Click Save to apply.";
    }

    /// <summary>
    /// Starts the rebuild and returns at once, so callers continue before the cards change and do
    /// not observe any exception from it.
    /// </summary>
    public void RefreshAiPipelineCards()
    {
        _ = RefreshAiPipelineCardsAsync();
    }

    /// <summary>
    /// Summaries come from the preferences that ToPreferences builds at call time. The pipeline
    /// cards, the local model cards and the diagnostics are all derived from that same list, so
    /// they agree with each other.
    /// </summary>
    private async Task RefreshAiPipelineCardsAsync()
    {
        var preferences = ToPreferences();
        var summaries = await _pipelineSummaryService.GetSummariesAsync(preferences);

        // Clearing after the await keeps the old cards visible while the summaries load.
        AiPipelineCards.Clear();
        foreach (var summary in summaries)
        {
            AiPipelineCards.Add(AiPipelineCardViewModel.FromSummary(summary));
        }

        UpdateSettingsSummaryProjectionDiagnostics(preferences, summaries);
        RefreshLocalModelCards(summaries);

    }

    /// <summary>
    /// Counts model files under the llama.cpp model folder, updates the folder-state and hardware
    /// recommendation texts, then starts a card rebuild. Missing llama.cpp settings fall back to a
    /// new default instance, and a null folder becomes an empty root. Any exception outside the
    /// hardware step ends the scan with an error message, and preferences are left untouched.
    /// </summary>
    public async Task RefreshLocalModelScanAsync(
        LocalModelScanReason reason,
        CancellationToken cancellationToken = default)
    {
        IsLocalModelScanRunning = true;
        LocalModelScanStatusText = "Scanning local model folder...";
        try
        {
            string root = (GetTeachingPreferencesWithMachineAiConfiguration().LlamaCppSettings
                ?? new LlamaCppSettings()).Normalize().ModelFolder ?? string.Empty;
            // Counts only top-level .gguf files in "llm"; files in subfolders are ignored.
            LocalTextModelCount = CountTopLevelFiles(Path.Combine(root, "llm"), path => HasExtension(path, ".gguf"));
            // Vision models are .gguf files whose names do not look like projectors. A file such
            // as "x-mmproj.gguf" is counted only as a projector.
            LocalVisionModelCount = CountTopLevelFiles(
                Path.Combine(root, "vision"),
                path => HasExtension(path, ".gguf") && !LooksLikeProjectorFile(path));
            // Projectors are matched by name alone, so a projector-named file of any extension
            // counts here.
            LocalVisionProjectorCount = CountTopLevelFiles(Path.Combine(root, "vision"), LooksLikeProjectorFile);
            // Whisper models may be .bin or .gguf, checked case-insensitively.
            LocalWhisperModelCount = CountTopLevelFiles(
                Path.Combine(root, "speech", "whisper"),
                path => HasExtension(path, ".bin") || HasExtension(path, ".gguf"));
            // Counts every file of any type in all creative subfolders together; the
            // per-capability counts are computed separately when the cards are built.
            LocalCreativeModelCount = CountFilesRecursively(Path.Combine(root, "creative"));
            StandardModelFolderStateText = BuildStandardModelFolderStateText(root);

            // Any hardware failure, cancellation included, only resets the recommendation text and
            // lets the scan finish. LatestHardwareRecommendation keeps its earlier value in that
            // case.
            try
            {
                LocalHardwareSummary hardware = await _localHardwareSummaryService.GetSummaryAsync(cancellationToken);
                LatestHardwareRecommendation = hardware.Recommendation;
                HardwareRecommendationText = hardware.Recommendation.HasRecommendation
                    ? $"Recommendation: use {hardware.Recommendation.RecommendedDeviceId} {hardware.Recommendation.RecommendedDeviceName} for llama.cpp."
                    : "No hardware recommendation available yet.";
            }
            catch
            {
                HardwareRecommendationText = "No hardware recommendation available yet.";
            }

            // Runs after the counts are set so the found texts use them. The rebuild is not
            // awaited, so "Scan complete" can be shown before the cards update.
            RefreshAiPipelineCards();
            LocalModelScanStatusText = "Scan complete";
            _appStatusMessageService.ShowSuccess("Model scan complete.", "settings-model-scan", sourceArea: "Settings");
            TryWriteSupportConfigurationSnapshotAsync();
            _ = _runtimeLoggingService.LogRuntimeEventAsync(
                $"Settings local model scan: Reason={reason}; TextModels={LocalTextModelCount}; VisionModels={LocalVisionModelCount}; VisionProjectors={LocalVisionProjectorCount}; WhisperModels={LocalWhisperModelCount}; CreativeModels={LocalCreativeModelCount}; SettingsRefreshDidNotResetPreferences=True");
        }
        catch (Exception ex)
        {
            LocalModelScanStatusText = "Could not scan the model folder. Your selected provider and model settings were not changed.";
            _appStatusMessageService.ShowError("Model scan could not be completed.", "settings-model-scan", sourceArea: "Settings");
            _ = _runtimeLoggingService.LogRuntimeEventAsync($"Settings local model scan failed: Reason={reason}; Error={ex.Message}");
        }
        finally
        {
            // Cleared on every path so the scan indicator cannot stay on after an error.
            IsLocalModelScanRunning = false;
        }
    }

    /// <summary>
    /// Rebuilds six cards in fixed order, each matched to its pipeline summary by kind.
    /// </summary>
    private void RefreshLocalModelCards(IReadOnlyList<AiPipelineStatusSummary> summaries)
    {
        LocalModelCards.Clear();
        // Exactly one gives the singular wording; zero and larger counts use the plural, for
        // example "Found: 0 local text models".
        AddLocalModelCard(summaries, AiPipelineKind.LargeLanguageModel, "Text generation",
            LocalTextModelCount == 1 ? "Found: 1 local text model" : $"Found: {LocalTextModelCount} local text models");
        // Plural handles each noun separately, giving for example "1 vision model, 2 projectors".
        AddLocalModelCard(summaries, AiPipelineKind.ImageVision, "Images and scanned PDFs",
            $"Found: {LocalVisionModelCount} vision model{Plural(LocalVisionModelCount)}, {LocalVisionProjectorCount} projector{Plural(LocalVisionProjectorCount)}");
        AddLocalModelCard(summaries, AiPipelineKind.AudioSpeech, "Audio transcription",
            LocalWhisperModelCount == 1 ? "Found: 1 speech model" : $"Found: {LocalWhisperModelCount} speech models");
        AddLocalModelCard(summaries, AiPipelineKind.ImageGeneration, "Image generation",
            BuildCreativeFoundText(AiPipelineKind.ImageGeneration, "image generation"));
        AddLocalModelCard(summaries, AiPipelineKind.Songwriting, "Music generation",
            BuildCreativeFoundText(AiPipelineKind.Songwriting, "music generation"));
        AddLocalModelCard(summaries, AiPipelineKind.TextToSpeech, "Text to speech",
            BuildCreativeFoundText(AiPipelineKind.TextToSpeech, "text-to-speech"));
    }

    /// <summary>
    /// Counts files recursively in one capability's folder at the time it is called. The folder
    /// comes from LlamaCppModelFolder, not from the scan's root.
    /// </summary>
    private string BuildCreativeFoundText(AiPipelineKind kind, string capability)
    {
        int count = CountFilesRecursively(GetCreativeModelFolder(kind));
        return count == 1 ? "Found: 1 local " + capability + " model" : $"Found: {count} local {capability} models";
    }

    /// <summary>
    /// Only the three creative kinds are mapped; any other kind throws ArgumentOutOfRangeException.
    /// For example, ImageGeneration gives the model folder joined with "creative" and
    /// "image-generation".
    /// </summary>
    public string GetCreativeModelFolder(AiPipelineKind kind)
    {
        string folder = kind switch
        {
            AiPipelineKind.ImageGeneration => "image-generation",
            AiPipelineKind.Songwriting => "music-generation",
            AiPipelineKind.TextToSpeech => "text-to-speech",
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        return Path.Combine(LlamaCppModelFolder, "creative", folder);
    }

    private void AddLocalModelCard(
        IReadOnlyList<AiPipelineStatusSummary> summaries,
        AiPipelineKind kind,
        string title,
        string foundText)
    {
        // A missing summary leaves this null, and each card field below falls back to its setup or
        // default text.
        AiPipelineStatusSummary? summary = summaries.FirstOrDefault(item => item.Kind == kind);
        LocalModelCards.Add(new LocalModelSettingsCardViewModel
        {
            Kind = kind,
            Title = title,
            StatusText = BuildCompactModelStatus(summary),
            StatusChip = BuildCompactStatusChip(summary),
            FoundText = foundText,
            ModelText = string.IsNullOrWhiteSpace(summary?.ModelDisplayName) ? "No active model" : summary.ModelDisplayName,
            OwnershipText = summary?.Mode == AiPipelineMode.ManualLocalEndpoint
                ? "Manual configuration"
                : "Managed or automatic configuration",
            ActionText = ResolveCapabilityActionText(summary),
            ExplanationText = summary?.StatusText ?? "Set up this capability before using it."
        });
    }

    /// <summary>
    /// Checks run in order: a missing or not-installed summary needs setup, then NotVerified, Stale
    /// or Failed need verification. Everything else, including Verified, VerifiedLocally and any
    /// other state, gets "Manage".
    /// </summary>
    private static string ResolveCapabilityActionText(AiPipelineStatusSummary? summary)
    {
        if (summary is null || summary.InstallState == AiPipelineInstallState.NotInstalled)
        {
            return "Set up";
        }

        if (summary.VerificationState is AiPipelineVerificationState.NotVerified
            or AiPipelineVerificationState.Stale
            or AiPipelineVerificationState.Failed)
        {
            return "Verify";
        }

        return "Manage";
    }

    /// <summary>
    /// Gives "provider - verification" without looking at install state. For example, a blank
    /// provider with Stale gives "Not configured - Stale", and unlisted states show "Not verified".
    /// </summary>
    private static string BuildCompactModelStatus(AiPipelineStatusSummary? summary)
    {
        if (summary is null)
        {
            return "Needs setup";
        }

        string provider = string.IsNullOrWhiteSpace(summary.ConcreteProviderDisplayName)
            ? "Not configured"
            : summary.ConcreteProviderDisplayName;
        string verification = summary.VerificationState switch
        {
            AiPipelineVerificationState.Verified => "Verified",
            AiPipelineVerificationState.VerifiedLocally => "Verified locally",
            AiPipelineVerificationState.NotVerified => "Not verified",
            AiPipelineVerificationState.Stale => "Stale",
            AiPipelineVerificationState.Failed => "Failed",
            _ => "Not verified"
        };
        return provider + " - " + verification;
    }

    /// <summary>
    /// Unlike the status text, install state is checked first. Here NotVerified falls to
    /// "Configured" instead of its own label.
    /// </summary>
    private static string BuildCompactStatusChip(AiPipelineStatusSummary? summary)
    {
        if (summary is null || summary.InstallState == AiPipelineInstallState.NotInstalled)
        {
            return "Needs setup";
        }

        return summary.VerificationState switch
        {
            AiPipelineVerificationState.Verified => "Ready",
            AiPipelineVerificationState.VerifiedLocally => "Verified locally",
            AiPipelineVerificationState.Stale => "Stale",
            AiPipelineVerificationState.Failed => "Failed",
            _ => "Configured"
        };
    }

    /// <summary>
    /// Checks the root, in order, for blank, missing, all six standard subfolders present, and
    /// otherwise some subfolders missing.
    /// </summary>
    private static string BuildStandardModelFolderStateText(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return "No Standard model folder selected. Choose a folder before setting up eldeNor models.";
        }

        if (!Directory.Exists(root))
        {
            return "The selected folder does not exist. Creating folders does not download models.";
        }

        string[] expected = { Path.Combine(root, "llm"), Path.Combine(root, "vision"), Path.Combine(root, "speech", "whisper"), Path.Combine(root, "creative", "image-generation"), Path.Combine(root, "creative", "music-generation"), Path.Combine(root, "creative", "text-to-speech") };
        // The double negation is true only when every expected subfolder exists.
        if (!expected.Any(path => !Directory.Exists(path)))
        {
            return "NorraVio looks for eldeNor model files here.";
        }

        return "NorraVio can create the standard folder structure. Creating folders does not download models.";
    }

    /// <summary>
    /// Only a count of exactly one drops the suffix; zero gives "s".
    /// </summary>
    private static string Plural(int count) => count == 1 ? string.Empty : "s";

    /// <summary>
    /// The suffix match ignores case, so ".GGUF" also matches.
    /// </summary>
    private static bool HasExtension(string path, string extension)
        => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns zero for a missing folder or any enumeration error. The predicate receives full file
    /// paths, not bare names.
    /// </summary>
    private static int CountTopLevelFiles(string folder, Func<string, bool> predicate)
    {
        try
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Count(predicate)
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Counts files of every type in the folder and all its subfolders, and returns zero on a
    /// missing folder or any error.
    /// </summary>
    private static int CountFilesRecursively(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories).Count()
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Only the file name is tested, so a folder named "projector" does not make its files count. A
    /// name such as "model-mmproj-f16.gguf" matches.
    /// </summary>
    private static bool LooksLikeProjectorFile(string path)
    {
        string name = Path.GetFileName(path);
        return name.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            || name.Contains("projector", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a "key=value" list joined by "; ", stores it, and logs it. Some values appear under
    /// several keys; for example, the LLM provider is written three times. A missing LLM summary
    /// yields empty strings and False.
    /// </summary>
    private void UpdateSettingsSummaryProjectionDiagnostics(
        AppPreferences preferences,
        IReadOnlyList<AiPipelineStatusSummary> summaries)
    {
        AiPipelineStatusSummary? llmSummary = summaries.FirstOrDefault(
            summary => summary.Kind == AiPipelineKind.LargeLanguageModel);
        LastSettingsSummaryProjectionDiagnostics = string.Join(
            "; ",
            "SettingsPreferencesLoadedAiProcessingMode=" + NormalizeAiProcessingMode(preferences.AiProcessingMode),
            "SettingsPreferencesLoadedPipelineModeLargeLanguageModel=" + (preferences.AiPipelinePreferences?.LargeLanguageModelMode ?? string.Empty),
            "SettingsLoadedAiProcessingMode=" + NormalizeAiProcessingMode(preferences.AiProcessingMode),
            "SettingsLoadedLlmPipelineMode=" + (preferences.AiPipelinePreferences?.LargeLanguageModelMode ?? string.Empty),
            "SettingsDisplayedLlmProvider=" + (llmSummary?.ConcreteProviderDisplayName ?? string.Empty),
            "SettingsProviderSelectorValue=" + ToLlmConcreteProviderDisplayName(preferences.AiProcessingMode),
            "SettingsCardLlmConcreteProvider=" + (llmSummary?.ConcreteProviderDisplayName ?? string.Empty),
            "SettingsCardLlmProviderSource=" + (llmSummary?.ProviderSource ?? string.Empty),
            "SettingsLlmCardProviderSource=" + (llmSummary?.ProviderSource ?? string.Empty),
            "SettingsLlmCardSummaryProvider=" + (llmSummary?.ConcreteProviderDisplayName ?? string.Empty),
            "SettingsCardLlmSummaryBuiltFromPreferences=" + (llmSummary?.SummaryBuiltFromPreferences ?? false),
            "SettingsCardLlmFallbackReason=" + (llmSummary?.FallbackReason ?? string.Empty),
            "SettingsRefreshDidNotResetPreferences=True");
        _ = _runtimeLoggingService.LogRuntimeEventAsync(
            "Settings summary projection: " + LastSettingsSummaryProjectionDiagnostics);
    }
}
