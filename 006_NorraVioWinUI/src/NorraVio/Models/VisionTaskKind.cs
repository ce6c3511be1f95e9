/*
 * Kinds of vision task; GeneralVision is the zero default.
 */
namespace NorraVio.Models;

public enum VisionTaskKind
{
    GeneralVision,
    ImageDescription,
    OcrTranscription,
    DocumentScreenshot,
    VisionAnalysis
}
