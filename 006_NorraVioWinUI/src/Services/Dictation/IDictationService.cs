/*
 * Exposes state, availability and a change event, together with start, stop-and-transcribe
 * returning text, and cancel operations.
 */
namespace NorraVio.WinUI.Services.Dictation;

public interface IDictationService
{
    DictationState State { get; }
    bool IsAvailable { get; }

    event EventHandler<DictationStateChangedEventArgs>? StateChanged;

    Task StartRecordingAsync(CancellationToken cancellationToken = default);
    Task<string> StopAndTranscribeAsync(CancellationToken cancellationToken = default);
    Task CancelAsync();
}
