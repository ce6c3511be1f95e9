using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Provider abstraction for generation runtimes used by NorraVio.
/// Implementations run against runtime services, currently the managed llama.cpp server.
/// </summary>
public interface IAiProvider
{
    /// <summary>
    /// Name used to tell runtimes apart.
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// The prompt package is already built; the provider only runs it against the configured
    /// runtime.
    /// </summary>
    Task<AiTaskResult> GenerateAsync(
        PromptPackage promptPackage,
        AiProviderOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the models the runtime reports for the given options, which may come back empty.
    /// </summary>
    Task<IReadOnlyList<string>> GetAvailableModelsAsync(
        AiProviderOptions options,
        CancellationToken cancellationToken = default);
}
