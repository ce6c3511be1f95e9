namespace NorraVio.WinUI.Models;

public enum DidacticCategory
{
    AnalysisAndInterpretation,
    AssessmentFeedbackAndEvaluationBlocks,
    ComprehensionAndEvaluation,
    CreativeGameAndMotivation,
    DifferentiationAndSupport,
    ExplanationAndConsolidation,
    MediaVisualizationAndTechnicalPreparation,
    PracticeAndReinforcement,
    SpeakingAndInteraction,
    SubjectSpecific,
    TransformAndAdapt,
    WritingAndProduction
}
