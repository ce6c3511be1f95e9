/*
 * Holds the resolved Fill-in-the-Gap target, context theme, teacher lists and hint mode, and
 * renders them as a fixed block of labeled prompt lines. The three list-text properties supply
 * placeholder sentences when their list is empty, so an empty list never leaves its prompt line
 * blank after the label.
 */
namespace NorraVio.WinUI.Services.Ai;

public sealed record FillInTheGapTargetContract(
    string PrimaryTestTarget,
    string ContextTheme,
    string LearningObjectiveBackground,
    string SourceVocabularyOrContent,
    IReadOnlyList<string> FocusItems,
    IReadOnlyList<string> MustHaves,
    IReadOnlyList<string> MustNotHaves,
    string ValidAnswerTypes,
    string InvalidAnswerTypes,
    NorraVio.WinUI.Models.Ai.FillInTheGapHintMode HintMode)
{
    /// <summary>
    /// Items are joined with a comma and a space, so ["verbs", "tense"] gives "verbs, tense".
    /// </summary>
    public string RequiredTargetsText => MustHaves.Count == 0
        ? "No explicit must-haves provided."
        : string.Join(", ", MustHaves);

    public string ForbiddenTargetsText => MustNotHaves.Count == 0
        ? "No explicit must-not-haves provided."
        : string.Join(", ", MustNotHaves);

    public string FocusItemsText => FocusItems.Count == 0
        ? "No explicit Focus items provided."
        : string.Join(", ", FocusItems);

    /// <summary>
    /// Builds eleven lines in a fixed order, joined with the platform newline; the third line is a
    /// constant instruction that keeps theme and answer target apart, and the hint mode is written
    /// through the enum's ToString.
    /// </summary>
    public string ToPromptBlock()
    {
        return string.Join(
            Environment.NewLine,
            [
                $"Primary test target: {PrimaryTestTarget}",
                $"Context/theme: {ContextTheme}",
                $"Context/theme describes what the sentences are about; answer target describes what students supply in the rendered gap. Do not confuse the two.",
                $"Learning objective/background: {LearningObjectiveBackground}",
                $"Source vocabulary/content: {SourceVocabularyOrContent}",
                $"Focus items: {FocusItemsText}",
                $"Must-haves: {RequiredTargetsText}",
                $"Must-not-haves: {ForbiddenTargetsText}",
                $"Valid answer types: {ValidAnswerTypes}",
                $"Invalid answer types: {InvalidAnswerTypes}",
                $"Hint mode: {HintMode}"
            ]);
    }
}
