/*
 * Turns the settings page's edited values into stored preferences and a machine-wide AI
 * configuration, and checks each group of settings before it is used. The save path builds a
 * machine configuration from the edited preferences and carries over the stored catalog,
 * installation and binding data. It resets runtime health fields only when the runtime path or
 * mode changes, and saves preferences only after the machine update succeeds. The model refresh
 * validates the local endpoint settings, asks the provider for its models within a timeout taken
 * from the same settings, fills AvailableAiModels and stores a one-word connection status. Each
 * Validate method stops at the first broken rule and leaves the reason in StatusText, while small
 * helpers map between legacy processing modes, pipeline modes and provider display names.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The machine configuration is written first and the preferences last, so a failed update
    /// throws before anything is saved to the preferences repository.
    /// </summary>
    private async Task SavePreferencesWithMachineAiConfigurationAsync()
    {
        var edited = ToPreferences();
        var desired = MachineAiConfiguration.FromRuntimeProjection(edited, "MachineStore");

        // On a first save there is nothing to carry over, so desired keeps the setup, catalog and
        // binding values that FromRuntimeProjection produced.
        if (_machineAiConfiguration.IsInitialized)
        {
            var current = _machineAiConfiguration.Current;
            desired.CreatedAtUtc = current.CreatedAtUtc;
            desired.SetupCompletedAtUtc = current.SetupCompletedAtUtc;
            desired.LastCatalogCheckAtUtc = current.LastCatalogCheckAtUtc;
            desired.CatalogSource = current.CatalogSource;
            desired.CatalogManifestId = current.CatalogManifestId;
            desired.ModelInstallations = current.ModelInstallations;
            desired.CapabilityBindings = current.CapabilityBindings;
            desired.ExecutionProfileBindings = current.ExecutionProfileBindings;
            desired.TextEndpointVerificationIdentity = current.TextEndpointVerificationIdentity;
        }

        // The path is normalized before the comparison below, so a relative entry that resolves to
        // the stored absolute path is not treated as a new runtime. The effective path simply
        // mirrors the configured one.
        desired.Runtime.ConfiguredRuntimePath = NormalizeSelectedPath(edited.LlamaCppSettings.ExecutablePath);
        desired.Runtime.EffectiveRuntimePath = desired.Runtime.ConfiguredRuntimePath;
        // Any source other than ManualOverride counts as Bundled.
        desired.Runtime.Mode = edited.LlamaCppSettings.ExecutablePathSource == LocalPathSource.ManualOverride
            ? MachineAiRuntimeMode.Manual
            : MachineAiRuntimeMode.Bundled;
        // The runtime is reset on a first save, when the path differs ignoring case, or when the
        // mode changed. Example: stored "C:\Rt\server.exe" and edited "c:\rt\SERVER.EXE" in the
        // same mode take the else branch.
        if (!_machineAiConfiguration.IsInitialized ||
            !string.Equals(_machineAiConfiguration.Current.Runtime.ConfiguredRuntimePath, desired.Runtime.ConfiguredRuntimePath, StringComparison.OrdinalIgnoreCase) ||
            _machineAiConfiguration.Current.Runtime.Mode != desired.Runtime.Mode)
        {
            // Clearing this undoes the value copied from current above, so a newly configured
            // runtime is not reported as having finished setup.
            desired.SetupCompletedAtUtc = null;
            // A blank path gives NotInstalled and any other path gives Configured. The validation,
            // health and error fields are emptied so results from the old runtime are not shown
            // for the new one.
            desired.Runtime.State = string.IsNullOrWhiteSpace(desired.Runtime.ConfiguredRuntimePath)
                ? MachineAiComponentState.NotInstalled
                : MachineAiComponentState.Configured;
            desired.Runtime.LastValidatedAtUtc = null;
            desired.Runtime.LastSuccessfulHealthCheckUtc = null;
            desired.Runtime.RunningRuntimePath = "";
            desired.Runtime.LastErrorCategory = "";
            desired.Runtime.LastError = "";
        }
        else
        {
            // Replaces the whole Runtime, including the path and mode set above. They matched
            // apart from letter case, so the stored casing and health history are kept.
            desired.Runtime = _machineAiConfiguration.Current.Runtime;
        }
        // Computed before UpdateAsync is awaited. On a first save it is false, so no host is
        // stopped then.
        var deviceChanged = _machineAiConfiguration.IsInitialized &&
            !string.Equals(_machineAiConfiguration.Current.LlamaCppSettings.SelectedDeviceId,
                desired.LlamaCppSettings.SelectedDeviceId,
                StringComparison.OrdinalIgnoreCase);
        var result = await _machineAiConfiguration.UpdateAsync(desired);
        if (!result.Success)
        {
            // The update's message becomes the exception text. Preferences stay unsaved and the
            // running host is left alone.
            throw new InvalidOperationException(result.Message);
        }

        if (deviceChanged)
        {
            // CancellationToken.None keeps the stop from being cut short once the new device
            // setting has been stored.
            await _modelRuntimeService.StopAsync(CancellationToken.None);
            await _runtimeLoggingService.LogRuntimeEventAsync("Device setting saved; incompatible inference host stopped; next request resolves the physical device.");
        }

        // Reached only after a successful machine update, so the edited preferences and the
        // machine configuration are saved together.
        _preferencesRepository.Save(edited);
    }

    /// <summary>
    /// A blank path gives "". Any other path is trimmed and made absolute against the current
    /// directory. If GetFullPath rejects it (bad characters, an unsupported format or too long),
    /// the trimmed text is returned unchanged instead of failing the save.
    /// </summary>
    private static string NormalizeSelectedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// With cards present, each card sets the field for its kind, and a later card of the same kind
    /// overwrites an earlier one. Kinds without a card keep whatever a new AiPipelinePreferences
    /// holds before Normalize. With no cards, loaded preferences are used if any field is set;
    /// otherwise the legacy processing mode picks the language-model mode.
    /// </summary>
    private AiPipelinePreferences CreateCurrentAiPipelinePreferences()
    {
        var preferences = new AiPipelinePreferences();

        if (AiPipelineCards.Count == 0)
        {
            if (HasExplicitAiPipelinePreferences(_loadedAiPipelinePreferences))
            {
                // Normalize runs on a clone, so whatever it does never touches
                // _loadedAiPipelinePreferences.
                return CloneAiPipelinePreferences(_loadedAiPipelinePreferences).Normalize();
            }

            // Example: an AiProcessingMode of "PrivateApi" becomes "ExternalApi", and every other
            // pipeline is set to "Automatic".
            preferences.LargeLanguageModelMode = MapLegacyProcessingModeToPipelineMode(AiProcessingMode);
            preferences.ImageVisionMode = "Automatic";
            preferences.AudioSpeechMode = "Automatic";
            preferences.ImageGenerationMode = "Automatic";
            preferences.VideoGenerationMode = "Automatic";
            preferences.TextToSpeechMode = "Automatic";
            preferences.SongwritingMode = "Automatic";
            return preferences.Normalize();
        }

        foreach (var card in AiPipelineCards)
        {
            var mode = AiPipelineCardViewModel.ToPreferenceMode(card.SelectedMode);
            // There is no default case, so a card of any other kind leaves the preferences
            // untouched.
            switch (card.Kind)
            {
                case AiPipelineKind.LargeLanguageModel:
                    preferences.LargeLanguageModelMode = mode;
                    break;
                case AiPipelineKind.ImageVision:
                    preferences.ImageVisionMode = mode;
                    break;
                case AiPipelineKind.AudioSpeech:
                    preferences.AudioSpeechMode = mode;
                    break;
                case AiPipelineKind.ImageGeneration:
                    preferences.ImageGenerationMode = mode;
                    break;
                case AiPipelineKind.VideoGeneration:
                    preferences.VideoGenerationMode = mode;
                    break;
                case AiPipelineKind.TextToSpeech:
                    preferences.TextToSpeechMode = mode;
                    break;
                case AiPipelineKind.Songwriting:
                    preferences.SongwritingMode = mode;
                    break;
            }
        }

        return preferences.Normalize();
    }

    /// <summary>
    /// A null object, or one whose seven modes are all blank or whitespace, counts as not explicit,
    /// which sends the caller to the legacy mapping.
    /// </summary>
    private static bool HasExplicitAiPipelinePreferences(AiPipelinePreferences preferences)
    {
        return preferences is not null &&
               (!string.IsNullOrWhiteSpace(preferences.LargeLanguageModelMode) ||
                !string.IsNullOrWhiteSpace(preferences.ImageVisionMode) ||
                !string.IsNullOrWhiteSpace(preferences.AudioSpeechMode) ||
                !string.IsNullOrWhiteSpace(preferences.ImageGenerationMode) ||
                !string.IsNullOrWhiteSpace(preferences.VideoGenerationMode) ||
                !string.IsNullOrWhiteSpace(preferences.TextToSpeechMode) ||
                !string.IsNullOrWhiteSpace(preferences.SongwritingMode));
    }

    /// <summary>
    /// Copies all seven mode strings into a new object.
    /// </summary>
    private static AiPipelinePreferences CloneAiPipelinePreferences(AiPipelinePreferences preferences)
    {
        return new AiPipelinePreferences
        {
            LargeLanguageModelMode = preferences.LargeLanguageModelMode,
            ImageVisionMode = preferences.ImageVisionMode,
            AudioSpeechMode = preferences.AudioSpeechMode,
            ImageGenerationMode = preferences.ImageGenerationMode,
            VideoGenerationMode = preferences.VideoGenerationMode,
            TextToSpeechMode = preferences.TextToSpeechMode,
            SongwritingMode = preferences.SongwritingMode
        };
    }

    /// <summary>
    /// Matching ignores case. Null or any unmatched value gives "Automatic"; for example
    /// "localhttpapi" becomes "ManualLocalEndpoint".
    /// </summary>
    private static string MapLegacyProcessingModeToPipelineMode(string? mode)
    {
        if (string.Equals(mode, "SoldeRenCloudService", StringComparison.OrdinalIgnoreCase))
        {
            return "NorraVioCloud";
        }

        if (string.Equals(mode, "PrivateApi", StringComparison.OrdinalIgnoreCase))
        {
            return "ExternalApi";
        }

        return string.Equals(mode, "LocalHttpApi", StringComparison.OrdinalIgnoreCase)
            ? "ManualLocalEndpoint"
            : "Automatic";
    }

    /// <summary>
    /// Only a normalized value of "ControlledLlamaCppServer" gives the controlled display name.
    /// Every other value, null included, gets the local HTTP display name.
    /// </summary>
    private static string ToLlmConcreteProviderDisplayName(string? aiProcessingMode)
    {
        return NormalizeAiProcessingMode(aiProcessingMode) == "ControlledLlamaCppServer" ? "Controlled llama.cpp" : "LM Studio / Local HTTP API";
    }

    /// <summary>
    /// Reverses the display-name mapping ignoring case. Any name other than the controlled one
    /// becomes "LocalHttpApi", so the two display names round-trip.
    /// </summary>
    private static string ToAiProcessingModeFromLlmProvider(string providerDisplayName)
    {
        return string.Equals(providerDisplayName, "Controlled llama.cpp", StringComparison.OrdinalIgnoreCase)
            ? "ControlledLlamaCppServer"
            : "LocalHttpApi";
    }

    /// <summary>
    /// Returns at once while a test is already running, so overlapping refreshes cannot fill the
    /// model list twice.
    /// </summary>
    private async Task RefreshEldeNorModelsCoreAsync(string successStatus)
    {
        if (IsTestingAiConnection)
        {
            return;
        }

        // The validation message is copied to the connection text so the connection area shows why
        // nothing was tested.
        if (!ValidateEldeNorSettings())
        {
            AiConnectionStatusText = StatusText;
            return;
        }

        // The flag is set before the try, so the finally block clears it on every path out,
        // exceptions included.
        IsTestingAiConnection = true;
        AiConnectionStatusText = "Testing LM Studio connection...";

        try
        {
            var options = CreateCurrentAiProviderOptions();
            // The token source is disposed when the method leaves. Validation has already rejected
            // timeouts of zero or less, so the configured value is used as entered.
            using var timeoutCts = new CancellationTokenSource(options.Timeout);
            var (connected, models) = await _lmStudioProvider.GetAvailableModelsStatusAsync(options, timeoutCts.Token);

            // The list is cleared before the connected check, so an unreachable server leaves it
            // empty rather than showing models from an earlier refresh.
            AvailableAiModels.Clear();

            if (!connected)
            {
                AiConnectionStatusText = "LM Studio is not reachable. Start the local server and try again.";
                StatusText = AiConnectionStatusText;
                PersistAiConnectionStatus("Offline");
                return;
            }

            foreach (var model in models)
            {
                AvailableAiModels.Add(model);
            }

            // The server answered but listed nothing, so the status is "Local-only" rather than
            // "Offline".
            if (AvailableAiModels.Count == 0)
            {
                SelectedAvailableAiModel = null;
                AiConnectionStatusText = "LM Studio is reachable, but no model is available. Load a model in LM Studio.";
                StatusText = AiConnectionStatusText;
                PersistAiConnectionStatus("Local-only");
                return;
            }

            // The typed model is kept if the list has it, ignoring case; otherwise the first model
            // is chosen. Example: AiModelName "QWEN" with ["a", "qwen"] selects "qwen" in the
            // list's own casing.
            SelectedAvailableAiModel = !string.IsNullOrWhiteSpace(AiModelName)
                ? FindAvailableModel(AiModelName) ?? AvailableAiModels[0]
                : AvailableAiModels[0];
            AiConnectionStatusText = successStatus;
            StatusText = successStatus;
            PersistAiConnectionStatus("Connected");
        }
        catch (Exception)
        {
            // Any exception, including a cancellation caused by the timeout, is reported the same
            // way as an unreachable server.
            AiConnectionStatusText = "LM Studio is not reachable. Start the local server and try again.";
            StatusText = AiConnectionStatusText;
            PersistAiConnectionStatus("Offline");
        }
        finally
        {
            IsTestingAiConnection = false;
        }
    }

    /// <summary>
    /// A linear, case-insensitive search that returns the list's own string, or null when nothing
    /// matches.
    /// </summary>
    private string? FindAvailableModel(string modelName)
    {
        foreach (var availableModel in AvailableAiModels)
        {
            if (string.Equals(availableModel, modelName, StringComparison.OrdinalIgnoreCase))
            {
                return availableModel;
            }
        }

        return null;
    }

    /// <summary>
    /// Counts and timeouts of zero or less fall back to 4096 tokens, 120 seconds and an 8192-token
    /// context window. GPU offload layers and the seed are raised to at least -1. Only the material
    /// token limit is sent, and the processing mode is always "LocalHttpApi" whatever
    /// AiProcessingMode holds.
    /// </summary>
    private AiProviderOptions CreateCurrentAiProviderOptions()
    {
        return new AiProviderOptions
        {
            BaseUrl = EmptyToDefault(AiBaseUrl, "http://127.0.0.1:1234/v1"),
            ModelName = AiModelName.Trim(),
            Temperature = Clamp(AiTemperature, 0.0, 2.0),
            MaxTokens = AiMaxTokensMaterial <= 0 ? 4096 : AiMaxTokensMaterial,
            Timeout = TimeSpan.FromSeconds(AiRequestTimeoutSeconds <= 0 ? 120 : AiRequestTimeoutSeconds),
            AllowOnlyLocalEndpoints = AllowOnlyEldeNorEndpoints,
            AiProcessingMode = "LocalHttpApi",
            LocalHttpContextWindow = LocalHttpContextWindow <= 0 ? 8192 : LocalHttpContextWindow,
            LocalHttpGpuOffloadLayers = Math.Max(-1, LocalHttpGpuOffloadLayers),
            LocalHttpTopP = Clamp(LocalHttpTopP, 0.0, 1.0),
            LocalHttpRepeatPenalty = Clamp(LocalHttpRepeatPenalty, 0.0, 2.0),
            LocalHttpSeed = Math.Max(-1, LocalHttpSeed),
            SupportsImageUnderstanding = LocalHttpApiSupportsImageUnderstanding,
            ImageUnderstandingCapabilitySource = LocalHttpApiSupportsImageUnderstanding
                ? "Settings: Local HTTP provider/model supports image understanding"
                : "Settings: Local HTTP image understanding disabled",
            RequirePrivacyPassForApiStudentAi = true,
            RequirePrivacyPassForControlledLocalRunnerStudentAi = true
        };
    }

    /// <summary>
    /// Saves the stored preferences with only the status changed, so unsaved edits stay unsaved
    /// until the teacher saves them together with the machine configuration.
    /// </summary>
    private void PersistAiConnectionStatus(string status)
    {
        var preferences = _preferencesRepository.Get();
        preferences.AiConnectionStatus = status;
        _preferencesRepository.Save(preferences);
    }

    /// <summary>
    /// "not reachable" is tested first because it also contains "reachable". The unreachable
    /// message gives "Offline", the reachable message with "no model" gives "Local-only", any other
    /// reachable text gives "Connected", and text without "reachable" gives "Unknown".
    /// </summary>
    private static string ResolveConnectionStatusForPersistence(string statusText)
    {
        if (statusText.Contains("not reachable", StringComparison.OrdinalIgnoreCase))
        {
            return "Offline";
        }

        if (statusText.Contains("reachable", StringComparison.OrdinalIgnoreCase))
        {
            return statusText.Contains("no model", StringComparison.OrdinalIgnoreCase)
                ? "Local-only"
                : "Connected";
        }

        return "Unknown";
    }

    /// <summary>
    /// Turns a stored status word back into a message that ResolveConnectionStatusForPersistence
    /// maps to the same word. "Unknown" and any other value give an empty string.
    /// </summary>
    private static string FormatConnectionStatus(string status)
    {
        return status switch
        {
            "Connected" => "LM Studio is reachable.",
            "Offline" => "LM Studio is not reachable. Start the local server and try again.",
            "Local-only" => "LM Studio is reachable, but no model is available. Load a model in LM Studio.",
            _ => ""
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so only one message is shown at a
    /// time.
    /// </summary>
    private bool ValidateEldeNorSettings()
    {
        if (string.IsNullOrWhiteSpace(AiBaseUrl))
        {
            StatusText = "Please enter a valid local HTTP API endpoint.";
            return false;
        }

        // Only an absolute URI with the plain http scheme passes; an https endpoint is rejected
        // here.
        if (!Uri.TryCreate(AiBaseUrl.Trim(), UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttp)
        {
            StatusText = "Please enter a valid local HTTP API endpoint.";
            return false;
        }

        // While this flag is off, validation always fails at this point, so the loopback check
        // below only ever runs with the flag on.
        if (!AllowOnlyEldeNorEndpoints)
        {
            StatusText = "Only eldeNor endpoints are allowed in this version.";
            return false;
        }

        if (AllowOnlyEldeNorEndpoints && !IsLocalEndpoint(endpoint))
        {
            StatusText = "Only eldeNor endpoints are allowed in this version.";
            return false;
        }

        // NaN fails every comparison, so it needs its own test to be rejected.
        if (AiTemperature < 0.0 || AiTemperature > 2.0 || double.IsNaN(AiTemperature))
        {
            StatusText = "Temperature must be between 0.0 and 2.0.";
            return false;
        }

        // All three token limits must be positive, even though the provider options use only the
        // material limit.
        if (AiMaxTokensMaterial <= 0 || AiMaxTokensWorksheet <= 0 || AiMaxTokensLesson <= 0)
        {
            StatusText = "Token limits must be positive.";
            return false;
        }

        if (AiRequestTimeoutSeconds <= 0)
        {
            StatusText = "Timeout must be positive.";
            return false;
        }

        if (LocalHttpContextWindow <= 0)
        {
            StatusText = "Context window must be positive.";
            return false;
        }

        // -1 is the lowest allowed value and stands for automatic, as the message says.
        if (LocalHttpGpuOffloadLayers < -1)
        {
            StatusText = "GPU offload layers must be -1 for automatic or greater.";
            return false;
        }

        if (LocalHttpTopP < 0.0 || LocalHttpTopP > 1.0 || double.IsNaN(LocalHttpTopP))
        {
            StatusText = "Top P must be between 0.0 and 1.0.";
            return false;
        }

        if (LocalHttpRepeatPenalty < 0.0 || LocalHttpRepeatPenalty > 2.0 || double.IsNaN(LocalHttpRepeatPenalty))
        {
            StatusText = "Repeat penalty must be between 0.0 and 2.0.";
            return false;
        }

        // -1 is the lowest allowed value and stands for a random seed, as the message says.
        if (LocalHttpSeed < -1)
        {
            StatusText = "Seed must be -1 for random or greater.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Language and theme must be among the offered options. A school year or term is required only
    /// when its auto-select is off.
    /// </summary>
    private bool ValidateGeneralSettings()
    {
        if (!ContainsOption(LanguageOptions, PreferredLanguage))
        {
            StatusText = "Please choose a valid display language.";
            return false;
        }

        if (!ContainsOption(ThemeOptions, PreferredTheme))
        {
            StatusText = "Please choose a valid theme.";
            return false;
        }

        if (DefaultLessonLengthMinutes <= 0)
        {
            StatusText = "Default lesson length must be greater than 0.";
            return false;
        }

        if (!AutoSelectCurrentSchoolYear && string.IsNullOrWhiteSpace(PreferredSchoolYear))
        {
            StatusText = "Please choose a preferred school year or enable auto-select.";
            return false;
        }

        if (!AutoSelectCurrentTerm && string.IsNullOrWhiteSpace(PreferredTerm))
        {
            StatusText = "Please choose a preferred term or enable auto-select.";
            return false;
        }

        return true;
    }

    private bool ValidateAudioSettings()
    {
        // With transcription turned off, none of the audio fields are checked.
        if (!LlamaCppSupportsAudioTranscription)
        {
            return true;
        }

        // The recommended backend needs both an existing executable and an existing model file,
        // and skips every check further down.
        if (string.Equals(LlamaCppAudioBackend, "whisper.cpp CLI (recommended)", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(LlamaCppWhisperExecutablePath) || !File.Exists(LlamaCppWhisperExecutablePath))
            {
                StatusText = "Audio / Speech Models requires an existing whisper.cpp executable for the selected backend.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath) || !File.Exists(LlamaCppWhisperModelPath))
            {
                StatusText = "Audio / Speech Models requires an existing whisper.cpp model file for the selected backend.";
                return false;
            }

            return true;
        }

        // Auto passes early only when both whisper files exist. Otherwise it falls through to the
        // checks below and then needs an audio GGUF model file instead.
        if (string.Equals(LlamaCppAudioBackend, "Auto", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(LlamaCppWhisperExecutablePath) &&
            File.Exists(LlamaCppWhisperExecutablePath) &&
            !string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath) &&
            File.Exists(LlamaCppWhisperModelPath))
        {
            return true;
        }

        // Both blocked backends are rejected here before any of their files are checked.
        if (string.Equals(LlamaCppAudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            || string.Equals(LlamaCppAudioBackend, "llama.cpp server audio API (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "Gemma 4 audio backends are experimental and currently blocked. Use whisper.cpp for local transcription.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(LlamaCppAudioModelPath) || !File.Exists(LlamaCppAudioModelPath))
        {
            StatusText = "Audio / Speech Models requires an existing audio-capable GGUF file for the selected experimental backend.";
            return false;
        }

        // The adapter is optional, but a path that is filled in must point to an existing file.
        if (!string.IsNullOrWhiteSpace(LlamaCppAudioAdapterPath) && !File.Exists(LlamaCppAudioAdapterPath))
        {
            StatusText = "Audio / Speech Models adapter/projector path was not found.";
            return false;
        }

        if (string.Equals(LlamaCppAudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(LlamaCppAudioMtmdCliExecutablePath) || !File.Exists(LlamaCppAudioMtmdCliExecutablePath)))
        {
            StatusText = "Audio / Speech Models requires an existing llama-mtmd-cli executable for the selected CLI backend.";
            return false;
        }

        if (string.Equals(LlamaCppAudioBackend, "Faster Whisper (future, disabled)", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "Faster Whisper audio backend is not implemented yet.";
            return false;
        }

        // These size checks are reached only by backends that got past the rules above, such as
        // Auto without whisper files.
        if (LlamaCppAudioContextSize <= 0)
        {
            StatusText = "Audio context size must be greater than 0.";
            return false;
        }

        if (LlamaCppAudioMaxOutputTokens <= 0)
        {
            StatusText = "Audio max output tokens must be greater than 0.";
            return false;
        }

        return true;
    }

    private bool ValidateVisionSettings()
    {
        // With image understanding turned off, none of the vision fields are checked.
        if (!LlamaCppSupportsImageUnderstanding)
        {
            return true;
        }

        // Both the model and the projector file must exist on disk when the check runs.
        if (string.IsNullOrWhiteSpace(LlamaCppVisionModelPath) || !File.Exists(LlamaCppVisionModelPath))
        {
            StatusText = "Image / Vision Models requires an existing vision-capable GGUF file.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(LlamaCppMmprojPath) || !File.Exists(LlamaCppMmprojPath))
        {
            StatusText = "Image / Vision Models requires a matching mmproj file.";
            return false;
        }

        // Token limits must satisfy 0 < min <= max <= both batch sizes. The defaults of 560/560
        // with batches of 1024 pass; a max of 2048 with a batch of 1024 fails.
        if (LlamaCppVisionImageMinTokens <= 0)
        {
            StatusText = "Vision image-min-tokens must be greater than 0.";
            return false;
        }

        if (LlamaCppVisionImageMaxTokens < LlamaCppVisionImageMinTokens)
        {
            StatusText = "Vision image-max-tokens must be at least image-min-tokens.";
            return false;
        }

        if (LlamaCppVisionBatchSize < LlamaCppVisionImageMaxTokens || LlamaCppVisionUBatchSize < LlamaCppVisionImageMaxTokens)
        {
            StatusText = "Vision batch-size and ubatch-size must be at least image-max-tokens.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Restores the local defaults, which pass ValidateEldeNorSettings. The model list and
    /// selection are cleared, so a refresh is needed before a model can be picked.
    /// </summary>
    private void ApplyEldeNorDefaults()
    {
        // The endpoint matches the fallback used in CreateCurrentAiProviderOptions, and the
        // restored values keep the endpoint local, as ValidateEldeNorSettings requires.
        AiProvider = "LM Studio";
        AiBaseUrl = "http://127.0.0.1:1234/v1";
        AiModelName = "";
        AiTemperature = 0.7;
        AiMaxTokensMaterial = 4096;
        AiMaxTokensWorksheet = 4096;
        AiMaxTokensLesson = 4096;
        AiRequestTimeoutSeconds = 120;
        AllowOnlyEldeNorEndpoints = true;
        LocalHttpApiSupportsImageUnderstanding = false;
        LocalHttpContextWindow = 8192;
        // -1 is the lowest value accepted by validation, and the message there calls it automatic.
        LocalHttpGpuOffloadLayers = -1;
        LocalHttpTopP = 0.95;
        LocalHttpRepeatPenalty = 0.0;
        // -1 is the lowest value accepted by validation, and the message there calls it random.
        LocalHttpSeed = -1;
        LlamaCppSupportsImageUnderstanding = false;
        LlamaCppVisionModelPath = string.Empty;
        LlamaCppMmprojPath = string.Empty;
        LlamaCppDefaultImageDescriptionVisionProfileId = "default-vision";
        LlamaCppDefaultOcrVisionProfileId = "default-vision";
        LlamaCppVisionDetailLevel = "Standard";
        LlamaCppVisionDetailOverrideEnabled = false;
        // Min and max both equal 560 and the batches are 1024, so the vision token ordering rule
        // holds if vision is turned on.
        LlamaCppVisionImageMinTokens = 560;
        LlamaCppVisionImageMaxTokens = 560;
        LlamaCppVisionBatchSize = 1024;
        LlamaCppVisionUBatchSize = 1024;
        LlamaCppNoMmprojOffloadForVision = false;
        LlamaCppRetryVisionWithoutMmprojOffload = true;
        LlamaCppAllowUnverifiedVisionProjectorPairing = false;
        LlamaCppUseReducedContextForVision = true;
        LlamaCppVisionContextSize = 4096;
        // 10 * 1024 * 1024 is 10,485,760 bytes.
        LlamaCppVisionMaxImageBytes = 10 * 1024 * 1024;
        LlamaCppSupportsAudioTranscription = false;
        // The recommended backend skips the experimental-backend checks, and with transcription
        // off no audio field is validated anyway.
        LlamaCppAudioBackend = "whisper.cpp CLI (recommended)";
        LlamaCppAudioMtmdCliExecutablePath = string.Empty;
        LlamaCppAudioModelPath = string.Empty;
        LlamaCppAudioAdapterPath = string.Empty;
        LlamaCppWhisperExecutablePath = string.Empty;
        LlamaCppWhisperModelPath = string.Empty;
        LlamaCppWhisperModelPreset = "Balanced";
        LlamaCppWhisperTranslateToEnglish = false;
        LlamaCppWhisperThreads = 0;
        LlamaCppWhisperGpuMode = "Auto";
        LlamaCppAudioContextSize = 4096;
        LlamaCppAudioMaxOutputTokens = 1024;
        LlamaCppAudioTemperature = 0.1;
        LlamaCppAudioDefaultLanguage = "Auto";
        LlamaCppEnableAudioDiagnosticsLogging = false;
        LlamaCppUseStrongerAudioSyntheticProbe = false;
        LlamaCppUnloadOtherRuntimesForAudio = true;
        AiProcessingMode = "LocalHttpApi";
        // The list is cleared and the selection set to null so no model from an earlier endpoint
        // stays selectable.
        AvailableAiModels.Clear();
        SelectedAvailableAiModel = null;
    }

    /// <summary>
    /// Relies only on Uri.IsLoopback, so any host that is not a loopback address counts as
    /// non-local.
    /// </summary>
    private static bool IsLocalEndpoint(Uri endpoint)
        => endpoint.IsLoopback;
}
