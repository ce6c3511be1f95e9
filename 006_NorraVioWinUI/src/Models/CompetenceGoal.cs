namespace NorraVio.WinUI.Models;

public enum CompetenceGoal
{
    AnalysisAndInterpretation,
    ApplicationAndTransfer,
    CommunicationAndDiscourse,
    CultureSocietyAndCitizenship,
    JudgmentAndEvaluation,
    MediaDataAndAICompetence,
    ProceduresAndMethods,
    ProductionAndDesign,
    ReceptionAndComprehension,
    ReflectionAndLearningToLearn,
    SubjectKnowledgeAndConcepts
}
