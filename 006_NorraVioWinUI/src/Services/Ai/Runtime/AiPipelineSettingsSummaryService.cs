/*
 * Builds the list of AI pipeline status cards by reading app preferences, checking which
 * configured files exist on disk, and asking the injected runtime, audio-probe,
 * machine-configuration and creative-capability services for their state. GetSummariesAsync
 * resolves the pipeline modes and normalized llama.cpp settings, awaits the three creative
 * capability checks together, then calls one builder per pipeline and returns seven summaries in a
 * fixed order. The language-model, vision and audio builders choose the install and verification
 * states and then pass the summary to ApplyStatusAndAction, which derives the status text and
 * primary button from those states. Creative and planned summaries set their own text. The service
 * keeps no mutable state, so each call recomputes everything from its inputs.
 */
using System.IO;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Creative;
using NorraVio.WinUI.Services.Creative;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Read-only summary builder: the only fields are injected dependencies, so concurrent calls share
/// nothing that changes.
/// </summary>
public sealed class AiPipelineSettingsSummaryService : IAiPipelineSettingsSummaryService
{
    /// <summary>
    /// Supplies the device name shown for the controlled llama.cpp runtime; it is read once per
    /// language-model summary.
    /// </summary>
    private readonly IAiRuntimeStatusService _runtimeStatusService;
    /// <summary>
    /// Reports the speech verification state that BuildAudioSummary maps onto the summary's
    /// verification state.
    /// </summary>
    private readonly ILocalAudioRuntimeProbeService _audioRuntimeProbeService;
    /// <summary>
    /// Optional; when it is null or not yet initialized, neither the local HTTP endpoint nor the
    /// controlled llama.cpp runtime can be reported as Verified.
    /// </summary>
    private readonly IMachineAiConfigurationService? _machineConfiguration;
    /// <summary>
    /// Optional; when it is null, AssessCreativeCapabilityAsync reports each creative capability as
    /// needing installation instead of calling a resolver.
    /// </summary>
    private readonly ICreativeCapabilityResolver? _creativeCapabilities;

    /// <summary>
    /// The two trailing dependencies default to null, and every use of them below first checks for
    /// null.
    /// </summary>
    public AiPipelineSettingsSummaryService(
        IAiRuntimeStatusService runtimeStatusService,
        ILocalAudioRuntimeProbeService audioRuntimeProbeService,
        IMachineAiConfigurationService? machineConfiguration = null,
        ICreativeCapabilityResolver? creativeCapabilities = null)
    {
        _runtimeStatusService = runtimeStatusService;
        _audioRuntimeProbeService = audioRuntimeProbeService;
        _machineConfiguration = machineConfiguration;
        _creativeCapabilities = creativeCapabilities;
    }

    public async Task<IReadOnlyList<AiPipelineStatusSummary>> GetSummariesAsync(AppPreferences preferences)
    {
        // A null argument is replaced by default preferences, so none of the builders below has to
        // null-check preferences.
        preferences ??= new AppPreferences();
        var pipelinePreferences = ResolvePipelinePreferences(preferences);
        // Missing llama.cpp settings fall back to defaults and are normalized before any path or
        // option is read from them.
        var llama = (preferences.LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        // The three checks run concurrently, and Task.WhenAll returns their results in argument
        // order: index 0 is image generation, 1 is text to speech and 2 is music generation,
        // matching the indices used below.
        var creativeGeneration = await Task.WhenAll(
            AssessCreativeCapabilityAsync(CreativeCapability.ImageGeneration),
            AssessCreativeCapabilityAsync(CreativeCapability.TextToSpeech),
            AssessCreativeCapabilityAsync(CreativeCapability.MusicGeneration));
        // The array order sets the card order: language model, vision, audio, image generation,
        // video (always a planned placeholder), text to speech, music.
        return new[]
        {
            BuildLargeLanguageModelSummary(preferences, llama, ToMode(pipelinePreferences.LargeLanguageModelMode)),
            BuildVisionSummary(preferences, llama, ToMode(pipelinePreferences.ImageVisionMode)),
            BuildAudioSummary(llama, ToMode(pipelinePreferences.AudioSpeechMode)),
            BuildCreativeSummary(AiPipelineKind.ImageGeneration, "Image Generation", creativeGeneration[0]),
            BuildPlannedSummary(AiPipelineKind.VideoGeneration, "Video Generation Model", ToMode(pipelinePreferences.VideoGenerationMode)),
            BuildCreativeSummary(AiPipelineKind.TextToSpeech, "Text to Speech", creativeGeneration[1]),
            BuildCreativeSummary(AiPipelineKind.Songwriting, "Music Generation", creativeGeneration[2])
        };
    }

    /// <summary>
    /// Chooses one of four shapes from the resolved provider: local HTTP endpoint, planned cloud or
    /// external API, not configured, or, for every other kind, the controlled llama.cpp runtime.
    /// </summary>
    private AiPipelineStatusSummary BuildLargeLanguageModelSummary(
        AppPreferences preferences,
        LlamaCppSettings llama,
        AiPipelineMode mode)
    {
        var provider = ResolveLargeLanguageModelProvider(preferences);
        // An external endpoint is reported as ConfiguredExternal because the app neither installs
        // nor loads its model.
        if (provider.Kind == LlmConcreteProviderKind.LocalHttpApi)
        {
            var localHttpSummary = new AiPipelineStatusSummary
            {
                Kind = AiPipelineKind.LargeLanguageModel,
                Mode = mode,
                DisplayName = "Large Language Model",
                InstallState = AiPipelineInstallState.ConfiguredExternal,
                VerificationState = _machineConfiguration?.IsInitialized == true
                    && _machineConfiguration.Current.TextEndpointVerificationIdentity == preferences.AiBaseUrl.TrimEnd('/') + "\n" + preferences.AiModelName
                        ? AiPipelineVerificationState.Verified
                        : AiPipelineVerificationState.NotVerified,
                RuntimeKind = "LM Studio / Local HTTP API",
                ConcreteProviderDisplayName = provider.DisplayName,
                ProviderSource = provider.Source,
                SummaryBuiltFromPreferences = true,
                FallbackReason = provider.FallbackReason,
                ModelDisplayName = BlankToDefault(preferences.AiModelName, "first loaded LM Studio model"),
                TechnicalSummary = $"Provider: {provider.DisplayName} | Endpoint: {BlankToDefault(preferences.AiBaseUrl, "http://127.0.0.1:1234/v1")} | Model: {BlankToDefault(preferences.AiModelName, "first loaded LM Studio model")} | Context: {ResolvePositive(preferences.LocalHttpContextWindow, 8192)} | GPU offload: {FormatGpuOffload(preferences.LocalHttpGpuOffloadLayers)}"
            };
            // Computes the status text and button from the install and verification states set
            // above.
            ApplyStatusAndAction(localHttpSummary);
            return localHttpSummary;
        }

        // Cloud and external API providers are shown as disabled placeholders;
        // ApplyStatusAndAction keeps them disabled because their install state is
        // PlannedUnavailable.
        if (provider.Kind is LlmConcreteProviderKind.NorraVioCloud or LlmConcreteProviderKind.ExternalApi)
        {
            var plannedSummary = new AiPipelineStatusSummary
            {
                Kind = AiPipelineKind.LargeLanguageModel,
                Mode = mode,
                DisplayName = "Large Language Model",
                InstallState = AiPipelineInstallState.PlannedUnavailable,
                VerificationState = AiPipelineVerificationState.PlannedUnavailable,
                RuntimeKind = provider.DisplayName,
                ConcreteProviderDisplayName = provider.DisplayName,
                ProviderSource = provider.Source,
                SummaryBuiltFromPreferences = true,
                FallbackReason = provider.FallbackReason,
                TechnicalSummary = $"Provider: {provider.DisplayName} | This provider is planned and not available in this version.",
                PrimaryActionText = "Coming later",
                PrimaryActionEnabled = false,
                IsPlannedPlaceholder = true
            };
            ApplyStatusAndAction(plannedSummary);
            return plannedSummary;
        }

        // NotInstalled here makes ApplyStatusAndAction offer "Install..." with the choose-a-setup
        // text.
        if (provider.Kind == LlmConcreteProviderKind.NotConfigured)
        {
            var notConfiguredSummary = new AiPipelineStatusSummary
            {
                Kind = AiPipelineKind.LargeLanguageModel,
                Mode = mode,
                DisplayName = "Large Language Model",
                InstallState = AiPipelineInstallState.NotInstalled,
                VerificationState = AiPipelineVerificationState.NotVerified,
                RuntimeKind = "Not configured",
                ConcreteProviderDisplayName = provider.DisplayName,
                ProviderSource = provider.Source,
                SummaryBuiltFromPreferences = true,
                FallbackReason = provider.FallbackReason,
                TechnicalSummary = "Provider: Not configured"
            };
            ApplyStatusAndAction(notConfiguredSummary);
            return notConfiguredSummary;
        }

        // Installed needs the executable plus at least one of the three model files to exist; a
        // configured path whose file is missing counts as absent.
        var available = HasExistingFile(llama.ExecutablePath)
            && (HasExistingFile(llama.DefaultModelPath) || HasExistingFile(llama.LightModelPath) || HasExistingFile(llama.PerformanceModelPath));
        var status = _runtimeStatusService.CurrentStatus;
        // Machine readiness requires the optional configuration service to be initialized and its
        // runtime component to be Ready.
        var machineReady = _machineConfiguration?.IsInitialized == true
            && _machineConfiguration.Current.Runtime.State == MachineAiComponentState.Ready;
        // All three conditions must hold for Verified; for example, existing files with a runtime
        // that is not yet Ready stay NotVerified.
        var verified = available
            && machineReady
            && TextAiSetupService.HasCurrentEvidence(llama);
        // Takes the name of the first non-blank model path, in default, light, performance order,
        // without checking that the file exists, so the name can point at a missing file when
        // nothing is installed.
        var modelFileName = FirstFileName(llama.DefaultModelPath, llama.LightModelPath, llama.PerformanceModelPath);
        var controlledSummary = new AiPipelineStatusSummary
        {
            Kind = AiPipelineKind.LargeLanguageModel,
            Mode = mode,
            DisplayName = "Large Language Model",
            InstallState = available ? AiPipelineInstallState.Installed : AiPipelineInstallState.NotInstalled,
            VerificationState = verified ? AiPipelineVerificationState.Verified : AiPipelineVerificationState.NotVerified,
            RuntimeKind = "Controlled llama.cpp",
            ConcreteProviderDisplayName = provider.DisplayName,
            ProviderSource = provider.Source,
            SummaryBuiltFromPreferences = true,
            FallbackReason = provider.FallbackReason,
            ModelDisplayName = modelFileName,
            DeviceSummary = string.IsNullOrWhiteSpace(status.DeviceName) ? llama.SelectedDeviceId : status.DeviceName,
            VerificationSource = verified ? "Runtime and GGUF quick check; model loads on first use" : "Verification required"
        };
        // The detailed line is only built when the runtime is available; the device passes through
        // FormatDevice so "auto" and "none" show as readable labels.
        controlledSummary.TechnicalSummary = available
            ? $"Provider: {provider.DisplayName} | Model tier: {llama.ManualModelTier} | Model: {modelFileName} | Runtime/device: {FormatDevice(string.IsNullOrWhiteSpace(status.DeviceName) ? llama.SelectedDeviceId : status.DeviceName)} | Context: {llama.DefaultContextSize}"
            : "Provider: " + provider.DisplayName + " | No controlled llama.cpp executable and language model are configured yet.";
        ApplyStatusAndAction(controlledSummary);
        return controlledSummary;
    }

    /// <summary>
    /// Reports vision support from either the llama.cpp vision files or an LM Studio endpoint
    /// flagged as image-capable, and the llama.cpp files take precedence when both apply.
    /// </summary>
    private AiPipelineStatusSummary BuildVisionSummary(AppPreferences preferences, LlamaCppSettings llama, AiPipelineMode mode)
    {
        // Both the vision model and its mmproj file must exist; either one alone does not count.
        var llamaConfigured = HasExistingFile(llama.VisionModelPath) && HasExistingFile(llama.MmprojPath);
        // The LM Studio case depends only on preferences (processing mode "LocalHttpApi" plus the
        // image-understanding flag) and never probes the endpoint.
        var lmStudioConfigured = string.Equals(preferences.AiProcessingMode, "LocalHttpApi", StringComparison.OrdinalIgnoreCase)
            && preferences.LocalHttpApiSupportsImageUnderstanding;
        var summary = new AiPipelineStatusSummary
        {
            Kind = AiPipelineKind.ImageVision,
            Mode = mode,
            DisplayName = "Image/Vision Model",
            InstallState = llamaConfigured ? AiPipelineInstallState.Installed : lmStudioConfigured ? AiPipelineInstallState.ConfiguredExternal : AiPipelineInstallState.NotInstalled,
            VerificationState = llamaConfigured ? AiPipelineVerificationState.NotVerified : lmStudioConfigured ? AiPipelineVerificationState.NotRequired : AiPipelineVerificationState.NotVerified,
            RuntimeKind = llamaConfigured ? "llama.cpp vision" : "Manual local endpoint",
            ConcreteProviderDisplayName = llamaConfigured ? "Controlled llama.cpp" : lmStudioConfigured ? "LM Studio / Local HTTP API" : "Not configured",
            ProviderSource = "AppPreferences.AiProcessingMode",
            SummaryBuiltFromPreferences = true,
            ModelDisplayName = FirstFileName(llama.VisionModelPath)
        };
        summary.TechnicalSummary = llamaConfigured
            ? $"Vision model: {Path.GetFileName(llama.VisionModelPath)} | mmproj: {Path.GetFileName(llama.MmprojPath)} | Image recognition preset: {llama.DefaultImageDescriptionVisionProfileId} | Text recognition/OCR preset: {llama.DefaultOcrVisionProfileId} | Detail: {llama.VisionDetailLevel}"
            : lmStudioConfigured
                ? "Manual local endpoint is marked as image-capable."
                : "No vision GGUF and matching mmproj are configured yet.";
        ApplyStatusAndAction(summary);
        return summary;
    }

    /// <summary>
    /// Picks the files to check from the selected audio backend, then merges the probe service's
    /// verdict into one verification state.
    /// </summary>
    private AiPipelineStatusSummary BuildAudioSummary(LlamaCppSettings llama, AiPipelineMode mode)
    {
        // Any stored backend value other than the Gemma string, including null, resolves to the
        // whisper.cpp label.
        var selectedBackend = ResolveAudioBackendDisplayName(llama.AudioBackend);
        // The Gemma backend needs its mtmd CLI and audio model, and whisper needs its executable
        // and model; both files of the chosen pair must exist.
        var available = string.Equals(selectedBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            ? HasExistingFile(llama.AudioMtmdCliExecutablePath) && HasExistingFile(llama.AudioModelPath)
            : HasExistingFile(llama.WhisperExecutablePath) && HasExistingFile(llama.WhisperModelPath);
        var speechStatus = _audioRuntimeProbeService.GetSpeechStatusForCurrentConfiguration();
        // Missing files always give NotVerified whatever the probe says; otherwise Verified beats
        // Stale, Stale beats a "Failed" probe state, and anything else is NotVerified. For
        // example, a stale probe that also failed shows as Stale.
        var verificationState = !available
            ? AiPipelineVerificationState.NotVerified
            : speechStatus.IsVerified
                ? AiPipelineVerificationState.Verified
                : speechStatus.IsStale
                    ? AiPipelineVerificationState.Stale
                    : string.Equals(speechStatus.State, "Failed", StringComparison.OrdinalIgnoreCase)
                        ? AiPipelineVerificationState.Failed
                        : AiPipelineVerificationState.NotVerified;
        var summary = new AiPipelineStatusSummary
        {
            Kind = AiPipelineKind.AudioSpeech,
            Mode = mode,
            DisplayName = "Audio/Speech Model",
            InstallState = available ? AiPipelineInstallState.Installed : AiPipelineInstallState.NotInstalled,
            VerificationState = verificationState,
            RuntimeKind = selectedBackend,
            ConcreteProviderDisplayName = selectedBackend,
            ProviderSource = "AppPreferences.LlamaCppSettings",
            SummaryBuiltFromPreferences = true,
            ModelDisplayName = string.Equals(selectedBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(llama.AudioModelPath) : Path.GetFileName(llama.WhisperModelPath),
            DeviceSummary = speechStatus.DeviceMode,
            VerificationSource = speechStatus.VerificationSource,
            StaleReason = speechStatus.StaleReason
        };
        // The runtime part of the detail line is built by FormatWhisperRuntime for both backends.
        summary.TechnicalSummary = available
            ? $"Backend: {selectedBackend} | Model: {(string.Equals(selectedBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(llama.AudioModelPath) : Path.GetFileName(llama.WhisperModelPath))} | Runtime: {FormatWhisperRuntime(speechStatus, llama)}"
            : $"No {selectedBackend} executable and speech model are configured yet.";
        ApplyStatusAndAction(summary);
        return summary;
    }

    /// <summary>
    /// Maps a stored backend value to one of exactly two labels; matching ignores case, and the
    /// Gemma label is returned in its fixed spelling.
    /// </summary>
    private static string ResolveAudioBackendDisplayName(string? backend)
    {
        return string.Equals(backend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase)
            ? "Gemma 4 mtmd CLI (experimental, currently blocked)"
            : "whisper.cpp CLI (recommended)";
    }

    /// <summary>
    /// Without a resolver, returns a synthesized InstallationRequired status with an empty
    /// preferred package id, so BuildCreativeSummary shows the card as not installed with an
    /// "Install..." button.
    /// </summary>
    private async Task<CreativeCapabilityStatus> AssessCreativeCapabilityAsync(CreativeCapability capability)
    {
        return _creativeCapabilities is null
            ? new CreativeCapabilityStatus(
                capability,
                CreativeAddonAvailability.InstallationRequired,
                "Creative package inventory is unavailable. Open Installation Manager.",
                ToPipelineKind(capability),
                "")
            : await _creativeCapabilities.AssessAsync(capability);
    }

    /// <summary>
    /// Music generation maps to the Songwriting pipeline; any unlisted capability falls back to
    /// LargeLanguageModel.
    /// </summary>
    private static AiPipelineKind ToPipelineKind(CreativeCapability capability) => capability switch
    {
        CreativeCapability.ImageGeneration => AiPipelineKind.ImageGeneration,
        CreativeCapability.TextToSpeech => AiPipelineKind.TextToSpeech,
        CreativeCapability.MusicGeneration => AiPipelineKind.Songwriting,
        _ => AiPipelineKind.LargeLanguageModel
    };

    /// <summary>
    /// Builds creative cards directly from the resolver status and does not use
    /// ApplyStatusAndAction, so the resolver's message becomes the status text.
    /// </summary>
    private static AiPipelineStatusSummary BuildCreativeSummary(
        AiPipelineKind pipeline,
        string displayName,
        CreativeCapabilityStatus status)
    {
        // Installed unless the feature was not detected or installation is required.
        var installed = status.Availability is not (CreativeAddonAvailability.FeatureNotDetected or CreativeAddonAvailability.InstallationRequired);
        // Verified additionally excludes VerificationFailed, so a failed verification shows
        // Installed but NotVerified and still offers "Manage...".
        var verified = status.Availability is not (CreativeAddonAvailability.FeatureNotDetected or CreativeAddonAvailability.InstallationRequired or CreativeAddonAvailability.VerificationFailed);
        return new AiPipelineStatusSummary
        {
            Kind = pipeline,
            Mode = AiPipelineMode.Automatic,
            DisplayName = displayName,
            InstallState = installed ? AiPipelineInstallState.Installed : AiPipelineInstallState.NotInstalled,
            VerificationState = verified ? AiPipelineVerificationState.Verified : AiPipelineVerificationState.NotVerified,
            StatusText = status.Message,
            RuntimeKind = "Managed Creative runtime",
            ConcreteProviderDisplayName = "Local Creative Add-on",
            ProviderSource = "Central package inventory",
            SummaryBuiltFromPreferences = false,
            ModelDisplayName = status.PreferredPackageId,
            VerificationSource = installed ? "Runtime invocation verification pending" : "Package inventory",
            TechnicalSummary = "Creative model and runtime are managed through the shared Installation Manager.",
            PrimaryActionText = installed ? "Manage..." : "Install...",
            PrimaryActionEnabled = true
        };
    }

    /// <summary>
    /// Builds disabled placeholder cards; it sets the same planned status text and button that
    /// ApplyStatusAndAction would apply.
    /// </summary>
    private static AiPipelineStatusSummary BuildPlannedSummary(AiPipelineKind kind, string displayName, AiPipelineMode mode)
    {
        return new AiPipelineStatusSummary
        {
            Kind = kind,
            Mode = mode,
            DisplayName = displayName,
            InstallState = AiPipelineInstallState.PlannedUnavailable,
            VerificationState = AiPipelineVerificationState.PlannedUnavailable,
            StatusText = "This module is planned and not available in this version.",
            TechnicalSummary = "No runtime, download, cloud, or API configuration is implemented for this module yet.",
            ConcreteProviderDisplayName = "Not configured",
            ProviderSource = "PlannedPlaceholder",
            SummaryBuiltFromPreferences = true,
            PrimaryActionText = "Coming later",
            PrimaryActionEnabled = false,
            IsPlannedPlaceholder = true
        };
    }

    /// <summary>
    /// Derives the status text and primary button from a summary's kind, mode, install state and
    /// verification state; it mutates the summary in place and sets no other fields.
    /// </summary>
    private static void ApplyStatusAndAction(AiPipelineStatusSummary summary)
    {
        // Planned cards are handled first so their button stays disabled whatever their kind or
        // other states.
        if (summary.IsPlannedPlaceholder || summary.InstallState == AiPipelineInstallState.PlannedUnavailable)
        {
            summary.StatusText = "This module is planned and not available in this version.";
            summary.PrimaryActionText = "Coming later";
            summary.PrimaryActionEnabled = false;
            return;
        }

        switch (summary.Kind)
        {
            case AiPipelineKind.LargeLanguageModel:
            {
                // VerifiedLocally counts the same as Verified for the language model.
                var verified = summary.VerificationState == AiPipelineVerificationState.Verified
                    || summary.VerificationState == AiPipelineVerificationState.VerifiedLocally;
                // When verified, the wording tells apart an external service, which loads models
                // itself, from the controlled runtime, where only files were checked.
                summary.StatusText = verified
                    ? summary.InstallState == AiPipelineInstallState.ConfiguredExternal
                        ? "Connection and model availability verified. Your service handles model loading and generation."
                        : "Runtime and GGUF files verified. The model loads on first use; startup has not been tested by this quick check."
                    : summary.InstallState == AiPipelineInstallState.NotInstalled
                        ? "Choose automatic installation, local files or your LLM service."
                        : "Configured, not verified. Click Verify to check this configuration directly.";
                // The button order is: Install when nothing is installed, Settings once verified,
                // otherwise Verify.
                summary.PrimaryActionText = summary.InstallState == AiPipelineInstallState.NotInstalled ? "Install..." : verified ? "Settings..." : "Verify...";
                summary.PrimaryActionEnabled = true;
                return;
            }
            case AiPipelineKind.ImageVision:
            case AiPipelineKind.AudioSpeech:
            // Vision, audio and any other kind share this branch, and the language-model mode is
            // ignored here.
            default:
                // A non-Automatic mode always gets "Settings..." whatever the verification result;
                // for ManualLocalEndpoint the text depends only on whether something is installed.
                if (summary.Mode != AiPipelineMode.Automatic)
                {
                    summary.StatusText = summary.Mode switch
                    {
                        AiPipelineMode.NorraVioCloud => "NorraVio Cloud is not available in this version yet.",
                        AiPipelineMode.ExternalApi => "External API configuration is planned for a later version.",
                        _ => summary.InstallState == AiPipelineInstallState.NotInstalled
                            ? "This module hasn't been installed yet. Please install the model before using this pipeline."
                            : "Your AI model has been set up. Please verify the pipeline before you can use it."
                    };
                    summary.PrimaryActionText = "Settings...";
                    summary.PrimaryActionEnabled = true;
                    return;
                }

                // In Automatic mode, Stale and Failed get their own messages; NotRequired falls to
                // the default arm, so an LM Studio vision card reads "set up, please verify" even
                // though its button is "Settings...".
                summary.StatusText = summary.VerificationState switch
                {
                    AiPipelineVerificationState.Verified or AiPipelineVerificationState.VerifiedLocally => "Your AI model is installed and verified.",
                    AiPipelineVerificationState.Stale => "The selected configuration changed. Please verify this pipeline again.",
                    AiPipelineVerificationState.Failed => "The last verification failed. Check settings or try another model.",
                    _ => summary.InstallState == AiPipelineInstallState.NotInstalled
                        ? "This module hasn't been installed yet. Please install the model before using this pipeline."
                        : "Your AI model has been set up. Please verify the pipeline before you can use it."
                };
                // NotRequired, Verified and VerifiedLocally all count as done and lead to
                // "Settings..."; Stale, Failed and NotVerified lead to "Verify...".
                summary.PrimaryActionText = summary.InstallState == AiPipelineInstallState.NotInstalled
                    ? "Install..."
                    : summary.VerificationState is AiPipelineVerificationState.NotRequired or AiPipelineVerificationState.Verified or AiPipelineVerificationState.VerifiedLocally
                        ? "Settings..."
                        : "Verify...";
                summary.PrimaryActionEnabled = true;
                return;
        }
    }

    /// <summary>
    /// Returns normalized pipeline modes, deriving the language-model mode from the processing mode
    /// when the user never set one.
    /// </summary>
    private static AiPipelinePreferences ResolvePipelinePreferences(AppPreferences preferences)
    {
        var pipelinePreferences = (preferences.AiPipelinePreferences ?? new AiPipelinePreferences()).Normalize();
        // Tests the raw stored value instead of the normalized copy, so a mode filled in by
        // Normalize does not count as a user choice.
        if (string.IsNullOrWhiteSpace(preferences.AiPipelinePreferences?.LargeLanguageModelMode))
        {
            // Processing mode "LocalHttpApi" (any case) implies ManualLocalEndpoint; any other
            // value implies Automatic.
            pipelinePreferences.LargeLanguageModelMode = string.Equals(preferences.AiProcessingMode, "LocalHttpApi", StringComparison.OrdinalIgnoreCase)
                ? "ManualLocalEndpoint"
                : "Automatic";
        }
        // Normalizes again so the value just assigned goes through the same rules.
        return pipelinePreferences.Normalize();
    }

    /// <summary>
    /// Matches the normalized processing mode to a provider; any value not among the four matched
    /// names, including an empty one, yields NotConfigured with the reason "Unknown provider mode".
    /// </summary>
    private static LlmConcreteProvider ResolveLargeLanguageModelProvider(AppPreferences preferences)
    {
        var mode = NormalizeAiProcessingMode(preferences.AiProcessingMode);
        return mode switch
        {
            "ControlledLlamaCppServer" => new LlmConcreteProvider(
                LlmConcreteProviderKind.ControlledLlamaCpp,
                "Controlled llama.cpp",
                "AppPreferences.AiProcessingMode"),

            "LocalHttpApi" => new LlmConcreteProvider(
                LlmConcreteProviderKind.LocalHttpApi,
                "LM Studio / Local HTTP API",
                "AppPreferences.AiProcessingMode"),

            "SoldeRenCloudService" => new LlmConcreteProvider(
                LlmConcreteProviderKind.NorraVioCloud,
                "NorraVio Cloud",
                "AppPreferences.AiProcessingMode",
                "Provider not available in this version"),

            "PrivateApi" => new LlmConcreteProvider(
                LlmConcreteProviderKind.ExternalApi,
                "External API",
                "AppPreferences.AiProcessingMode",
                "Provider not available in this version"),
            _ => new LlmConcreteProvider(
                LlmConcreteProviderKind.NotConfigured,
                "Not configured",
                "AppPreferences.AiProcessingMode",
                "Unknown provider mode")
        };
    }

    /// <summary>
    /// Turns the five known mode names, matched without regard to case, into their fixed spelling
    /// so the switch above can compare exactly; other values are trimmed, and null or blank becomes
    /// an empty string.
    /// </summary>
    private static string NormalizeAiProcessingMode(string? mode)
    {
        if (string.Equals(mode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase))
        {
            return "ControlledLlamaCppServer";
        }
        if (string.Equals(mode, "LocalHttpApi", StringComparison.OrdinalIgnoreCase))
        {
            return "LocalHttpApi";
        }
        if (string.Equals(mode, "SoldeRenCloudService", StringComparison.OrdinalIgnoreCase))
        {
            return "SoldeRenCloudService";
        }
        if (string.Equals(mode, "PrivateApi", StringComparison.OrdinalIgnoreCase))
        {
            return "PrivateApi";
        }
        if (string.Equals(mode, "ControlledLocalRunner", StringComparison.OrdinalIgnoreCase))
        {
            return "ControlledLocalRunner";
        }
        return string.IsNullOrWhiteSpace(mode) ? string.Empty : mode.Trim();
    }

    /// <summary>
    /// Any value that NormalizeMode does not turn into one of the three named modes maps to
    /// Automatic.
    /// </summary>
    private static AiPipelineMode ToMode(string? mode)
    {
        return AiPipelinePreferences.NormalizeMode(mode) switch
        {
            "NorraVioCloud" => AiPipelineMode.NorraVioCloud,
            "ManualLocalEndpoint" => AiPipelineMode.ManualLocalEndpoint,
            "ExternalApi" => AiPipelineMode.ExternalApi,
            _ => AiPipelineMode.Automatic
        };
    }

    /// <summary>
    /// A blank path is treated as absent without touching the file system.
    /// </summary>
    private static bool HasExistingFile(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    /// <summary>
    /// Returns the file name of the first non-blank path, or an empty string when all are blank; it
    /// does not check that the file exists.
    /// </summary>
    private static string FirstFileName(params string?[] paths)
    {
        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                return Path.GetFileName(path);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Trims non-blank values; for example, "  m  " becomes "m", and "   " becomes the fallback.
    /// </summary>
    private static string BlankToDefault(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Zero counts as unset, like negatives: 0 with fallback 8192 gives 8192.
    /// </summary>
    private static int ResolvePositive(int value, int fallback)
    {
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// Any negative count displays as "auto"; 0 displays as "0", so zero offload is shown as a
    /// number.
    /// </summary>
    private static string FormatGpuOffload(int layers)
    {
        return layers < 0 ? "auto" : layers.ToString();
    }

    /// <summary>
    /// Blank or "auto" gives "Auto recommended", "none" gives "CPU only", and any other value is
    /// shown trimmed; matching ignores case.
    /// </summary>
    private static string FormatDevice(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto recommended";
        }

        return string.Equals(value, "none", StringComparison.OrdinalIgnoreCase) ? "CPU only" : value.Trim();
    }

    /// <summary>
    /// Prefers the probe's device mode over the configured GPU mode and appends the probe variant
    /// only when present; for example, a blank device mode, GPU mode "gpu" and variant "v1" give
    /// "gpu / v1 | Language: " followed by the default language.
    /// </summary>
    private static string FormatWhisperRuntime(AudioRuntimeSpeechStatus speechStatus, LlamaCppSettings llama)
    {
        var device = string.IsNullOrWhiteSpace(speechStatus.DeviceMode) ? llama.WhisperGpuMode : speechStatus.DeviceMode;
        var variant = string.IsNullOrWhiteSpace(speechStatus.ProbeVariant) ? string.Empty : " / " + speechStatus.ProbeVariant;
        return $"{device}{variant} | Language: {llama.AudioDefaultLanguage}";
    }

    /// <summary>
    /// FallbackReason defaults to empty, which is what the llama.cpp and local HTTP providers
    /// carry.
    /// </summary>
    private sealed record LlmConcreteProvider(LlmConcreteProviderKind Kind, string DisplayName, string Source, string FallbackReason = "");

    /// <summary>
    /// Internal provider kinds; BuildLargeLanguageModelSummary branches on LocalHttpApi, the two
    /// planned kinds and NotConfigured, and treats ControlledLlamaCpp as the remaining case.
    /// </summary>
    private enum LlmConcreteProviderKind
    {
        ControlledLlamaCpp,
        LocalHttpApi,
        NorraVioCloud,
        ExternalApi,
        NotConfigured
    }
}
