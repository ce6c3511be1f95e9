/*
 * Outcome of a PDF export: a success flag, the file path, the page count, and an optional error
 * code and message.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class PdfExportResult
{
    public bool Success { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}
