using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Unified whisper.cpp CLI audio runner foundation.
/// </summary>
public interface IWhisperCppCliAudioRunner
{
    /// <summary>
    /// Runs one audio request through the whisper.cpp command-line tool.
    /// </summary>
    Task<WhisperCppCliAudioResult> RunAsync(
        WhisperCppCliAudioRequest request,
        CancellationToken cancellationToken = default);
}
