namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// How a gap-fill task helps the student find each answer. NoHints is the zero value, so an
/// unknown or missing setting gives gaps without any hint.
/// </summary>
public enum FillInTheGapHintMode
{
    NoHints,
    WordBankBeforeExercise,
    ParentheticalHintAfterSentence,
    ParentheticalHintAfterBlank,
    TranslationHint,
    PartOfSpeechHint,
    InitialLetterHint,
    InflectedFormBank,
    BaseFormBank,
    MixedScaffold
}
