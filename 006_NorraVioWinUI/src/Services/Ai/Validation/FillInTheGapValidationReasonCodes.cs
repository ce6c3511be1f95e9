/*
 * String reason codes for fill-in-the-gap validation. Several members are aliases that share one
 * value, so different member names can produce the same string, and a string read back cannot tell
 * them apart.
 */
namespace NorraVio.WinUI.Services.Ai.Validation;

public static class FillInTheGapValidationReasonCodes
{
    public const string MissingStudentPage = "MissingStudentPage";
    public const string NoDetectableItems = "NoDetectableItems";
    /// <summary>
    /// Alias holding "NoDetectableItems", identical to NoDetectableItems, so == cannot separate the
    /// two.
    /// </summary>
    public const string MissingGapItemsInStudentPage = "NoDetectableItems";
    public const string NonGapTaskShape = "NonGapTaskShape";
    public const string MalformedNumbering = "MalformedNumbering";
    public const string MissingVisibleBlanks = "MissingVisibleBlanks";
    public const string MissingBlank = "MissingBlank";
    public const string MultipleBlanksInItem = "MultipleBlanksInItem";
    /// <summary>
    /// Both StudentPageOnlyHeader and ExerciseOnlyInSolution hold "NonGapTaskShape", unlike the
    /// AiOutputQualityReasonCodes member named StudentPageOnlyHeader.
    /// </summary>
    public const string StudentPageOnlyHeader = "NonGapTaskShape";
    public const string MissingSolution = "MissingSolution";
    /// <summary>
    /// SolutionMissing equals MissingSolution. SolutionCountMismatch equals
    /// SolutionNumberingMismatch, not the "SolutionCountMismatch" string used in
    /// AiOutputQualityReasonCodes.
    /// </summary>
    public const string SolutionMissing = "MissingSolution";
    public const string SolutionNumberingMismatch = "SolutionNumberingMismatch";
    public const string SolutionCountMismatch = "SolutionNumberingMismatch";
    public const string ExerciseOnlyInSolution = "NonGapTaskShape";
    public const string DuplicateAnswers = "DuplicateAnswers";
    public const string AnswerLeakedInStudentPage = "AnswerLeakedInStudentPage";
    public const string AnswerAlreadyPresentNearBlank = "AnswerAlreadyPresentNearBlank";
    public const string WrongBlankPlacement = "WrongBlankPlacement";
    public const string ParentheticalHintLeak = "ParentheticalHintLeak";
    public const string WordBankLeak = "WordBankLeak";
    public const string UnexpectedAnswerListInStudentPage = "UnexpectedAnswerListInStudentPage";
    public const string MissingFirstItemAfterCleanup = "MissingFirstItemAfterCleanup";
    public const string HeaderCleanupRemovedLines = "HeaderCleanupRemovedLines";
    public const string HeaderCleanupSkippedNumberedLine = "HeaderCleanupSkippedNumberedLine";
    public const string HeaderCleanupUnsafeRollback = "HeaderCleanupUnsafeRollback";
    public const string WrongAnswerTargetType = "WrongAnswerTargetType";
    public const string FocusItemsMissing = "FocusItemsMissing";
    /// <summary>
    /// Prefixed alias of FocusItemsMissing; the two names compare equal only while their values
    /// stay identical.
    /// </summary>
    public const string FillInTheGapFocusItemsMissing = "FocusItemsMissing";
    public const string MustHaveMissing = "MustHaveMissing";
    public const string MustNotHaveViolation = "MustNotHaveViolation";
    /// <summary>
    /// Alias of MustNotHaveViolation, carrying the same string value.
    /// </summary>
    public const string FillInTheGapForbiddenTargets = "MustNotHaveViolation";
}
