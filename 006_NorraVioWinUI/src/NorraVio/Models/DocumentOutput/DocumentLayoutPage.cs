/*
 * One numbered page of a PaginatedDocument, holding its placed blocks in a list that starts empty.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class DocumentLayoutPage
{
    public int PageNumber { get; set; }
    public List<DocumentLayoutBlock> Blocks { get; set; } = new();
}
