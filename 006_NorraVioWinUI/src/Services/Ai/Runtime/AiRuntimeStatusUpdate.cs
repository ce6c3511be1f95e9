/*
 * Carries one snapshot of an AI runtime's state as a plain mutable object whose properties are set
 * independently, with no validation or links between them. Text properties start as empty strings
 * rather than null. The nullable task kind, model tiers, process id, tokens per second and runtime
 * state can say "not known" apart from a default value.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiRuntimeStatusUpdate
{
    /// <summary>
    /// Defaults to the UTC time at construction, so an instance carries a timestamp even when no
    /// caller sets one.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
    public AiRuntimePhase Phase { get; set; }
    public Models.Ai.AiTaskKind? TaskKind { get; set; }
    public Models.Ai.Runtime.ModelTier? RequestedModelTier { get; set; }
    public Models.Ai.Runtime.ModelTier? ModelTier { get; set; }
    public string ProviderName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ModelPath { get; set; } = string.Empty;
    public string ModelFileName { get; set; } = string.Empty;
    public string RoutingReason { get; set; } = string.Empty;
    public string FallbackReason { get; set; } = string.Empty;
    public string LastIssue { get; set; } = string.Empty;
    public bool FallbackUsed { get; set; }
    public DateTimeOffset OperationStartedUtc { get; set; }
    public DateTimeOffset PhaseStartedUtc { get; set; }
    public int ContextSize { get; set; }
    public int Port { get; set; }
    public int? ProcessId { get; set; }
    public int TimeoutSeconds { get; set; }
    public int DurationMs { get; set; }
    public double? TokensPerSecond { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceWarning { get; set; } = string.Empty;
    public Models.Ai.Runtime.LlamaCppRuntimeState? RuntimeState { get; set; }
}
