/*
 * How much evidence exists for a report; None is the default.
 */
namespace NorraVio.Models;

public enum ReportEvidenceAvailability
{
    None,
    NoEvidence,
    TeacherNotesOnly,
    EvaluationOnly,
    Complete
}
