/*
 * Outcome of a DOCX export: a success flag with an optional file path and error message.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class DocxExportResult
{
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    public string? ErrorMessage { get; set; }
}
