/*
 * Ways to process an image; Auto is the zero, default value.
 */
namespace NorraVio.WinUI.Services.Import;

public enum TeacherContextImageProcessingMode
{
    Auto,
    DescribeImage,
    TranscribeText
}
