/*
 * Builds worksheet and material packages for a given audience, exports them to DOCX or PDF, and
 * reads the files back. Student builds drop solutions and teacher notes, and teacher builds keep
 * them. DOCX text is recovered by unzipping word/document.xml and joining the text runs of each
 * paragraph. PDFs are checked by header, page count and title. Every test writes under its own
 * temp folder, which Dispose removes, and a refused export must leave that folder uncreated.
 */
using System.IO.Compression;
using System.Xml.Linq;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Services.DocumentOutput;
using Xunit;

namespace NorraVio.Tests.App.Services.DocumentOutput;

public sealed class DocumentExportTests : IDisposable
{
    /// <summary>
    /// The WordprocessingML namespace qualifies every paragraph and text element in document.xml,
    /// so queries must include it.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder. The folder is not
    /// created here, which lets the failing-export tests show that nothing was written.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N"));
    private readonly DocumentOutputBuilder _builder = new();

    public void Dispose()
    {
        // Guarded because tests whose export is refused never create the folder.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Worksheet_StudentDocx_HoldsTasksButNoSolution()
    {
        // Student and teacher builds use the same sections; the audience string decides whether
        // the Solution section is kept.
        var package = _builder.BuildWorksheetPackage(Worksheet(), WorksheetSections(), "Student");

        var result = await new DocxExportService().ExportAsync(package, Path.Combine(_folder, "worksheet.docx"));

        Assert.True(result.Success, result.ErrorMessage);
        var (entries, text, paragraphs) = ReadDocx(result.FilePath!);
        Assert.Contains("word/document.xml", entries);
        Assert.Contains("[Content_Types].xml", entries);
        Assert.Contains("Bruchrechnung", text);
        Assert.Contains("Kürze 6/8.", text);
        // 3/4 occurs only in the Solution section, so its absence shows that the solution was
        // dropped.
        Assert.DoesNotContain("3/4", text);
        Assert.True(paragraphs > 2);
    }

    [Fact]
    public async Task Worksheet_TeacherDocx_AddsTheSolution()
    {
        var package = _builder.BuildWorksheetPackage(Worksheet(), WorksheetSections(), "Teacher");

        var result = await new DocxExportService().ExportAsync(package, Path.Combine(_folder, "teacher.docx"));

        Assert.Contains("3/4", ReadDocx(result.FilePath!).Text);
    }

    [Fact]
    public async Task Material_StudentDocx_LeavesOutTeacherNotes()
    {
        var material = new Material { Id = "m1", Title = "Wortarten", Content = "" };
        var parts = new List<MaterialPart>
        {
            new() { Id = "p1", MaterialId = "m1", PartKind = "StudentPage", Title = "Aufgabe 1", Content = "Unterstreiche alle Nomen im Text.", SortOrder = 1 },
            new() { Id = "p2", MaterialId = "m1", PartKind = "TeacherNotes", Title = "Hinweis", Content = "Vorher Nomen wiederholen.", SortOrder = 2 }
        };

        var student = _builder.BuildMaterialPackage(material, parts, "Student");
        var result = await new DocxExportService().ExportAsync(student, Path.Combine(_folder, "material.docx"));

        var text = ReadDocx(result.FilePath!).Text;
        Assert.Contains("Unterstreiche alle Nomen", text);
        Assert.DoesNotContain("Nomen wiederholen", text);
        // The teacher build of the same parts keeps the TeacherNotes section, so the omission
        // above depends on the audience alone.
        Assert.Contains(_builder.BuildMaterialPackage(material, parts, "Teacher").Sections, section => section.Kind == "TeacherNotes");
    }

    [Fact]
    public async Task Material_Docx_KeepsEmojiInTheText()
    {
        var material = new Material { Id = "m1", Title = "Obst", Content = "" };
        var parts = new List<MaterialPart> { new() { Id = "p1", MaterialId = "m1", PartKind = "StudentPage", Title = "Aufgabe 1", Content = "Zähle die Äpfel 🍎🍎 und die Birnen 🍐.", SortOrder = 1 } };

        var result = await new DocxExportService().ExportAsync(_builder.BuildMaterialPackage(material, parts, "Student"), Path.Combine(_folder, "obst.docx"));

        Assert.True(result.Success, result.ErrorMessage);
        // The emoji lie outside the Basic Multilingual Plane, so they are stored as surrogate
        // pairs. Matching the whole sentence checks that none were split or replaced.
        Assert.Contains("Zähle die Äpfel 🍎🍎 und die Birnen 🍐.", ReadDocx(result.FilePath!).Text);
    }

    [Fact]
    public async Task Export_WithoutPackageOrPath_FailsWithoutWriting()
    {
        var exporter = new DocxExportService();

        Assert.False((await exporter.ExportAsync(null, Path.Combine(_folder, "x.docx"))).Success);
        Assert.False((await exporter.ExportAsync(new DocumentOutputPackage(), " ")).Success);
        // The folder is still missing after both calls, so neither the null package nor the
        // whitespace path led to any directory being created.
        Assert.False(Directory.Exists(_folder));
    }

    [Fact]
    public async Task Worksheet_Pdf_IsAValidPdfWithTheRightPageCount()
    {
        var package = _builder.BuildWorksheetPackage(Worksheet(), WorksheetSections(), "Student");
        var path = Path.Combine(_folder, "worksheet.pdf");

        var result = await new PdfExportService(new DocumentPaginationService()).ExportAsync(package, path);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(1, result.PageCount);
        var bytes = await File.ReadAllBytesAsync(path);
        Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(bytes, 0, 8));
        // PDF literal strings are wrapped in parentheses. Latin-1 maps each byte to one character,
        // so decoding binary content cannot fail.
        Assert.Contains("(Bruchrechnung)", System.Text.Encoding.Latin1.GetString(bytes));
    }

    [Fact]
    public async Task StudentFeedbackPdf_WithoutPrivacyEvidence_IsRefused()
    {
        // A StudentFeedback package with no privacy authorization attached.
        var package = new DocumentOutputPackage { Kind = "StudentFeedback", Title = "Feedback", Sections = [new() { Kind = "Feedback", Title = "Feedback", Content = "Gut gemacht." }] };

        var result = await new PdfExportService(new DocumentPaginationService()).ExportAsync(package, Path.Combine(_folder, "feedback.pdf"));

        Assert.False(result.Success);
        Assert.Equal("StudentPrivacyAuthorizationRequired", result.ErrorCode);
        // The refusal comes with a specific error code, and the missing folder shows that nothing
        // was written first.
        Assert.False(Directory.Exists(_folder));
    }

    private static TeachingWorksheet Worksheet() => new() { Id = "w1", Title = "Bruchrechnung", WorksheetType = "Worksheet", LearningObjectives = "Brüche kürzen" };

    private static List<WorksheetSection> WorksheetSections() =>
    [
        new() { Id = "s1", WorksheetId = "w1", SortOrder = 1, SectionType = "Exercise", Title = "Kürzen", Content = "Kürze 6/8.", Points = 2 },
        new() { Id = "s2", WorksheetId = "w1", SortOrder = 2, SectionType = "Solution", Title = "Lösung", Content = "6/8 = 3/4" }
    ];

    private static (IReadOnlyList<string> Entries, string Text, int Paragraphs) ReadDocx(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        using var stream = archive.GetEntry("word/document.xml")!.Open();
        var document = XDocument.Load(stream);
        // Runs inside a paragraph are joined without a separator, and paragraphs are joined with
        // newlines, so text split across runs still matches Contains.
        var text = string.Join("\n", document.Descendants(W + "p").Select(paragraph => string.Concat(paragraph.Descendants(W + "t").Select(run => run.Value))));
        return (archive.Entries.Select(entry => entry.FullName).ToList(), text, document.Descendants(W + "p").Count());
    }
}
