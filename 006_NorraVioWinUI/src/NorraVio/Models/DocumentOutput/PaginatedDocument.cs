/*
 * A laid-out document: its title, kind, audience and formatting profile, page size and margins in
 * points, and its pages of placed blocks.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class PaginatedDocument
{
    public string Title { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public string FormattingProfile { get; set; } = string.Empty;
    public double PageWidthPoints { get; set; } = 595.28;
    public double PageHeightPoints { get; set; } = 841.89;
    /// <summary>
    /// Margins default to 0. A DocumentLayoutBlock measures its Y from the top edge of the page,
    /// not from the margin.
    /// </summary>
    public double MarginLeftPoints { get; set; }
    public double MarginTopPoints { get; set; }
    public double MarginRightPoints { get; set; }
    public double MarginBottomPoints { get; set; }
    public IReadOnlyList<DocumentLayoutPage> Pages { get; set; } = Array.Empty<DocumentLayoutPage>();
}
