/*
 * Runs self-contained DOCX and RTF extraction checks against files it writes into a unique
 * temporary folder, and returns failure messages, where an empty list means every check passed.
 * RunAsync creates the folder, runs the DOCX check and then the RTF check, and removes the folder
 * in finally. Exceptions thrown by the extractors are not caught, so they surface to the caller
 * after cleanup. The DOCX check also appends the failures returned by
 * ImportedActivityStructureDetectorSmokeChecks.Run.
 */
using System.IO;
using System.IO.Compression;

namespace NorraVio.WinUI.Services.Import;

public static class DocxRtfTextExtractionSmokeChecks
{
    public static async Task<IReadOnlyList<string>> RunAsync()
    {
        var failures = new List<string>();
        var tempDirectory = Path.Combine(Path.GetTempPath(), "NorraVioImportSmokeChecks", Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(tempDirectory);
            await CheckDocxExtractionAsync(failures, tempDirectory);
            await CheckRtfExtractionAsync(failures, tempDirectory);
        }
        finally
        {
            TryDeleteDirectory(tempDirectory);
        }

        return failures;
    }

    private static async Task CheckDocxExtractionAsync(List<string> failures, string tempDirectory)
    {
        var docxPath = Path.Combine(tempDirectory, "activity.docx");
        // The package holds only word/document.xml, with no content-types or relationship parts,
        // so the check depends on the extractor reading that part directly. Its table rows are
        // expected back as pipe-delimited lines.
        CreateMinimalDocx(docxPath, """
<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main">
  <w:body>
    <w:p><w:r><w:t>Activity</w:t></w:r></w:p>
    <w:p><w:r><w:t>Read the text.</w:t></w:r></w:p>
    <w:p><w:r><w:t>Solutions</w:t></w:r></w:p>
    <w:p><w:r><w:t>1. Example answer.</w:t></w:r></w:p>
    <w:tbl>
      <w:tr><w:tc><w:p><w:r><w:t>Question</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>Points</w:t></w:r></w:p></w:tc></w:tr>
      <w:tr><w:tc><w:p><w:r><w:t>Reading</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>10</w:t></w:r></w:p></w:tc></w:tr>
    </w:tbl>
  </w:body>
</w:document>
""");

        var extractor = new DocxTextExtractionService();
        var result = await extractor.ExtractAsync(docxPath);
        // Ordinal matching means the table row must come out exactly as "| Question | Points |",
        // including its spacing.
        if (!result.ResultText.Contains("Activity", StringComparison.Ordinal)
            || !result.ResultText.Contains("Solutions", StringComparison.Ordinal)
            || !result.ResultText.Contains("| Question | Points |", StringComparison.Ordinal))
        {
            failures.Add("DOCX extraction should include paragraphs and Markdown-like table text.");
        }

        // These structure checks run regardless of the DOCX result, and their messages are
        // reported as part of this check.
        var structureFailures = ImportedActivityStructureDetectorSmokeChecks.Run();
        failures.AddRange(structureFailures);
    }

    private static async Task CheckRtfExtractionAsync(List<string> failures, string tempDirectory)
    {
        var filePath = Path.Combine(tempDirectory, "activity.rtf");
        // The RTF text passes only if the \rtf1, \ansi and \par control words are removed and the
        // words themselves remain.
        await File.WriteAllTextAsync(filePath, @"{\rtf1\ansi Activity\par Read the text.\par Solutions\par 1. Example answer.}");

        var extractor = new RtfTextExtractionService();
        var result = await extractor.ExtractAsync(filePath);
        if (!result.ResultText.Contains("Activity", StringComparison.Ordinal)
            || !result.ResultText.Contains("Solutions", StringComparison.Ordinal))
        {
            failures.Add("RTF extraction should include readable plain text.");
        }
    }

    private static void CreateMinimalDocx(string filePath, string documentXml)
    {
        // The using declarations dispose in reverse order (writer, stream, archive), so the entry
        // text is flushed before the archive writes its directory.
        using var archive = ZipFile.Open(filePath, ZipArchiveMode.Create);
        var entry = archive.CreateEntry("word/document.xml");
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream);
        writer.Write(documentXml);
    }

    /// <summary>
    /// Swallows I/O and access errors so that a failed cleanup neither hides the collected failures
    /// nor replaces an exception from the checks.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // Temporary smoke-check folders can be removed by the OS.
        }
        catch (UnauthorizedAccessException)
        {
            // Temporary smoke-check folders can be removed by the OS.
        }
    }
}
