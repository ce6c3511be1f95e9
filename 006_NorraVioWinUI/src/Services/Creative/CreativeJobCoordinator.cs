/*
 * Maps the creative capability to a workload kind, takes a lease from the shared workload
 * orchestrator and runs the operation while holding that lease. None and any unlisted capability
 * run as text generation.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Creative;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Creative;

/// <summary>
/// Runs creative work inside the shared workload queue, so it never overlaps another AI workload.
/// Model-free add-ons run as text generation.
/// </summary>
public sealed class CreativeJobCoordinator : ICreativeJobCoordinator
{
    private readonly IEldeNorWorkloadOrchestrator _workloadOrchestrator;

    public CreativeJobCoordinator(IEldeNorWorkloadOrchestrator workloadOrchestrator)
    {
        _workloadOrchestrator = workloadOrchestrator;
    }

    public async Task<T> ExecuteHeavyAsync<T>(
        CreativeCapability capability,
        string reason,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        var kind = capability switch
        {
            CreativeCapability.ImageGeneration => EldeNorWorkloadKind.ImageGeneration,
            CreativeCapability.TextToSpeech => EldeNorWorkloadKind.TextToSpeech,
            CreativeCapability.MusicGeneration => EldeNorWorkloadKind.MusicGeneration,
            _ => EldeNorWorkloadKind.TextGeneration,
        };
        // The lease is disposed when the method returns or throws, which happens only after the
        // operation has finished. The lease therefore covers the whole run.
        using var lease = await _workloadOrchestrator.BeginWorkloadAsync(kind, reason, cancellationToken);
        return await operation(cancellationToken);
    }
}
