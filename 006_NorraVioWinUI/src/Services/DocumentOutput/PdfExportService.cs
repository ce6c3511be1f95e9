/*
 * Turns a paginated document package into a PDF file by writing every PDF object, the
 * cross-reference table and the trailer as raw bytes. ExportAsync runs the privacy and path
 * checks, paginates, loads each distinct image as a JPEG, calls BuildPdf, writes a temporary file,
 * reopens it to check the page count, and then moves it into place. BuildPdf numbers objects by
 * their position in a list. BuildPageContent and its text and table helpers emit the drawing
 * operators for each page, flipping top-down layout coordinates into bottom-up PDF coordinates.
 */
using System.Globalization;
using System.Text;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Services.Provenance;

namespace NorraVio.WinUI.Services.DocumentOutput;

/// <summary>Creates a dependency-free native PDF from the same typed layout/export package as print and Word.</summary>
public sealed class PdfExportService
{
    /// <summary>
    /// Upper bound on decoded width times height; for example, a 8000 by 6000 image has 48,000,000
    /// pixels and is rejected by LoadAsJpegAsync.
    /// </summary>
    private const long MaximumImagePixels = 40_000_000L;
    private readonly DocumentPaginationService _paginationService;
    private readonly IAiContentProvenanceService _provenance;

    public PdfExportService(DocumentPaginationService paginationService,
        IAiContentProvenanceService? provenance = null)
    {
        _paginationService = paginationService;
        // When no provenance service is passed in, a default instance is built here, so
        // _provenance is never null in ExportAsync.
        _provenance = provenance ?? new AiContentProvenanceService(null);
    }

    /// <summary>
    /// Expected failures come back as a PdfExportResult with an ErrorCode instead of throwing.
    /// Cancellation is the exception: it propagates to the caller. Argument validation and
    /// directory creation happen before the try block, so exceptions from them also reach the
    /// caller.
    /// </summary>
    public async Task<PdfExportResult> ExportAsync(
        DocumentOutputPackage package,
        string filePath,
        DocumentPrintOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var destinationPath = Path.GetFullPath(filePath);

        // The privacy check runs before any path checks, so unauthorized student feedback is
        // refused even when the destination is also invalid.
        if (string.Equals(package.Kind, "StudentFeedback", StringComparison.OrdinalIgnoreCase) &&
            !package.StudentPrivacyAuthorizationVerified)
        {
            return Failed(destinationPath, "StudentPrivacyAuthorizationRequired",
                "Student feedback PDF export requires current Privacy Pass evidence and reviewed feedback.");
        }

        if (!destinationPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return Failed(destinationPath, "ExtensionInvalid", "PDF export requires a .pdf destination.");
        }

        var parentDirectory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            return Failed(destinationPath, "DirectoryInvalid", "PDF export destination has no directory.");
        }

        Directory.CreateDirectory(parentDirectory);
        // The temporary file sits in the same directory as the destination, with a leading dot and
        // a random GUID, so parallel exports to the same name do not collide and the final move
        // stays within one directory.
        var temporaryPath = Path.Combine(
            parentDirectory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = _paginationService.Paginate(package, options);
            if (document.Pages.Count == 0)
            {
                return Failed(destinationPath, "NoPages", "The audience-filtered document has no printable pages.");
            }

            // Images are deduplicated case-insensitively, matching the dictionary comparer, so a
            // file referenced on several pages is decoded and embedded only once.
            var imagePaths = document.Pages.SelectMany(page => page.Blocks)
                .Where(block => block.Kind == "Image")
                .Select(block => block.ImagePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var images = new Dictionary<string, PdfImageAsset>(StringComparer.OrdinalIgnoreCase);
            foreach (var imagePath in imagePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var image = await LoadAsJpegAsync(imagePath, cancellationToken);
                if (image is null)
                {
                    return Failed(destinationPath, "ImageLoadFailed",
                        "An included image could not be rendered: " + Path.GetFileName(imagePath));
                }

                images.Add(imagePath, image);
            }

            // XMP metadata is produced only when the package provenance is marked as AI content;
            // otherwise the catalog gets no /Metadata entry.
            var xmpMetadata = package.Provenance?.IsAiContent == true
                ? _provenance.CreatePdfXmp(package.Provenance)
                : null;
            var pdfBytes = BuildPdf(document, images, xmpMetadata);
            // The bytes are validated while still in the temporary file, so a PDF whose page count
            // does not match never replaces an existing destination.
            await File.WriteAllBytesAsync(temporaryPath, pdfBytes, cancellationToken);
            ValidatePdf(temporaryPath, document.Pages.Count);
            File.Move(temporaryPath, destinationPath, overwrite: true);
            await _provenance.ApplyExportMarkingAsync(destinationPath, package.Provenance, "PDF",
                cancellationToken);

            return new PdfExportResult
            {
                Success = true,
                FilePath = destinationPath,
                PageCount = document.Pages.Count
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Only the exception type name goes into the message, for example "PDF export failed
            // (InvalidDataException)."
            return Failed(destinationPath, "PdfExportFailed",
                "PDF export failed (" + exception.GetType().Name + ").");
        }
        finally
        {
            // This runs on success, failure and cancellation. After a successful move the
            // temporary path no longer exists, so only leftovers are removed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// PDF object numbers equal the 1-based list position. Objects 1 and 2 are the catalog and the
    /// page tree. Objects 3 to 6 are the fonts F1 to F4. After them come the images, the optional
    /// metadata, and then a content-stream and page-object pair for each page.
    /// </summary>
    private static byte[] BuildPdf(
        PaginatedDocument document,
        IReadOnlyDictionary<string, PdfImageAsset> images,
        string? xmpMetadata)
    {
        // The four fonts are standard Type1 faces with WinAnsi encoding, so no font program is
        // embedded and text is limited to single-byte characters, as enforced by EscapePdfText.
        var objects = new List<byte[]>
        {
            Array.Empty<byte>(), // Catalog, completed after the Pages id is known.
            Array.Empty<byte>(), // Pages, completed after page ids are known.
            Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
            Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"),
            Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Oblique /Encoding /WinAnsiEncoding >>"),
            Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-BoldOblique /Encoding /WinAnsiEncoding >>")
        };

        var imageReferences = new Dictionary<string, (int ObjectNumber, string Name)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var image in images)
        {
            var name = $"Im{imageReferences.Count + 1}";
            var entries = $"/Type /XObject /Subtype /Image /Width {image.Value.Width} " +
                          $"/Height {image.Value.Height} /ColorSpace /DeviceRGB " +
                          "/BitsPerComponent 8 /Filter /DCTDecode";
            var pdfObject = BuildStreamObject(entries, image.Value.JpegBytes);
            objects.Add(pdfObject);
            // The object number is read after Add, so it equals the new count. For example, the
            // first image becomes object 7 with resource name Im1.
            imageReferences.Add(image.Key, (objects.Count, name));
        }

        int? metadataObjectNumber = null;
        if (!string.IsNullOrWhiteSpace(xmpMetadata))
        {
            objects.Add(BuildStreamObject("/Type /Metadata /Subtype /XML",
                Encoding.UTF8.GetBytes(xmpMetadata)));
            metadataObjectNumber = objects.Count;
        }

        // Each page adds two objects. With no images and no metadata, page 1 gets content stream 7
        // and page object 8, and page 2 gets 9 and 10.
        var pageObjectNumbers = new List<int>();
        foreach (var page in document.Pages)
        {
            var content = BuildPageContent(document, page, imageReferences);
            objects.Add(BuildStreamObject(string.Empty, Ascii(content)));
            var contentObjectNumber = objects.Count;
            objects.Add(Array.Empty<byte>()); // Page, completed once image references are built.
            var pageObjectNumber = objects.Count;
            pageObjectNumbers.Add(pageObjectNumber);

            // Each page lists only the images it draws. Paths missing from imageReferences are
            // dropped, so the resource dictionary never points at an object that does not exist.
            var pageImageResources = page.Blocks
                .Where(block => block.Kind == "Image")
                .Select(block => block.ImagePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(imageReferences.ContainsKey)
                .Select(path => $"/{imageReferences[path].Name} {imageReferences[path].ObjectNumber} 0 R")
                .ToList();
            var resources = pageImageResources.Count == 0
                ? string.Empty
                : " /XObject << " + string.Join(" ", pageImageResources) + " >>";
            // The page slot is overwritten at index number minus one because object numbers are
            // 1-based. Fonts and the parent are hard-coded to objects 2 to 6, which matches the
            // fixed order of the list.
            objects[pageObjectNumber - 1] = Ascii(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(document.PageWidthPoints)} {F(document.PageHeightPoints)}] " +
                $"/Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R /F4 6 0 R >>{resources} >> " +
                $"/Contents {contentObjectNumber} 0 R >>");
        }

        // The catalog and page tree are filled in last, once the page object numbers and the
        // metadata number are known.
        objects[0] = Ascii("<< /Type /Catalog /Pages 2 0 R" +
                           (metadataObjectNumber is null
                               ? string.Empty
                               : $" /Metadata {metadataObjectNumber.Value} 0 R") +
                           " >>");
        objects[1] = Ascii($"<< /Type /Pages /Count {pageObjectNumbers.Count} " +
                           $"/Kids [{string.Join(" ", pageObjectNumbers.Select(id => $"{id} 0 R"))}] >>");

        using var stream = new MemoryStream();
        // The comment line of four bytes above 127 follows the PDF header convention that marks
        // the file as binary for transfer tools.
        WriteAscii(stream, "%PDF-1.7\n%");
        stream.Write([0xE2, 0xE3, 0xCF, 0xD3]);
        WriteAscii(stream, "\n");
        // The leading zero stands in for object 0, so offsets[n] is the byte position of object n.
        // Skip(1) drops it again when the xref entries are written.
        var offsets = new List<long> { 0 };
        for (var index = 0; index < objects.Count; index++)
        {
            offsets.Add(stream.Position);
            WriteAscii(stream, $"{index + 1} 0 obj\n");
            stream.Write(objects[index]);
            WriteAscii(stream, "\nendobj\n");
        }

        var xrefOffset = stream.Position;
        // The xref table has one entry more than there are objects because of the free entry for
        // object 0. Each offset is padded to ten digits, as the fixed 20-byte xref line format
        // requires.
        WriteAscii(stream, $"xref\n0 {objects.Count + 1}\n");
        WriteAscii(stream, "0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1))
        {
            WriteAscii(stream, $"{offset:D10} 00000 n \n");
        }

        WriteAscii(stream, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return stream.ToArray();
    }

    /// <summary>
    /// Layout blocks measure Y downward from the top of the page, while PDF measures upward from
    /// the bottom. Each helper therefore subtracts from PageHeightPoints; the 0.25 line width
    /// applies to the table strokes drawn later in the stream.
    /// </summary>
    private static string BuildPageContent(
        PaginatedDocument document,
        DocumentLayoutPage page,
        IReadOnlyDictionary<string, (int ObjectNumber, string Name)> images)
    {
        var builder = new StringBuilder();
        builder.AppendLine("0.25 w");
        foreach (var block in page.Blocks)
        {
            // For example, a page height of 842, a block Y of 100 and a height of 50 give a PDF
            // bottom edge of 692.
            var pdfY = document.PageHeightPoints - block.Y - block.Height;
            switch (block.Kind)
            {
                // The cm matrix scales the unit image space to the block size and moves it to the
                // bottom-left corner. An Image block whose path has no loaded image falls through
                // to the default text rendering.
                case "Image" when images.TryGetValue(block.ImagePath, out var image):
                    builder.Append("q ").Append(F(block.Width)).Append(" 0 0 ")
                        .Append(F(block.Height)).Append(' ')
                        .Append(F(block.X)).Append(' ').Append(F(pdfY)).Append(" cm /")
                        .Append(image.Name).AppendLine(" Do Q");
                    break;
                case "TableRow":
                    AppendTableRow(builder, document, block);
                    break;
                default:
                    AppendTextBlock(builder, document, block);
                    break;
            }
        }

        // The footer is roughly centred by estimating 2.4 points per character at size 8. "Page 1
        // of 3" has 11 characters, so on a 595-point page it starts at 297.5 − 26.4 = 271.1, 22
        // points above the bottom edge.
        var pageMarker = $"Page {page.PageNumber} of {document.Pages.Count}";
        AppendText(builder, pageMarker,
            document.PageWidthPoints / 2 - pageMarker.Length * 2.4, 22, 8, false);
        return builder.ToString();
    }

    private static void AppendTextBlock(StringBuilder builder, PaginatedDocument document,
        DocumentLayoutBlock block)
    {
        // Baselines are placed one font size below the block top, then 1.35 times the font size
        // apart; size 10 gives baselines at 10, 23.5 and 37 points below Y.
        var lineHeight = block.FontSize * 1.35;
        for (var index = 0; index < block.Lines.Count; index++)
        {
            var y = document.PageHeightPoints - block.Y - block.FontSize - index * lineHeight;
            // Styled runs win when a non-empty entry exists at the same index. Otherwise the plain
            // line is drawn, using the block-wide Bold flag.
            if (index < block.StyledLines.Count && block.StyledLines[index].Count > 0)
            {
                AppendStyledText(builder, block.StyledLines[index], block.X, y, block.FontSize);
            }
            else
            {
                AppendText(builder, block.Lines[index], block.X, y, block.FontSize, block.Bold);
            }
        }
    }

    private static void AppendTableRow(StringBuilder builder, PaginatedDocument document,
        DocumentLayoutBlock block)
    {
        if (block.TableCells.Count == 0)
        {
            return;
        }

        var pdfY = document.PageHeightPoints - block.Y - block.Height;
        // Columns have equal widths. A 300-point row with 3 cells has dividers at X+100 and X+200,
        // and text starts 4 points right of each column edge.
        var cellWidth = block.Width / block.TableCells.Count;
        builder.Append(F(block.X)).Append(' ').Append(F(pdfY)).Append(' ')
            .Append(F(block.Width)).Append(' ').Append(F(block.Height)).AppendLine(" re S");
        for (var column = 0; column < block.TableCells.Count; column++)
        {
            var x = block.X + column * cellWidth;
            if (column > 0)
            {
                builder.Append(F(x)).Append(' ').Append(F(pdfY)).Append(" m ")
                    .Append(F(x)).Append(' ').Append(F(pdfY + block.Height)).AppendLine(" l S");
            }

            for (var line = 0; line < block.TableCells[column].Count; line++)
            {
                // Cell lines begin one font size plus 5 points below the row top and step by 1.3
                // times the font size, independently for each column.
                var y = document.PageHeightPoints - block.Y - block.FontSize - 5 - line * block.FontSize * 1.3;
                AppendText(builder, block.TableCells[column][line], x + 4, y, block.FontSize, false);
            }
        }
    }

    /// <summary>
    /// Each call is its own BT/ET text object with an absolute position, and only F1 or F2 is used,
    /// so italic needs AppendStyledText.
    /// </summary>
    private static void AppendText(StringBuilder builder, string text, double x, double y, double fontSize,
        bool bold)
    {
        builder.Append("BT /").Append(bold ? "F2" : "F1").Append(' ').Append(F(fontSize)).Append(" Tf ")
            .Append(F(x)).Append(' ').Append(F(y)).Append(" Td (")
            .Append(EscapePdfText(text)).AppendLine(") Tj ET");
    }

    /// <summary>
    /// All runs share one text object and one starting point. Each Tj advances the text position by
    /// the run's glyph widths, so runs follow each other on the line while the font switches
    /// between them.
    /// </summary>
    private static void AppendStyledText(StringBuilder builder, IReadOnlyList<DocumentInlineRun> runs,
        double x, double y, double fontSize)
    {
        builder.Append("BT ").Append(F(x)).Append(' ').Append(F(y)).Append(" Td ");
        foreach (var run in runs)
        {
            if (run.Text.Length == 0)
            {
                continue;
            }

            // Bold and italic map onto the four fonts declared as objects 3 to 6: F1 regular, F2
            // bold, F3 italic, F4 bold italic.
            var font = run.Bold
                ? run.Italic ? "F4" : "F2"
                : run.Italic ? "F3" : "F1";
            builder.Append('/').Append(font).Append(' ').Append(F(fontSize)).Append(" Tf (")
                .Append(EscapePdfText(run.Text)).Append(") Tj ");
        }

        builder.AppendLine("ET");
    }

    /// <summary>
    /// Typographic characters are mapped to ASCII first, so arrows, dashes, bullets, curly quotes
    /// and œ survive, while other characters above 255 become '?'.
    /// </summary>
    private static string EscapePdfText(string value)
    {
        var builder = new StringBuilder();
        var normalized = value.Replace("→", "->", StringComparison.Ordinal)
            .Replace("—", "-", StringComparison.Ordinal).Replace("–", "-", StringComparison.Ordinal)
            .Replace("•", "-", StringComparison.Ordinal).Replace("œ", "oe", StringComparison.Ordinal)
            .Replace("Œ", "OE", StringComparison.Ordinal);
        foreach (var rawCharacter in normalized)
        {
            var character = rawCharacter switch
            {
                '“' or '”' => '"',
                '‘' or '’' => '\'',
                _ => rawCharacter
            };

            // Parentheses and backslashes must be escaped, or they would end the literal string or
            // start an escape sequence.
            if (character is '(' or ')' or '\\')
            {
                builder.Append('\\').Append(character);
            }
            else if (character is >= ' ' and <= '~')
            {
                builder.Append(character);
            }
            else if (character <= byte.MaxValue)
            {
                // Single-byte characters such as accents are written as octal escapes; wider Unicode becomes '?'.
                builder.Append('\\').Append(Convert.ToString((int)character, 8).PadLeft(3, '0'));
            }
            else
            {
                builder.Append('?');
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// /Length is the exact byte count of data. Content streams pass no entries and get just
    /// "&lt;&lt; /Length n &gt;&gt;".
    /// </summary>
    private static byte[] BuildStreamObject(string dictionaryEntries, byte[] data)
    {
        using var stream = new MemoryStream();
        WriteAscii(stream, $"<< {(string.IsNullOrWhiteSpace(dictionaryEntries) ? string.Empty : dictionaryEntries + " ")}/Length {data.Length} >>\nstream\n");
        stream.Write(data);
        WriteAscii(stream, "\nendstream");
        return stream.ToArray();
    }

    /// <summary>
    /// Any decodable image is re-encoded as JPEG so every image can be embedded with the DCTDecode
    /// filter. Null means the pixel limit was exceeded, the JPEG grew larger than 32 MiB, or
    /// decoding failed; cancellation is still rethrown.
    /// </summary>
    private static async Task<PdfImageAsset?> LoadAsJpegAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            using var source = await file.OpenReadAsync();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(source);
            if ((long)decoder.PixelWidth * decoder.PixelHeight > MaximumImagePixels)
            {
                return null;
            }

            using var software = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            using var jpegStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, jpegStream);
            encoder.SetSoftwareBitmap(software);
            await encoder.FlushAsync();
            cancellationToken.ThrowIfCancellationRequested();

            // The 32 MiB cap is below int.MaxValue, so the int cast used for the buffer size
            // cannot truncate.
            if (jpegStream.Size > 32L * 1024L * 1024L || jpegStream.Size > int.MaxValue)
            {
                return null;
            }

            var bytes = new byte[(int)jpegStream.Size];
            jpegStream.Seek(0);
            using var reader = new Windows.Storage.Streams.DataReader(jpegStream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)bytes.Length);
            reader.ReadBytes(bytes);
            // The pixel dimensions were already limited by MaximumImagePixels, and the checked
            // cast turns an out-of-range uint into an exception, which the catch converts into a
            // null result.
            checked
            {
                return new PdfImageAsset((int)decoder.PixelWidth, (int)decoder.PixelHeight, bytes);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The file is reopened with PdfPig as an independent parser. A mismatch throws, which
    /// ExportAsync reports as PdfExportFailed before the move.
    /// </summary>
    private static void ValidatePdf(string path, int expectedPageCount)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        if (document.NumberOfPages != expectedPageCount)
        {
            throw new InvalidDataException("Generated PDF page count does not match pagination.");
        }
    }

    /// <summary>
    /// Success stays at its default value, and FilePath still reports the resolved destination so
    /// callers can show it.
    /// </summary>
    private static PdfExportResult Failed(string path, string code, string message) =>
        new()
        {
            FilePath = path,
            ErrorCode = code,
            ErrorMessage = message
        };
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator in PDF operators, and up to three
    /// decimals are kept; 12.34567 becomes "12.346" and 10 becomes "10".
    /// </summary>
    private static string F(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
    private static byte[] Ascii(string value) => Encoding.ASCII.GetBytes(value);
    private static void WriteAscii(Stream stream, string value)
    {
        var data = Ascii(value);
        stream.Write(data, 0, data.Length);
    }
    /// <summary>
    /// Width and Height are the decoded pixel dimensions and become the image object's /Width and
    /// /Height.
    /// </summary>
    private sealed record PdfImageAsset(int Width, int Height, byte[] JpegBytes);
}
