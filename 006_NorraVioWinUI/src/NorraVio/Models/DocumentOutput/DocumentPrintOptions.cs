/*
 * Print settings that default to A4 portrait, the Default formatting profile, and a preview before
 * printing, while Audience starts empty.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class DocumentPrintOptions
{
    public string Audience { get; set; } = string.Empty;
    public string PaperSize { get; set; } = "A4";
    public string Orientation { get; set; } = "Portrait";
    public string FormattingProfile { get; set; } = "Default";
    public bool ShowPreviewBeforePrint { get; set; } = true;
}
