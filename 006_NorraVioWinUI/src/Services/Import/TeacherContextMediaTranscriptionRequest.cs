/*
 * A mutable settings holder for one image or page transcription, with no logic: a consumer reads
 * the mode, prompts, optional pixel, DPI and crop measurements, and output flags from it.
 */
namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Describes an image/page transcription request.
/// It contains neither file paths nor raw image bytes.
/// </summary>
public sealed class TeacherContextMediaTranscriptionRequest
{
    public TeacherContextImageProcessingMode Mode { get; set; }
    public bool IsSelectedCrop { get; set; }
    /// <summary>
    /// Strings default to empty rather than null.
    /// </summary>
    public string Prompt { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string SystemPrompt { get; set; } = string.Empty;
    public string ReviewWarning { get; set; } = string.Empty;
    public string RequestedTeacherLanguage { get; set; } = string.Empty;
    /// <summary>
    /// Null means a measurement is unknown, which is distinct from zero.
    /// </summary>
    public uint? CropPixelWidth { get; set; }
    public uint? CropPixelHeight { get; set; }
    public uint? OriginalPixelWidth { get; set; }
    public uint? OriginalPixelHeight { get; set; }
    public uint? ImagePixelWidth { get; set; }
    public uint? ImagePixelHeight { get; set; }
    public double? ImageDpiX { get; set; }
    public double? ImageDpiY { get; set; }
    public double? CropAreaRatio { get; set; }
    public ImageTextQualityHint ImageTextQualityHint { get; set; }
    /// <summary>
    /// All four output flags start true, so a new request asks for visual description, detected
    /// text, AI marking and strict transcription until a caller clears them.
    /// </summary>
    public bool IncludeVisualDescription { get; set; } = true;
    public bool IncludeDetectedText { get; set; } = true;
    public bool MarkAsAiGenerated { get; set; } = true;
    public bool StrictVisualTranscription { get; set; } = true;
}
