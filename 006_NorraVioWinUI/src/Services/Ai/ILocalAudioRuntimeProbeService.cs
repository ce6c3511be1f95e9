using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public interface ILocalAudioRuntimeProbeService
{
    /// <summary>
    /// Raised when the speech status changes, so listeners need not poll CurrentSpeechStatus.
    /// </summary>
    event EventHandler<AudioRuntimeSpeechStatus>? SpeechStatusChanged;
    AudioRuntimeSpeechStatus CurrentSpeechStatus { get; }
    /// <summary>
    /// Explicit readiness probe. This is the path that can contact the local runtime, unlike the
    /// TryGet and Get members below.
    /// </summary>
    Task<AudioRuntimeProbeResult> ProbeAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Detects non-secret compatibility changes before any explicit readiness probe.
    /// This path never calls external or managed AI services and never persists recognized speech.
    /// </summary>
    bool TryGetVerifiedResultForCurrentConfiguration(out AudioRuntimeProbeResult result);

    /// <summary>
    /// Returns the recorded verification failure for the current saved configuration,
    /// or an empty string when the current configuration has no failure to explain.
    /// </summary>
    string GetVerificationFailureMessageForCurrentConfiguration();
    /// <summary>
    /// Works out the status from the saved configuration without running a probe.
    /// </summary>
    AudioRuntimeSpeechStatus GetSpeechStatusForCurrentConfiguration();
    /// <summary>
    /// Discards the stored verification, so readiness has to be proven again by a new probe.
    /// </summary>
    void ClearSavedAudioRuntimeVerification();

    /// <summary>
    /// Returns the local-only folder used to store the voice readiness result.
    /// The folder may not exist until the user runs a readiness probe.
    /// </summary>
    string GetLocalRuntimeStoreFolderPath();
}
