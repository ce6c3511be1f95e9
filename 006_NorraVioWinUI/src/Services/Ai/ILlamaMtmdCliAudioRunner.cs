/*
 * Runs one CLI audio request asynchronously, with optional cancellation, and returns its audio
 * result.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public interface ILlamaMtmdCliAudioRunner
{
    Task<LlamaMtmdCliAudioResult> RunAsync(
        LlamaMtmdCliAudioRequest request,
        CancellationToken cancellationToken = default);
}
