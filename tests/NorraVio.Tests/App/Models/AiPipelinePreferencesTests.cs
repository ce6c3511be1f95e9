/*
 * Checks how stored AI pipeline mode strings are normalized. Matching ignores case and surrounding
 * spaces, and an unmatched name or null falls back to Automatic. Normalize fills the unset
 * image-vision and songwriting modes in place and returns the same instance.
 */
using NorraVio.Models;
using Xunit;

namespace NorraVio.Tests.App.Models;

public sealed class AiPipelinePreferencesTests
{
    /// <summary>
    /// LocalHttpApi looks like a mode name but is not matched, so it falls back to Automatic just
    /// as null does.
    /// </summary>
    [Theory]
    [InlineData("manuallocalendpoint", "ManualLocalEndpoint")]
    [InlineData(" ExternalApi ", "ExternalApi")]
    [InlineData("LocalHttpApi", "Automatic")]
    [InlineData(null, "Automatic")]
    public void Mode_IsMatchedToAKnownModeOrAutomatic(string? stored, string expected) =>
        Assert.Equal(expected, AiPipelinePreferences.NormalizeMode(stored));

    [Fact]
    public void Normalize_FillsUnchosenModesAndKeepsChosenOnes()
    {
        var preferences = new AiPipelinePreferences { LargeLanguageModelMode = "norraviocloud" };

        var normalized = preferences.Normalize();

        // Assert.Same shows that Normalize changes and returns the receiver itself, so callers may
        // ignore the return value.
        Assert.Same(preferences, normalized);
        Assert.Equal(("NorraVioCloud", "Automatic", "Automatic"), (normalized.LargeLanguageModelMode, normalized.ImageVisionMode, normalized.SongwritingMode));
    }
}
