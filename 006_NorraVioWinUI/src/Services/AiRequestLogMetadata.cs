/*
 * Collects per-request AI log fields as independent mutable properties with no logic of their own.
 * They cover task and provider, requested and used model tier with fallback details,
 * performance-routing and context-reload flags, timing, token estimates and device identity.
 * Strings start empty rather than null.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services;

public sealed class AiRequestLogMetadata
{
    public string TaskKind { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset tier stays apart from any real tier value; the requested and used
    /// tiers sit side by side with FallbackUsed.
    /// </summary>
    public ModelTier? RequestedModelTier { get; set; }
    public ModelTier? ModelTier { get; set; }
    public bool FallbackUsed { get; set; }
    public string FallbackReason { get; set; } = string.Empty;
    public bool AutomaticPerformanceRoutingAllowed { get; set; }
    public bool PerformanceRoutingSuppressed { get; set; }
    public string PerformanceRoutingSuppressedReason { get; set; } = string.Empty;
    public bool ContextEscalationUsed { get; set; }
    public int OriginalRequestedContextSize { get; set; }
    /// <summary>
    /// The previous and new context sizes sit beside this flag and default to 0 when not set.
    /// </summary>
    public bool ContextReloadOccurred { get; set; }
    public int PreviousContextSize { get; set; }
    public int NewContextSize { get; set; }
    public int RuntimeOperationElapsedMs { get; set; }
    public int RequestedMaxTokens { get; set; }
    public string RuntimePhase { get; set; } = string.Empty;
    public int ModelSwitchDurationMs { get; set; }
    public string ModelFileName { get; set; } = string.Empty;
    public int ContextSize { get; set; }
    public int DurationMs { get; set; }
    public bool Success { get; set; }
    public int PromptTokenEstimate { get; set; }
    public int OutputTokenEstimate { get; set; }
    public int TotalTokenEstimate { get; set; }
    /// <summary>
    /// Rates are nullable so a missing measurement is not logged as zero, while the token estimates
    /// above are plain integers that default to 0.
    /// </summary>
    public double? PromptTokensPerSecond { get; set; }
    public double? GenerationTokensPerSecond { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
}
