/*
 * States a generated report passes through; NotGenerated is the zero default.
 */
namespace NorraVio.Models;

public enum ReportGenerationStatus
{
    NotGenerated,
    Generating,
    Generated,
    Warning,
    Edited,
    Reviewed,
    Failed
}
