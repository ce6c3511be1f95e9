/*
 * String constants naming the kinds of worksheet material, each value spelled exactly as its field
 * name, so a kind can be kept and compared as plain text.
 */
namespace NorraVio.WinUI.Services.Materials;

public static class WorksheetMaterialKinds
{
    /// <summary>
    /// Being const, each value is copied into the code that uses it at compile time, and string
    /// equality on these values is ordinal and case-sensitive.
    /// </summary>
    public const string GapFill = "GapFill";
    public const string MultipleChoice = "MultipleChoice";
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
    public const string Unknown = "Unknown";
}
