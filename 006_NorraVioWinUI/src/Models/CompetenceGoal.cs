/*
 * Eleven competence goals; SubjectKnowledgeAndConcepts is the zero value and so the default.
 */
namespace NorraVio.WinUI.Models;

public enum CompetenceGoal
{
    SubjectKnowledgeAndConcepts,
    ReceptionAndComprehension,
    AnalysisAndInterpretation,
    ApplicationAndTransfer,
    ProceduresAndMethods,
    ProductionAndDesign,
    CommunicationAndDiscourse,
    JudgmentAndEvaluation,
    ReflectionAndLearningToLearn,
    MediaDataAndAICompetence,
    CultureSocietyAndCitizenship
}
