namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Declaration order fixes the underlying values at 0, 1 and 2.
/// </summary>
public enum AiProviderCapability
{
    TextGeneration,
    ImageUnderstanding,
    AudioUnderstanding
}
