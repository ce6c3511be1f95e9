/*
 * Derives a short Whisper profile label from a file name by case-insensitive substring matching
 * against ordered lists of size and quantization names.
 */
namespace NorraVio.WinUI.Models.ModelCatalog;

public static class WhisperModelProfileDetector
{
    public static string DetectProfile(string? fileName)
    {
        var lower = (fileName ?? string.Empty).ToLowerInvariant();
        // Order matters: "large-v3-turbo" is checked before "large-v3", so a turbo file is not
        // labelled plain large-v3.
        var size = FirstContained(lower, "large-v3-turbo", "large-v3", "medium", "small", "base", "tiny");
        var quant = FirstContained(lower, "q8_0", "q5_1", "q5_0");
        if (string.IsNullOrWhiteSpace(size) && string.IsNullOrWhiteSpace(quant))
        {
            return string.Empty;
        }

        // When no size matches, Trim drops the leading space, so "model-q8_0.bin" gives "q8_0".
        return string.IsNullOrWhiteSpace(quant) ? size : $"{size} {quant}".Trim();
    }

    private static string FirstContained(string value, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (value.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return string.Empty;
    }
}
