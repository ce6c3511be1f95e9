/*
 * Maps each supported transform to a semantic description: a mode identifier, an intent, the
 * change required, and a list of success criteria. Specs is built once, when the class is first
 * used, and the private Spec helper turns its trailing string arguments into the criteria list.
 * Get indexes the dictionary and All exposes every entry. Thirteen transforms are covered, more
 * than the six in the selection catalog; each of those six also has an entry here, so both
 * catalogs can be queried for any of them.
 */
namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// SuccessCriteria is typed as a read-only list; every entry built below supplies two or three
/// criteria.
/// </summary>
public sealed record TransformSemanticSpec(
    AiTextTransform Transform,
    string Mode,
    string Intent,
    string RequiredChange,
    IReadOnlyList<string> SuccessCriteria);

public static class TransformSemanticCatalog
{
    /// <summary>
    /// Indexer-style initializers assign rather than add, so a repeated key would silently replace
    /// the earlier entry instead of throwing. Mode strings are lowercase snake case and mostly
    /// follow the enum name, but Differentiate maps to adapt_to_classroom, so code keyed on Mode
    /// must not assume it converts from the enum name.
    /// </summary>
    static readonly IReadOnlyDictionary<AiTextTransform, TransformSemanticSpec> Specs = new Dictionary<AiTextTransform, TransformSemanticSpec>
    {
        [AiTextTransform.Improve] = Spec(AiTextTransform.Improve, "improve", "Improve clarity, precision and usefulness.", "Make concrete wording or content improvements; do not merely repeat the input.", "clearer", "more precise", "more useful for the same field"),
        [AiTextTransform.GrammarSpelling] = Spec(AiTextTransform.GrammarSpelling, "grammar_spelling", "Correct grammar, spelling and punctuation only.", "Make only necessary linguistic corrections and preserve facts, meaning, tone and structure.", "linguistically correct", "meaning unchanged"),
        [AiTextTransform.Rephrase] = Spec(AiTextTransform.Rephrase, "rephrase", "Express the same relevant educational meaning in distinctly different wording.", "Change the wording and sentence construction while preserving meaning.", "recognizably different wording", "same educational meaning"),
        [AiTextTransform.Simplify] = Spec(AiTextTransform.Simplify, "simplify", "Reduce linguistic or conceptual complexity for the current grade and learning situation.", "Use simpler vocabulary and sentence structure without losing essential content.", "lower complexity", "essential meaning preserved"),
        [AiTextTransform.Shorten] = Spec(AiTextTransform.Shorten, "shorten", "Make the content materially shorter and more concise.", "Remove redundancy and secondary detail while retaining the core educational meaning.", "shorter than the input", "core meaning preserved"),
        [AiTextTransform.Expand] = Spec(AiTextTransform.Expand, "expand", "Add relevant, field-appropriate specificity or detail.", "Make the result materially more developed than the input; add useful detail rather than filler.", "more specific or detailed", "field role preserved"),
        [AiTextTransform.MakeEasier] = Spec(AiTextTransform.MakeEasier, "make_easier", "Reduce linguistic and cognitive complexity for the intended audience.", "Simplify vocabulary, sentence structure, scaffolding and/or cognitive demand without losing essential subject content.", "easier for the intended audience", "subject meaning preserved"),
        [AiTextTransform.MakeHarder] = Spec(AiTextTransform.MakeHarder, "make_harder", "Increase appropriate sophistication, depth or challenge.", "Increase reasoning demand or conceptual depth without merely lengthening sentences or adding obscure vocabulary.", "more challenging", "correctness and purpose preserved"),
        [AiTextTransform.Translate] = Spec(AiTextTransform.Translate, "translate", "Translate faithfully into the explicitly requested target language.", "Preserve meaning, educational terminology, artifact purpose and useful structure. Do not add or remove content.", "target language used", "meaning preserved"),
        [AiTextTransform.Evaluate] = Spec(AiTextTransform.Evaluate, "evaluate", "Evaluate the artifact's quality and provide a concise diagnosis with actionable suggestions.", "Return a review, not replacement prose. Analyze criteria appropriate to the artifact role and leave the original unchanged.", "artifact-aware evaluation", "actionable suggestions", "original remains unchanged"),
        [AiTextTransform.Vary] = Spec(AiTextTransform.Vary, "vary", "Create a pedagogically equivalent but meaningfully different variation.", "Change the example, angle or formulation while retaining the field's purpose.", "meaningfully different version", "same pedagogical function"),
        [AiTextTransform.Differentiate] = Spec(AiTextTransform.Differentiate, "adapt_to_classroom", "Adapt the content to the actual classroom, subject, grade and teaching context.", "Introduce concrete changes that make the content fit the supplied classroom context.", "classroom-specific adaptation", "educational intent preserved"),
        [AiTextTransform.AdaptToLearningLevel] = Spec(AiTextTransform.AdaptToLearningLevel, "adapt_to_learning_level", "Adapt language and cognitive demand to the current learners.", "Change vocabulary, scaffolding and/or cognitive demand to match the supplied grade and learning level.", "level-appropriate wording", "level-appropriate cognitive demand")
    };

    /// <summary>
    /// The params array becomes the criteria list as is, so Spec(t, m, i, r, "clearer", "more
    /// precise") yields a two-item list in argument order.
    /// </summary>
    static TransformSemanticSpec Spec(AiTextTransform transform, string mode, string intent, string requiredChange, params string[] successCriteria)
        => new(transform, mode, intent, requiredChange, successCriteria);

    /// <summary>
    /// Throws KeyNotFoundException for any enum value without an entry, as the dictionary indexer
    /// does.
    /// </summary>
    public static TransformSemanticSpec Get(AiTextTransform transform) => Specs[transform];
    /// <summary>
    /// Enumerates the dictionary values, an order that Dictionary does not guarantee.
    /// </summary>
    public static IEnumerable<TransformSemanticSpec> All => Specs.Values;
}
