/*
 * Reports which AI capabilities the configured provider offers. The public check first requires
 * the machine configuration to be initialized. It then projects the current settings into runtime
 * provider options and reads their image and audio flags. The status text is built on that check.
 * A separate private overload decides image support from the processing mode and llama.cpp
 * settings in app preferences.
 */
using NorraVio.Models;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed class AiProviderCapabilityService
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly AiProcessingPolicyService _policyService;

    public AiProviderCapabilityService(
        IMachineAiConfigurationService machineConfiguration,
        AiProcessingPolicyService policyService)
    {
        _machineConfiguration = machineConfiguration;
        _policyService = policyService;
    }

    /// <summary>
    /// Returns false while the configuration is uninitialized, so Current is never read then;
    /// otherwise a new runtime projection is made on each call.
    /// </summary>
    public bool Supports(AiProviderCapability capability) =>
        _machineConfiguration.IsInitialized
        && Supports(capability, _machineConfiguration.Current.CreateRuntimeProjection());

    /// <summary>
    /// Text generation is true for any options value; audio understanding follows the transcription
    /// flag; any other capability value falls to false.
    /// </summary>
    public bool Supports(AiProviderCapability capability, AiProviderOptions options) => capability switch
    {
        AiProviderCapability.TextGeneration => true,
        AiProviderCapability.ImageUnderstanding => options.SupportsImageUnderstanding,
        AiProviderCapability.AudioUnderstanding => options.SupportsAudioTranscription,
        _ => false
    };

    public string GetImageUnderstandingStatusText()
    {
        // Uses the parameterless overload, so an uninitialized configuration also produces the
        // not-available text.
        if (!Supports(AiProviderCapability.ImageUnderstanding))
        {
            return "Image understanding: Not available for current provider/model";
        }

        return "Image understanding: Available";
    }

    private bool Supports(AiProviderCapability capability, AppPreferences preferences)
    {
        // The mode is normalized before the string comparisons below; a mode matching neither name
        // leaves image understanding false through the default arm.
        var normalizedMode = _policyService.NormalizeMode(preferences.AiProcessingMode);
        var llama = preferences.LlamaCppSettings.Normalize();
        // For ControlledLlamaCppServer, image support needs the flag, a non-blank mmproj path and
        // that file existing when checked, so a deleted file gives false. Audio is false here
        // whatever the settings.
        return capability switch
        {
            AiProviderCapability.TextGeneration => true,
            AiProviderCapability.ImageUnderstanding when normalizedMode == "LocalHttpApi" =>
                preferences.LocalHttpApiSupportsImageUnderstanding,
            AiProviderCapability.ImageUnderstanding when normalizedMode == "ControlledLlamaCppServer" =>
                llama.SupportsImageUnderstanding
                && !string.IsNullOrWhiteSpace(llama.MmprojPath)
                && File.Exists(llama.MmprojPath),
            AiProviderCapability.AudioUnderstanding => false,
            _ => false
        };
    }
}
