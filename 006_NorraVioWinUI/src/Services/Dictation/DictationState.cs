/*
 * Four states that IDictationService.State reports; Unavailable is the zero, default value.
 */
namespace NorraVio.WinUI.Services.Dictation;

public enum DictationState
{
    Unavailable,
    Ready,
    Recording,
    Transcribing,
}
