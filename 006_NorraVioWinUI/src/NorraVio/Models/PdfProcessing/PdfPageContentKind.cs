/*
 * Classifies what a PDF page holds, or records that inspecting it failed.
 */
namespace NorraVio.Models.PdfProcessing;

public enum PdfPageContentKind
{
    SelectableText,
    Mixed,
    ImageOnly,
    Scanned,
    ScannedOrImageOnly,
    Unsupported,
    InspectionFailed
}
