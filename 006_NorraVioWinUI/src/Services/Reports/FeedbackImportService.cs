/*
 * Imports student feedback from .xlsx workbooks and .docx documents by opening the Office zip
 * package directly and turning each worksheet, each Word table and the loose Word paragraphs into
 * a grid of string rows. Import checks the path, hashes the file, reads those grids, and for each
 * non-empty grid either uses the caller's mapping (looked up by the grid's locator) or tries to
 * detect the header row and the name and feedback columns. Grids that cannot be mapped come back
 * as mapping requests with preview rows, so the caller can pick columns and import again. Mapped
 * grids become one FeedbackSource per feedback column, with one entry per named row.
 * Corrupt-package, IO and access failures during reading return a result holding a single warning
 * instead of throwing.
 */
namespace NorraVio.WinUI.Services.Reports;

using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraVio.Models;

public sealed class FeedbackImportService : IFeedbackImportService
{
    /// <summary>
    /// A blank path, an extension other than .xlsx or .docx, or a missing file throws before the
    /// try block, so only read failures are turned into warnings. Mapping keys are part locators
    /// such as "xlsx:rId1", "docx:table:2" or "docx:paragraphs".
    /// </summary>
    public FeedbackImportResult Import(
        string filePath,
        IReadOnlyDictionary<string, FeedbackColumnMapping>? mappings = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("A feedback file is required.", nameof(filePath));
        var extension = Path.GetExtension(filePath);
        if (!extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Only .xlsx and .docx feedback files are supported.");
        }
        if (!File.Exists(filePath))
            throw new FileNotFoundException("The selected feedback file is unavailable.", filePath);

        var info = new FileInfo(filePath);
        // A zero-length file gets its own message here, rather than failing as an unreadable
        // package.
        if (info.Length == 0)
            return Empty("The selected feedback file is empty.");

        try
        {
            // The hash is taken once and stamped on every source built from this file.
            var hash = ComputeHash(filePath);
            var parts = extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? ReadXlsx(filePath)
                : ReadDocx(filePath);
            var result = new FeedbackImportResult();

            // Parts with no rows at all are skipped without a mapping request or warning.
            foreach (var part in parts.Where(part => part.Rows.Count > 0))
            {
                FeedbackColumnMapping? selectedMapping = null;
                // When mappings is null or has no entry for this locator, selectedMapping stays
                // null and detection runs. A supplied mapping is used as given, even if
                // AddMappedSources later finds it unusable.
                mappings?.TryGetValue(part.Locator, out selectedMapping);
                var mapping = selectedMapping ?? DetectMapping(part.Rows);
                if (mapping is null)
                {
                    // Suggests the widest of the first ten rows as the header; the earliest row
                    // wins ties. Row lengths [2, 5, 5] give index 1. First cannot fail, because
                    // parts without rows were filtered out above.
                    var request = part.Rows.Take(10)
                        .Select((row, index) => (Row: row, Index: index))
                        .OrderByDescending(item => item.Row.Count)
                        .ThenBy(item => item.Index)
                        .First();
                    var headers = request.Row;
                    result.MappingRequests.Add(new FeedbackImportMappingRequest
                    {
                        Locator = part.Locator,
                        DisplayName = part.DisplayName,
                        SourceKind = part.Kind,
                        SuggestedHeaderRowIndex = request.Index,
                        ColumnHeaders = headers,
                        PreviewRows = part.Rows.Take(6).Select(row => (IReadOnlyList<string>)row)
                            .ToList()
                    });
                    result.Warnings.Add(
                        $"Could not identify student and feedback columns in {part.DisplayName}. Select the columns manually.");
                    continue;
                }

                AddMappedSources(result, part, mapping, Path.GetFileName(filePath), hash);
            }

            // The generic warning appears only when nothing was mapped and nothing needs mapping.
            // Mapped parts that yielded no named rows count as nothing.
            if (result.Sources.Count == 0 && result.MappingRequests.Count == 0)
                result.Warnings.Add("No usable feedback rows were found in the selected file.");
            return result;
        }
        catch (InvalidDataException)
        {
            return Empty("The selected Office file is corrupt or does not contain a readable document package.");
        }
        catch (IOException)
        {
            return Empty("The selected feedback file could not be read. Close it in other applications and try again.");
        }
        catch (UnauthorizedAccessException)
        {
            return Empty("NorraVio could not access the selected feedback file.");
        }
    }

    private static FeedbackImportResult Empty(string warning)
    {
        var result = new FeedbackImportResult();
        result.Warnings.Add(warning);
        return result;
    }

    /// <summary>
    /// Builds one source per distinct feedback column, reading every row below the header. If the
    /// header index is out of range or no feedback columns are given, the part adds nothing and no
    /// warning is raised.
    /// </summary>
    private static void AddMappedSources(
        FeedbackImportResult result,
        TabularPart part,
        FeedbackColumnMapping mapping,
        string fileName,
        string hash)
    {
        if (mapping.HeaderRowIndex < 0
            || mapping.HeaderRowIndex >= part.Rows.Count
            || mapping.FeedbackColumnIndices.Count == 0)
        {
            return;
        }

        var headers = part.Rows[mapping.HeaderRowIndex];
        // With exactly one feedback column whose header is a recognised feedback label, the source
        // takes the part's name (sheet or table). Otherwise each column's header becomes its
        // subject, so a column headed "Maths" gives subject "Maths", and a blank header falls back
        // to the part name.
        var latestFeedbackColumn = mapping.FeedbackColumnIndices.Count == 1
            && FeedbackHeaderCatalog.IsFeedback(Get(headers, mapping.FeedbackColumnIndices[0]));
        foreach (var feedbackColumn in mapping.FeedbackColumnIndices.Distinct())
        {
            var rawHeader = Get(headers, feedbackColumn).Trim();
            var subject = latestFeedbackColumn || string.IsNullOrWhiteSpace(rawHeader)
                ? part.DisplayName
                : rawHeader;

            var source = new FeedbackSource
            {
                Id = Guid.NewGuid().ToString("N"),
                DisplayName = subject,
                Subject = subject,
                SourceKind = part.Kind,
                OriginalFileName = fileName,
                ImportedAt = DateTime.UtcNow,
                SourceHash = hash
            };

            // Rows above the header row are ignored.
            for (var rowIndex = mapping.HeaderRowIndex + 1; rowIndex < part.Rows.Count; rowIndex++)
            {
                var row = part.Rows[rowIndex];
                var firstName = Get(row, mapping.FirstNameColumnIndex).Trim();
                var lastName = Get(row, mapping.LastNameColumnIndex).Trim();
                var name = Get(row, mapping.NameColumnIndex).Trim();
                // The full-name column is preferred. When it is blank, the first and last names
                // are joined, skipping blanks, so "Ana" and "" give "Ana". Rows with no name at
                // all are skipped even if they hold feedback, while named rows with empty feedback
                // are kept.
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = string.Join(" ", new[] { firstName, lastName }
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
                }
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                source.Entries.Add(new ImportedFeedbackEntry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    SourceId = source.Id,
                    ImportedStudentName = name,
                    ImportedFirstName = string.IsNullOrWhiteSpace(firstName) ? null : firstName,
                    ImportedLastName = string.IsNullOrWhiteSpace(lastName) ? null : lastName,
                    FeedbackText = Get(row, feedbackColumn).Trim(),
                    OriginalRowNumber = rowIndex + 1,
                    IsIncluded = true
                });
            }

            // A source with no entries is dropped and adds no detected-structure line.
            if (source.Entries.Count > 0)
            {
                result.Sources.Add(source);
                result.DetectedStructures.Add($"{part.DisplayName}: {Describe(mapping)}");
                // Names are compared after normalisation, and names that normalise to empty are
                // not counted as duplicates. Duplicate rows only raise a warning; none are
                // removed.
                if (source.Entries
                    .GroupBy(entry => FeedbackStudentMatcher.NormalizeName(entry.ImportedStudentName))
                    .Any(group => group.Key.Length > 0 && group.Count() > 1))
                {
                    result.Warnings.Add(
                        $"Multiple feedback rows for the same imported student were found in {subject}; all rows were retained.");
                }
            }
        }
    }

    /// <summary>
    /// The wording depends only on whether a full-name column exists. A split-name mapping with
    /// several feedback columns still reports the separate-columns text.
    /// </summary>
    private static string Describe(FeedbackColumnMapping mapping)
    {
        if (!mapping.NameColumnIndex.HasValue)
            return "separate first-name, last-name and feedback columns";
        return mapping.FeedbackColumnIndices.Count > 1
            ? "full-name column with multiple feedback columns"
            : "full-name and feedback columns";
    }

    /// <summary>
    /// Tries each of the first ten rows as a header row. A row qualifies if it has a full-name
    /// header, or both first- and last-name headers, plus at least one feedback column. The score
    /// is 10 + 2 per feedback column + 3 for split names (2 otherwise). Only a strictly higher
    /// score replaces the best, so the earliest row wins ties. For example, "Name | Comment" at row
    /// 0 scores 14, while "First | Last | Maths | English" at row 2 scores 17 and is chosen.
    /// </summary>
    private static FeedbackColumnMapping? DetectMapping(IReadOnlyList<List<string>> rows)
    {
        FeedbackColumnMapping? best = null;
        var bestScore = 0;
        for (var rowIndex = 0; rowIndex < Math.Min(rows.Count, 10); rowIndex++)
        {
            var row = rows[rowIndex];
            var fullName = Find(row, FeedbackHeaderCatalog.IsFullName);
            var first = Find(row, FeedbackHeaderCatalog.IsFirstName);
            var last = Find(row, FeedbackHeaderCatalog.IsLastName);
            var feedback = FindAll(row, FeedbackHeaderCatalog.IsFeedback);
            if (fullName is null && (first is null || last is null))
                continue;
            // With no recognised feedback header, every other non-blank cell in the row is treated
            // as a feedback column.
            if (feedback.Count == 0)
            {
                var nameColumns = new HashSet<int>(new[] { fullName, first, last }
                    .Where(value => value.HasValue)
                    .Select(value => value!.Value));
                feedback = Enumerable.Range(0, row.Count)
                    .Where(index => !nameColumns.Contains(index) && !string.IsNullOrWhiteSpace(row[index]))
                    .ToList();
            }
            if (feedback.Count == 0)
                continue;
            var score = 10 + feedback.Count * 2 + (fullName is null ? 3 : 2);
            if (score <= bestScore)
                continue;
            bestScore = score;
            best = new FeedbackColumnMapping
            {
                HeaderRowIndex = rowIndex,
                NameColumnIndex = fullName,
                FirstNameColumnIndex = first,
                LastNameColumnIndex = last,
                FeedbackColumnIndices = feedback
            };
        }
        return best;
    }

    /// <summary>
    /// Returns only the first match, so if two columns look like name columns, the leftmost one is
    /// used.
    /// </summary>
    private static int? Find(
        IReadOnlyList<string> row,
        Func<string, bool> predicate)
    {
        for (var index = 0; index < row.Count; index++)
        {
            if (predicate(row[index]))
                return index;
        }
        return null;
    }

    private static List<int> FindAll(
        IReadOnlyList<string> row,
        Func<string, bool> predicate)
    {
        return Enumerable.Range(0, row.Count)
            .Where(index => predicate(row[index]))
            .ToList();
    }

    /// <summary>
    /// A null or out-of-range index and a null cell all read as empty. This lets ragged rows and
    /// absent optional columns be handled the same way.
    /// </summary>
    private static string Get(IReadOnlyList<string> row, int? index)
        => index.HasValue && index.Value >= 0 && index.Value < row.Count
            ? row[index.Value] ?? string.Empty
            : string.Empty;

    /// <summary>
    /// FileShare.ReadWrite lets the file be hashed while another program has it open for writing.
    /// The result is uppercase hex of the SHA-256 digest.
    /// </summary>
    private static string ComputeHash(string filePath)
    {
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Locator is the stable key for caller mappings; DisplayName is what warnings and subjects
    /// show.
    /// </summary>
    private sealed record TabularPart(
        string Locator,
        string DisplayName,
        FeedbackSourceKind Kind,
        List<List<string>> Rows);

    /// <summary>
    /// The workbook lists sheets by relationship id, and the relationships file maps each id to a
    /// worksheet path. Sheets whose id or target entry cannot be found are skipped. Sheets come
    /// back in workbook order.
    /// </summary>
    private static List<TabularPart> ReadXlsx(string filePath)
    {
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        var workbookEntry = archive.GetEntry("xl/workbook.xml")
            ?? throw new InvalidDataException("Workbook metadata is missing.");
        var relationshipsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels")
            ?? throw new InvalidDataException("Workbook relationships are missing.");
        var sharedStrings = ReadSharedStrings(archive);
        var workbook = Load(workbookEntry);
        var relationships = Load(relationshipsEntry)
            .Descendants()
            .Where(element => element.Name.LocalName == "Relationship")
            .ToDictionary(
                element => (string?)element.Attribute("Id") ?? string.Empty,
                element => (string?)element.Attribute("Target") ?? string.Empty,
                StringComparer.Ordinal);
        XNamespace relationshipNamespace =
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var parts = new List<TabularPart>();

        foreach (var sheet in workbook.Descendants().Where(element => element.Name.LocalName == "sheet"))
        {
            var name = (string?)sheet.Attribute("name") ?? "Sheet";
            var id = (string?)sheet.Attribute(relationshipNamespace + "id") ?? string.Empty;
            if (!relationships.TryGetValue(id, out var target))
                continue;
            // Targets are treated as relative to xl/: "worksheets/sheet1.xml" and
            // "/xl/worksheets/sheet1.xml" both become "xl/worksheets/sheet1.xml".
            var normalized = target.Replace('\\', '/').TrimStart('/');
            if (!normalized.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
                normalized = "xl/" + normalized;
            var sheetEntry = archive.GetEntry(normalized);
            if (sheetEntry is null)
                continue;
            // The locator uses the relationship id rather than the sheet name, so it does not
            // depend on the display name.
            parts.Add(new TabularPart("xlsx:" + id, name, FeedbackSourceKind.Excel,
                ReadWorksheet(sheetEntry, sharedStrings)));
        }
        return parts;
    }

    /// <summary>
    /// Each shared string item joins all its text runs, so rich-text cells read as one string.
    /// Without the part, the list is empty and shared-string cells keep their raw index text.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
            return [];
        return Load(entry).Descendants()
            .Where(element => element.Name.LocalName == "si")
            .Select(item => string.Concat(item.Descendants()
                .Where(element => element.Name.LocalName == "t")
                .Select(element => element.Value)))
            .ToList();
    }

    private static List<List<string>> ReadWorksheet(
        ZipArchiveEntry entry,
        IReadOnlyList<string> sharedStrings)
    {
        var rows = new List<List<string>>();
        foreach (var rowElement in Load(entry).Descendants()
            .Where(element => element.Name.LocalName == "row"))
        {
            // The r attribute is the 1-based row number; when absent, the row is taken as the next
            // one. Missing rows are padded with empty lists so that the list index equals the row
            // number minus 1: rows r=1 and r=4 produce two empty rows between them.
            var rowNumber = int.TryParse((string?)rowElement.Attribute("r"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : rows.Count + 1;
            while (rows.Count < rowNumber - 1)
                rows.Add([]);
            // Cells are sorted by column, and a later cell with the same column overwrites an
            // earlier one.
            var cells = new SortedDictionary<int, string>();
            foreach (var cell in rowElement.Elements().Where(element => element.Name.LocalName == "c"))
            {
                var reference = (string?)cell.Attribute("r") ?? string.Empty;
                var column = ColumnIndex(reference);
                var type = (string?)cell.Attribute("t");
                // Inline strings join their text runs. Other cells use their stored value, so
                // numbers and dates stay as stored text.
                var value = type == "inlineStr"
                    ? string.Concat(cell.Descendants()
                        .Where(element => element.Name.LocalName == "t")
                        .Select(element => element.Value))
                    : cell.Elements()
                        .FirstOrDefault(element => element.Name.LocalName == "v")?.Value ?? string.Empty;
                // Shared-string cells replace their index with the looked-up text only when the
                // index is in range.
                if (type == "s" && int.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var stringIndex)
                    && stringIndex >= 0 && stringIndex < sharedStrings.Count)
                {
                    value = sharedStrings[stringIndex];
                }
                cells[column] = value;
            }
            if (cells.Count == 0)
            {
                rows.Add([]);
                continue;
            }
            // Builds a dense row as wide as the rightmost cell, with gaps left empty: cells in A
            // and C give ["a", "", "c"].
            var row = Enumerable.Repeat(string.Empty, cells.Keys.Max() + 1).ToList();
            foreach (var cell in cells)
                row[cell.Key] = cell.Value;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Reads the leading letters as a bijective base-26 number and returns it 0-based: "B12" gives
    /// 1, "AA3" gives 26. A reference without letters maps to column 0. Checked arithmetic throws
    /// on an overflowing letter run.
    /// </summary>
    private static int ColumnIndex(string reference)
    {
        var column = 0;
        var letters = reference ?? string.Empty;
        foreach (var character in letters)
        {
            if (!char.IsLetter(character))
                break;
            column = checked(column * 26 + char.ToUpperInvariant(character) - 'A' + 1);
        }
        return Math.Max(0, column - 1);
    }

    /// <summary>
    /// Every tbl element, nested ones included, becomes a part numbered in document order.
    /// Paragraphs outside tables are then paired into one extra part.
    /// </summary>
    private static List<TabularPart> ReadDocx(string filePath)
    {
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        var documentEntry = archive.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("Word document content is missing.");
        var document = Load(documentEntry);
        var parts = new List<TabularPart>();
        var tableNumber = 0;

        foreach (var table in document.Descendants().Where(element => element.Name.LocalName == "tbl"))
        {
            tableNumber++;
            // Within a cell, paragraphs are joined with spaces, tabs and breaks become spaces, and
            // whitespace is collapsed. Rows can have different cell counts, which Get tolerates.
            var rows = table.Elements()
                .Where(element => element.Name.LocalName == "tr")
                .Select(row => row.Elements()
                    .Where(element => element.Name.LocalName == "tc")
                    .Select(cell => NormalizeText(string.Join(" ",
                        cell.Descendants().Where(element => element.Name.LocalName == "p")
                            .Select(paragraph => string.Concat(paragraph.Descendants()
                                .Where(element => element.Name.LocalName is "t" or "tab" or "br" or "cr")
                                .Select(element => element.Name.LocalName == "t" ? element.Value : " "))))))
                    .ToList())
                .ToList();
            parts.Add(new TabularPart($"docx:table:{tableNumber}", $"Table {tableNumber}",
                FeedbackSourceKind.Word, rows));
        }

        // Only text runs are read here, and blank paragraphs are dropped before pairing.
        var paragraphs = document.Descendants()
            .Where(element => element.Name.LocalName == "p"
                && !element.Ancestors().Any(ancestor => ancestor.Name.LocalName == "tbl"))
            .Select(paragraph => NormalizeText(string.Concat(paragraph.Descendants()
                .Where(element => element.Name.LocalName == "t")
                .Select(element => element.Value))))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        // Gives the paragraph part a header row at index 0, above the paired rows.
        var pairedRows = new List<List<string>> { new() { "Name", "Feedback" } };
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var current = paragraphs[index];
            var separator = current.IndexOf(':');
            // A colon in positions 1–99 splits the paragraph into name and feedback: "Ana Lee:
            // Great work." gives ["Ana Lee", "Great work."]. A leading colon does not split.
            if (separator > 0 && separator < 100)
            {
                pairedRows.Add([current[..separator].Trim(), current[(separator + 1)..].Trim()]);
                continue;
            }
            // Otherwise, a name-like paragraph followed by a non-name-like one forms a pair, and
            // both are consumed. Paragraphs matching neither rule are dropped.
            if (index + 1 < paragraphs.Count && LooksLikeName(current)
                && !LooksLikeName(paragraphs[index + 1]))
            {
                pairedRows.Add([current, paragraphs[index + 1]]);
                index++;
            }
        }
        if (pairedRows.Count > 1)
        {
            parts.Add(new TabularPart("docx:paragraphs", "Paragraph feedback",
                FeedbackSourceKind.Word, pairedRows));
        }
        return parts;
    }

    /// <summary>
    /// Two to five words, at most 80 characters, no trailing period, and a letter in every word.
    /// "Ana Lee" qualifies; "Ana" and "Good work." do not.
    /// </summary>
    private static bool LooksLikeName(string value)
    {
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length is >= 2 and <= 5
            && value.Length <= 80
            && !value.EndsWith('.')
            && words.All(word => word.Any(char.IsLetter));
    }

    private static string NormalizeText(string value)
        => Regex.Replace(value, @"\s+", " ").Trim();

    /// <summary>
    /// The entry stream is disposed once the XML has been loaded into memory.
    /// </summary>
    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.None);
    }
}
