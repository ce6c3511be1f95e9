using NorraVio.Repositories;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Applies the auto-configurator's recommendations for text, vision and audio; the configurator
/// saves only complete ones, so a module whose files are missing stays as it was.
/// </summary>
public sealed class StartupAiConfigurationService : IStartupAiConfigurationService
{
    private readonly IEldeNorAutoConfigurator _configurator;
    private readonly AppPreferencesRepository _preferences;

    public StartupAiConfigurationService(IEldeNorAutoConfigurator configurator, AppPreferencesRepository preferences)
    {
        _configurator = configurator;
        _preferences = preferences;
    }

    public async Task<StartupAiConfigurationResult> ConfigureExistingFilesAsync(CancellationToken cancellationToken = default)
    {
        var preferences = _preferences.Get();
        var text = await _configurator.BuildTextRecommendationAsync(preferences, cancellationToken);
        await _configurator.ApplyTextRecommendationAsync(text, cancellationToken);
        var vision = await _configurator.BuildVisionRecommendationAsync(preferences, cancellationToken);
        await _configurator.ApplyVisionRecommendationAsync(vision, cancellationToken);
        var audio = await _configurator.BuildAudioRecommendationAsync(preferences, cancellationToken);
        await _configurator.ApplyAudioRecommendationAsync(audio, cancellationToken);
        return new StartupAiConfigurationResult(text.IsComplete, vision.IsComplete, audio.IsComplete);
    }
}
