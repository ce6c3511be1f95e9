/*
 * Gives each activity or content intent a string id whose value equals the member name, so intent
 * ids can be written, stored and compared without literal text. The strings are plain values:
 * matching follows whatever comparison the caller uses, and this class accepts or rejects nothing
 * by itself.
 */
namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// As const fields, the values are copied into each compiled caller. Changing a value therefore
/// needs those callers rebuilt, and strings already stored keep the old text.
/// </summary>
public static class MaterialActivityIntentIds
{
    public const string ReadingComprehension = "ReadingComprehension";
    public const string ListeningComprehension = "ListeningComprehension";
    public const string GrammarPractice = "GrammarPractice";
    public const string VocabularyPractice = "VocabularyPractice";
    public const string WritingTask = "WritingTask";
    public const string SpeakingPrompt = "SpeakingPrompt";
    public const string DiscussionPrompt = "DiscussionPrompt";
    public const string TextProduction = "TextProduction";
    public const string QuestionsToText = "QuestionsToText";
    public const string MultipleChoice = "MultipleChoice";
    public const string FillInTheGap = "FillInTheGap";
    public const string Matching = "Matching";
    public const string TrueFalse = "TrueFalse";
    public const string ShortAnswer = "ShortAnswer";
    public const string OpenQuestions = "OpenQuestions";
    public const string WhoSaysWhat = "WhoSaysWhat";
    public const string Sequencing = "Sequencing";
    public const string NoteTakingTable = "NoteTakingTable";
    public const string Explanation = "Explanation";
    public const string NotebookEntry = "NotebookEntry";
    public const string BoardPlan = "BoardPlan";
    public const string Timeline = "Timeline";
    public const string ComparisonTable = "ComparisonTable";
    public const string SourceProfile = "SourceProfile";
    public const string CauseEffectChain = "CauseEffectChain";
    public const string ThesisEvidenceExplanation = "ThesisEvidenceExplanation";
    public const string GraduatedHints = "GraduatedHints";
    public const string ThreeLevelVersion = "ThreeLevelVersion";
    public const string Summary = "Summary";
    public const string WorksheetSectionCandidate = "WorksheetSectionCandidate";
    public const string SourceText = "SourceText";
    public const string TranscriptOrDialogue = "TranscriptOrDialogue";
    public const string GrammarReference = "GrammarReference";
    public const string VocabularyReference = "VocabularyReference";
    public const string EvaluationRubric = "EvaluationRubric";
    public const string TeacherNote = "TeacherNote";
    /// <summary>
    /// Unknown is an ordinary string like the rest, and nothing in this class maps an unrecognised
    /// id to it.
    /// </summary>
    public const string Unknown = "Unknown";
}
