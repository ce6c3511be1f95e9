/*
 * Maps a file path to a resource kind and to a user-facing warning using only the lower-cased
 * extension. Both methods share GetExtension, so matching ignores case and an unreadable path
 * behaves like one with no extension.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>Detects file groups without opening, parsing or extracting content.</summary>
public sealed class ImportedResourceFileTypeDetector
{
    public ImportedResourceKind DetectKind(string filePath)
    {
        // Every PDF is reported as MixedPdf here, and extensions outside these lists, such as .md
        // or .csv, become Unknown.
        return GetExtension(filePath) switch
        {
            ".txt" or ".rtf" or ".odt" or ".docx" => ImportedResourceKind.TextDocument,
            ".pdf" => ImportedResourceKind.MixedPdf,
            ".png" or ".jpg" or ".jpeg" or ".webp" => ImportedResourceKind.Image,
            ".mp3" or ".wav" or ".m4a" or ".ogg" or ".flac" or ".webm" => ImportedResourceKind.Audio,
            ".mp4" or ".mov" => ImportedResourceKind.Video,
            _ => ImportedResourceKind.Unknown
        };
    }

    public string GetUnsupportedWarning(string filePath)
    {
        var extension = GetExtension(filePath);
        // Extensions without their own branch get a generic message built from the upper-cased
        // extension, so report.txt yields ".TXT import is not implemented yet."
        return extension switch
        {
            ".docx" => "DOCX text extraction failed or is not available for this file.",
            ".odt" => "ODT text extraction failed or is not available for this file.",
            ".rtf" => "RTF text extraction failed or is not available for this file.",
            ".pdf" => "PDF text extraction did not find selectable text. This file has not been processed yet.",
            ".png" or ".jpg" or ".jpeg" or ".webp" => "This image has not been processed yet.",
            ".mp3" or ".wav" or ".m4a" or ".ogg" or ".flac" or ".webm" => "Audio has not been processed yet.",
            ".mp4" or ".mov" => "Video transcription is not implemented yet.",
            "" => "Files without an extension are not supported yet.",
            _ => $"{extension.ToUpperInvariant()} import is not implemented yet."
        };
    }

    /// <summary>
    /// An ArgumentException from Path.GetExtension yields an empty string, which the warning switch
    /// reports as a file without an extension.
    /// </summary>
    private static string GetExtension(string filePath)
    {
        try
        {
            return Path.GetExtension(filePath).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }
}
