/*
 * Overall result of processing a PDF, from Completed down to Failed.
 */
namespace NorraVio.Models.PdfProcessing;

public enum TeacherPdfProcessingOutcome
{
    Completed,
    CompletedWithWarnings,
    Partial,
    Failed
}
