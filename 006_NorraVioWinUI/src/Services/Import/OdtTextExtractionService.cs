/*
 * Reads an OpenDocument text package as a zip, parses its content.xml and flattens the document
 * body into plain text blocks, with tables rendered as pipe tables. ExtractAsync moves the work to
 * the thread pool. ExtractCore validates the file, opens the archive, and turns archive, intake
 * and XML failures into warnings on the returned extraction instead of exceptions. AddBlocks walks
 * the body in document order, and GetText and Normalize reduce each paragraph, heading or cell to
 * single-spaced text.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Extracts headings, paragraphs and tables from content.xml in an OpenDocument package.
/// </summary>
public sealed class OdtTextExtractionService : ITextExtractionService
{
    public bool CanExtract(string filePath)
    {
        try
        {
            return string.Equals(Path.GetExtension(filePath), ".odt", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public Task<ImportedResourceExtraction> ExtractAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Checking here makes an already-cancelled token throw to the caller directly instead of
        // starting the background task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => ExtractCore(filePath, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Elements are matched by these namespace URIs, so the prefixes a file uses do not matter.
    /// </summary>
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

    private static ImportedResourceExtraction ExtractCore(
        string filePath,
        CancellationToken cancellationToken)
    {
        var extraction = new ImportedResourceExtraction
        {
            Method = "OdtContentXmlPlainText",
            IsAiGenerated = false
        };

        try
        {
            // Validation runs before the archive is opened. A FileIntakeException from it ends up
            // as the same could-not-be-opened warning as a corrupt zip.
            UntrustedFileIntakePolicy.Validate(filePath);
            using var archive = ZipFile.OpenRead(filePath);
            // content.xml must sit at the archive root; without it the extraction returns with no
            // text and only this warning.
            var contentEntry = archive.GetEntry("content.xml");
            if (contentEntry is null)
            {
                extraction.Warnings.Add("OpenDocument text content could not be found.");
                return extraction;
            }

            using var contentStream = contentEntry.Open();
            var document = XDocument.Load(contentStream);
            // Cancellation is only observed once the whole XML has loaded; the load itself is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            extraction.ResultText = ExtractBlocks(document);
            // The layout warning is added on every successful parse, whether or not any text came
            // out.
            extraction.Warnings.Add("ODT text extraction does not preserve full document layout.");
            if (string.IsNullOrWhiteSpace(extraction.ResultText))
                extraction.Warnings.Add("The file did not contain readable text.");
        }
        catch (Exception ex) when (ex is InvalidDataException or FileIntakeException)
        {
            extraction.Warnings.Add("ODT file could not be opened. It may be malformed, password-protected, or unreadable.");
        }
        catch (XmlException)
        {
            extraction.Warnings.Add("ODT document XML could not be read.");
        }
        return extraction;
    }

    private static string ExtractBlocks(XDocument document)
    {
        var root = document.Root;
        if (root is null) return string.Empty;
        var blocks = new List<string>();
        // Only the first office:text element is read. A document with none yields an empty string
        // and then the no-readable-text warning.
        var body = root.Descendants(Office + "text").FirstOrDefault();
        if (body is null) return string.Empty;
        AddBlocks(body, blocks);
        return string.Join(Environment.NewLine + Environment.NewLine, blocks);
    }

    private static void AddBlocks(XElement parent, List<string> blocks)
    {
        // Paragraphs and headings are taken whole, with nested spans flattened through GetText;
        // tables get their own layout; any other container is recursed into so lists and sections
        // still yield text.
        foreach (var element in parent.Elements())
        {
            if (element.Name == Text + "p" || element.Name == Text + "h")
            {
                var text = Normalize(GetText(element));
                if (text.Length > 0) blocks.Add(text);
            }
            else if (element.Name == Table + "table")
            {
                var table = ExtractTable(element);
                if (table.Length > 0) blocks.Add(table);
            }
            else
            {
                AddBlocks(element, blocks);
            }
        }
    }

    private static string ExtractTable(XElement table)
    {
        // Descendants also reaches rows inside nested tables. Only table-cell elements are read,
        // so covered cells are skipped, and rows whose cells are all empty are dropped.
        var rows = table.Descendants(Table + "table-row").Select(row =>
            row.Elements(Table + "table-cell")
                .Select(cell => Normalize(string.Join(" ", cell.Descendants(Text + "p").Select(GetText))))
                .ToList())
            .Where(row => row.Any(cell => cell.Length > 0))
            .ToList();
        if (rows.Count == 0) return string.Empty;
        var columns = rows.Max(row => row.Count);
        // Short rows are padded to the widest row, so a two-cell row next to a three-cell row also
        // renders three columns.
        foreach (var row in rows) while (row.Count < columns) row.Add(string.Empty);
        var result = new StringBuilder();
        // The first row becomes the header, followed by one --- per column. Cells A,B then 1,2
        // give "| A | B |", "| --- | --- |", "| 1 | 2 |".
        AppendRow(result, rows[0]);
        AppendRow(result, Enumerable.Repeat("---", columns).ToList());
        foreach (var row in rows.Skip(1)) AppendRow(result, row);
        return result.ToString().TrimEnd();
    }

    private static void AppendRow(StringBuilder builder, IReadOnlyList<string> cells)
    {
        // Pipes inside a cell are escaped so they are not read as column separators.
        builder.Append("| ").Append(string.Join(" | ", cells
            .Select(cell => cell.Replace("|", "\\|", StringComparison.Ordinal)))).AppendLine(" |");
    }

    private static string GetText(XElement element)
    {
        // Line breaks and tabs are read as spaces so the words on either side stay apart.
        var builder = new StringBuilder();
        foreach (var node in element.DescendantNodes())
        {
            if (node is XText text) builder.Append(text.Value);
            else if (node is XElement child && (child.Name == Text + "line-break" || child.Name == Text + "tab"))
                builder.Append(' ');
        }
        return builder.ToString();
    }

    private static string Normalize(string value)
    {
        // A null separator splits on any whitespace and drops empty entries, so "a", a newline and
        // two spaces, then "b" become "a b".
        return string.Join(" ", value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).Trim();
    }
}
