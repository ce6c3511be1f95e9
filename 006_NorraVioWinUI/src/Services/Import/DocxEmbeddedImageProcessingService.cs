namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Contains no members.
/// </summary>
public static class DocxEmbeddedImageProcessingService
{
}
