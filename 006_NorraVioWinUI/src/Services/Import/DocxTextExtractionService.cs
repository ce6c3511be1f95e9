using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Extracts plain paragraph and table text from word/document.xml; layout and non-body parts are
/// reported only through warnings.
/// </summary>
public sealed class DocxTextExtractionService : ITextExtractionService
{
    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public bool CanExtract(string filePath)
    {
        try
        {
            // Only the extension is checked here; the file content is validated when extraction
            // runs.
            return string.Equals(Path.GetExtension(filePath), ".docx", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public Task<ImportedResourceExtraction> ExtractAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Opening the zip and parsing the XML are synchronous, so they run on the thread pool to
        // keep the caller's thread free.
        return Task.Run(() => ExtractCore(filePath, cancellationToken), cancellationToken);
    }

    private static ImportedResourceExtraction ExtractCore(string filePath, CancellationToken cancellationToken)
    {
        var extraction = new ImportedResourceExtraction { Method = "DocxOpenXmlPlainText", IsAiGenerated = false };

        try
        {
            // Validation comes before the archive is opened, so rejected files reach the same
            // warning path as a corrupt zip.
            UntrustedFileIntakePolicy.Validate(filePath);
            using var archive = ZipFile.OpenRead(filePath);
            var documentEntry = archive.GetEntry("word/document.xml");
            if (documentEntry == null)
            {
                extraction.Warnings.Add("DOCX document text could not be found.");
                return extraction;
            }

            using var documentStream = documentEntry.Open();
            var document = XDocument.Load(documentStream);
            cancellationToken.ThrowIfCancellationRequested();
            extraction.ResultText = ExtractDocumentText(document);
            // This warning is always added once the document XML has been read, even when the text
            // is complete.
            extraction.Warnings.Add("DOCX text extraction does not preserve full Word layout.");

            if (HasSkippedDocxContent(archive, document))
            {
                extraction.Warnings.Add("Some DOCX elements such as images, drawings, text boxes, headers, footers, comments, or embedded objects may not be included in the extracted text.");
            }

            if (string.IsNullOrWhiteSpace(extraction.ResultText))
            {
                extraction.Warnings.Add("The file did not contain readable text.");
            }
        }
        catch (Exception exception) when (exception is FileIntakeException || exception is InvalidDataException)
        {
            extraction.Warnings.Add("DOCX file could not be opened. It may be malformed, password-protected, or unreadable.");
        }
        catch (XmlException)
        {
            extraction.Warnings.Add("DOCX document XML could not be read.");
        }

        return extraction;
    }

    private static string ExtractDocumentText(XDocument document)
    {
        var body = document.Root?.Element(Word + "body");
        if (body == null)
        {
            return string.Empty;
        }

        var blocks = new List<string>();
        foreach (var element in body.Elements())
        {
            AddBlockText(element, blocks);
        }

        // Blocks are separated by a blank line, so a paragraph that contains line breaks still
        // reads as one block.
        return string.Join(Environment.NewLine + Environment.NewLine, blocks.Where(block => !string.IsNullOrWhiteSpace(block)).Select(block => block.Trim()));
    }

    private static void AddBlockText(XElement element, List<string> blocks)
    {
        if (element.Name == Word + "p")
        {
            var paragraph = ExtractParagraphText(element);
            if (!string.IsNullOrWhiteSpace(paragraph))
            {
                blocks.Add(paragraph);
            }

            return;
        }

        if (element.Name == Word + "tbl")
        {
            var tableText = ExtractTableText(element);
            if (!string.IsNullOrWhiteSpace(tableText))
            {
                blocks.Add(tableText);
            }

            return;
        }

        // Any other element, such as a content-control wrapper, is searched for nested paragraphs
        // and tables, so their text is still collected.
        foreach (var child in element.Elements())
        {
            AddBlockText(child, blocks);
        }
    }

    private static string ExtractParagraphText(XElement paragraph)
    {
        var builder = new StringBuilder();
        // Descendants also reaches text inside runs, hyperlinks and fields, in document order.
        foreach (var node in paragraph.Descendants())
        {
            if (node.Name == Word + "t")
            {
                builder.Append(node.Value);
            }
            else if (node.Name == Word + "tab")
            {
                builder.Append('\t');
            }
            else if (node.Name == Word + "br" || node.Name == Word + "cr")
            {
                builder.AppendLine();
            }
        }

        return NormalizeInlineWhitespace(builder.ToString());
    }

    private static string ExtractTableText(XElement table)
    {
        var rows = table.Elements(Word + "tr")
            .Select(row => row.Elements(Word + "tc")
                .Select(cell => NormalizeInlineWhitespace(string.Join(" ", cell.Elements(Word + "p").Select(ExtractParagraphText))))
                .ToList())
            .Where(row => row.Any(cell => !string.IsNullOrWhiteSpace(cell)))
            .ToList();

        if (rows.Count == 0)
        {
            return string.Empty;
        }

        // Short rows are padded to the widest row so every Markdown row has the same column count.
        var columnCount = rows.Max(row => row.Count);
        foreach (var row in rows)
        {
            while (row.Count < columnCount)
                row.Add(string.Empty);
        }

        var builder = new StringBuilder();
        // The first row is always used as the header, whether or not the Word table marks it as
        // one.
        AppendMarkdownTableRow(builder, rows[0]);
        AppendMarkdownTableRow(builder, Enumerable.Repeat("---", columnCount).ToList());
        foreach (var row in rows.Skip(1))
        {
            AppendMarkdownTableRow(builder, row);
        }

        return builder.ToString().TrimEnd();
    }

    private static void AppendMarkdownTableRow(StringBuilder builder, IReadOnlyList<string> cells)
    {
        builder.Append("| ");
        builder.Append(string.Join(" | ", cells.Select(EscapeMarkdownCell)));
        builder.AppendLine(" |");
    }

    private static string EscapeMarkdownCell(string value)
    {
        // A literal pipe is escaped, so cell text cannot add extra Markdown columns.
        return NormalizeInlineWhitespace(value)
            .Replace("|", "\\|", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reports true if the package contains headers, footers, notes, comments, media or embeddings,
    /// or the body contains drawings or text boxes; none of these are extracted.
    /// </summary>
    private static bool HasSkippedDocxContent(ZipArchive archive, XDocument document)
    {
        var hasRelatedParts = archive.Entries.Any(entry =>
            entry.FullName.StartsWith("word/header", StringComparison.OrdinalIgnoreCase)
            || entry.FullName.StartsWith("word/footer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.FullName, "word/comments.xml", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.FullName, "word/footnotes.xml", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.FullName, "word/endnotes.xml", StringComparison.OrdinalIgnoreCase)
            || entry.FullName.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase)
            || entry.FullName.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase));

        return hasRelatedParts || document.Descendants().Any(element => element.Name.LocalName is "drawing" or "pict" or "object" or "txbxContent");
    }

    private static string NormalizeInlineWhitespace(string value)
    {
        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => string.Join(" ", line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)))
            .Where(line => !string.IsNullOrWhiteSpace(line));

        return string.Join(Environment.NewLine, lines).Trim();
    }
}
