/*
 * Carries the details of one AI runtime issue for logging as settable properties, with no behavior
 * of its own.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiRuntimeIssueLogMetadata
{
    /// <summary>
    /// String properties start as empty strings rather than null, so they can be logged without
    /// null checks.
    /// </summary>
    public string Provider { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// Both tiers are nullable, so an unset tier stays null instead of taking the enum's default
    /// value.
    /// </summary>
    public ModelTier? RequestedModelTier { get; set; }
    public ModelTier? ModelTier { get; set; }
    public string ModelFileName { get; set; } = string.Empty;
    public int ContextSize { get; set; }
    public int Port { get; set; }
    public int? ProcessId { get; set; }
    public int TimeoutSeconds { get; set; }
    public int DurationMs { get; set; }
    public string RuntimeStatus { get; set; } = string.Empty;
    public string FallbackReason { get; set; } = string.Empty;
    public string LastIssueSummary { get; set; } = string.Empty;
    public string OcrRequestId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
}
