/*
 * Declares private nested data shapes for the partial AiPromptBuilder class, so only that class
 * can use them. Three immutable records each bundle a produced result with counts, flags or labels
 * that describe how it was built. Six enums classify a request: its focus, intent, output form,
 * prompt mode and how specific the teacher instruction is.
 */
using NorraVio.Application;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Holds the kept summaries, one count per reason a summary was left out, a flag for a
    /// suppressed excerpt, and a character total; as a record it compares by value.
    /// </summary>
    private sealed record SectionedSupportingSummaryProjection(
        IReadOnlyList<string> Summaries,
        int OmittedNoSummary,
        int OmittedDuplicate,
        int OmittedBudget,
        bool RawGeneratedMaterialExcerptSuppressed,
        int SummaryChars);

    /// <summary>
    /// Pairs the final text with the segments kept and dropped, plus whether truncation happened
    /// and a label naming the strategy used.
    /// </summary>
    private sealed record SourceSegmentationResult(
        string Text,
        IReadOnlyList<string> IncludedSegments,
        IReadOnlyList<string> ExcludedSegments,
        bool Truncated,
        string TruncationStrategy);

    private sealed record SpeakerCueDetectionResult(
        IReadOnlyList<string> Speakers,
        int CueCount,
        bool HasSpeakerCues);

    /// <summary>
    /// Unknown is the first member, so it is the value of an unset or default GapFillFocus field.
    /// </summary>
    private enum GapFillFocus
    {
        Unknown,
        Vocabulary,
        Content,
        Grammar,
        SourceBased,
        Mixed
    }

    /// <summary>
    /// None is the default value, standing for no grammar shape.
    /// </summary>
    private enum GrammarMultipleChoiceShape
    {
        None,
        SentenceBasedPractice,
        TechnicalAnalysis
    }

    private enum MaterialOutputMode
    {
        DirectMaterialJson,
        GapPlanJson,
        PlainText
    }

    private enum MultipleChoiceTestIntent
    {
        FactualComprehension,
        VocabularyRecognition,
        GrammarFormRecognition,
        GrammarAnalysis,
        GrammarConstructionAnalysisPractice,
        TranslationChoice,
        SourceInterpretation,
        Mixed
    }

    /// <summary>
    /// FreshGeneration is the default when a mode is left unset.
    /// </summary>
    private enum PromptMode
    {
        FreshGeneration,
        Repair
    }

    private enum TeacherInstructionSpecificity
    {
        EmptyOrGeneric,
        SpecificFactualOrSourceTask,
        SpecificGrammarTask,
        SpecificVocabularyTask,
        SpecificTranslationOrMediationTask,
        SpecificOtherTask
    }
}
