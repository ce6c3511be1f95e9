/*
 * Named string constants for reasons a piece of AI output falls short of quality checks. Each
 * value spells its own identifier, so a code found in a stored result or a log reads exactly like
 * the constant that produced it. Because the members are const, their values are copied into every
 * calling assembly at compile time: changing a value means rebuilding those callers, and any
 * string saved under the old value no longer matches. The class holds data only, so adding a code
 * here does not make any check emit it.
 */
namespace NorraVio.WinUI.Services.Ai.Validation;

public static class AiOutputQualityReasonCodes
{
    /// <summary>
    /// MissingAnswerOptions and MissingMultipleChoiceOptions (further down) are different strings.
    /// An == comparison against one never matches the other, so code that handles one does not
    /// catch the other.
    /// </summary>
    public const string MissingStudentPage = "MissingStudentPage";
    public const string MissingQuestions = "MissingQuestions";
    /// <summary>
    /// QuestionCountMismatch, SolutionCountMismatch and RequestedItemCountMismatch are three
    /// separate values, so each one has to be tested on its own.
    /// </summary>
    public const string QuestionCountMismatch = "QuestionCountMismatch";
    public const string OptionCountMismatch = "OptionCountMismatch";
    public const string MissingAnswerOptions = "MissingAnswerOptions";
    /// <summary>
    /// Three codes start with WrongTaskFormat: this one, the next, and
    /// WrongTaskFormatGeneralComprehension further down. ThirdWaveWrongTaskFormatWarning does not
    /// start with that prefix, so a StartsWith("WrongTaskFormat") test misses it.
    /// </summary>
    public const string WrongTaskFormatFillInTheGap = "WrongTaskFormatFillInTheGap";
    public const string WrongTaskFormatQuestionsInsteadOfTrueFalse = "WrongTaskFormatQuestionsInsteadOfTrueFalse";
    /// <summary>
    /// MissingTrueFalseLabels and TrueFalseMissingLabels (three lines below) hold different strings
    /// even though their names are close. Code that emits one and tests for the other will never
    /// match.
    /// </summary>
    public const string MissingTrueFalseLabels = "MissingTrueFalseLabels";
    /// <summary>
    /// The codes from here down to TrueFalseMissingCorrection all start with TrueFalse.
    /// WeakFalseStatementCorrection further down does not, so a StartsWith("TrueFalse") filter
    /// leaves it out.
    /// </summary>
    public const string TrueFalseMissingStatements = "TrueFalseMissingStatements";
    public const string TrueFalseQuestionsInsteadOfStatements = "TrueFalseQuestionsInsteadOfStatements";
    public const string TrueFalseMissingLabels = "TrueFalseMissingLabels";
    public const string TrueFalseAnswerLeakage = "TrueFalseAnswerLeakage";
    public const string TrueFalseMissingCorrection = "TrueFalseMissingCorrection";
    /// <summary>
    /// The short-answer and open-question blocks run in parallel: missing questions, answers only,
    /// answer leakage, then a solution code. The solution codes differ between them, a count
    /// mismatch in one block and a missing solution in the other.
    /// </summary>
    public const string ShortAnswerMissingQuestions = "ShortAnswerMissingQuestions";
    public const string ShortAnswerAnswersOnly = "ShortAnswerAnswersOnly";
    public const string ShortAnswerAnswerLeakage = "ShortAnswerAnswerLeakage";
    public const string ShortAnswerSolutionCountMismatch = "ShortAnswerSolutionCountMismatch";
    public const string OpenQuestionsMissingQuestions = "OpenQuestionsMissingQuestions";
    public const string OpenQuestionsAnswersOnly = "OpenQuestionsAnswersOnly";
    public const string OpenQuestionsAnswerLeakage = "OpenQuestionsAnswerLeakage";
    public const string OpenQuestionsSolutionMissing = "OpenQuestionsSolutionMissing";
    /// <summary>
    /// The WhoSaysWhat prefix is used throughout this block and once more in
    /// WhoSaysWhatImpossibleNoDistinguishableSpeakers, among the speaker codes. Collecting codes by
    /// their position here therefore leaves that one out.
    /// </summary>
    public const string WhoSaysWhatMissingItems = "WhoSaysWhatMissingItems";
    public const string WhoSaysWhatMissingSpeakerMappings = "WhoSaysWhatMissingSpeakerMappings";
    /// <summary>
    /// WhoSaysWhatAnswerLeakage and WhoSaysWhatStrongAnswerLeakage are separate strings, so
    /// handling one leaves the other unhandled.
    /// </summary>
    public const string WhoSaysWhatAnswerLeakage = "WhoSaysWhatAnswerLeakage";
    public const string WhoSaysWhatInsufficientSpeakerCandidates = "WhoSaysWhatInsufficientSpeakerCandidates";
    public const string WhoSaysWhatStudentPageEmpty = "WhoSaysWhatStudentPageEmpty";
    public const string WhoSaysWhatNoNumberedItems = "WhoSaysWhatNoNumberedItems";
    public const string WhoSaysWhatSolutionMissingWhenRequested = "WhoSaysWhatSolutionMissingWhenRequested";
    public const string WhoSaysWhatStrongAnswerLeakage = "WhoSaysWhatStrongAnswerLeakage";
    public const string WhoSaysWhatCompletelyUnusable = "WhoSaysWhatCompletelyUnusable";
    /// <summary>
    /// The Warning suffix is part of the string value itself. An EndsWith("Warning") test picks up
    /// these two and every other Warning-suffixed code in the class.
    /// </summary>
    public const string WhoSaysWhatSolutionEmptyWarning = "WhoSaysWhatSolutionEmptyWarning";
    public const string WhoSaysWhatItemCountDriftWarning = "WhoSaysWhatItemCountDriftWarning";
    public const string WrongTaskFormatGeneralComprehension = "WrongTaskFormatGeneralComprehension";
    /// <summary>
    /// SpeakerCuesUnclearWarning and SpeakerCuesWeakWarning (among the speaker codes) are distinct
    /// values.
    /// </summary>
    public const string SpeakerCuesUnclearWarning = "SpeakerCuesUnclearWarning";
    public const string WeakFalseStatementCorrection = "WeakFalseStatementCorrection";
    /// <summary>
    /// Codes for exercise language, student task language and student-facing language.
    /// MixedExerciseLanguage and MixedStudentFacingLanguage are separate strings, and so are
    /// WrongExerciseLanguageForTargetSubject and WrongExerciseLanguageForListeningTask.
    /// </summary>
    public const string WrongExerciseLanguageForTargetSubject = "WrongExerciseLanguageForTargetSubject";
    public const string WrongExerciseLanguageForListeningTask = "WrongExerciseLanguageForListeningTask";
    public const string WrongStudentTaskLanguage = "WrongStudentTaskLanguage";
    public const string MixedExerciseLanguage = "MixedExerciseLanguage";
    public const string WrongStudentInstructionLanguage = "WrongStudentInstructionLanguage";
    public const string WrongStudentQuestionStemLanguage = "WrongStudentQuestionStemLanguage";
    public const string MixedStudentFacingLanguage = "MixedStudentFacingLanguage";
    public const string TeacherLanguageLeakInStudentPage = "TeacherLanguageLeakInStudentPage";
    /// <summary>
    /// TooAdvancedQuestionFormForLevel lacks the ProficiencyMismatch prefix that the four codes
    /// after it share. A prefix filter on ProficiencyMismatch therefore finds four codes, not five.
    /// </summary>
    public const string TooAdvancedQuestionFormForLevel = "TooAdvancedQuestionFormForLevel";
    public const string ProficiencyMismatchSentenceComplexity = "ProficiencyMismatchSentenceComplexity";
    public const string ProficiencyMismatchQuestionComplexity = "ProficiencyMismatchQuestionComplexity";
    public const string ProficiencyMismatchAnswerComplexity = "ProficiencyMismatchAnswerComplexity";
    public const string ProficiencyMismatchCognitiveDemand = "ProficiencyMismatchCognitiveDemand";
    /// <summary>
    /// The two constraint codes further down, MustHaveEstCeQueNotFollowed and
    /// MustNotHaveInversionViolated, do not start with Teacher. A filter on this Teacher prefix
    /// skips them.
    /// </summary>
    public const string TeacherMustHaveConstraintViolated = "TeacherMustHaveConstraintViolated";
    public const string TeacherMustNotHaveConstraintViolated = "TeacherMustNotHaveConstraintViolated";
    public const string TeacherConstraintPossiblyViolated = "TeacherConstraintPossiblyViolated";
    public const string InstructionAddressingStyleInconsistent = "InstructionAddressingStyleInconsistent";
    /// <summary>
    /// This value is the same string as FillInTheGapValidationReasonCodes.MissingSolution and its
    /// alias SolutionMissing, so the bare string cannot show which class it came from.
    /// </summary>
    public const string MissingSolution = "MissingSolution";
    /// <summary>
    /// Here the value is "SolutionCountMismatch", while
    /// FillInTheGapValidationReasonCodes.SolutionCountMismatch holds "SolutionNumberingMismatch":
    /// the same member name carries different values in the two classes.
    /// </summary>
    public const string SolutionCountMismatch = "SolutionCountMismatch";
    /// <summary>
    /// This general code sits alongside the format-specific leak codes (TrueFalse, ShortAnswer,
    /// OpenQuestions, WhoSaysWhat, Sequencing, NoteTakingTable, SourceProfile), each of which is
    /// its own string.
    /// </summary>
    public const string AnswersVisibleInStudentPage = "AnswersVisibleInStudentPage";
    public const string DuplicateMultipleChoiceFactWarning = "DuplicateMultipleChoiceFactWarning";
    /// <summary>
    /// MissingStudentQuestions differs from MissingQuestions and from the format-specific
    /// missing-question codes. StudentPageOnlyHeader here equals its own name, whereas the
    /// fill-in-the-gap class maps that member name to "NonGapTaskShape".
    /// </summary>
    public const string MissingStudentQuestions = "MissingStudentQuestions";
    public const string StudentPageOnlyHeader = "StudentPageOnlyHeader";
    public const string StudentPageOnlyInstruction = "StudentPageOnlyInstruction";
    public const string StudentPageBlankTemplate = "StudentPageBlankTemplate";
    public const string QuestionsOnlyInSolution = "QuestionsOnlyInSolution";
    public const string SolutionContainsQuestionsAndAnswers = "SolutionContainsQuestionsAndAnswers";
    public const string MissingExpectedAnswers = "MissingExpectedAnswers";
    public const string SolutionNotFullSentences = "SolutionNotFullSentences";
    /// <summary>
    /// TranscriptAppearsInStudentPage and SourceTextReprintedInStudentPage, below, are separate
    /// values.
    /// </summary>
    public const string ContextLikelyIgnored = "ContextLikelyIgnored";
    public const string MissingSourceText = "MissingSourceText";
    public const string SourceNotClearlyTranscript = "SourceNotClearlyTranscript";
    public const string TranscriptAppearsInStudentPage = "TranscriptAppearsInStudentPage";
    public const string SourceTextReprintedInStudentPage = "SourceTextReprintedInStudentPage";
    /// <summary>
    /// DuplicateMultipleChoiceOptions is separate from DuplicateMultipleChoiceFactWarning, which is
    /// listed earlier among the solution codes.
    /// </summary>
    public const string DuplicateMultipleChoiceOptions = "DuplicateMultipleChoiceOptions";
    public const string MultipleChoiceAnswerDistributionSkew = "MultipleChoiceAnswerDistributionSkew";
    public const string UnexpectedScriptInMultipleChoice = "UnexpectedScriptInMultipleChoice";
    public const string MultipleChoiceGrammarQualityWarning = "MultipleChoiceGrammarQualityWarning";
    public const string MultipleChoiceGrammarShapeWarning = "MultipleChoiceGrammarShapeWarning";
    public const string MultipleChoiceSentenceFrameQualityWarning = "MultipleChoiceSentenceFrameQualityWarning";
    /// <summary>
    /// MissingSpeakerCues and SpeakerMatchingNoSpeakerCues are distinct strings, so a test for one
    /// does not match the other.
    /// </summary>
    public const string MissingSpeakerCues = "MissingSpeakerCues";
    public const string SpeakerMatchingMissingStudentItems = "SpeakerMatchingMissingStudentItems";
    public const string SpeakerMatchingNoSpeakerCues = "SpeakerMatchingNoSpeakerCues";
    public const string SpeakerCuesWeakWarning = "SpeakerCuesWeakWarning";
    public const string WhoSaysWhatImpossibleNoDistinguishableSpeakers = "WhoSaysWhatImpossibleNoDistinguishableSpeakers";
    /// <summary>
    /// Six codes in a row start with Sequencing. NoteTakingTableRoutedAsSequencing contains
    /// Sequencing but does not start with it, so StartsWith and Contains filters give different
    /// sets.
    /// </summary>
    public const string SequencingQuestionsInsteadOfEvents = "SequencingQuestionsInsteadOfEvents";
    public const string SequencingMissingEvents = "SequencingMissingEvents";
    public const string SequencingMissingSolutionOrder = "SequencingMissingSolutionOrder";
    public const string SequencingAnswerLeakedInStudentPage = "SequencingAnswerLeakedInStudentPage";
    public const string SequencingSolutionOrderMismatch = "SequencingSolutionOrderMismatch";
    public const string SequencingEventCountMismatch = "SequencingEventCountMismatch";
    /// <summary>
    /// ListeningTaskOnlyInSolution sits with the NoteTakingTable-prefixed codes without sharing
    /// their prefix. It is also a different value from NoteTakingTableOnlyInSolution and
    /// QuestionsOnlyInSolution.
    /// </summary>
    public const string ListeningTaskOnlyInSolution = "ListeningTaskOnlyInSolution";
    public const string NoteTakingTableMissingFields = "NoteTakingTableMissingFields";
    public const string NoteTakingTableOnlyInSolution = "NoteTakingTableOnlyInSolution";
    public const string NoteTakingTableBlankTemplateOnly = "NoteTakingTableBlankTemplateOnly";
    public const string NoteTakingTableRoutedAsSequencing = "NoteTakingTableRoutedAsSequencing";
    public const string NoteTakingTableAnswerLeakage = "NoteTakingTableAnswerLeakage";
    public const string NoteTakingTableFieldCountMismatch = "NoteTakingTableFieldCountMismatch";
    public const string NoteTakingTableLooksLikeCloze = "NoteTakingTableLooksLikeCloze";
    public const string MustHaveEstCeQueNotFollowed = "MustHaveEstCeQueNotFollowed";
    public const string MustNotHaveInversionViolated = "MustNotHaveInversionViolated";
    /// <summary>
    /// OutputAppearsTruncated and QuestionListAppearsIncomplete are distinct values.
    /// RequestedItemCountMismatch is likewise separate from the other count mismatch codes above.
    /// </summary>
    public const string OutputAppearsTruncated = "OutputAppearsTruncated";
    public const string QuestionListAppearsIncomplete = "QuestionListAppearsIncomplete";
    public const string MissingMultipleChoiceOptions = "MissingMultipleChoiceOptions";
    public const string SourceTooShort = "SourceTooShort";
    public const string RequestedStructureMissing = "RequestedStructureMissing";
    public const string RequestedItemCountMismatch = "RequestedItemCountMismatch";
    public const string MissingTitle = "MissingTitle";
    public const string MicroWizardTitleUsesBroadRouteName = "MicroWizardTitleUsesBroadRouteName";
    public const string DuplicateStudentAndSolution = "DuplicateStudentAndSolution";
    public const string TeacherNotesOnlyOutput = "TeacherNotesOnlyOutput";
    public const string RawFallbackUsed = "RawFallbackUsed";
    public const string GenericPromptReminderInWarnings = "GenericPromptReminderInWarnings";
    public const string ForbiddenContentPresent = "ForbiddenContentPresent";
    public const string StandaloneMaterialWorksheetHeaderLeakage = "StandaloneMaterialWorksheetHeaderLeakage";
    /// <summary>
    /// GlobalUnderstandingTooDetailed and DetailedUnderstandingTooGeneral are two independent
    /// values, not one code with a direction.
    /// </summary>
    public const string GlobalUnderstandingTooDetailed = "GlobalUnderstandingTooDetailed";
    public const string DetailedUnderstandingTooGeneral = "DetailedUnderstandingTooGeneral";
    public const string MixedListeningMissingBalance = "MixedListeningMissingBalance";
    /// <summary>
    /// ThirdWaveStudentPageEmpty is separate from WhoSaysWhatStudentPageEmpty, and neither matches
    /// MissingStudentPage.
    /// </summary>
    public const string ThirdWaveStudentPageEmpty = "ThirdWaveStudentPageEmpty";
    public const string ThirdWaveWrongTaskFormatWarning = "ThirdWaveWrongTaskFormatWarning";
    /// <summary>
    /// Exactly six codes contain DriftWarning: this one, ComparisonRowCountDriftWarning,
    /// CauseEffectItemCountDriftWarning, GraduatedHintsLevelCountDriftWarning,
    /// ThreeLevelVersionLevelCountDriftWarning, and WhoSaysWhatItemCountDriftWarning above.
    /// </summary>
    public const string TimelineItemCountDriftWarning = "TimelineItemCountDriftWarning";
    public const string ComparisonRowCountDriftWarning = "ComparisonRowCountDriftWarning";
    public const string BoardPlanStructureWeakWarning = "BoardPlanStructureWeakWarning";
    public const string BoardPlanLooksLikeExerciseWarning = "BoardPlanLooksLikeExerciseWarning";
    public const string SourceProfileStructureWeakWarning = "SourceProfileStructureWeakWarning";
    /// <summary>
    /// This is the only code spelled with LeakedTo. Other leak codes use Leakage, LeakedIn or
    /// LeakIn, so a text search for one spelling misses the rest.
    /// </summary>
    public const string SourceProfileAnswersLeakedToStudentPage = "SourceProfileAnswersLeakedToStudentPage";
    public const string CauseEffectStructureWeakWarning = "CauseEffectStructureWeakWarning";
    public const string CauseEffectItemCountDriftWarning = "CauseEffectItemCountDriftWarning";
    public const string ThesisEvidenceExplanationStructureWeakWarning = "ThesisEvidenceExplanationStructureWeakWarning";
    public const string GraduatedHintsLevelCountDriftWarning = "GraduatedHintsLevelCountDriftWarning";
    public const string ThreeLevelVersionLevelCountDriftWarning = "ThreeLevelVersionLevelCountDriftWarning";
}
