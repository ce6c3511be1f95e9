namespace NorraVio.Models.DocumentOutput;

/// <summary>
/// One placed block of a paginated page. Positions and sizes are in points, Y measured down from
/// the top edge of the page.
/// </summary>
public sealed class DocumentLayoutBlock
{
    public string Kind { get; set; } = string.Empty;
    public string SourceSectionKind { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double FontSize { get; set; }
    public bool Bold { get; set; }
    public bool KeepWithNext { get; set; }
    public IReadOnlyList<string> Lines { get; set; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyList<DocumentInlineRun>> StyledLines { get; set; } = Array.Empty<IReadOnlyList<DocumentInlineRun>>();
    public IReadOnlyList<IReadOnlyList<string>> TableCells { get; set; } = Array.Empty<IReadOnlyList<string>>();
    public string ImagePath { get; set; } = string.Empty;
    public int ImagePixelWidth { get; set; }
    public int ImagePixelHeight { get; set; }
}
