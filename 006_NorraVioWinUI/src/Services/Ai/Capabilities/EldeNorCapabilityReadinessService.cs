/*
 * Decides whether a requested AI capability can run on this machine and returns a Ready or
 * Rejected assessment with a failure kind, code and user-facing message. Assess checks in a fixed
 * order. The machine configuration must be initialized, and an explicit backend choice in the
 * request context then settles the result outright. Otherwise the capability is routed to text,
 * vision or speech checks against the machine configuration, provider capabilities, model files
 * and cached verification results, and controlled text routes get a stricter check in
 * AssessControlledText. No mutable state is kept; every answer is read fresh from the injected
 * services and the file system.
 */
using NorraVio.Application.Ai;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Capabilities;

public sealed class EldeNorCapabilityReadinessService : IEldeNorCapabilityReadinessService
{
    /// <summary>
    /// Reports whether the configured provider supports text generation or image understanding; for
    /// text capabilities it is consulted only when the controlled provider is not selected.
    /// </summary>
    private readonly AiProviderCapabilityService _providerCapabilities;
    private readonly ILocalAudioRuntimeProbeService _audioProbeService;
    private readonly ILocalVisionRuntimeVerificationService _visionVerification;
    private readonly IMachineAiConfigurationService _machineConfiguration;

    public EldeNorCapabilityReadinessService(
        AiProviderCapabilityService providerCapabilities,
        ILocalAudioRuntimeProbeService audioProbeService,
        ILocalVisionRuntimeVerificationService visionVerification,
        IMachineAiConfigurationService machineConfiguration)
    {
        _providerCapabilities = providerCapabilities;
        _audioProbeService = audioProbeService;
        _visionVerification = visionVerification;
        _machineConfiguration = machineConfiguration;
    }

    public EldeNorCapabilityAssessment Assess(
        EldeNorCapability capability,
        EldeNorCapabilityRequestContext requestContext)
    {
        // Checked first so that nothing, not even an explicit backend choice, can report Ready on
        // an unconfigured machine.
        if (!_machineConfiguration.IsInitialized)
        {
            return NotConfigured(
                "MachineConfigurationMissing",
                "AI is not configured on this computer.");
        }

        // The flag is compared with false and with true separately: either value decides the
        // result here for every capability, and only an unset value falls through to the
        // machine-level checks below.
        if (requestContext.RequestedBackendAvailable == false)
        {
            return EldeNorCapabilityAssessment.Rejected(
                EldeNorCapabilityFailureKind.NotConfigured,
                "RequestedBackendUnavailable",
                "The explicitly selected local backend is not available for this capability.");
        }

        if (requestContext.RequestedBackendAvailable == true)
        {
            return EldeNorCapabilityAssessment.Ready("The explicitly selected local backend is available.");
        }

        var machine = _machineConfiguration.Current;
        var settings = machine.LlamaCppSettings.Normalize();
        // Case-insensitive match on the provider name; when true, text capabilities go through
        // AssessControlledText and vision capabilities also require the runtime state to be Ready.
        var controlledTextProvider = string.Equals(
            machine.SelectedProvider,
            "ControlledLlamaCppServer",
            StringComparison.OrdinalIgnoreCase);

        // Text-like capabilities share one rule: with the controlled provider they go through
        // AssessControlledText, otherwise provider support alone yields Ready. Vision capabilities
        // fail at the first unmet step in this order: runtime Ready (controlled provider only),
        // image-understanding support, vision model file, projector file, then a cached vision
        // verification. Speech depends only on the cached audio verification, and any other
        // capability is rejected as unsupported.
        return capability switch
        {
            EldeNorCapability.TextGeneration or
            EldeNorCapability.DraftGeneration or
            EldeNorCapability.HelpBot or
            EldeNorCapability.Generation or
            EldeNorCapability.TextRewriting => controlledTextProvider
                ? AssessControlledText(machine, settings)
                : _providerCapabilities.Supports(AiProviderCapability.TextGeneration)
                    ? EldeNorCapabilityAssessment.Ready("The selected local text route will verify model readiness during preparation/execution.")
                    : NotConfigured("LocalTextNotConfigured", "No local text-generation route is configured."),
            EldeNorCapability.ImageUnderstanding or
            EldeNorCapability.ImageTextExtraction or
            EldeNorCapability.ImageDescription or
            EldeNorCapability.ImageOcrTranscription or
            EldeNorCapability.PdfPageVisionTranscription =>
                controlledTextProvider && machine.Runtime.State != MachineAiComponentState.Ready
                    ? NotVerified(
                        "RuntimeNotReady",
                        $"The configured AI engine is {machine.Runtime.State}. Run Test Runtime in Settings.")
                    : !_providerCapabilities.Supports(AiProviderCapability.ImageUnderstanding)
                        ? NotConfigured("LocalVisionNotConfigured", "No local vision model/projector route is configured.")
                        : !File.Exists(settings.VisionModelPath)
                            ? NotConfigured("ModelFileMissing", "The configured vision model file is missing.")
                            : !File.Exists(settings.MmprojPath)
                                ? NotConfigured("VisionProjectorMissing", "The configured vision projector file is missing.")
                                : _visionVerification.TryGetVerifiedResultForCurrentConfiguration(out _)
                                    ? EldeNorCapabilityAssessment.Ready("The selected local vision route has a current execution verification.")
                                    : EldeNorCapabilityAssessment.Rejected(
                                        EldeNorCapabilityFailureKind.RuntimeProbeRequired,
                                        "LocalVisionNotVerified",
                                        "Test image processing for the current Vision model and projector before processing teacher images."),
            EldeNorCapability.SpeechTranscription =>
                _audioProbeService.TryGetVerifiedResultForCurrentConfiguration(out _)
                    ? EldeNorCapabilityAssessment.Ready("The selected local speech route has a current verification.")
                    : EldeNorCapabilityAssessment.Rejected(
                        EldeNorCapabilityFailureKind.RuntimeProbeRequired,
                        "LocalSpeechNotVerified",
                        "The selected local speech runtime has not passed verification for its current configuration."),
            _ => EldeNorCapabilityAssessment.Rejected(
                EldeNorCapabilityFailureKind.UnsupportedCapability,
                "CapabilityUnsupported",
                "The requested eldeNor capability is unsupported.")
        };
    }

    /// <summary>
    /// Maps to the NotConfigured failure kind, used when something must still be set up or a file
    /// is missing.
    /// </summary>
    private static EldeNorCapabilityAssessment NotConfigured(string code, string message)
    {
        return EldeNorCapabilityAssessment.Rejected(EldeNorCapabilityFailureKind.NotConfigured, code, message);
    }

    /// <summary>
    /// Maps to RuntimeProbeRequired, used when setup exists but has not passed verification.
    /// </summary>
    private static EldeNorCapabilityAssessment NotVerified(string code, string message)
    {
        return EldeNorCapabilityAssessment.Rejected(EldeNorCapabilityFailureKind.RuntimeProbeRequired, code, message);
    }

    private static EldeNorCapabilityAssessment AssessControlledText(
        MachineAiConfiguration machine,
        NorraVio.Models.LlamaCppSettings settings)
    {
        // Rejects when the runtime is not Ready, or when evidence is required but not current.
        // Evidence is required in Manual runtime mode or whenever a manual validation runtime
        // identity is recorded; a Ready runtime in another mode with no identity skips the
        // evidence check and goes straight to the model file test.
        if (machine.Runtime.State != MachineAiComponentState.Ready ||
            (((machine.Runtime.Mode == MachineAiRuntimeMode.Manual ||
               !string.IsNullOrEmpty(settings.ManualTextValidationRuntimeIdentity)) &&
              !Runtime.TextAiSetupService.HasCurrentEvidence(settings))))
        {
            return NotVerified(
                "RuntimeNotReady",
                "The runtime or model selection needs verification. Click Verify in Settings.");
        }

        // Only a ModelSelectionMode of exactly "Manual" (ordinal, case-sensitive) consults the
        // tier: "Light" and "Performance" pick their own paths, and any other tier falls back to
        // the default model. Every other mode uses the default path.
        var selectedModelPath = settings.ModelSelectionMode == "Manual"
            ? settings.ManualModelTier switch
            {
                "Light" => settings.LightModelPath,
                "Performance" => settings.PerformanceModelPath,
                _ => settings.DefaultModelPath
            }
            : settings.DefaultModelPath;
        // File.Exists returns false for a null or empty path, so an unset model path yields
        // ModelFileMissing rather than an exception.
        return File.Exists(selectedModelPath)
            ? EldeNorCapabilityAssessment.Ready("The configured local text runtime and model are ready.")
            : NotConfigured("ModelFileMissing", "The configured local language model file is missing.");
    }
}
