namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Maps the capability tokens of repository model manifests to abilities. A token names an
/// ability in any case, with or without '-', '_' or '.' between the words, so
/// "create-and-edit-text" and "createAndEditText" both map to CreateAndEditText.
/// </summary>
public static class RepositoryCapabilityAbilityMapper
{
    public static bool TryMap(string capability, out TaiAbility ability)
    {
        ability = default;
        if (string.IsNullOrWhiteSpace(capability) || !char.IsLetter(capability[0])) return false;
        var name = capability.Replace("-", string.Empty).Replace("_", string.Empty).Replace(".", string.Empty);
        return Enum.TryParse(name, ignoreCase: true, out ability) && Enum.IsDefined(ability);
    }

    /// <summary>
    /// The capability id is the ability name, the key the installation manager uses for its rows.
    /// </summary>
    public static (string CapabilityId, string DisplayName) Display(TaiAbility ability) => (ability.ToString(), ability switch
    {
        TaiAbility.CreateAndEditText => "Create and edit text",
        TaiAbility.UnderstandImages => "Understand images",
        TaiAbility.UnderstandSpeech => "Understand speech",
        TaiAbility.CreateImages => "Create images",
        TaiAbility.CreateSpeech => "Create speech",
        TaiAbility.CreateMusic => "Create music",
        TaiAbility.EvaluateStudentWorkImages => "Evaluate student work images",
        _ => ability.ToString()
    });

    public static string Glyph(TaiAbility ability) => ability switch
    {
        TaiAbility.CreateAndEditText => "\uE70F",
        TaiAbility.UnderstandImages => "\uE890",
        TaiAbility.UnderstandSpeech => "\uE720",
        TaiAbility.CreateImages => "\uE91B",
        TaiAbility.CreateSpeech => "\uE767",
        TaiAbility.CreateMusic => "\uE8D6",
        TaiAbility.EvaluateStudentWorkImages => "\uE73E",
        _ => "\uE946"
    };
}
