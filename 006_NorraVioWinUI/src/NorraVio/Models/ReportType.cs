/*
 * Kinds of report that can be produced; VerbalAssessment is the default.
 */
namespace NorraVio.Models;

public enum ReportType
{
    VerbalAssessment,
    CombineFeedback,
    ConferenceReport,
    Coaching,
    StrengthsAndNextSteps,
    ProgressReport,
    EvaluationReport,
    CompetencyReport
}
