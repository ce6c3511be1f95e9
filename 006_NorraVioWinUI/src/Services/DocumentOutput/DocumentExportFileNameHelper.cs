/*
 * Builds export file names of the form "Title - Suffix.docx" or "Title - Suffix.pdf", sanitizing
 * each part and substituting "Document" or "Export" when a part comes out empty.
 */
using NorraVio.WinUI.Services.FileSystem;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentExportFileNameHelper
{
    public string CreateDocxFileName(string title, string suffix) => CreateFileName(title, suffix, ".docx");
    public string CreatePdfFileName(string title, string suffix) => CreateFileName(title, suffix, ".pdf");

    private static string CreateFileName(string title, string suffix, string extension)
    {
        var safeTitle = SanitizeFileName(title);
        var safeSuffix = SanitizeFileName(suffix);

        // Trimming in SanitizeFileName can empty a value such as "---", so the fallback is checked
        // after sanitizing.
        if (string.IsNullOrWhiteSpace(safeTitle))
        {
            safeTitle = "Document";
        }

        if (string.IsNullOrWhiteSpace(safeSuffix))
        {
            safeSuffix = "Export";
        }

        return $"{safeTitle} - {safeSuffix}{extension}";
    }

    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = SafeFileNamePolicy.SanitizeSegment(value, "Document", 120, '-');

        // Repeated until no double dash remains: "a---b" becomes "a--b" after one pass and "a-b"
        // after the next.
        while (sanitized.Contains("--", StringComparison.Ordinal))
        {
            sanitized = sanitized.Replace("--", "-", StringComparison.Ordinal);
        }

        return sanitized.Trim(' ', '.', '-');
    }
}
