/*
 * Builds AiProviderOptions request settings from the machine's runtime preferences. CreateForTask
 * is the common path: it reads a preferences projection, picks a per-task token budget and
 * timeout, and normalizes the processing mode. For the controlled llama.cpp server it also raises
 * token floors and points the base URL at the local port. The image and audio transcription
 * builders start from a MaterialDraft result and then overwrite vision or audio fields, so
 * whatever they set replaces what CreateForTask chose. Capability flags are paired with readable
 * source strings that explain why a capability is or isn't available.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai;

public sealed class AiProviderOptionsFactory
{
    /// <summary>
    /// Minimum output budget for long structured tasks; it is also the smallest context accepted
    /// for vision and audio overrides and the base context in ResolveVisionMaxOutputTokens.
    /// </summary>
    private const int LongStructuredOutputTokenFloor = 4096;
    /// <summary>
    /// Floor used by the controlled llama.cpp path for MaterialDraft, and the upper bound for task
    /// kinds not listed in its switch.
    /// </summary>
    private const int MaterialOutputTokenFloor = 3072;
    /// <summary>
    /// Timeout floor in seconds for tasks recognized by IsLongStructuredOutputTask.
    /// </summary>
    private const int LongStructuredOutputTimeoutFloorSeconds = 180;
    /// <summary>
    /// Tokens held back from the vision context when sizing output, and the smallest output budget
    /// any vision or audio request gets.
    /// </summary>
    private const int VisionOutputReserveTokens = 256;
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly AiProcessingPolicyService _policyService;

    public AiProviderOptionsFactory(
        IMachineAiConfigurationService machineConfiguration,
        AiProcessingPolicyService policyService)
    {
        _machineConfiguration = machineConfiguration;
        _policyService = policyService;
    }

    /// <summary>
    /// Default local options are exactly the MaterialDraft task options, so they follow its token
    /// and timeout floors.
    /// </summary>
    public AiProviderOptions CreateDefaultLocalOptions()
    {
        return CreateForTask(AiTaskKind.MaterialDraft);
    }

    public AiProviderOptions CreateForTask(AiTaskKind taskKind)
    {
        // Preferences are re-read on every call, so configuration changes apply to the next
        // request without rebuilding the factory.
        var preferences = GetMachineRuntimePreferences();
        var maxTokens = GetMaxTokensForTask(preferences, taskKind);
        // A non-positive configured timeout falls back to 120 seconds. Long structured tasks are
        // then lifted to at least 180: a configured 60 gives 180, and 0 gives 120 and then 180,
        // while other kinds keep 120.
        var requestTimeoutSeconds = preferences.AiRequestTimeoutSeconds <= 0 ? 120 : preferences.AiRequestTimeoutSeconds;
        var timeoutSeconds = IsLongStructuredOutputTask(taskKind)
            ? Math.Max(requestTimeoutSeconds, LongStructuredOutputTimeoutFloorSeconds)
            : requestTimeoutSeconds;
        // The mode comparisons below rely on the policy service returning exact names such as
        // ControlledLlamaCppServer or LocalHttpApi.
        var processingMode = _policyService.NormalizeMode(preferences.AiProcessingMode);
        var llamaSettings = preferences.LlamaCppSettings.Normalize();
        if (processingMode == "ControlledLlamaCppServer")
        {
            // Only the controlled server mode applies these extra task floors on top of the
            // preference-derived budget.
            maxTokens = GetControlledLlamaCppMaxTokens(taskKind, maxTokens);
        }
        // The controlled server always runs on loopback at the configured llama.cpp port. Other
        // modes use the saved base URL, trimmed, or the loopback default on port 1234 when it is
        // blank.
        var baseUrl = processingMode == "ControlledLlamaCppServer"
            ? $"http://127.0.0.1:{llamaSettings.Port}/v1"
            : FirstNonEmpty(preferences.AiBaseUrl, "http://127.0.0.1:1234/v1");
        var supportsImageUnderstanding = SupportsImageUnderstanding(preferences, llamaSettings, processingMode);

        // Sampling values are clamped: temperature to 0..2 with NaN becoming 0, top-p to 0..1, and
        // repeat penalty to 0..2. GPU layers and seed bottom out at -1, and a non-positive context
        // window becomes 8192.
        return new AiProviderOptions
        {
            BaseUrl = baseUrl,
            ModelName = preferences.AiModelName?.Trim() ?? string.Empty,
            Temperature = Clamp(preferences.AiTemperature, 0, 2),
            MaxTokens = maxTokens,
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
            AllowOnlyLocalEndpoints = preferences.AllowOnlyEldeNorEndpoints,
            AiProcessingMode = processingMode,
            LocalHttpContextWindow = preferences.LocalHttpContextWindow <= 0 ? 8192 : preferences.LocalHttpContextWindow,
            LocalHttpGpuOffloadLayers = Math.Max(-1, preferences.LocalHttpGpuOffloadLayers),
            LocalHttpTopP = Clamp(preferences.LocalHttpTopP, 0, 1),
            LocalHttpRepeatPenalty = Clamp(preferences.LocalHttpRepeatPenalty, 0, 2),
            LocalHttpSeed = Math.Max(-1, preferences.LocalHttpSeed),
            TaskKind = taskKind,
            StudentFeedbackNativeReasoning = false,
            SupportsImageUnderstanding = supportsImageUnderstanding,
            ImageUnderstandingCapabilitySource = GetImageUnderstandingCapabilitySource(
                preferences,
                llamaSettings,
                processingMode,
                supportsImageUnderstanding),
            RequirePrivacyPassForApiStudentAi = true,
            RequirePrivacyPassForControlledLocalRunnerStudentAi = true
        };
    }

    public AiProviderOptions CreateForTeacherContextImageTranscription(
        VisionTaskKind visionKind = VisionTaskKind.OcrTranscription,
        VisionDetailLevel? requestedDetailLevel = null)
    {
        // Preferences are read again here because the llama.cpp vision settings are not carried on
        // the options returned by CreateForTask.
        var preferences = GetMachineRuntimePreferences();
        // Vision requests reuse the MaterialDraft base, so outside controlled server mode they
        // keep its token budget and only gain the vision flags set below.
        var options = CreateForTask(AiTaskKind.MaterialDraft);
        options.IsVisionRequest = true;
        options.VisionKind = visionKind;
        options.RequestedVisionDetailLevel = requestedDetailLevel;

        var processingMode = _policyService.NormalizeMode(preferences.AiProcessingMode);
        if (processingMode == "ControlledLlamaCppServer")
        {
            var llamaSettings = preferences.LlamaCppSettings.Normalize();
            var visionSettings = ResolveVisionRuntimeOptions(llamaSettings, visionKind, requestedDetailLevel);
            options.VisionDetailLevel = visionSettings.DetailLevel;
            options.VisionImageMinTokens = visionSettings.ImageMinTokens;
            options.VisionImageMaxTokens = visionSettings.ImageMaxTokens;
            options.VisionBatchSize = visionSettings.BatchSize;
            options.VisionUBatchSize = visionSettings.UBatchSize;
            // The output budget uses the options' resolved context when it is positive, otherwise
            // the configured vision context size.
            options.MaxTokens = ResolveVisionMaxOutputTokens(
                visionKind,
                visionSettings.DetailLevel,
                options.ResolvedContextSize > 0 ? options.ResolvedContextSize : llamaSettings.VisionContextSize,
                visionSettings.ImageMaxTokens);
            options.RequestedVisionProfileId = visionKind == VisionTaskKind.OcrTranscription
                ? llamaSettings.DefaultOcrVisionProfileId
                : llamaSettings.DefaultImageDescriptionVisionProfileId;

            // With reduced vision context, the earlier context request is remembered before both
            // the requested and resolved sizes are replaced. The output budget is then recomputed
            // against the vision window.
            if (llamaSettings.UseReducedContextForVision)
            {
                // The original context is the requested size if positive, then the resolved size,
                // then the llama.cpp default context.
                var originalRequestedContext = options.RequestedContextSize > 0
                    ? options.RequestedContextSize
                    : options.ResolvedContextSize > 0
                        ? options.ResolvedContextSize
                        : llamaSettings.DefaultContextSize;
                // The vision context is never below 4096 tokens, even if the settings hold a
                // smaller value.
                var visionContextSize = Math.Max(LongStructuredOutputTokenFloor, llamaSettings.VisionContextSize);
                options.VisionContextOverride = true;
                options.VisionOriginalRequestedContextSize =
                    originalRequestedContext;
                options.RequestedContextSize = visionContextSize;
                options.ResolvedContextSize = visionContextSize;
                options.MaxTokens = ResolveVisionMaxOutputTokens(
                    visionKind,
                    visionSettings.DetailLevel,
                    visionContextSize,
                    visionSettings.ImageMaxTokens);
                // An existing warning is kept; the override note is recorded only when no warning
                // was already present.
                options.ContextWindowWarning = FirstNonEmpty(
                    options.ContextWindowWarning,
                    $"VisionContextOverride=true; RequestedContext={originalRequestedContext}; ResolvedContext={visionContextSize}");
            }
        }

        return options;
    }

    public AiProviderOptions CreateForTeacherContextAudioTranscription(
        string sourceContextItemId,
        int chunkIndex,
        int chunkCount,
        TimeSpan sourceStartTime,
        TimeSpan sourceEndTime,
        string requestedLanguage,
        bool includeTimecodes)
    {
        var preferences = GetMachineRuntimePreferences();
        // Audio requests also start from MaterialDraft, and the audio fields below then overwrite
        // its token budget, temperature and context sizes.
        var options = CreateForTask(AiTaskKind.MaterialDraft);
        var processingMode = _policyService.NormalizeMode(preferences.AiProcessingMode);
        var llamaSettings = preferences.LlamaCppSettings.Normalize();
        var supportsAudioTranscription = SupportsAudioTranscription(preferences, llamaSettings, processingMode);

        options.IsAudioRequest = true;
        options.SupportsAudioTranscription = supportsAudioTranscription;
        options.AudioTranscriptionCapabilitySource = GetAudioTranscriptionCapabilitySource(
            llamaSettings,
            processingMode,
            supportsAudioTranscription);
        options.AudioModelPath = llamaSettings.AudioModelPath;
        options.AudioAdapterPath = llamaSettings.AudioAdapterPath;
        options.AudioContextSize = llamaSettings.AudioContextSize;
        options.AudioMaxOutputTokens = llamaSettings.AudioMaxOutputTokens;
        options.AudioTemperature = llamaSettings.AudioTemperature;
        // A blank requested language falls back to the configured default audio language.
        options.AudioDefaultLanguage = string.IsNullOrWhiteSpace(requestedLanguage)
            ? llamaSettings.AudioDefaultLanguage
            : requestedLanguage;
        // A fresh identifier per call, formatted as 32 hex digits without hyphens, distinguishes
        // each chunk request in diagnostics.
        options.AudioDiagnosticRequestId = Guid.NewGuid().ToString("N");
        options.AudioSourceContextItemId = sourceContextItemId;
        options.AudioChunkIndex = chunkIndex;
        options.AudioChunkCount = chunkCount;
        options.AudioSourceStartTime = sourceStartTime;
        options.AudioSourceEndTime = sourceEndTime;
        // Output is at least 256 tokens and context at least 4096 tokens, whatever smaller audio
        // values are configured.
        options.MaxTokens = Math.Max(VisionOutputReserveTokens, llamaSettings.AudioMaxOutputTokens);
        options.Temperature = llamaSettings.AudioTemperature;
        options.RequestedContextSize = Math.Max(LongStructuredOutputTokenFloor, llamaSettings.AudioContextSize);
        options.ResolvedContextSize = options.RequestedContextSize;
        // The chunk count in the routing text is shown as at least 1, so index 0 with count 0
        // reads "0/1".
        options.ModelRoutingReason = $"Audio transcription chunk {chunkIndex}/{Math.Max(1, chunkCount)}; includeTimecodes={includeTimecodes}";
        return options;
    }

    /// <summary>
    /// Local HTTP mode trusts the saved capability flag alone. Controlled server mode also needs
    /// both the vision model and mmproj paths set and present on disk at call time. Every other
    /// mode reports no support.
    /// </summary>
    private static bool SupportsImageUnderstanding(
        AppPreferences preferences,
        LlamaCppSettings llamaSettings,
        string processingMode)
    {
        if (processingMode == "LocalHttpApi")
        {
            return preferences.LocalHttpApiSupportsImageUnderstanding;
        }

        return processingMode == "ControlledLlamaCppServer" &&
               llamaSettings.SupportsImageUnderstanding &&
               !string.IsNullOrWhiteSpace(llamaSettings.VisionModelPath) &&
               !string.IsNullOrWhiteSpace(llamaSettings.MmprojPath) &&
               File.Exists(llamaSettings.VisionModelPath) &&
               File.Exists(llamaSettings.MmprojPath);
    }

    /// <summary>
    /// Produces the explanation paired with SupportsImageUnderstanding. In controlled mode it
    /// separates a disabled setting from an enabled setting whose model file is missing.
    /// </summary>
    private static string GetImageUnderstandingCapabilitySource(
        AppPreferences preferences,
        LlamaCppSettings llamaSettings,
        string processingMode,
        bool supportsImageUnderstanding)
    {
        if (processingMode == "LocalHttpApi")
        {
            return preferences.LocalHttpApiSupportsImageUnderstanding
                ? "Settings: Local HTTP provider/model supports image understanding"
                : "Settings: Local HTTP image understanding disabled";
        }

        if (processingMode == "ControlledLlamaCppServer")
        {
            return supportsImageUnderstanding
                ? "Settings: controlled llama.cpp vision model and mmproj exist"
                : llamaSettings.SupportsImageUnderstanding
                    ? "Settings: controlled llama.cpp image understanding enabled, but vision GGUF or mmproj is missing"
                    : "Settings: controlled llama.cpp image understanding disabled";
        }

        return "Current provider mode has no image-understanding implementation";
    }

    private static bool SupportsAudioTranscription(
        AppPreferences preferences,
        LlamaCppSettings llamaSettings,
        string processingMode)
    {
        // There is not yet a production controlled llama.cpp audio invocation in this WinUI flow.
        // Keep capability detection truthful even if older capability settings were saved.
        return false;
    }

    /// <summary>
    /// Checks run in order: disabled setting, then missing or absent audio model, then an adapter
    /// path that is set but not on disk; an unset adapter path passes. Only the first failing check
    /// is reported.
    /// </summary>
    private static string GetAudioTranscriptionCapabilitySource(
        LlamaCppSettings llamaSettings,
        string processingMode,
        bool supportsAudioTranscription)
    {
        if (supportsAudioTranscription)
        {
            return "Settings: audio-capable local runtime available";
        }

        if (processingMode == "ControlledLlamaCppServer")
        {
            if (!llamaSettings.SupportsAudioTranscription)
            {
                return "Settings: controlled llama.cpp audio transcription disabled";
            }

            if (string.IsNullOrWhiteSpace(llamaSettings.AudioModelPath) || !File.Exists(llamaSettings.AudioModelPath))
            {
                return "Settings: controlled llama.cpp audio transcription enabled, but audio GGUF is missing";
            }

            if (!string.IsNullOrWhiteSpace(llamaSettings.AudioAdapterPath) && !File.Exists(llamaSettings.AudioAdapterPath))
            {
                return "Settings: controlled llama.cpp audio adapter path is configured, but the file is missing";
            }

            return "Controlled llama.cpp audio runtime invocation is not yet wired for the installed local runtime";
        }

        return "Current provider mode has no audio-transcription implementation";
    }

    private static int GetControlledLlamaCppMaxTokens(AiTaskKind taskKind, int configuredMaxTokens)
    {
        // Listed long tasks get 4096 and MaterialDraft 3072. Unlisted kinds take the configured
        // value bounded to 512..3072, so 200 becomes 512 and 5000 becomes 3072.
        var taskFloor = taskKind switch
        {
            AiTaskKind.MaterialDraft => MaterialOutputTokenFloor,
            AiTaskKind.CreateText when AiPromptArchitectureOptions.EnableCreateTextPromptProfile => 1024,
            AiTaskKind.CreateText => LongStructuredOutputTokenFloor,
            AiTaskKind.MaterialVariation => LongStructuredOutputTokenFloor,
            AiTaskKind.FillInTheGap => LongStructuredOutputTokenFloor,
            AiTaskKind.WorksheetDraft => LongStructuredOutputTokenFloor,
            AiTaskKind.WorksheetSolution => LongStructuredOutputTokenFloor,
            AiTaskKind.LessonPlanDraft => LongStructuredOutputTokenFloor,
            AiTaskKind.WorksheetToLessonPlan => LongStructuredOutputTokenFloor,
            AiTaskKind.TeachingMaterialReview => LongStructuredOutputTokenFloor,
            AiTaskKind.StudentWorkFeedbackDraft => LongStructuredOutputTokenFloor,
            AiTaskKind.ReportGeneration => LongStructuredOutputTokenFloor,
            _ => Math.Min(MaterialOutputTokenFloor, Math.Max(512, configuredMaxTokens))
        };

        // CreateText under the prompt profile is fixed at 1024 even if configured higher.
        // Otherwise the result is the larger of the configured value and the floor: MaterialDraft
        // with 2000 gives 3072, and an unlisted kind configured at 5000 keeps 5000.
        return taskKind == AiTaskKind.CreateText && AiPromptArchitectureOptions.EnableCreateTextPromptProfile
            ? taskFloor
            : Math.Max(configuredMaxTokens, taskFloor);
    }

    private static int ResolveVisionMaxOutputTokens(
        VisionTaskKind visionKind,
        VisionDetailLevel detailLevel,
        int resolvedContextSize,
        int imageMaxTokens,
        int estimatedPromptTokens = 512)
    {
        // OCR output caps follow the detail level; image description is capped at 1024 at any
        // level.
        var presetOutputCap = visionKind == VisionTaskKind.OcrTranscription
            ? detailLevel switch
            {
                VisionDetailLevel.Fast => 1024,
                VisionDetailLevel.Standard => 2048,
                VisionDetailLevel.FineOcr => 4096,
                _ => 2048
            }
            : 1024;

        // Remaining room is the context (at least 4096) minus image tokens, the estimated prompt
        // and the 256 reserve, with negative inputs treated as 0.
        var reserve = Math.Max(LongStructuredOutputTokenFloor, resolvedContextSize)
                    - Math.Max(0, imageMaxTokens)
                    - Math.Max(0, estimatedPromptTokens)
                    - VisionOutputReserveTokens;
        // The result stays between 256 and the cap. OCR Standard with context 8192 and 1024 image
        // tokens leaves 6400, capped to 2048. Context 4096 with 4096 image tokens goes negative
        // and yields 256.
        return Math.Max(VisionOutputReserveTokens, Math.Min(presetOutputCap, Math.Max(VisionOutputReserveTokens, reserve)));
    }

    private static VisionRuntimeOptions ResolveVisionRuntimeOptions(
        LlamaCppSettings settings,
        VisionTaskKind visionKind,
        VisionDetailLevel? requestedDetailLevel)
    {
        // An explicit detail level wins. Otherwise an enabled override uses the saved level or
        // Standard, and without the override OCR defaults to Standard and other kinds to Fast.
        var detailLevel = requestedDetailLevel
            ?? (settings.VisionDetailOverrideEnabled
                ? settings.VisionDetailLevel ?? VisionDetailLevel.Standard
                : visionKind == VisionTaskKind.OcrTranscription
                    ? VisionDetailLevel.Standard
                    : VisionDetailLevel.Fast);

        // Preset token and batch values are used only when neither the override nor an explicit
        // request is present.
        if (!settings.VisionDetailOverrideEnabled && requestedDetailLevel is null)
        {
            return VisionRuntimeOptions.ForPreset(detailLevel).Normalize();
        }

        // An explicit request with the override disabled still takes token and batch sizes from
        // saved settings, but records the override as not enabled.
        return new VisionRuntimeOptions
        {
            DetailLevel = detailLevel,
            ImageMinTokens = settings.VisionImageMinTokens,
            ImageMaxTokens = settings.VisionImageMaxTokens,
            BatchSize = settings.VisionBatchSize,
            UBatchSize = settings.VisionUBatchSize,
            IsUserOverrideEnabled = settings.VisionDetailOverrideEnabled
        }.Normalize();
    }

    /// <summary>
    /// Non-positive preferences fall back to 4096. Worksheet and lesson kinds take the configured
    /// value as is, so 2000 stays 2000. Material-based kinds are floored at 4096, so 2000 becomes
    /// 4096, and student feedback is fixed at 2400.
    /// </summary>
    private static int GetMaxTokensForTask(AppPreferences preferences, AiTaskKind taskKind)
    {
        return taskKind switch
        {
            AiTaskKind.WorksheetDraft => PositiveOrDefault(preferences.AiMaxTokensWorksheet, LongStructuredOutputTokenFloor),
            AiTaskKind.LessonPlanDraft => PositiveOrDefault(preferences.AiMaxTokensLesson, LongStructuredOutputTokenFloor),
            AiTaskKind.WorksheetToLessonPlan => PositiveOrDefault(preferences.AiMaxTokensLesson, LongStructuredOutputTokenFloor),
            AiTaskKind.TeachingMaterialReview => PositiveOrDefault(preferences.AiMaxTokensLesson, LongStructuredOutputTokenFloor),
            AiTaskKind.StudentWorkFeedbackDraft => 2400,
            AiTaskKind.ReportGeneration => AtLeast(PositiveOrDefault(preferences.AiMaxTokensMaterial, LongStructuredOutputTokenFloor), LongStructuredOutputTokenFloor),
            AiTaskKind.MaterialVariation => AtLeast(PositiveOrDefault(preferences.AiMaxTokensMaterial, LongStructuredOutputTokenFloor), LongStructuredOutputTokenFloor),
            AiTaskKind.FillInTheGap => AtLeast(PositiveOrDefault(preferences.AiMaxTokensMaterial, LongStructuredOutputTokenFloor), LongStructuredOutputTokenFloor),
            AiTaskKind.CreateText => AiPromptArchitectureOptions.EnableCreateTextPromptProfile
                ? 1024
                : AtLeast(PositiveOrDefault(preferences.AiMaxTokensMaterial, LongStructuredOutputTokenFloor), LongStructuredOutputTokenFloor),
            AiTaskKind.MaterialDraft => AtLeast(PositiveOrDefault(preferences.AiMaxTokensMaterial, LongStructuredOutputTokenFloor), LongStructuredOutputTokenFloor),
            _ => PositiveOrDefault(preferences.AiMaxTokensMaterial, LongStructuredOutputTokenFloor)
        };
    }

    /// <summary>
    /// These kinds receive the 180-second timeout floor in CreateForTask.
    /// </summary>
    private static bool IsLongStructuredOutputTask(AiTaskKind taskKind)
    {
        return taskKind is AiTaskKind.MaterialDraft or
               AiTaskKind.MaterialVariation or
               AiTaskKind.CreateText or
               AiTaskKind.FillInTheGap or
               AiTaskKind.WorksheetDraft or
               AiTaskKind.LessonPlanDraft or
               AiTaskKind.WorksheetToLessonPlan or
               AiTaskKind.TeachingMaterialReview or
               AiTaskKind.StudentWorkFeedbackDraft or
               AiTaskKind.ReportGeneration;
    }

    private static int AtLeast(int value, int floor)
    {
        return Math.Max(value, floor);
    }

    private static int PositiveOrDefault(int value, int fallback)
    {
        return value <= 0 ? fallback : value;
    }

    private static double Clamp(double value, double min, double max)
    {
        // NaN is mapped to the minimum here because Math.Min and Math.Max would pass it through
        // unchanged.
        if (double.IsNaN(value))
        {
            return min;
        }

        return Math.Min(max, Math.Max(min, value));
    }

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, or an empty string when all
    /// are null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Before the machine configuration is initialized a fresh AppPreferences is used, so its
    /// default values go through the same normalization as saved ones.
    /// </summary>
    private AppPreferences GetMachineRuntimePreferences()
    {
        return _machineConfiguration.IsInitialized
            ? _machineConfiguration.Current.CreateRuntimeProjection()
            : new AppPreferences();
    }
}
