/*
 * Reports the model runtime's status, ensures that a model meeting a ModelRequirement is loaded,
 * warm-loads the default model and stops the runtime. EnsureRuntimeReadyAsync has a default body,
 * so implementers need only EnsureModelAsync. That body copies the routing fields from
 * AiProviderOptions into a new ModelRequirement and forwards it together with the same token. It
 * maps RuntimeRequestId to OperationId and ForceNoMmprojOffloadForVision to
 * NoMmprojOffloadForVision. Modality is checked in order: Audio when IsAudioRequest is set,
 * otherwise Vision when IsVisionRequest is set, otherwise TextOnly. For example, if both flags are
 * true, the result is Audio.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IModelRuntimeService
{
    Task<ModelRuntimeStatus> GetCurrentStatusAsync();

    /// <summary>
    /// Both direct calls and the default EnsureRuntimeReadyAsync end here, so any change to how a
    /// requirement is handled affects both paths.
    /// </summary>
    Task<ModelRuntimeEnsureResult> EnsureModelAsync(ModelRequirement requirement, CancellationToken ct);

    /// <summary>
    /// Takes no requirement; the implementation chooses which model counts as the default.
    /// </summary>
    Task WarmLoadDefaultModelAsync(CancellationToken ct);

    /// <summary>
    /// Accepts a cancellation token, so a stop can be abandoned before it completes.
    /// </summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>
    /// Ensures the model the routed options ask for: the requirement is read back from what
    /// routing wrote onto the options (tier, context sizes, modality, vision settings).
    /// </summary>
    Task<ModelRuntimeEnsureResult> EnsureRuntimeReadyAsync(AiProviderOptions options, CancellationToken ct)
        => EnsureModelAsync(new ModelRequirement
        {
            OperationId = options.RuntimeRequestId,
            Modality = options.IsAudioRequest ? AiTaskModality.Audio : options.IsVisionRequest ? AiTaskModality.Vision : AiTaskModality.TextOnly,
            VisionKind = options.VisionKind,
            RequestedVisionDetailLevel = options.RequestedVisionDetailLevel,
            RequestedVisionProfileId = options.RequestedVisionProfileId,
            ModelTier = options.RequestedModelTier,
            PreferredModelTier = options.PreferredModelTier,
            ResolvedModelTier = options.ResolvedModelTier,
            RequestedContextSize = options.RequestedContextSize,
            ResolvedContextSize = options.ResolvedContextSize,
            OriginalRequestedContextSize = options.OriginalRequestedContextSize,
            AllowModelSwitch = options.AllowModelSwitch,
            TaskKind = options.TaskKind,
            Reason = options.ModelRoutingReason,
            FallbackUsed = options.ModelRoutingFallbackUsed,
            FallbackReason = options.ModelRoutingFallbackReason,
            ContextEscalationUsed = options.ContextEscalationUsed,
            ContextEscalationReason = options.ContextEscalationReason,
            ContextWindowWarning = options.ContextWindowWarning,
            AutomaticPerformanceRoutingAllowed = options.AutomaticPerformanceRoutingAllowed,
            PerformanceRoutingSuppressed = options.PerformanceRoutingSuppressed,
            PerformanceRoutingSuppressedReason = options.PerformanceRoutingSuppressedReason,
            NoMmprojOffloadForVision = options.ForceNoMmprojOffloadForVision
        }, ct);
}
