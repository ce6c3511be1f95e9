using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Provider-specific request-shape transport used by the local audio runtime probe.
///
/// Sender implementations send already-fixed non-secret synthetic metadata to a local
/// runtime. They must not call external APIs, select runtimes or models, inspect files,
/// or parse hidden local paths.
/// </summary>
public interface ILocalAudioTranscriptionSender
{
    /// <summary>
    /// Callers pick a sender by request shape; more than one sender may exist, one per shape.
    /// </summary>
    bool Supports(AudioRuntimeRequestShape requestShape);

    Task<AudioTranscriptionSendResult> SendAsync(
        AudioTranscriptionSendRequest request,
        CancellationToken cancellationToken = default);
}
