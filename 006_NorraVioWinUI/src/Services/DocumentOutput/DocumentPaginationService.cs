/*
 * Lays out a document output package as A4 pages measured in points, made of positioned title,
 * heading, paragraph, list, table-row and image blocks. Paginate filters the package for an
 * audience and picks a margin and font profile. It then walks the sections while several local
 * helpers share a vertical cursor and the current page, starting a new page when a block would
 * cross the bottom margin. Text width is estimated from an average character width, not measured.
 * DocumentImageInfoReader reads pixel sizes from image headers so that images can be scaled to
 * fit.
 */
using System.Text;
using NorraVio.Models.DocumentOutput;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentPaginationService
{
    /// <summary>
    /// A4 size in PostScript points (1/72 inch), which is 210 × 297 mm.
    /// </summary>
    private const double A4Width = 595.28;
    private const double A4Height = 841.89;
    /// <summary>
    /// Matches table separator rows such as "| --- | :---: |": two or more dash groups of at least
    /// three dashes, with optional colons and outer pipes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MarkdownTableSeparator = new(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public PaginatedDocument Paginate(DocumentOutputPackage package, DocumentPrintOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        // A non-blank audience in the options wins; otherwise the package's own audience is used,
        // and the choice is normalized either way.
        var audience = DocumentOutputBuilder.NormalizeAudience(string.IsNullOrWhiteSpace(options?.Audience) ? package.Audience : options!.Audience);
        var filtered = new DocumentOutputBuilder().FilterForAudience(package, audience);
        var profile = ResolveProfile(filtered, options?.FormattingProfile);
        var pages = new List<DocumentLayoutPage>();
        // The first page is created before any block, so the returned page list is never empty.
        var current = NewPage(pages);
        var cursorY = profile.MarginTop;
        var contentWidth = A4Width - profile.MarginLeft - profile.MarginRight;
        var contentBottom = A4Height - profile.MarginBottom;

        // These local functions capture and change current and cursorY, so every block placement
        // reads and advances the same cursor.
        void NewPageIfNeeded()
        { current = NewPage(pages); cursorY = profile.MarginTop; }
        // A break happens only if the page already holds blocks, so a block taller than the
        // content area lands on an empty page and overflows instead of producing endless blank
        // pages.
        void EnsureHeight(double height)
        { if (cursorY + height > contentBottom && current.Blocks.Count > 0) NewPageIfNeeded(); }
        void AddTextBlock(string kind, IReadOnlyList<string> lines, double fontSize, bool bold, string sourceKind, double before, double after, bool keepWithNext = false)
        {
            if (lines.Count == 0) return;
            // Line height is 1.35 × font size, e.g. a 20 pt title gives 27 pt per line.
            var lineHeight = fontSize * 1.35;
            var height = lines.Count * lineHeight;
            // keepWithNext reserves two extra body lines (2 × 14.85 = 29.7 pt in Default), so a
            // heading is not left at a page bottom with none of its text below it.
            EnsureHeight(before + height + after + (keepWithNext ? profile.BodyLineHeight * 2 : 0));
            cursorY += before;
            current.Blocks.Add(new DocumentLayoutBlock { Kind = kind, SourceSectionKind = sourceKind, X = profile.MarginLeft, Y = cursorY, Width = contentWidth, Height = height, FontSize = fontSize, Bold = bold, KeepWithNext = keepWithNext, Lines = lines });
            cursorY += height + after;
        }

        // The fallback text is only drawn; the returned Title stays the filtered package's Title.
        var title = WrapText(string.IsNullOrWhiteSpace(filtered.Title) ? "Untitled document" : filtered.Title, contentWidth, profile.TitleFontSize);
        AddTextBlock("Title", title, profile.TitleFontSize, true, "Title", 0, 16, true);

        foreach (var section in filtered.Sections.OrderBy(section => section.SortOrder).ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase))
        {
            // A requested break is skipped when the page is still empty, which avoids a blank
            // page.
            if (section.PageBreakBefore && current.Blocks.Count > 0) NewPageIfNeeded();
            var extractedContent = DocumentStructuredRenderer.CleanForDisplay(section.Content, section.DocumentRenderProfile, true);
            // A section with neither text nor an asset path gets no heading at all; one whose
            // asset path points to a missing file still gets its heading.
            if (string.IsNullOrWhiteSpace(extractedContent) && string.IsNullOrWhiteSpace(section.OriginalAssetPath)) continue;
            var sectionTitle = DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind);
            AddTextBlock("Heading", WrapText(sectionTitle, contentWidth, profile.HeadingFontSize), profile.HeadingFontSize, true, section.Kind, 8, 6, true);
            foreach (var rawLine in NormalizeLines(extractedContent))
            {
                if (IsPageBreak(rawLine))
                {
                    // Unlike PageBreakBefore, an in-text marker always opens a page, so two
                    // markers in a row leave a blank page.
                    NewPageIfNeeded();
                    continue;
                }
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    // A blank line adds 0.55 body lines of space without a block (14.85 × .55 ≈
                    // 8.17 pt in Default), clamped so the cursor never passes the content bottom.
                    cursorY = Math.Min(contentBottom, cursorY + profile.BodyLineHeight * .55);
                    continue;
                }
                if (LooksLikeTableRow(rawLine))
                {
                    // Separator rows are dropped rather than drawn as table rows.
                    if (MarkdownTableSeparator.IsMatch(rawLine)) continue;
                    // Column width comes from the number of cells, with 8 pt of padding taken off
                    // each cell.
                    var rawCells = rawLine.Trim().Trim('|').Split('|');
                    var cells = rawCells
                        .Select(cell => WrapText(DocumentStructuredRenderer.CleanForDisplay(cell.Trim()), contentWidth / Math.Max(1, rawCells.Length) - 8, profile.BodyFontSize))
                        .ToList();
                    // Height is the tallest cell's line count × line height plus 8, with one line
                    // as the minimum; in Default, three lines give 3 × 14.85 + 8 = 52.55 pt.
                    var rowHeight = Math.Max(profile.BodyLineHeight + 8, cells.Max(cell => cell.Count) * profile.BodyLineHeight + 8);
                    EnsureHeight(rowHeight);
                    current.Blocks.Add(new DocumentLayoutBlock { Kind = "TableRow", SourceSectionKind = section.Kind, X = profile.MarginLeft, Y = cursorY, Width = contentWidth, Height = rowHeight, FontSize = profile.BodyFontSize, TableCells = cells });
                    cursorY += rowHeight;
                    continue;
                }
                // Headings of level 1 to 6 with up to three leading spaces all use the same
                // heading font size.
                var heading = System.Text.RegularExpressions.Regex.Match(rawLine, @"^\s{0,3}#{1,6}\s+(.+)$");
                if (heading.Success)
                {
                    var headingLines = WrapText(DocumentStructuredRenderer.CleanForDisplay(heading.Groups[1].Value, null), contentWidth, profile.HeadingFontSize);
                    AddTextBlock("Heading", headingLines, profile.HeadingFontSize, true, section.Kind, 8, 6, true);
                    continue;
                }
                // "- " is tested on the cleaned text but "* " on the raw line; either marker is
                // then replaced by a "• " prefix.
                var isBullet = DocumentStructuredRenderer.CleanForDisplay(rawLine).TrimStart().StartsWith("- ", StringComparison.Ordinal) || rawLine.TrimStart().StartsWith("* ", StringComparison.Ordinal);
                var (lineText, styledCharacters) = NormalizeStyledCharacters(DocumentStructuredRenderer.ParseInlineRuns(isBullet ? "• " + System.Text.RegularExpressions.Regex.Replace(rawLine.TrimStart(), @"^[-*]\s+", string.Empty) : rawLine.Trim()));
                // List items are indented 12 pt, which also narrows their wrap width.
                var wrapped = WrapText(lineText, contentWidth - (isBullet ? 12 : 0), profile.BodyFontSize);
                var height = wrapped.Count * profile.BodyLineHeight + 2;
                EnsureHeight(height);
                current.Blocks.Add(new DocumentLayoutBlock { Kind = isBullet ? "ListItem" : "Paragraph", SourceSectionKind = section.Kind, X = profile.MarginLeft + (isBullet ? 12 : 0), Y = cursorY, Width = contentWidth - (isBullet ? 12 : 0), Height = height, FontSize = profile.BodyFontSize, Lines = wrapped, StyledLines = SliceStyledLines(lineText, styledCharacters, wrapped) });
                cursorY += height;
            }

            // An image follows the section text only if the file exists and its header gives
            // positive dimensions; otherwise it is left out silently.
            if (!string.IsNullOrWhiteSpace(section.OriginalAssetPath) && File.Exists(section.OriginalAssetPath) && DocumentImageInfoReader.TryGetDimensions(section.OriginalAssetPath, out var pixelWidth, out var pixelHeight))
            {
                // Images are capped at 360 pt high, or at the content area's height if that is
                // smaller.
                var imageMaxHeight = Math.Min(360, contentBottom - profile.MarginTop);
                // One scale fits both limits and can enlarge small images; a 1000 × 500 px image
                // in Default (483.28 pt wide) gets min(0.483, 0.72) and becomes 483.28 × 241.64
                // pt.
                var scale = Math.Min(contentWidth / pixelWidth, imageMaxHeight / pixelHeight);
                var imageWidth = Math.Max(1, pixelWidth * scale);
                var imageHeight = Math.Max(1, pixelHeight * scale);
                EnsureHeight(imageHeight + 8);
                current.Blocks.Add(new DocumentLayoutBlock { Kind = "Image", SourceSectionKind = section.Kind, X = profile.MarginLeft, Y = cursorY + 4, Width = imageWidth, Height = imageHeight, ImagePath = section.OriginalAssetPath, ImagePixelWidth = pixelWidth, ImagePixelHeight = pixelHeight });
                // The image sits 4 pt below the cursor, and the cursor moves past it by its height
                // plus 12 pt.
                cursorY += imageHeight + 12;
            }
        }

        return new PaginatedDocument
        {
            Title = filtered.Title,
            Kind = filtered.Kind,
            Audience = audience,
            FormattingProfile = profile.Id,
            MarginLeftPoints = profile.MarginLeft,
            MarginTopPoints = profile.MarginTop,
            MarginRightPoints = profile.MarginRight,
            MarginBottomPoints = profile.MarginBottom,
            Pages = pages
        };
    }

    private static DocumentLayoutPage NewPage(List<DocumentLayoutPage> pages)
    {
        // Page numbers are 1-based and follow the order in which pages are added.
        var page = new DocumentLayoutPage { PageNumber = pages.Count + 1 };
        pages.Add(page);
        return page;
    }

    /// <summary>
    /// CRLF and lone CR both become LF before splitting, so every line ending yields one line.
    /// </summary>
    private static IReadOnlyList<string> NormalizeLines(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    /// <summary>
    /// A form feed anywhere in the line counts, as does a trimmed line equal to either marker,
    /// ignoring case.
    /// </summary>
    private static bool IsPageBreak(string line) => line.Contains('\f') || string.Equals(line.Trim(), "<!-- pagebreak -->", StringComparison.OrdinalIgnoreCase) || string.Equals(line.Trim(), "--- PAGE BREAK ---", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Needs at least two non-empty pieces between pipes, so "a | b" is a row but "| a |" is not.
    /// </summary>
    private static bool LooksLikeTableRow(string line) => line.Count(character => character == '|') >= 1 && line.Split('|', StringSplitOptions.RemoveEmptyEntries).Length >= 2;

    private static IReadOnlyList<string> WrapText(string text, double widthPoints, double fontSize)
    {
        // Runs of whitespace collapse to single spaces; null or blank text gives an empty list,
        // which AddTextBlock then ignores.
        var normalized = string.Join(" ", (text ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0) return Array.Empty<string>();
        // Each character is assumed to be 0.52 × font size wide (at least 4 pt), with at least 8
        // characters per line; 11 pt body text in a 483.28 pt column gives floor(483.28 / 5.72) =
        // 84 characters.
        var averageCharacterWidth = Math.Max(4, fontSize * .52);
        var maximumCharacters = Math.Max(8, (int)Math.Floor(widthPoints / averageCharacterWidth));
        var lines = new List<string>();
        var current = string.Empty;
        foreach (var word in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than a line ends the pending line and is cut into fixed-length chunks.
            if (word.Length > maximumCharacters)
            {
                if (current.Length > 0) { lines.Add(current); current = string.Empty; }
                for (var offset = 0; offset < word.Length; offset += maximumCharacters)
                    lines.Add(word.Substring(offset, Math.Min(maximumCharacters, word.Length - offset)));
                continue;
            }
            var candidate = current.Length == 0 ? word : current + " " + word;
            // Greedy filling: a word joins the current line if it still fits, otherwise it starts
            // the next one.
            if (candidate.Length <= maximumCharacters) current = candidate;
            else { lines.Add(current); current = word; }
        }
        if (current.Length > 0) lines.Add(current);
        return lines;
    }

    /// <summary>
    /// Flattens inline runs into styled characters, turning each whitespace run into one plain
    /// space and dropping leading and trailing spaces. The returned Text then already has
    /// WrapText's whitespace form, so every wrapped line is a substring of Text whose indexes match
    /// the character list.
    /// </summary>
    private static (string Text, IReadOnlyList<(char Character, bool Bold, bool Italic)> Characters) NormalizeStyledCharacters(IReadOnlyList<DocumentInlineRun> runs)
    {
        var characters = new List<(char Character, bool Bold, bool Italic)>();
        foreach (var run in runs)
        {
            var text = run.Text;
            for (var index = 0; index < text.Length; index++)
            {
                var character = text[index];
                if (char.IsWhiteSpace(character))
                {
                    if (characters.Count > 0 && characters[^1].Character != ' ')
                        characters.Add((' ', false, false));
                    continue;
                }
                characters.Add((character, run.Bold, run.Italic));
            }
        }
        if (characters.Count > 0 && characters[^1].Character == ' ') characters.RemoveAt(characters.Count - 1);
        return (new string(characters.Select(value => value.Character).ToArray()), characters);
    }

    /// <summary>
    /// Finds each wrapped line in text, starting after the previous match so repeated lines map to
    /// later positions, and groups neighbouring characters of the same style into runs. A line that
    /// cannot be found becomes a single plain run.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<DocumentInlineRun>> SliceStyledLines(string text, IReadOnlyList<(char Character, bool Bold, bool Italic)> characters, IReadOnlyList<string> lines)
    {
        var result = new List<IReadOnlyList<DocumentInlineRun>>();
        var searchIndex = 0;
        foreach (var line in lines)
        {
            var start = text.IndexOf(line, searchIndex, StringComparison.Ordinal);
            if (start < 0) { result.Add(new[] { new DocumentInlineRun(line, false, false) }); continue; }
            var runs = new List<DocumentInlineRun>();
            var buffer = new StringBuilder();
            var currentBold = false;
            var currentItalic = false;
            for (var index = start; index < start + line.Length; index++)
            {
                var value = characters[index];
                // The buffered run is closed whenever bold or italic changes, so each run has one
                // style.
                if (buffer.Length > 0 && (value.Bold != currentBold || value.Italic != currentItalic)) { runs.Add(new DocumentInlineRun(buffer.ToString(), currentBold, currentItalic)); buffer.Clear(); }
                currentBold = value.Bold; currentItalic = value.Italic; buffer.Append(value.Character);
            }
            if (buffer.Length > 0) runs.Add(new DocumentInlineRun(buffer.ToString(), currentBold, currentItalic));
            result.Add(runs);
            searchIndex = start + line.Length;
        }
        return result;
    }

    private static PaginationProfile ResolveProfile(DocumentOutputPackage package, string? requested)
    {
        // An explicit profile name is trimmed; with none, lesson plans get
        // LessonPlanDocumentation, and any unknown name falls through to Default.
        var profile = string.IsNullOrWhiteSpace(requested) ? package.Kind == "LessonPlan" ? "LessonPlanDocumentation" : "Default" : requested.Trim();
        return profile switch
        {
            "CompactWorksheet" => new PaginationProfile(profile, 40, 40, 40, 42, 18, 13, 10, 13),
            "LessonPlanDocumentation" => new PaginationProfile(profile, 50, 48, 50, 48, 19, 13.5, 10.5, 14),
            _ => new PaginationProfile("Default", 56, 52, 56, 52, 20, 14, 11, 14.85)
        };
    }

    /// <summary>
    /// Margins, font sizes and line height are all in points.
    /// </summary>
    private sealed record PaginationProfile(string Id, double MarginLeft, double MarginTop, double MarginRight, double MarginBottom, double TitleFontSize, double HeadingFontSize, double BodyFontSize, double BodyLineHeight);
}

/// <summary>
/// Reads pixel width and height from the header of a PNG, JPEG, GIF or BMP file, chosen by
/// extension; any exception yields false with both sizes zero.
/// </summary>
internal static class DocumentImageInfoReader
{
    public static bool TryGetDimensions(string path, out int width, out int height)
    {
        width = height = 0;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // PNG stores IHDR width and height as big-endian 32-bit values at offsets 16 and 20.
            if (extension == ".png" && stream.Length >= 24) { stream.Position = 16; width = ReadBigEndianInt32(reader); height = ReadBigEndianInt32(reader); }
            else if ((extension == ".jpg" || extension == ".jpeg") && reader.ReadByte() == 0xFF && reader.ReadByte() == 0xD8)
            {
                // Walks the JPEG segments until a start-of-frame marker gives the size.
                while (stream.Position + 4 < stream.Length)
                {
                    while (reader.ReadByte() != 0xFF && stream.Position < stream.Length) { }
                    byte marker;
                    // Repeated 0xFF bytes are fill and are skipped to reach the marker byte.
                    do { marker = reader.ReadByte(); } while (marker == 0xFF && stream.Position < stream.Length);
                    // SOI and EOI have no length field, so the walk moves on directly.
                    if (marker is 0xD8 or 0xD9) continue;
                    var length = ReadBigEndianUInt16(reader);
                    // The segment length counts its own two bytes; a length too short or running
                    // past the end stops the walk.
                    if (length < 2 || stream.Position + length - 2 > stream.Length) break;
                    // These are the start-of-frame markers, leaving out C4, C8 and CC; after the
                    // sample-precision byte comes the height, then the width.
                    if (marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF)
                    {
                        reader.ReadByte();
                        height = ReadBigEndianUInt16(reader);
                        width = ReadBigEndianUInt16(reader);
                        return width > 0 && height > 0;
                    }
                    // Skips the rest of a segment that is not a frame header.
                    stream.Position += length - 2;
                }
            }
            else if (extension == ".gif" && stream.Length >= 10) { stream.Position = 6; width = reader.ReadUInt16(); height = reader.ReadUInt16(); }
            else if (extension == ".bmp" && stream.Length >= 26) { stream.Position = 18; width = reader.ReadInt32(); height = Math.Abs(reader.ReadInt32()); }
            // Zero or negative sizes, or an unknown extension, report failure.
            return width > 0 && height > 0;
        }
        catch { width = height = 0; return false; }
    }

    private static int ReadBigEndianInt32(BinaryReader reader)
    {
        var bytes = reader.ReadBytes(4);
        // A short read gives 0, which makes TryGetDimensions fail instead of returning a wrong
        // size.
        return bytes.Length != 4 ? 0 : (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
    }

    private static ushort ReadBigEndianUInt16(BinaryReader reader)
    {
        var first = reader.ReadByte();
        var second = reader.ReadByte();
        return (ushort)((first << 8) | second);
    }
}
