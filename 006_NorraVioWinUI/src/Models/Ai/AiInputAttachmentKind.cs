/*
 * Three attachment kinds; Image is the zero value and the default.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum AiInputAttachmentKind
{
    Image,
    PdfPageImage,
    Audio
}
