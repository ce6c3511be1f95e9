using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Short-lived process-owned diagnostic. This does not elect a runtime and does
/// not certify a device as authoritative.
/// </summary>
public interface ILlamaDeviceSmokeBenchmarkService
{
    /// <summary>
    /// Probes one device per call; the result is diagnostic only and must never be taken as a
    /// runtime choice.
    /// </summary>
    Task<LlamaDeviceSmokeBenchmarkResult> TryRunAsync(
        LlamaCppSettings settings,
        LlamaCppModelProfile profile,
        LlamaCppDeviceInfo device,
        CancellationToken ct);
}
