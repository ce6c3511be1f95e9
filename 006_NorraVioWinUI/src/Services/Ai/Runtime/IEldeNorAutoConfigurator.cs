/*
 * Builds and applies configuration recommendations for three modalities, text, vision and audio,
 * starting from the app preferences. Each modality has a Build method that returns an
 * EldeNorAutoConfigurationResult and an Apply method that takes such a result. A caller therefore
 * builds first, can inspect the result, and then passes it to the matching Apply method. Every
 * method is asynchronous and accepts an optional cancellation token.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IEldeNorAutoConfigurator
{
    Task<EldeNorAutoConfigurationResult> BuildTextRecommendationAsync(
        AppPreferences preferences,
        CancellationToken cancellationToken = default);

    Task<EldeNorAutoConfigurationResult> BuildVisionRecommendationAsync(
        AppPreferences preferences,
        CancellationToken cancellationToken = default);

    Task<EldeNorAutoConfigurationResult> BuildAudioRecommendationAsync(
        AppPreferences preferences,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no value, so the caller learns of completion only by awaiting it.
    /// </summary>
    Task ApplyTextRecommendationAsync(
        EldeNorAutoConfigurationResult recommendation,
        CancellationToken cancellationToken = default);

    Task ApplyVisionRecommendationAsync(
        EldeNorAutoConfigurationResult recommendation,
        CancellationToken cancellationToken = default);

    Task ApplyAudioRecommendationAsync(
        EldeNorAutoConfigurationResult recommendation,
        CancellationToken cancellationToken = default);
}
