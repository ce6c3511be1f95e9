namespace NorraVio.Models;

/// <summary>
/// The chosen mode of each AI pipeline, stored as the names of AiPipelineMode. A blank mode means
/// the user never chose one; Normalize turns blank and unknown modes into Automatic.
/// </summary>
public sealed class AiPipelinePreferences
{
    public string LargeLanguageModelMode { get; set; } = string.Empty;
    public string ImageVisionMode { get; set; } = string.Empty;
    public string AudioSpeechMode { get; set; } = string.Empty;
    public string ImageGenerationMode { get; set; } = string.Empty;
    public string VideoGenerationMode { get; set; } = string.Empty;
    public string TextToSpeechMode { get; set; } = string.Empty;
    public string SongwritingMode { get; set; } = string.Empty;

    private static readonly string[] KnownModes = ["Automatic", "NorraVioCloud", "ManualLocalEndpoint", "ExternalApi"];

    /// <summary>
    /// Changes this instance in place and returns it, so callers that must keep the original
    /// normalize a copy.
    /// </summary>
    public AiPipelinePreferences Normalize()
    {
        LargeLanguageModelMode = NormalizeMode(LargeLanguageModelMode);
        ImageVisionMode = NormalizeMode(ImageVisionMode);
        AudioSpeechMode = NormalizeMode(AudioSpeechMode);
        ImageGenerationMode = NormalizeMode(ImageGenerationMode);
        VideoGenerationMode = NormalizeMode(VideoGenerationMode);
        TextToSpeechMode = NormalizeMode(TextToSpeechMode);
        SongwritingMode = NormalizeMode(SongwritingMode);
        return this;
    }

    /// <summary>
    /// Matches the known mode names case-insensitively; anything else becomes Automatic.
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        var trimmed = mode?.Trim() ?? string.Empty;
        return KnownModes.FirstOrDefault(known => string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase)) ?? "Automatic";
    }
}
