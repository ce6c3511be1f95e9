/*
 * Supplies the menu label and intent text for the six text transforms offered on a selection,
 * keyed by transform value. CanonicalTransforms gives the six in a fixed order, Specs holds one
 * spec for each, Get looks a spec up by key, and All returns the dictionary's values.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed record SelectionTransformSpec(
    AiTextTransform Transform,
    string Label,
    string Intent,
    bool RequiresTargetLanguage = false,
    bool UsesAudienceLevel = false);

public static class SelectionTransformCatalog
{
    /// <summary>
    /// Expression-bodied, so each read builds a new list in this fixed order; its six values match
    /// the Specs keys one for one.
    /// </summary>
    public static IReadOnlyList<AiTextTransform> CanonicalTransforms =>
    [
        AiTextTransform.GrammarSpelling,
        AiTextTransform.Shorten,
        AiTextTransform.Expand,
        AiTextTransform.MakeEasier,
        AiTextTransform.MakeHarder,
        AiTextTransform.Translate
    ];

    /// <summary>
    /// Only Translate sets RequiresTargetLanguage and only MakeEasier and MakeHarder set
    /// UsesAudienceLevel; the other entries keep both flags false.
    /// </summary>
    static readonly IReadOnlyDictionary<AiTextTransform, SelectionTransformSpec> Specs = new Dictionary<AiTextTransform, SelectionTransformSpec>
    {
        [AiTextTransform.GrammarSpelling] = new(AiTextTransform.GrammarSpelling, "Grammar & Spelling", "Correct only grammar, spelling and punctuation."),
        [AiTextTransform.Shorten] = new(AiTextTransform.Shorten, "Shorten", "Shorten the selected text while preserving its essential meaning."),
        [AiTextTransform.Expand] = new(AiTextTransform.Expand, "Expand", "Add useful detail to the selected text without changing its role."),
        [AiTextTransform.MakeEasier] = new(AiTextTransform.MakeEasier, "Make easier", "Make the selected text easier for the intended audience while preserving meaning.", UsesAudienceLevel: true),
        [AiTextTransform.MakeHarder] = new(AiTextTransform.MakeHarder, "Make harder", "Increase appropriate sophistication or challenge while preserving correctness.", UsesAudienceLevel: true),
        [AiTextTransform.Translate] = new(AiTextTransform.Translate, "Translate into…", "Translate the selected text faithfully into the chosen target language.", RequiresTargetLanguage: true)
    };

    /// <summary>
    /// Indexes the dictionary directly, so a transform without an entry, such as Improve, throws
    /// KeyNotFoundException.
    /// </summary>
    public static SelectionTransformSpec Get(AiTextTransform transform) => Specs[transform];

    /// <summary>
    /// Follows the dictionary's enumeration order, which Dictionary does not guarantee; use
    /// CanonicalTransforms when order matters.
    /// </summary>
    public static IEnumerable<SelectionTransformSpec> All => Specs.Values;
}
