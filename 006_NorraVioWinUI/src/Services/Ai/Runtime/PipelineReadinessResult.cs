using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Readiness of one eldeNor pipeline, with a generic display name used when none is set.
/// </summary>
public sealed class PipelineReadinessResult
{
    public NorraVio.WinUI.Models.Ai.Runtime.AiPipelineKind Pipeline { get; init; }
    public string DisplayName { get; init; } = "EldeNor pipeline";
    public PipelineReadinessState State { get; init; }
    public string Message { get; init; } = string.Empty;
}
