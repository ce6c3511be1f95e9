/*
 * Twelve didactic categories, from transform and adapt through practice, writing, speaking and
 * assessment to subject-specific. TransformAndAdapt is value 0, so it is what an unset field
 * holds.
 */
namespace NorraVio.WinUI.Models;

public enum DidacticCategory
{
    TransformAndAdapt,
    PracticeAndReinforcement,
    ComprehensionAndEvaluation,
    AnalysisAndInterpretation,
    WritingAndProduction,
    SpeakingAndInteraction,
    ExplanationAndConsolidation,
    DifferentiationAndSupport,
    AssessmentFeedbackAndEvaluationBlocks,
    CreativeGameAndMotivation,
    MediaVisualizationAndTechnicalPreparation,
    SubjectSpecific
}
