/*
 * Probes the runtime at a configured path, bounded by a timeout, and returns a
 * LlamaRuntimeProbeResult.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILlamaRuntimeProbeService
{
    Task<LlamaRuntimeProbeResult> ProbeAsync(string configuredRuntimePath, TimeSpan timeout, CancellationToken cancellationToken = default);
}
