/*
 * Builds a Word document by writing the OpenXML package parts by hand into a zip archive, from a
 * DocumentOutputPackage. ExportAsync resolves the formatting profile and collects the section
 * images. It then writes content types, relationships, core and app properties, the document body
 * and any media into a temporary file beside the target. It reopens that file to check its
 * structure, and only then replaces or creates the target. The body starts with the title, a
 * subtitle or "Teacher Version", an optional name/date line and a metadata block. Sections follow,
 * filtered by audience and sorted, and become headings, markdown-like paragraphs, pipe tables or
 * one inline image. Every failure comes back as a DocxExportResult with a message instead of an
 * exception.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services.DocumentOutput;

/// <summary>
/// Holds only the two injected dependencies, so separate ExportAsync calls share no mutable state.
/// </summary>
public sealed class DocxExportService
{
    /// <summary>
    /// Namespace URIs used by the XmlWriter calls. Each prefix (w, wp, a, pic, r) is declared by
    /// the writer on the first element or attribute that uses it.
    /// </summary>
    private const string WordprocessingNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string OfficeRelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string WordprocessingDrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private const string PictureNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>
    /// Returned for any exception the specific catch clauses do not handle. This includes the
    /// InvalidDataException raised when validation fails, because InvalidDataException does not
    /// derive from IOException.
    /// </summary>
    private const string DocxFailureMessage = "DOCX export failed. The document could not be created.";
    /// <summary>
    /// Minimum height for every table row after the header: 454 / 1440 inch, about 8 mm. It is
    /// written with hRule "atLeast", so rows still grow with their content.
    /// </summary>
    private const string WritableTableDataRowHeightTwips = "454";
    /// <summary>
    /// Matches a leading "Lösung:" or "Solution:" label and the whitespace around it,
    /// case-insensitively. The \S* also accepts spellings such as "Loesung".
    /// </summary>
    private static readonly Regex SolutionLabelRegex = new(
        pattern: @"^\s*(?:L\S*sung|Solution)\s*:\s*",
        options: RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a markdown separator row with at least two dash columns. Each column needs three or
    /// more dashes, optional alignment colons and optional outer pipes. "| --- | :---: |" matches;
    /// "|---|" and "---" do not, because the repeated group needs a pipe followed by more dashes.
    /// </summary>
    private static readonly Regex MarkdownTableSeparatorRegex = new(
        pattern: @"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?$",
        options: RegexOptions.Compiled);
    /// <summary>
    /// Matches a line that starts with a number followed by ".", ")", "-" or ":" and then
    /// whitespace. "1. Read", "12) Write" and "3 - Discuss" match. "1.5 kg" does not, because the
    /// dot must be followed by whitespace.
    /// </summary>
    private static readonly Regex NumberedTableRowRegex = new(
        pattern: @"^\s*\d+\s*(?:[.)]|[-:])\s+",
        options: RegexOptions.Compiled);
    /// <summary>
    /// Lines that end a table once at least one row has been read: markdown headings, solution or
    /// teacher-note labels, and "Aufgabe" followed by a number.
    /// </summary>
    private static readonly Regex TableStopLineRegex = new(
        pattern: @"^\s*(?:#{1,6}\s+|L\S*sung\s*:|Solution\s*:|Didaktische Hinweise\s*:|Teacher Notes\s*:|Hinweise f\S*r Lehrkr\S*fte\s*:|Aufgabe\s+\d+\b)",
        options: RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// May be null. ResolveFormattingProfile then falls back to a default AppPreferences instance.
    /// </summary>
    private readonly AppPreferencesRepository? _preferencesRepository;
    /// <summary>
    /// Never null after construction. The constructor substitutes an AiContentProvenanceService
    /// when none is passed.
    /// </summary>
    private readonly NorraVio.WinUI.Services.Provenance.IAiContentProvenanceService _provenance;

    public DocxExportService(
        AppPreferencesRepository? preferencesRepository = null,
        NorraVio.WinUI.Services.Provenance.IAiContentProvenanceService? provenance = null)
    {
        _preferencesRepository = preferencesRepository;
        _provenance = provenance ?? new NorraVio.WinUI.Services.Provenance.AiContentProvenanceService(null);
    }

    /// <summary>
    /// Returns a result in every case instead of throwing. A null package and a blank path fail
    /// before any file work starts, and a blank path gets the same "canceled" message as a real
    /// cancellation.
    /// </summary>
    public async Task<DocxExportResult> ExportAsync(
        DocumentOutputPackage? package,
        string? filePath,
        CancellationToken cancellationToken = default)
    {
        if (package is null)
        {
            return Failure("There is no content to export yet.");
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Failure("DOCX export canceled.");
        }

        try
        {
            // Checked once before the work is queued and once inside it. After the second check
            // the package is built and written without further token checks, so a late
            // cancellation only affects the provenance step.
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Resolved on the background thread. It cannot throw, because preference errors
                // fall back to defaults.
                var formatting = ResolveFormattingProfile();
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The temporary file sits in the target's own folder. A failed build therefore
                // never touches an existing target, and the final replace or move stays within one
                // directory.
                var tempPath = CreateTemporaryDocxPath(filePath);
                try
                {
                    // CreateNew throws if the name already exists. The GUID in the name makes that
                    // unlikely, and any IOException here maps to the "could not be written"
                    // message.
                    using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        // Collected before any part is written, because the content types, the
                        // document body and the relationships part all need the same asset list
                        // and relationship ids.
                        var images = CollectImageAssets(package);
                        WriteTextEntry(archive, "[Content_Types].xml", BuildContentTypesXml(images));
                        WriteTextEntry(archive, "_rels/.rels", BuildPackageRelationshipsXml());
                        WriteTextEntry(archive, "docProps/core.xml", BuildCorePropertiesXml(package));
                        WriteTextEntry(archive, "docProps/app.xml", BuildAppPropertiesXml());
                        WriteTextEntry(archive, "word/document.xml", BuildDocumentXml(package, formatting, images));
                        // The document relationships part exists only when at least one image was
                        // accepted. Without images, document.xml references no other part.
                        if (images.Count > 0)
                        {
                            WriteTextEntry(archive, "word/_rels/document.xml.rels", BuildDocumentRelationshipsXml(images));
                            foreach (var image in images)
                            {
                                // Reopens each source image here. If a file vanished after
                                // collection, the resulting IOException ends the export with the
                                // "could not be written" message.
                                WriteBinaryEntry(archive, "word/media/" + image.FileName, image.Path);
                            }
                        }
                    }

                    // Runs only after the using block has disposed the archive. ZipArchive writes
                    // its central directory on dispose, so reading the file earlier would fail.
                    if (!ValidateDocxPackage(tempPath, out var validationError))
                    {
                        throw new InvalidDataException(validationError);
                    }

                    // Reached only for a package that passed validation, so an existing target is
                    // overwritten only by a checked file.
                    ReplaceOutputFile(tempPath, filePath);
                }
                finally
                {
                    // Runs on success too. After a successful move the temporary path no longer
                    // exists, so this is then a no-op.
                    TryDeleteFile(tempPath);
                }
            }, cancellationToken);

            // Runs after the file is in place. If marking throws, the written file stays on disk
            // but the method still returns a failure result.
            await _provenance.ApplyExportMarkingAsync(filePath, package.Provenance, "DOCX", cancellationToken);
            return new DocxExportResult
            {
                Success = true,
                FilePath = filePath
            };
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, which derives from OperationCanceledException.
            return Failure("DOCX export canceled.");
        }
        catch (IOException)
        {
            return Failure("The file could not be written. It may be open in another program.");
        }
        catch (UnauthorizedAccessException)
        {
            return Failure("The file could not be written. It may be open in another program.");
        }
        catch (Exception)
        {
            return Failure(DocxFailureMessage);
        }
    }

    /// <summary>
    /// Shared by every failure path, so FilePath is left unset on any failed result.
    /// </summary>
    private static DocxExportResult Failure(string message)
        => new()
        {
            Success = false,
            ErrorMessage = message
        };

    /// <summary>
    /// Writes UTF-8 without a byte order mark. This matches the encoding="utf-8" declaration that
    /// Utf8StringWriter puts into each generated part.
    /// </summary>
    private static void WriteTextEntry(ZipArchive archive, string entryName, string content)
    {
        using var stream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(content);
    }

    /// <summary>
    /// Streams the source file into the entry without loading it fully into memory. FileShare.Read
    /// lets other readers keep the file open.
    /// </summary>
    private static void WriteBinaryEntry(ZipArchive archive, string entryName, string sourcePath)
    {
        using var output = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        input.CopyTo(output);
    }

    /// <summary>
    /// Builds [Content_Types].xml. Defaults cover .rels and .xml parts plus one entry per distinct
    /// image extension, and overrides give the main document and both property parts their specific
    /// types.
    /// </summary>
    private static string BuildContentTypesXml(IReadOnlyList<DocxImageAsset> images)
    {
        var settings = CreateXmlWriterSettings();
        // An XmlWriter that writes to a TextWriter takes its declared encoding from
        // TextWriter.Encoding and ignores the Encoding in the settings. This StringWriter subclass
        // therefore makes the declaration read utf-8.
        using var stringWriter = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, settings))
        {
            // The true argument writes standalone="yes" into the declaration. Every part builder
            // here does the same.
            writer.WriteStartDocument(true);
            writer.WriteStartElement("Types", ContentTypesNamespace);
            writer.WriteStartElement("Default", ContentTypesNamespace);
            writer.WriteAttributeString("Extension", "rels");
            writer.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
            writer.WriteEndElement();
            writer.WriteStartElement("Default", ContentTypesNamespace);
            writer.WriteAttributeString("Extension", "xml");
            writer.WriteAttributeString("ContentType", "application/xml");
            writer.WriteEndElement();
            // Keeps the first asset per extension. For example, two PNG sources and one JPEG
            // produce exactly two image Default entries, png and jpg. A repeated extension would
            // make the content types part ambiguous.
            foreach (var image in images.GroupBy(image => image.Extension, StringComparer.OrdinalIgnoreCase).Select(group => group.First()))
            {
                writer.WriteStartElement("Default", ContentTypesNamespace);
                writer.WriteAttributeString("Extension", image.Extension);
                writer.WriteAttributeString("ContentType", image.ContentType);
                writer.WriteEndElement();
            }
            writer.WriteStartElement("Override", ContentTypesNamespace);
            writer.WriteAttributeString("PartName", "/word/document.xml");
            writer.WriteAttributeString("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
            writer.WriteEndElement();
            writer.WriteStartElement("Override", ContentTypesNamespace);
            writer.WriteAttributeString("PartName", "/docProps/core.xml");
            writer.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.core-properties+xml");
            writer.WriteEndElement();
            writer.WriteStartElement("Override", ContentTypesNamespace);
            writer.WriteAttributeString("PartName", "/docProps/app.xml");
            writer.WriteAttributeString("ContentType", "application/vnd.openxmlformats-officedocument.extended-properties+xml");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// One relationship per accepted image. Each Id must equal the r:embed value that WriteImage
    /// writes for that image, and each Target points at the entry name used by WriteBinaryEntry.
    /// </summary>
    private static string BuildDocumentRelationshipsXml(IReadOnlyList<DocxImageAsset> images)
    {
        var settings = CreateXmlWriterSettings();
        using var stringWriter = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, settings))
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("Relationships", RelationshipsNamespace);
            foreach (var image in images)
            {
                writer.WriteStartElement("Relationship", RelationshipsNamespace);
                writer.WriteAttributeString("Id", image.RelationshipId);
                writer.WriteAttributeString("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");
                writer.WriteAttributeString("Target", "media/" + image.FileName);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// The three ids only need to be unique within this part. ValidateDocxPackage later looks up
    /// the officeDocument relationship by its Type and Target, not by its Id.
    /// </summary>
    private static string BuildPackageRelationshipsXml()
    {
        var settings = CreateXmlWriterSettings();
        using var stringWriter = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, settings))
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("Relationships", RelationshipsNamespace);
            writer.WriteStartElement("Relationship", RelationshipsNamespace);
            writer.WriteAttributeString("Id", "rId1");
            writer.WriteAttributeString("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            writer.WriteAttributeString("Target", "word/document.xml");
            writer.WriteEndElement();
            writer.WriteStartElement("Relationship", RelationshipsNamespace);
            writer.WriteAttributeString("Id", "rId2");
            writer.WriteAttributeString("Type", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties");
            writer.WriteAttributeString("Target", "docProps/core.xml");
            writer.WriteEndElement();
            writer.WriteStartElement("Relationship", RelationshipsNamespace);
            writer.WriteAttributeString("Id", "rId3");
            writer.WriteAttributeString("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/extended-properties");
            writer.WriteAttributeString("Target", "docProps/app.xml");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// The title falls back to "Untitled document" and is flattened to one line, because core
    /// properties hold plain text.
    /// </summary>
    private static string BuildCorePropertiesXml(DocumentOutputPackage package)
    {
        var settings = CreateXmlWriterSettings();
        using var stringWriter = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, settings))
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("cp", "coreProperties", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
            writer.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
            writer.WriteAttributeString("xmlns", "dcterms", null, "http://purl.org/dc/terms/");
            writer.WriteAttributeString("xmlns", "dcmitype", null, "http://purl.org/dc/dcmitype/");
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteElementString("dc", "title", "http://purl.org/dc/elements/1.1/", SanitizeSingleLine(FirstNonEmpty(package.Title, "Untitled document")));
            writer.WriteStartElement("dcterms", "created", "http://purl.org/dc/terms/");
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", "dcterms:W3CDTF");
            // A default CreatedAt is replaced by the current UTC time. A value whose Kind is
            // Unspecified is treated as local time by ToUniversalTime before the conversion.
            writer.WriteString((package.CreatedAt == default ? DateTime.UtcNow : package.CreatedAt).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// Names only the application. No other extended properties are written.
    /// </summary>
    private static string BuildAppPropertiesXml()
    {
        var settings = CreateXmlWriterSettings();
        using var stringWriter = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, settings))
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("Properties", "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties");
            writer.WriteAttributeString("xmlns", "vt", null, "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes");
            writer.WriteElementString("Application", "NorraVio");
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// Produces word/document.xml. The images list must be the same one that was used for the
    /// content types and relationships, or r:embed ids would point nowhere.
    /// </summary>
    private string BuildDocumentXml(
        DocumentOutputPackage package,
        DocxFormattingProfile formatting,
        IReadOnlyList<DocxImageAsset> images)
    {
        var settings = CreateXmlWriterSettings();
        using var stringWriter = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, settings))
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("w", "document", WordprocessingNamespace);
            writer.WriteStartElement("w", "body", WordprocessingNamespace);

            WriteParagraph(writer, FirstNonEmpty(package.Title, "Untitled document"), ParagraphStyle.Title, formatting);
            // Normalised once, so that later comparisons see only "Student", "Documentation" or
            // "Teacher". Null or unknown audiences count as "Teacher".
            var audience = NormalizeAudience(package.Audience);
            var isWorksheetLike = string.Equals(package.Kind, "Worksheet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(package.Kind, "Material", StringComparison.OrdinalIgnoreCase);
            // For teacher copies of worksheets and materials, the fixed subtitle replaces the
            // package subtitle entirely. An audience such as "Parent" also lands here, because
            // normalisation turns it into "Teacher".
            if (string.Equals(audience, "Teacher", StringComparison.OrdinalIgnoreCase)
                && isWorksheetLike)
            {
                WriteParagraph(writer, "Teacher Version", ParagraphStyle.Subtitle, formatting);
            }
            else
            {
                WriteParagraphIfPresent(writer, package.Subtitle, ParagraphStyle.Subtitle, formatting);
            }
            // Only student worksheets get the name and date line. Student "Material" packages do
            // not.
            if (string.Equals(package.Kind, "Worksheet", StringComparison.OrdinalIgnoreCase)
                && string.Equals(audience, "Student", StringComparison.OrdinalIgnoreCase))
            {
                WriteNameDateLine(writer, formatting);
            }
            WriteMetadataBlock(writer, package, formatting);

            // Hidden sections are dropped before sorting. Equal SortOrder values are ordered by
            // title, ignoring case.
            var visibleSections = package.Sections
                .Where(section => IsVisibleForAudience(section, audience))
                .OrderBy(section => section.SortOrder)
                .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // ToDictionary would throw on duplicate paths. CollectImageAssets already removes
            // duplicates with the same case-insensitive comparer, so each key is unique.
            var imageLookup = images.ToDictionary(image => image.Path, StringComparer.OrdinalIgnoreCase);
            foreach (var section in visibleSections)
            {
                // Written before the emptiness check, so a blank section that asks for a page
                // break still produces one.
                if (section.PageBreakBefore)
                {
                    WritePageBreak(writer);
                }

                if (string.IsNullOrWhiteSpace(section.Title)
                    && string.IsNullOrWhiteSpace(section.Content)
                    && string.IsNullOrWhiteSpace(section.OriginalAssetPath))
                {
                    continue;
                }

                // An empty paragraph before every non-empty section provides its spacing. It uses
                // document defaults rather than the formatting profile.
                WriteEmptyParagraph(writer);
                var title = FormatSectionTitle(section);
                // The solution branch takes precedence over points and images. Its content skips
                // CleanForDisplay and only loses a leading "Lösung:" or "Solution:" label, so the
                // fixed heading is not shown twice.
                if (IsSolutionSection(section))
                {
                    WriteParagraph(writer, "Lösung:", ParagraphStyle.Heading, formatting, keepWithNext: true);
                    WriteContentParagraphs(writer, RemoveLeadingSolutionLabel(section.Content), formatting);
                }
                else if (section.Points is > 0)
                {
                    // Title and points share one heading paragraph, with the points pushed to the
                    // right margin by a tab. For example, 5 points gives "… [tab] 5 Punkte".
                    WriteHeadingWithOptionalPoints(writer, title, $"{section.Points} Punkte", formatting);
                    WriteContentParagraphs(writer, DocumentStructuredRenderer.CleanForDisplay(section.Content, section.DocumentRenderProfile, true), formatting);
                }
                else
                {
                    WriteParagraph(writer, title, ParagraphStyle.Heading, formatting, keepWithNext: true);
                    // The image replaces the section text only if CollectImageAssets accepted the
                    // file. A missing file, an unsupported type or unreadable dimensions make the
                    // content text appear instead.
                    if (!string.IsNullOrWhiteSpace(section.OriginalAssetPath)
                        && imageLookup.TryGetValue(section.OriginalAssetPath, out var image))
                    {
                        WriteImage(writer, image);
                    }
                    else
                    {
                        WriteContentParagraphs(writer, DocumentStructuredRenderer.CleanForDisplay(section.Content, section.DocumentRenderProfile, true), formatting);
                    }
                }
            }

            // The section properties must be the last child of the body. Writing them earlier
            // would make later paragraphs invalid.
            WriteSectionProperties(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        return stringWriter.ToString();
    }

    /// <summary>
    /// Writes one "Label: value" paragraph for each non-blank field. The field set depends on kind:
    /// lesson plans list classroom data first, teacher worksheets leave out subject, grade level
    /// and school year, and all other packages get the full list.
    /// </summary>
    private static void WriteMetadataBlock(XmlWriter writer, DocumentOutputPackage package, DocxFormattingProfile formatting)
    {
        var metadata = new List<(string Label, string Value)>();
        var isLessonPlan = string.Equals(package.Kind, "LessonPlan", StringComparison.OrdinalIgnoreCase);
        var isTeacherWorksheet = string.Equals(package.Kind, "Worksheet", StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeAudience(package.Audience), "Teacher", StringComparison.OrdinalIgnoreCase);
        if (!isLessonPlan)
        {
            if (!isTeacherWorksheet)
            {
                metadata.AddRange(
                [
                    ("Subject", package.Subject),
                    ("Grade level", package.GradeLevel),
                    ("Classroom", package.ClassroomName),
                    ("Sequence", package.SequenceName),
                    ("Lesson", package.LessonName),
                    ("School year", package.SchoolYear),
                    ("Learning objective", package.LearningObjective)
                ]);
            }
            else
            {
                metadata.AddRange(
                [
                    ("Classroom", package.ClassroomName),
                    ("Sequence", package.SequenceName),
                    ("Lesson", package.LessonName),
                    ("Learning objective", package.LearningObjective)
                ]);
            }
        }
        else
        {
            metadata.AddRange(
            [
                ("Classroom", package.ClassroomName),
                ("Sequence", package.SequenceName),
                ("Lesson", package.LessonName),
                ("Subject", package.Subject),
                ("Grade level", package.GradeLevel),
                ("Learning objective", package.LearningObjective)
            ]);
        }
        // Blank values are dropped. If none remain, not even the spacing paragraph is written.
        var visibleMetadata = metadata.Where(item => !string.IsNullOrWhiteSpace(item.Value)).ToList();
        if (visibleMetadata.Count == 0)
        {
            return;
        }

        WriteEmptyParagraph(writer);
        foreach (var item in visibleMetadata)
        {
            // Only the value is trimmed. The filter above guarantees it is not null here.
            WriteParagraph(writer, item.Label + ": " + item.Value.Trim(), ParagraphStyle.Body, formatting);
        }
    }

    /// <summary>
    /// One paragraph with two runs separated by a tab. The right tab stop places "Date" flush with
    /// the right margin.
    /// </summary>
    private static void WriteNameDateLine(XmlWriter writer, DocxFormattingProfile formatting)
    {
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        WriteParagraphProperties(
            writer,
            ParagraphStyle.Body,
            formatting,
            includeRightTab: true);
        WriteTextRun(writer, "Name: ____________________", ParagraphStyle.Body, formatting);
        WriteTabRun(writer, ParagraphStyle.Body, formatting);
        WriteTextRun(writer, "Date: ____________________", ParagraphStyle.Body, formatting);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Each line becomes its own paragraph, and blank lines become empty paragraphs. For example,
    /// "a\r\n\r\nb" splits into "a", "" and "b", giving a paragraph, an empty paragraph and a
    /// paragraph. Runs of pipe lines are turned into tables instead.
    /// </summary>
    private static void WriteContentParagraphs(XmlWriter writer, string content, DocxFormattingProfile formatting)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        // Sanitising first turns tabs into four spaces. A tab-indented "# Title" therefore has
        // four leading spaces and no longer counts as a heading, because the heading pattern
        // allows at most three.
        var lines = SanitizeTextForOpenXml(content)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
            {
                WriteEmptyParagraph(writer);
                continue;
            }

            // Tried at every non-blank line. When it succeeds, the table replaces all the lines it
            // consumed.
            if (TryReadPipeTable(lines, index, out var tableRows, out var consumedLines))
            {
                WriteTable(writer, tableRows, formatting);
                // Subtracts one because the for loop adds one itself. Three rows plus a separator
                // give consumedLines = 4, so index moves by 3, and the ++ lands on the first line
                // after the table.
                index += consumedLines - 1;
                continue;
            }

            // Only trailing whitespace is removed. Leading spaces stay, because the heading and
            // list patterns handle them.
            WriteMarkdownParagraph(writer, line.TrimEnd(), formatting);
        }
    }

    /// <summary>
    /// Turns one line into one paragraph. "#" to "######" headings lose their markers and become
    /// bold with keepNext. "-" and "*" items start with "• ", numbered items keep their number, for
    /// example "2) step". Inline bold and italic come from ParseInlineRuns.
    /// </summary>
    private static void WriteMarkdownParagraph(
        XmlWriter writer,
        string line,
        DocxFormattingProfile formatting,
        bool tableHeader = false)
    {
        var heading = Regex.Match(line, @"^\s{0,3}#{1,6}\s+(.+)$");
        // "**bold** text" is not a list item, because the "*" must be followed by whitespace. It
        // reaches ParseInlineRuns unchanged.
        var listItem = Regex.Match(line, @"^\s*(?:([-*])\s+|(\d+[.)])\s+)(.+)$");
        // Table header cells use the header style even when the cell is written as a markdown
        // heading. The heading markers are still stripped from the text.
        var style = tableHeader
            ? ParagraphStyle.TableHeader
            : heading.Success
                ? ParagraphStyle.Heading
                : ParagraphStyle.Body;
        var text = heading.Success
            ? heading.Groups[1].Value
            : listItem.Success
                ? (listItem.Groups[1].Success ? "• " : listItem.Groups[2].Value + " ") + listItem.Groups[3].Value
                : line;
        // A paragraph element is written even when ParseInlineRuns yields no runs. This keeps
        // table cells, which must end in a paragraph, valid.
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        WriteParagraphProperties(writer, style, formatting, keepWithNext: heading.Success);
        foreach (var run in DocumentStructuredRenderer.ParseInlineRuns(text))
        {
            WriteTextRun(writer, run.Text, style, formatting, run.Bold, run.Italic);
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Reads consecutive lines from startIndex until a blank line, a stop line or a line that
    /// cannot be a row. It succeeds only with at least two rows that TryNormalizeTableRows accepts.
    /// On failure both outputs are reset, so the caller consumes nothing.
    /// </summary>
    private static bool TryReadPipeTable(
        IReadOnlyList<string> lines,
        int startIndex,
        out List<string[]> rows,
        out int consumedLines)
    {
        rows = new List<string[]>();
        consumedLines = 0;
        var numberedDataRows = 0;
        for (var index = startIndex; index < lines.Count; index++)
        {
            var trimmed = lines[index].Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                break;
            }
            // Stop lines are checked only after a row exists. A heading in a later line ends the
            // table instead of becoming a row.
            if (rows.Count > 0 && IsTableStopLine(trimmed))
            {
                break;
            }

            // Separator lines never become rows. Once a row exists they are counted as consumed,
            // so the caller skips them too.
            if (MarkdownTableSeparatorRegex.IsMatch(trimmed))
            {
                if (rows.Count > 0)
                {
                    consumedLines++;
                }
                continue;
            }

            string[] cells;
            if (trimmed.Contains('|', StringComparison.Ordinal))
            {
                cells = SplitPipeCells(trimmed);
                // A line with pipes but fewer than two cells, such as "| Name |", ends the table
                // unless it qualifies as a numbered continuation row.
                if (cells.Length < 2 && !IsNumberedTableContinuation(trimmed, rows, numberedDataRows))
                {
                    break;
                }
            }
            else if (IsNumberedTableContinuation(trimmed, rows, numberedDataRows))
            {
                // A numbered line without pipes becomes a single-cell row and is padded to full
                // width during normalisation.
                cells = [trimmed];
            }
            else
            {
                break;
            }

            rows.Add(cells);
            // The first row is the header and is never counted. For example, data rows "1. Read |
            // 5" and "2. Write | 3" bring the count to 2, so a following "3. Discuss" with no
            // pipes is still accepted as a row.
            if (rows.Count > 1 && IsNumberedTableRow(cells.FirstOrDefault()))
            {
                numberedDataRows++;
            }
            consumedLines++;
        }

        // A single row is never a table. The line is then written as an ordinary paragraph.
        if (rows.Count < 2)
        {
            rows = new List<string[]>();
            consumedLines = 0;
            return false;
        }

        if (TryNormalizeTableRows(rows, out var normalizedRows))
        {
            rows = normalizedRows;
            return true;
        }

        rows = new List<string[]>();
        consumedLines = 0;
        return false;
    }

    /// <summary>
    /// Trim('|') removes all leading and trailing pipes. Inner empty cells stay: "a||b" gives "a",
    /// "" and "b".
    /// </summary>
    private static string[] SplitPipeCells(string line)
        => line.Contains('|', StringComparison.Ordinal)
            ? line.Trim().Trim('|').Split('|').Select(cell => cell.Trim()).ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// Accepts the rows only if the header has at least two cells and enough rows are within one
    /// cell of the header's width. For example, 5 rows with lengths 3,3,1,1,1 give 2 consistent
    /// rows against max(2, ceil(2.5)) = 3 required, so the table is rejected.
    /// </summary>
    private static bool TryNormalizeTableRows(List<string[]> rows, out List<string[]> normalizedRows)
    {
        normalizedRows = new List<string[]>();
        if (rows.Count < 2)
        {
            return false;
        }

        var headerColumnCount = rows[0].Length;
        if (headerColumnCount < 2)
        {
            return false;
        }

        var consistentRows = rows.Count(row => Math.Abs(row.Length - headerColumnCount) <= 1);
        var requiredRows = Math.Max(2, (int)Math.Ceiling(rows.Count / 2d));
        if (consistentRows < requiredRows)
        {
            return false;
        }

        // The widest row sets the column count, so one row with an extra cell widens the whole
        // table. Every shorter row, the header included, is padded with empty strings, which gives
        // every w:tr the same number of cells.
        var columnCount = rows.Max(row => row.Length);
        foreach (var row in rows)
        {
            var normalizedRow = new string[columnCount];
            for (var index = 0; index < columnCount; index++)
            {
                normalizedRow[index] = index < row.Length ? row[index] : string.Empty;
            }

            normalizedRows.Add(normalizedRow);
        }

        return true;
    }

    /// <summary>
    /// Only applies once at least two rows exist and two data rows have started with a number. Text
    /// that happens to follow a table does not become a row unless the table is visibly numbered.
    /// </summary>
    private static bool IsNumberedTableContinuation(
        string line,
        IReadOnlyList<string[]> rows,
        int numberedDataRows)
        => rows.Count >= 2
           && numberedDataRows >= 2
           && IsNumberedTableRow(line);

    private static bool IsNumberedTableRow(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && NumberedTableRowRegex.IsMatch(value);

    private static bool IsTableStopLine(string line)
        => TableStopLineRegex.IsMatch(line);

    /// <summary>
    /// Row 0 is written as a bold header without a height rule. Every later row gets the minimum
    /// height. Each cell holds exactly one paragraph, produced by WriteMarkdownParagraph.
    /// </summary>
    private static void WriteTable(XmlWriter writer, IReadOnlyList<string[]> rows, DocxFormattingProfile formatting)
    {
        if (rows.Count == 0)
        {
            return;
        }

        writer.WriteStartElement("w", "tbl", WordprocessingNamespace);
        WriteTableProperties(writer);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var cells = rows[rowIndex];
            writer.WriteStartElement("w", "tr", WordprocessingNamespace);
            if (rowIndex > 0)
            {
                WriteWritableTableRowProperties(writer);
            }
            foreach (var cell in cells)
            {
                writer.WriteStartElement("w", "tc", WordprocessingNamespace);
                writer.WriteStartElement("w", "tcPr", WordprocessingNamespace);
                writer.WriteStartElement("w", "tcW", WordprocessingNamespace);
                // A width of 0 with type "auto" lets Word size each column from its content. The
                // same setting on the table width applies to the whole table.
                writer.WriteAttributeString("w", "w", WordprocessingNamespace, "0");
                writer.WriteAttributeString("w", "type", WordprocessingNamespace, "auto");
                writer.WriteEndElement();
                writer.WriteEndElement();
                WriteMarkdownParagraph(writer, cell, formatting, tableHeader: rowIndex == 0);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    private static void WriteWritableTableRowProperties(XmlWriter writer)
    {
        writer.WriteStartElement("w", "trPr", WordprocessingNamespace);
        writer.WriteStartElement("w", "trHeight", WordprocessingNamespace);
        writer.WriteAttributeString("w", "val", WordprocessingNamespace, WritableTableDataRowHeightTwips);
        writer.WriteAttributeString("w", "hRule", WordprocessingNamespace, "atLeast");
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// All six border edges are single lines of size 4. Border sizes are in eighths of a point, so
    /// each line is 0.5 pt wide.
    /// </summary>
    private static void WriteTableProperties(XmlWriter writer)
    {
        writer.WriteStartElement("w", "tblPr", WordprocessingNamespace);
        writer.WriteStartElement("w", "tblW", WordprocessingNamespace);
        writer.WriteAttributeString("w", "w", WordprocessingNamespace, "0");
        writer.WriteAttributeString("w", "type", WordprocessingNamespace, "auto");
        writer.WriteEndElement();
        writer.WriteStartElement("w", "tblBorders", WordprocessingNamespace);
        foreach (var edge in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
        {
            writer.WriteStartElement("w", edge, WordprocessingNamespace);
            writer.WriteAttributeString("w", "val", WordprocessingNamespace, "single");
            writer.WriteAttributeString("w", "sz", WordprocessingNamespace, "4");
            writer.WriteAttributeString("w", "space", WordprocessingNamespace, "0");
            writer.WriteAttributeString("w", "color", WordprocessingNamespace, "B7B7B7");
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Blank or null text writes nothing. Other text is trimmed before writing.
    /// </summary>
    private static void WriteParagraphIfPresent(XmlWriter writer, string? text, ParagraphStyle style, DocxFormattingProfile formatting)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            WriteParagraph(writer, text.Trim(), style, formatting);
        }
    }

    /// <summary>
    /// Always writes a single run, so any line breaks in the text become spaces through
    /// SanitizeSingleLine.
    /// </summary>
    private static void WriteParagraph(
        XmlWriter writer,
        string text,
        ParagraphStyle style,
        DocxFormattingProfile formatting,
        bool keepWithNext = false)
    {
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        WriteParagraphProperties(writer, style, formatting, keepWithNext: keepWithNext);
        WriteTextRun(writer, text, style, formatting);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Uses the same right tab stop as the name and date line, so the points text ends at the right
    /// margin.
    /// </summary>
    private static void WriteHeadingWithOptionalPoints(
        XmlWriter writer,
        string title,
        string pointsText,
        DocxFormattingProfile formatting)
    {
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        WriteParagraphProperties(writer, ParagraphStyle.Heading, formatting, includeRightTab: true, keepWithNext: true);
        WriteTextRun(writer, title, ParagraphStyle.Heading, formatting);
        WriteTabRun(writer, ParagraphStyle.Heading, formatting);
        WriteTextRun(writer, pointsText, ParagraphStyle.Heading, formatting);
        writer.WriteEndElement();
    }

    private static void WriteTextRun(
        XmlWriter writer,
        string text,
        ParagraphStyle style,
        DocxFormattingProfile formatting,
        bool boldOverride = false,
        bool italicOverride = false)
    {
        writer.WriteStartElement("w", "r", WordprocessingNamespace);
        WriteRunProperties(writer, style, formatting, boldOverride, italicOverride);
        writer.WriteStartElement("w", "t", WordprocessingNamespace);
        // xml:space="preserve" keeps leading and trailing spaces, such as the one after the "• "
        // bullet, which Word would otherwise drop.
        writer.WriteAttributeString("xml", "space", null, "preserve");
        writer.WriteString(SanitizeSingleLine(text));
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Gets the same run properties as its neighbours, so the tab character has the same font and
    /// size as the text around it.
    /// </summary>
    private static void WriteTabRun(
        XmlWriter writer,
        ParagraphStyle style,
        DocxFormattingProfile formatting)
    {
        writer.WriteStartElement("w", "r", WordprocessingNamespace);
        WriteRunProperties(writer, style, formatting);
        writer.WriteStartElement("w", "tab", WordprocessingNamespace);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// The break sits in its own paragraph, so the next section starts at the top of a new page,
    /// preceded by that otherwise empty paragraph.
    /// </summary>
    private static void WritePageBreak(XmlWriter writer)
    {
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        writer.WriteStartElement("w", "r", WordprocessingNamespace);
        writer.WriteStartElement("w", "br", WordprocessingNamespace);
        writer.WriteAttributeString("w", "type", WordprocessingNamespace, "page");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Has no properties, so its height follows Word's default paragraph style, not the chosen font
    /// or line spacing.
    /// </summary>
    private static void WriteEmptyParagraph(XmlWriter writer)
    {
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Children are written in the order keepNext, tabs and spacing. This is the order the
    /// WordprocessingML schema requires inside pPr, so new properties must be inserted at their
    /// schema position.
    /// </summary>
    private static void WriteParagraphProperties(
        XmlWriter writer,
        ParagraphStyle style,
        DocxFormattingProfile formatting,
        bool includeRightTab = false,
        bool keepWithNext = false)
    {
        writer.WriteStartElement("w", "pPr", WordprocessingNamespace);
        if (keepWithNext)
        {
            writer.WriteStartElement("w", "keepNext", WordprocessingNamespace);
            writer.WriteEndElement();
        }
        if (includeRightTab)
        {
            writer.WriteStartElement("w", "tabs", WordprocessingNamespace);
            writer.WriteStartElement("w", "tab", WordprocessingNamespace);
            writer.WriteAttributeString("w", "val", WordprocessingNamespace, "right");
            // The tab position equals the text width: 11906 page width minus two 1440 margins is
            // 9026 twips, so the stop sits exactly at the right margin.
            writer.WriteAttributeString("w", "pos", WordprocessingNamespace, "9026");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteStartElement("w", "spacing", WordprocessingNamespace);
        // Spacing after is in twips: 120 is 6 pt for headings and 80 is 4 pt for every other
        // style, including the title.
        writer.WriteAttributeString("w", "after", WordprocessingNamespace, style == ParagraphStyle.Heading ? "120" : "80");
        // With lineRule "auto", 240 means single spacing, so a LineSpacing of 1.5 is written as
        // 360.
        writer.WriteAttributeString("w", "line", WordprocessingNamespace, ToLineSpacingTwips(formatting.LineSpacing));
        writer.WriteAttributeString("w", "lineRule", WordprocessingNamespace, "auto");
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Bold is switched on by the override or by the title, heading and table header styles. Italic
    /// only comes from the override. The same font family is set for ASCII, high ANSI and complex
    /// script text.
    /// </summary>
    private static void WriteRunProperties(
        XmlWriter writer,
        ParagraphStyle style,
        DocxFormattingProfile formatting,
        bool boldOverride = false,
        bool italicOverride = false)
    {
        writer.WriteStartElement("w", "rPr", WordprocessingNamespace);
        if (boldOverride || style is ParagraphStyle.Title or ParagraphStyle.Heading or ParagraphStyle.TableHeader)
        {
            writer.WriteStartElement("w", "b", WordprocessingNamespace);
            writer.WriteEndElement();
        }
        if (italicOverride)
        {
            writer.WriteStartElement("w", "i", WordprocessingNamespace);
            writer.WriteEndElement();
        }
        writer.WriteStartElement("w", "rFonts", WordprocessingNamespace);
        writer.WriteAttributeString("w", "ascii", WordprocessingNamespace, formatting.FontFamily);
        writer.WriteAttributeString("w", "hAnsi", WordprocessingNamespace, formatting.FontFamily);
        writer.WriteAttributeString("w", "cs", WordprocessingNamespace, formatting.FontFamily);
        writer.WriteEndElement();
        writer.WriteStartElement("w", "sz", WordprocessingNamespace);
        // Example with body 11 and heading 14: the title is max(18, 16) = 18 pt, the subtitle
        // max(12, 12) = 12 pt, headings 14 pt and body text 11 pt. These are written as sz 36, 24,
        // 28 and 22.
        var size = style switch
        {
            ParagraphStyle.Title => Math.Max(formatting.HeadingFontSize + 4, 16),
            ParagraphStyle.Subtitle => Math.Max(formatting.BodyFontSize + 1, 12),
            ParagraphStyle.Heading => formatting.HeadingFontSize,
            ParagraphStyle.TableHeader => formatting.BodyFontSize,
            _ => formatting.BodyFontSize
        };
        writer.WriteAttributeString("w", "val", WordprocessingNamespace, ToHalfPoints(size));
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Any exception while reading preferences falls back to the defaults of a new AppPreferences,
    /// so a damaged preference store cannot stop an export.
    /// </summary>
    private DocxFormattingProfile ResolveFormattingProfile()
    {
        try
        {
            return DocxFormattingProfile.FromPreferences(_preferencesRepository?.Get() ?? new AppPreferences());
        }
        catch (Exception)
        {
            return DocxFormattingProfile.FromPreferences(new AppPreferences());
        }
    }

    /// <summary>
    /// Word font sizes are half-points. 10.5 pt becomes 21, and 10.25 pt becomes 20, because
    /// Math.Round rounds 20.5 to the even value. The minimum is 1.
    /// </summary>
    private static string ToHalfPoints(double points)
        => Math.Max(1, (int)Math.Round(points * 2)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts a line multiple into 240ths of a line. 1.15 becomes 276, and values below single
    /// spacing are raised to 240.
    /// </summary>
    private static string ToLineSpacingTwips(double spacing)
        => Math.Max(240, (int)Math.Round(spacing * 240)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Gathers image paths from every section before audience filtering, ignoring case when
    /// removing duplicates. A path is skipped when the file is missing, its dimensions cannot be
    /// read or its extension is not png, jpg, jpeg, gif or bmp. An exception while reading a file
    /// is not caught here and ends the export.
    /// </summary>
    private static IReadOnlyList<DocxImageAsset> CollectImageAssets(DocumentOutputPackage package)
    {
        var imagePaths = package.Sections
            .Select(section => section.OriginalAssetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var assets = new List<DocxImageAsset>();
        foreach (var path in imagePaths)
        {
            if (!File.Exists(path))
            {
                continue;
            }
            if (!TryGetImageDimensions(path, out var width, out var height))
            {
                continue;
            }
            var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            var contentType = extension switch
            {
                "png" => "image/png",
                "jpg" or "jpeg" => "image/jpeg",
                "gif" => "image/gif",
                "bmp" => "image/bmp",
                _ => null
            };
            if (string.IsNullOrWhiteSpace(contentType))
            {
                continue;
            }
            // The id counts only accepted assets, so numbering has no gaps. If the second of three
            // paths is missing, the others become source1 and source2.
            var id = assets.Count + 1;
            assets.Add(new DocxImageAsset(
                Path: path,
                FileName: $"source{id}.{extension}",
                Extension: extension,
                ContentType: contentType,
                RelationshipId: $"rIdSourceImage{id}",
                PixelWidth: width,
                PixelHeight: height,
                DocumentPropertyId: id));
        }

        return assets;
    }

    /// <summary>
    /// Writes the image as an inline drawing in its own paragraph. The size is scaled to fit a box
    /// of 5,669,280 × 7,772,400 EMU, which at 914,400 EMU per inch is 6.2 × 8.5 inches, keeping the
    /// aspect ratio.
    /// </summary>
    private static void WriteImage(XmlWriter writer, DocxImageAsset image)
    {
        const long maxWidthEmu = 5_669_280;
        const long maxHeightEmu = 7_772_400;
        // Both dimensions are positive after TryGetImageDimensions succeeded, so neither division
        // is by zero. The scale is not capped at 1: a 100 × 50 px image gets scale 56,692.8 and
        // fills the full width at 5,669,280 × 2,834,640 EMU.
        var scale = Math.Min((double)maxWidthEmu / image.PixelWidth, (double)maxHeightEmu / image.PixelHeight);
        var widthEmu = Math.Max(1L, (long)Math.Round(image.PixelWidth * scale));
        var heightEmu = Math.Max(1L, (long)Math.Round(image.PixelHeight * scale));
        writer.WriteStartElement("w", "p", WordprocessingNamespace);
        writer.WriteStartElement("w", "r", WordprocessingNamespace);
        writer.WriteStartElement("w", "drawing", WordprocessingNamespace);
        writer.WriteStartElement("wp", "inline", WordprocessingDrawingNamespace);
        writer.WriteAttributeString("distT", "0");
        writer.WriteAttributeString("distB", "0");
        writer.WriteAttributeString("distL", "0");
        writer.WriteAttributeString("distR", "0");
        writer.WriteStartElement("wp", "extent", WordprocessingDrawingNamespace);
        writer.WriteAttributeString("cx", widthEmu.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("cy", heightEmu.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
        writer.WriteStartElement("wp", "docPr", WordprocessingDrawingNamespace);
        writer.WriteAttributeString("id", image.DocumentPropertyId.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("name", image.FileName);
        writer.WriteEndElement();
        writer.WriteStartElement("a", "graphic", DrawingNamespace);
        writer.WriteStartElement("a", "graphicData", DrawingNamespace);
        writer.WriteAttributeString("uri", PictureNamespace);
        writer.WriteStartElement("pic", "pic", PictureNamespace);
        writer.WriteStartElement("pic", "nvPicPr", PictureNamespace);
        writer.WriteStartElement("pic", "cNvPr", PictureNamespace);
        writer.WriteAttributeString("id", "0");
        writer.WriteAttributeString("name", image.FileName);
        writer.WriteEndElement();
        writer.WriteStartElement("pic", "cNvPicPr", PictureNamespace);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("pic", "blipFill", PictureNamespace);
        writer.WriteStartElement("a", "blip", DrawingNamespace);
        // This id must match a Relationship Id in word/_rels/document.xml.rels, or Word cannot
        // find the picture.
        writer.WriteAttributeString("r", "embed", OfficeRelationshipsNamespace, image.RelationshipId);
        writer.WriteEndElement();
        writer.WriteStartElement("a", "stretch", DrawingNamespace);
        writer.WriteStartElement("a", "fillRect", DrawingNamespace);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("pic", "spPr", PictureNamespace);
        writer.WriteStartElement("a", "xfrm", DrawingNamespace);
        writer.WriteStartElement("a", "off", DrawingNamespace);
        writer.WriteAttributeString("x", "0");
        writer.WriteAttributeString("y", "0");
        writer.WriteEndElement();
        writer.WriteStartElement("a", "ext", DrawingNamespace);
        writer.WriteAttributeString("cx", widthEmu.ToString());
        writer.WriteAttributeString("cy", heightEmu.ToString());
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("a", "prstGeom", DrawingNamespace);
        writer.WriteAttributeString("prst", "rect");
        writer.WriteStartElement("a", "avLst", DrawingNamespace);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Reads only the header bytes for each format. PNG stores big-endian width and height at
    /// offset 16, inside the IHDR chunk. GIF stores little-endian 16-bit values at offset 6, which
    /// is how BinaryReader reads them. BMP stores 32-bit values at offset 18, and a negative height
    /// marks a top-down bitmap.
    /// </summary>
    private static bool TryGetImageDimensions(string path, out int width, out int height)
    {
        width = height = 0;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(fs);
        if (extension == ".png" && fs.Length >= 24)
        {
            fs.Position = 16;
            width = ReadBigEndianInt32(reader);
            height = ReadBigEndianInt32(reader);
            // A PNG size of 2^31 or more reads as a negative int and is rejected here.
            return width > 0 && height > 0;
        }
        if (extension == ".gif" && fs.Length >= 10)
        {
            fs.Position = 6;
            width = reader.ReadUInt16();
            height = reader.ReadUInt16();
            return width > 0 && height > 0;
        }
        if (extension == ".bmp" && fs.Length >= 26)
        {
            fs.Position = 18;
            width = reader.ReadInt32();
            height = Math.Abs(reader.ReadInt32());
            return width > 0 && height > 0;
        }
        if ((extension == ".jpg" || extension == ".jpeg"))
        {
            // A JPEG must start with the start-of-image marker, bytes 0xFF 0xD8.
            if (reader.ReadByte() != 255 || reader.ReadByte() != 216) return false;
            while (fs.Position + 4 < fs.Length)
            {
                // Skips to the next 0xFF prefix, then past any fill bytes, to reach a marker code.
                while (reader.ReadByte() != 255 && fs.Position < fs.Length) { }
                int marker;
                do { marker = reader.ReadByte(); } while (marker == 255 && fs.Position < fs.Length);
                // Start-of-image and end-of-image markers carry no length field, so the scan goes
                // straight on.
                if (marker == 216 || marker == 217) continue;
                var length = ReadBigEndianUInt16(reader);
                // The segment length counts its own two bytes. A value below 2, or a segment that
                // would run past the end of the file, stops the scan.
                if (length < 2 || (fs.Position + length - 2) > fs.Length) return false;
                // These are the start-of-frame markers C0–C3, C5–C7, C9–CB and CD–CF. The DHT
                // (C4), JPG (C8) and DAC (CC) codes in that range hold no frame size.
                if (marker is >= 192 and <= 195 or >= 197 and <= 199 or >= 201 and <= 203 or >= 205 and <= 207)
                {
                    // Skips the sample precision byte. The frame header then stores height before
                    // width.
                    reader.ReadByte();
                    height = ReadBigEndianUInt16(reader);
                    width = ReadBigEndianUInt16(reader);
                    return width > 0 && height > 0;
                }
                // Moves past the segment's payload. The two length bytes have already been read.
                fs.Position += length - 2;
            }
        }
        return false;
    }

    /// <summary>
    /// Shifts bind tighter than |, so the four bytes combine most significant first.
    /// </summary>
    private static int ReadBigEndianInt32(BinaryReader reader)
        => reader.ReadByte() << 24 | reader.ReadByte() << 16 | reader.ReadByte() << 8 | reader.ReadByte();

    private static ushort ReadBigEndianUInt16(BinaryReader reader)
        => (ushort)(reader.ReadByte() << 8 | reader.ReadByte());

    /// <summary>
    /// A4 page of 11906 × 16838 twips (210 × 297 mm) with 1-inch (1440 twips) margins. The header
    /// and footer distances are 708 twips.
    /// </summary>
    private static void WriteSectionProperties(XmlWriter writer)
    {
        writer.WriteStartElement("w", "sectPr", WordprocessingNamespace);
        writer.WriteStartElement("w", "pgSz", WordprocessingNamespace);
        writer.WriteAttributeString("w", "w", WordprocessingNamespace, "11906");
        writer.WriteAttributeString("w", "h", WordprocessingNamespace, "16838");
        writer.WriteEndElement();
        writer.WriteStartElement("w", "pgMar", WordprocessingNamespace);
        writer.WriteAttributeString("w", "top", WordprocessingNamespace, "1440");
        writer.WriteAttributeString("w", "right", WordprocessingNamespace, "1440");
        writer.WriteAttributeString("w", "bottom", WordprocessingNamespace, "1440");
        writer.WriteAttributeString("w", "left", WordprocessingNamespace, "1440");
        writer.WriteAttributeString("w", "header", WordprocessingNamespace, "708");
        writer.WriteAttributeString("w", "footer", WordprocessingNamespace, "708");
        writer.WriteAttributeString("w", "gutter", WordprocessingNamespace, "0");
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Indent stays off because added whitespace between elements would be harmless in most parts
    /// but risky around text runs.
    /// </summary>
    private static XmlWriterSettings CreateXmlWriterSettings()
        => new()
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            OmitXmlDeclaration = false
        };

    /// <summary>
    /// Flattens text for single-paragraph use. For example, "a\r\nb" becomes "a b", and null
    /// becomes an empty string.
    /// </summary>
    private static string SanitizeSingleLine(string? value)
        => SanitizeTextForOpenXml(value)
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ')
            .Replace('\n', ' ');

    /// <summary>
    /// Tabs become four spaces. Characters that XmlConvert rejects are dropped, because XmlWriter
    /// would otherwise throw on them and fail the export. A lone surrogate half is also dropped,
    /// while a valid surrogate pair is kept whole.
    /// </summary>
    private static string SanitizeTextForOpenXml(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sanitized = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character == '\t')
            {
                sanitized.Append("    ");
                continue;
            }

            if (XmlConvert.IsXmlChar(character))
            {
                sanitized.Append(character);
            }
            else if (index + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[index + 1], character))
            {
                sanitized.Append(character).Append(value[index + 1]);
                index++;
            }
        }

        return sanitized.ToString();
    }

    /// <summary>
    /// For example, "report.docx" gets a sibling named "report." plus 32 hex digits plus
    /// ".tmp.docx". A bare file name gives a bare temporary name in the current directory.
    /// </summary>
    private static string CreateTemporaryDocxPath(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        var tempName = $"{fileName}.{Guid.NewGuid():N}.tmp.docx";
        return string.IsNullOrWhiteSpace(directory)
            ? tempName
            : Path.Combine(directory, tempName);
    }

    /// <summary>
    /// File.Replace swaps content into an existing target without keeping a backup. A target that
    /// appears between the check and the move makes File.Move throw an IOException, which ends in
    /// the "could not be written" message.
    /// </summary>
    private static void ReplaceOutputFile(string tempPath, string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Replace(tempPath, filePath, destinationBackupFileName: null);
            return;
        }

        File.Move(tempPath, filePath);
    }

    /// <summary>
    /// Any failure is swallowed. A leftover temporary file is the worst outcome.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // The export already completed or failed; cleanup must not mask that result.
        }
    }

    /// <summary>
    /// Checks the written package: the file exists and is not empty, it opens as a zip, the content
    /// types, package relationships and main document entries exist, the officeDocument
    /// relationship targets word/document.xml, and the document has a w:document root with a
    /// w:body. Image parts and content type values are not checked.
    /// </summary>
    private static bool ValidateDocxPackage(string filePath, out string error)
    {
        error = string.Empty;
        if (!File.Exists(filePath))
        {
            error = "DOCX file was not created.";
            return false;
        }

        var info = new FileInfo(filePath);
        if (info.Length == 0)
        {
            error = "DOCX file is empty.";
            return false;
        }

        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

            if (archive.GetEntry("[Content_Types].xml") is null)
            {
                error = "DOCX content types part is missing.";
                return false;
            }

            var relationships = archive.GetEntry("_rels/.rels");
            if (relationships is null)
            {
                error = "DOCX package relationships are missing.";
                return false;
            }

            var document = archive.GetEntry("word/document.xml");
            if (document is null)
            {
                error = "DOCX document part is missing.";
                return false;
            }

            if (!PackageRelationshipsContainDocument(relationships))
            {
                error = "DOCX package does not reference word/document.xml.";
                return false;
            }

            return DocumentPartHasBody(document, out error);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or XmlException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The relationship Type must match exactly, while the Target is compared ignoring case.
    /// </summary>
    private static bool PackageRelationshipsContainDocument(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        var root = XDocument.Load(stream).Root;
        return root is not null
               && root.Elements(XName.Get("Relationship", RelationshipsNamespace))
                   .Any(element =>
                       string.Equals(
                           (string?)element.Attribute("Type"),
                           "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument",
                           StringComparison.Ordinal)
                       && string.Equals((string?)element.Attribute("Target"), "word/document.xml", StringComparison.OrdinalIgnoreCase));
    }

    private static bool DocumentPartHasBody(ZipArchiveEntry entry, out string error)
    {
        error = string.Empty;
        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        // A null root compares unequal to the expected name, so an empty document also reports an
        // invalid root.
        if (document.Root?.Name != XName.Get("document", WordprocessingNamespace))
        {
            error = "DOCX document root is invalid.";
            return false;
        }

        if (document.Root.Element(XName.Get("body", WordprocessingNamespace)) is null)
        {
            error = "DOCX document body is missing.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed. FirstNonEmpty("  ", "Untitled document")
    /// gives "Untitled document", and all-blank input gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the teacher flag for every audience other than Student and Documentation, including
    /// null.
    /// </summary>
    private static bool IsVisibleForAudience(DocumentOutputSection section, string? audience)
    {
        return NormalizeAudience(audience) switch
        {
            "Student" => section.StudentVisible,
            "Documentation" => section.DocumentationVisible,
            _ => section.TeacherVisible
        };
    }

    /// <summary>
    /// Returns one of three fixed spellings, so callers can compare ignoring case against canonical
    /// text. "student" becomes "Student"; null, blank or unknown values become "Teacher".
    /// </summary>
    private static string NormalizeAudience(string? audience)
    {
        if (string.Equals(audience, "Student", StringComparison.OrdinalIgnoreCase))
        {
            return "Student";
        }

        if (string.Equals(audience, "Documentation", StringComparison.OrdinalIgnoreCase))
        {
            return "Documentation";
        }

        return "Teacher";
    }

    private static bool IsSolutionSection(DocumentOutputSection section)
        => string.Equals(section.Kind, "Solution", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The ^ anchor without multiline mode limits removal to the very start of the text. "Lösung:
    /// 42" becomes "42", while a second "Solution:" further down is kept.
    /// </summary>
    private static string RemoveLeadingSolutionLabel(string content)
        => SolutionLabelRegex.Replace(content ?? string.Empty, string.Empty, count: 1).Trim();

    /// <summary>
    /// Four kinds get fixed German labels regardless of their title. Every other section goes
    /// through DocumentStructuredRenderer.FormatTitle with its title and kind.
    /// </summary>
    private static string FormatSectionTitle(DocumentOutputSection section)
    {
        if (string.Equals(section.Kind, "Solution", StringComparison.OrdinalIgnoreCase))
        {
            return "Lösung:";
        }

        if (string.Equals(section.Kind, "TeacherNotes", StringComparison.OrdinalIgnoreCase))
        {
            return "Hinweise für Lehrkräfte:";
        }

        if (string.Equals(section.Kind, "DidacticRemarks", StringComparison.OrdinalIgnoreCase))
        {
            return "Didaktische Hinweise:";
        }

        if (string.Equals(section.Kind, "Warnings", StringComparison.OrdinalIgnoreCase))
        {
            return "Hinweise:";
        }

        if (string.IsNullOrWhiteSpace(section.Title))
        {
            return DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind);
        }

        return string.Equals(section.Title, section.Kind, StringComparison.OrdinalIgnoreCase)
            ? DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind)
            : DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind);
    }

    /// <summary>
    /// Selects bold, font size and spacing in the run and paragraph property writers. TableHeader
    /// is only used for the first row of a table.
    /// </summary>
    private enum ParagraphStyle
    {
        Title,
        Subtitle,
        Heading,
        TableHeader,
        Body
    }

    /// <summary>
    /// Links one source image file to its package entry name, content type, relationship id, docPr
    /// id and pixel size. BuildContentTypesXml, BuildDocumentRelationshipsXml, WriteImage and the
    /// media copy all read the same record.
    /// </summary>
    private sealed record DocxImageAsset(
        string Path,
        string FileName,
        string Extension,
        string ContentType,
        string RelationshipId,
        int PixelWidth,
        int PixelHeight,
        int DocumentPropertyId);

    /// <summary>
    /// Sizes are in points. LineSpacing is a multiple of single spacing.
    /// </summary>
    private sealed record DocxFormattingProfile(
        string FontFamily,
        double BodyFontSize,
        double HeadingFontSize,
        double LineSpacing)
    {
        public static DocxFormattingProfile FromPreferences(AppPreferences preferences)
        {
            // Presets are matched exactly, including case. Any other value, including null,
            // selects Arial.
            var font = preferences.WordExportFormattingPreset switch
            {
                "Classic (Times New Roman)" => "Times New Roman",
                "Modern (Segoe UI)" => "Segoe UI",
                "Fun (Comic Sans MS)" => "Comic Sans MS",
                _ => "Arial"
            };

            // Out-of-range preferences are clamped rather than rejected. A body size of 30 becomes
            // 18, and a line spacing of 0.5 becomes 1.0.
            return new DocxFormattingProfile(
                FontFamily: font,
                BodyFontSize: Clamp(preferences.WordExportBodyFontSize, 8, 18),
                HeadingFontSize: Clamp(preferences.WordExportHeadingFontSize, 10, 24),
                LineSpacing: Clamp(preferences.WordExportLineSpacing, 1.0, 2.0));
        }

        /// <summary>
        /// NaN has no order, so it is mapped to the minimum explicitly. Infinities clamp to the
        /// nearest bound.
        /// </summary>
        private static double Clamp(double value, double min, double max)
            => double.IsNaN(value) ? min : Math.Min(max, Math.Max(min, value));
    }

    /// <summary>
    /// A plain StringWriter reports UTF-16, which would make the XML declarations say utf-16 while
    /// WriteTextEntry stores UTF-8 bytes.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
