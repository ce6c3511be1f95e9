/*
 * A single request shape, so every value of this enum is WhisperCppCliTranscription.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum AudioRuntimeRequestShape
{
    WhisperCppCliTranscription
}
