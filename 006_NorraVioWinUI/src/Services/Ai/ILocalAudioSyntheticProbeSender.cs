using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Transport seam for the synthetic readiness probe.
/// </summary>
public interface ILocalAudioSyntheticProbeSender
{
    /// <summary>
    /// When false, callers should not expect TrySendSyntheticProbeAsync to reach a runtime.
    /// </summary>
    bool IsImplemented { get; }
    Task<AudioSyntheticProbeSendResult> TrySendSyntheticProbeAsync(
        AudioSyntheticProbeRequest request,
        CancellationToken cancellationToken = default);
}
