/*
 * Where a piece of report evidence comes from: evaluation or feedback.
 */
namespace NorraVio.Models;

public enum ReportEvidenceSourceType
{
    Evaluation,
    Feedback
}
