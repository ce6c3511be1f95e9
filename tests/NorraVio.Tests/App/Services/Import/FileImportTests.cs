/*
 * Imports local files through the resource import service and maps the result to Context Manager
 * items. The service gets a type detector and four text extractors, and the same storage router
 * instance goes to both the importer and the mapper. Test files, including hand-built ZIP
 * packages, are written into a fresh temp folder. The checks cover extracted text, a fake DOCX
 * with and without media assets, RTF Unicode escapes, and ODT line breaks and tabs.
 */
using System.IO.Compression;
using System.Text;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Import;
using Xunit;

namespace NorraVio.Tests.App.Services.Import;

public sealed class FileImportTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N"));
    private readonly ResourceImportService _import;
    private readonly ImportedResourceContextItemMapper _mapper;

    public FileImportTests()
    {
        // Created up front because each test writes its input files here before importing.
        Directory.CreateDirectory(_folder);
        var router = new ImportedResourceStorageRouter();
        _import = new ResourceImportService(new ImportedResourceFileTypeDetector(), [new PlainTextExtractionService(), new DocxTextExtractionService(), new OdtTextExtractionService(), new RtfTextExtractionService()], router);
        _mapper = new ImportedResourceContextItemMapper(router);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task TextFile_BecomesAContextItemWithItsText()
    {
        var path = Path.Combine(_folder, "notes.txt");
        await File.WriteAllTextAsync(path, "Die Klasse liest Kapitel 3.\nFragen zum Text folgen.");

        var item = await ImportAsContextItem(path);

        // ReplaceLineEndings makes the check independent of whether the text comes back with CRLF
        // or LF.
        Assert.Equal("Die Klasse liest Kapitel 3.\nFragen zum Text folgen.", item.ExtractedText?.ReplaceLineEndings("\n"));
        Assert.Equal(ContextAddTarget.General.RubricKey, item.RubricKey);
        // With Workspace placement the item keeps the path the file was imported from.
        Assert.Equal(path, item.FilePath);
    }

    [Fact]
    public async Task DocxFile_BecomesAContextItemWithItsParagraphText()
    {
        var path = Path.Combine(_folder, "aufgabe.docx");
        WriteDocx(path, "Lies den Text.", "Beantworte die Fragen.");

        var item = await ImportAsContextItem(path);

        Assert.Contains("Lies den Text.", item.ExtractedText);
        Assert.Contains("Beantworte die Fragen.", item.ExtractedText);
    }

    [Fact]
    public async Task DocxWithWrongContent_IsRefusedByTheIntakePolicy()
    {
        var path = Path.Combine(_folder, "fake.docx");
        await File.WriteAllTextAsync(path, "not a zip archive");

        // Without media assets, the fake DOCX yields no text and a warning instead of an
        // exception.
        var resource = await _import.ImportAsync(new ImportedResourceRequest { FilePath = path });

        Assert.True(string.IsNullOrEmpty(resource.ExtractedText));
        Assert.Contains(resource.Warnings, warning => warning.Contains("could not be opened", StringComparison.Ordinal));
    }

    [Fact]
    public async Task DocxWithWrongContent_AndMediaAssets_FailsWithoutThrowing()
    {
        var path = Path.Combine(_folder, "fake.docx");
        await File.WriteAllTextAsync(path, "not a zip archive");

        // When media assets are also requested, the same file must end in a Failed status instead
        // of throwing.
        var resource = await _import.ImportAsync(new ImportedResourceRequest { FilePath = path, IncludeMediaAssets = true });

        Assert.Equal(ImportedResourceStatus.Failed, resource.Status);
    }

    [Fact]
    public async Task RtfFile_KeepsUmlautsWithTheirFallbackByteAndHidesTheGenerator()
    {
        var path = Path.Combine(_folder, "aufgabe.rtf");
        await File.WriteAllTextAsync(path, @"{\rtf1\ansi\ansicpg1252{\fonttbl{\f0 Calibri;}}{\*\generator Riched20 10.0.22621}\pard\f0 Beantworte die Fragen f\u252\'fcr morgen.\par}");

        var item = await ImportAsContextItem(path);

        Assert.Equal("Beantworte die Fragen für morgen.", item.ExtractedText?.Trim());
    }

    [Fact]
    public async Task OdtFile_KeepsWordsApartAcrossLineBreaksAndTabs()
    {
        var path = Path.Combine(_folder, "aufgabe.odt");
        // A minimal ODT made of only the mimetype entry and content.xml.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Write(archive, "mimetype", "application/vnd.oasis.opendocument.text");
            Write(archive, "content.xml", """<?xml version="1.0" encoding="UTF-8"?><office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:text><text:p>Lies den Text.<text:line-break/>Beantworte<text:tab/>die Fragen.</text:p></office:text></office:body></office:document-content>""");
        }

        var item = await ImportAsContextItem(path);

        // The line-break and the tab each become one space, so the words on either side stay
        // apart.
        Assert.Equal("Lies den Text. Beantworte die Fragen.", item.ExtractedText);
    }

    private async Task<ContextItem> ImportAsContextItem(string path)
    {
        var resource = await _import.ImportAsync(new ImportedResourceRequest { FilePath = path, Placement = ImportedResourcePlacement.Workspace });
        return _mapper.Map(resource, ContextAddTarget.General);
    }

    private static void WriteDocx(string path, params string[] paragraphs)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        Write(archive, "[Content_Types].xml", """<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="xml" ContentType="application/xml"/></Types>""");
        // Paragraph text is inserted without escaping, so callers must pass text free of XML
        // special characters.
        var body = string.Concat(paragraphs.Select(text => $"<w:p><w:r><w:t>{text}</w:t></w:r></w:p>"));
        Write(archive, "word/document.xml", $"""<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>{body}</w:body></w:document>""");
    }

    private static void Write(ZipArchive archive, string name, string content)
    {
        // UTF8Encoding(false) writes no byte-order mark, so each entry starts directly with its
        // XML declaration or the mimetype text.
        using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
