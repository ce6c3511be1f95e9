namespace NorraVio.Models;

/// <summary>The variation kinds the material variation prompt knows, with their display labels.</summary>
public static class MaterialVariationKindLabels
{
    public static IReadOnlyList<MaterialVariationKindOption> Options { get; } =
    [
        new("Easier", "Easier"),
        new("MoreChallenging", "More challenging"),
        new("SameLevelAlternative", "Same level alternative"),
        new("Shorter", "Shorter"),
        new("LanguageSupport", "Language support"),
        new("ReadingWritingSupport", "Reading/writing support"),
        new("Custom", "Custom")
    ];

    /// <summary>Returns an empty label for an unknown kind.</summary>
    public static string GetLabel(string? variationKind) =>
        Options.FirstOrDefault(option => string.Equals(option.Kind, variationKind, StringComparison.OrdinalIgnoreCase))?.Label ?? string.Empty;
}
