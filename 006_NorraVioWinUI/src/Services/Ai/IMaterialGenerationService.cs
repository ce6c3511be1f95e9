/*
 * Runs one AI task request with provider options asynchronously, with optional cancellation, and
 * returns the task result.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public interface IMaterialGenerationService
{
    Task<AiTaskResult> RunAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        CancellationToken cancellationToken = default);
}
