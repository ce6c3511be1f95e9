using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IModelRuntimeService
{
    Task<ModelRuntimeStatus> GetCurrentStatusAsync();

    /// <summary>
    /// Ensure reports its outcome in the result; warm load and stop are separate calls.
    /// </summary>
    Task<ModelRuntimeEnsureResult> EnsureModelAsync(ModelRequirement requirement, CancellationToken ct);

    Task WarmLoadDefaultModelAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}
