/*
 * Mutable bag of settings and runtime outcomes for one model-provider call, covering endpoint,
 * sampling, context sizing, model-tier routing, vision, audio and privacy switches. Every member
 * is an auto-property, so nothing here checks ranges or keeps related values consistent. Callers
 * fill in requested values and read or write the resolved and reporting fields themselves. Because
 * it is a class, every holder of the same instance sees the others' changes.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class AiProviderOptions
{
    public double LocalHttpRepeatPenalty { get; set; }
    public AiTaskKind TaskKind { get; set; }
    public bool StudentFeedbackNativeReasoning { get; set; }
    public string RuntimeRequestId { get; set; } = string.Empty;
    public string RuntimeInstanceId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an HTTP endpoint on the IPv4 loopback address, port 1234, path /v1.
    /// </summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:1234/v1";
    public string ModelName { get; set; } = string.Empty;
    public double Temperature { get; set; } = 0.7;
    public int MaxTokens { get; set; } = 4096;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Defaults to true; the class only stores the flag and never compares it against BaseUrl.
    /// </summary>
    public bool AllowOnlyLocalEndpoints { get; set; } = true;
    public string AiProcessingMode { get; set; } = "LocalHttpApi";
    /// <summary>
    /// Default of 8192, kept separately from RequestedContextSize and ResolvedContextSize below.
    /// </summary>
    public int LocalHttpContextWindow { get; set; } = 8192;
    /// <summary>
    /// Defaults to -1 rather than zero, as does LocalHttpSeed.
    /// </summary>
    public int LocalHttpGpuOffloadLayers { get; set; } = -1;
    public double LocalHttpTopP { get; set; } = 0.95;
    public int LocalHttpSeed { get; set; } = -1;
    /// <summary>
    /// Resolved and preferred tiers start at Default, while RequestedModelTier is left at the
    /// enum's zero value.
    /// </summary>
    public Runtime.ModelTier ResolvedModelTier { get; set; } = Runtime.ModelTier.Default;
    public string ModelRoutingReason { get; set; } = string.Empty;
    public bool AllowModelSwitch { get; set; } = true;
    public Runtime.ModelTier PreferredModelTier { get; set; } = Runtime.ModelTier.Default;
    public Runtime.ModelTier RequestedModelTier { get; set; }
    /// <summary>
    /// Requested and resolved context sizes both start at zero and are independent; the escalation
    /// and reload fields below are separate reporting values that nothing here sets.
    /// </summary>
    public int RequestedContextSize { get; set; }
    public int ResolvedContextSize { get; set; }
    public bool AutomaticPerformanceRoutingAllowed { get; set; }
    public bool PerformanceRoutingSuppressed { get; set; }
    public string PerformanceRoutingSuppressedReason { get; set; } = string.Empty;
    public bool ContextEscalationUsed { get; set; }
    public int OriginalRequestedContextSize { get; set; }
    public string ContextEscalationReason { get; set; } = string.Empty;
    public string ContextWindowWarning { get; set; } = string.Empty;
    public bool ContextReloadOccurred { get; set; }
    public int PreviousContextSize { get; set; }
    public int NewContextSize { get; set; }
    public bool RuntimeModelPathUnchanged { get; set; }
    /// <summary>
    /// Elapsed and load durations are plain int milliseconds that default to zero.
    /// </summary>
    public int RuntimeOperationElapsedMs { get; set; }
    public int RuntimePhaseElapsedMs { get; set; }
    public string RuntimePhase { get; set; } = string.Empty;
    public bool ModelRoutingFallbackUsed { get; set; }
    public string ModelRoutingFallbackReason { get; set; } = string.Empty;
    public bool RuntimeModelSwitchOccurred { get; set; }
    public bool RuntimeModelAlreadyReady { get; set; }
    public int RuntimeModelLoadDurationMs { get; set; }
    public bool WorkloadLeaseOwnedByCapabilityBroker { get; set; }
    public bool SupportsImageUnderstanding { get; set; }
    public bool IsVisionRequest { get; set; }
    public string ImageUnderstandingCapabilitySource { get; set; } = string.Empty;
    public bool SupportsAudioTranscription { get; set; }
    public bool IsAudioRequest { get; set; }
    public string AudioTranscriptionCapabilitySource { get; set; } = string.Empty;
    public string AudioModelPath { get; set; } = string.Empty;
    public string AudioAdapterPath { get; set; } = string.Empty;
    /// <summary>
    /// The audio language defaults to the string Auto; the other audio tuning values default to
    /// zero or empty.
    /// </summary>
    public string AudioDefaultLanguage { get; set; } = "Auto";
    public int AudioContextSize { get; set; }
    public int AudioMaxOutputTokens { get; set; }
    public double AudioTemperature { get; set; }
    public string AudioDiagnosticRequestId { get; set; } = string.Empty;
    public string AudioDiagnosticLogPath { get; set; } = string.Empty;
    /// <summary>
    /// Chunk index and count are independent ints, and nothing here checks that the index falls
    /// below the count.
    /// </summary>
    public int AudioChunkIndex { get; set; }
    public int AudioChunkCount { get; set; }
    public TimeSpan AudioSourceStartTime { get; set; }
    public TimeSpan AudioSourceEndTime { get; set; }
    public string AudioSourceContextItemId { get; set; } = string.Empty;
    public string RequestedVisionProfileId { get; set; } = string.Empty;
    /// <summary>
    /// VisionKind and RequestedVisionDetailLevel are nullable, so an unset request stays
    /// distinguishable, while VisionDetailLevel always holds a value, Standard by default.
    /// </summary>
    public NorraVio.Models.VisionTaskKind? VisionKind { get; set; }
    public NorraVio.Models.VisionDetailLevel? RequestedVisionDetailLevel { get; set; }
    public NorraVio.Models.VisionDetailLevel VisionDetailLevel { get; set; } = NorraVio.Models.VisionDetailLevel.Standard;
    public int VisionImageMinTokens { get; set; }
    public int VisionImageMaxTokens { get; set; }
    public int VisionBatchSize { get; set; }
    public int VisionUBatchSize { get; set; }
    public bool VisionContextOverride { get; set; }
    public int VisionOriginalRequestedContextSize { get; set; }
    public bool ForceNoMmprojOffloadForVision { get; set; }
    public bool VisionRetryWithoutMmprojOffloadAttempted { get; set; }
    public string OcrDiagnosticRequestId { get; set; } = string.Empty;
    public string OcrDiagnosticLogPath { get; set; } = string.Empty;
    /// <summary>
    /// Both privacy-pass requirements default to true, so they stay on unless a caller clears them.
    /// </summary>
    public bool RequirePrivacyPassForApiStudentAi { get; set; } = true;
    public bool RequirePrivacyPassForControlledLocalRunnerStudentAi { get; set; } = true;
}
