/*
 * Turns stored transcript text into a list of numbered segments and renders them back as plain
 * text for a given audience. Parse strips the legacy review header and normalises line endings.
 * Non-audio sources, and audio text with no recognised header or timecode line, produce only
 * cleaned fallback text. Otherwise the lines are grouped into segments, each with optional start
 * and end times. Format calls Parse and writes every segment under a uniform "--- Segment N ---"
 * header. It adds time ranges and an unreviewed notice only for detailed audiences.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed record TranscriptDocumentSource(
    string SourceTitle,
    string StoredTranscriptText,
    bool IsAudio,
    string ReviewState,
    bool IsTeacherEdited);

public sealed record TranscriptDocumentSegment(int Index, string? Start, string? End, string Text);

public sealed record TranscriptDocumentModel(
    string SourceTitle,
    bool IsAudio,
    string ReviewState,
    IReadOnlyList<TranscriptDocumentSegment> Segments,
    string FallbackText);

public sealed class TranscriptDocumentFormatter : ITranscriptDocumentFormatter
{
    /// <summary>
    /// Matches a whole line such as "--- Segment 3 (00:10 - 00:20) ---" or "--- 3 ---". The word
    /// Segment and the parenthesised range are optional, and matching ignores case.
    /// </summary>
    private static readonly Regex SegmentHeader = new(
        @"^\s*---\s*(?:Segment\s*)?(?<index>\d+)(?:\s*\((?<start>[^\s]+)\s*(?:-|\p{Pd})\s*(?<end>[^\s\)]+)\))?\s*---\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches "Segment 2", or "Segment 2 · 00:05–00:09" with a hyphen or middle dot before the
    /// range.
    /// </summary>
    private static readonly Regex PlainSegmentHeader = new(
        @"^\s*Segment\s+(?<index>\d+)(?:\s*(?:-|\u00b7)\s*(?<start>[^\s]+)\s*(?:-|\p{Pd})\s*(?<end>[^\s]+))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A line holding only a bracketed range, e.g. "[1:02:03.5 - 1:02:09]". The hours part is
    /// optional and the fraction may have up to seven digits.
    /// </summary>
    private static readonly Regex BracketTimecode = new(
        @"^\s*\[\s*(?<start>\d{1,2}:\d{2}(?::\d{2})?(?:\.\d{1,7})?)\s*(?:-|\p{Pd})\s*(?<end>\d{1,2}:\d{2}(?::\d{2})?(?:\.\d{1,7})?)\s*\]\s*$",
        RegexOptions.Compiled);

    public TranscriptDocumentModel Parse(TranscriptDocumentSource source)
    {
        var lines = (ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(source.StoredTranscriptText) ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');
        // Text from non-audio sources is never split into segments.
        if (!source.IsAudio)
        {
            var fallback = CleanFallback(lines);
            return new TranscriptDocumentModel(source.SourceTitle, false, source.ReviewState, Array.Empty<TranscriptDocumentSegment>(), fallback);
        }

        // If no trimmed line looks like a header or timecode, the whole text is treated as prose.
        var hasStructuredMarker = lines.Any(line =>
        {
            var trimmed = line.Trim();
            return SegmentHeader.IsMatch(trimmed) || PlainSegmentHeader.IsMatch(trimmed) || BracketTimecode.IsMatch(trimmed);
        });
        if (!hasStructuredMarker)
            return new TranscriptDocumentModel(source.SourceTitle, true, source.ReviewState, Array.Empty<TranscriptDocumentSegment>(), CleanFallback(lines));

        var output = new List<TranscriptDocumentSegment>();
        SegmentBuilder? current = null;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Technical lines are dropped before header matching. Blank lines are not technical,
            // so they reach segments and keep paragraph breaks.
            if (IsTechnicalLine(line))
                continue;

            var match = SegmentHeader.Match(line);
            if (!match.Success)
                match = PlainSegmentHeader.Match(line);
            if (match.Success)
            {
                // A header closes the open segment. If the index cannot be used (0 or overflow),
                // the next position is used instead: "--- Segment 0 ---" after two kept segments
                // becomes 3.
                AddCurrent(output, current);
                current = new SegmentBuilder(ParseIndex(match.Groups["index"].Value, output.Count + 1))
                {
                    Start = EmptyToNull(match.Groups["start"].Value),
                    End = EmptyToNull(match.Groups["end"].Value)
                };
                continue;
            }

            var markerMatch = BracketTimecode.Match(line);
            if (markerMatch.Success)
            {
                // A timecode before any header opens an implicit segment. Because of ??=, only the
                // first range seen in a segment is kept, so a range already given in the header
                // wins.
                current ??= new SegmentBuilder(output.Count + 1);
                current.Start ??= markerMatch.Groups["start"].Value;
                current.End ??= markerMatch.Groups["end"].Value;
                continue;
            }

            // Blank lines before the first segment are skipped, and the first content line opens
            // an implicit segment.
            if (current is null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                current = new SegmentBuilder(output.Count + 1);
            }

            // Leading indentation is kept; only trailing whitespace is removed.
            current.Lines.Add(rawLine.TrimEnd());
        }

        AddCurrent(output, current);
        var cleanSegments = output.Where(segment => !string.IsNullOrWhiteSpace(segment.Text)).ToList();
        // Fallback text is only computed when no segment has text.
        var fallbackText = cleanSegments.Count == 0 ? CleanFallback(lines) : string.Empty;
        return new TranscriptDocumentModel(source.SourceTitle, true, source.ReviewState, cleanSegments, fallbackText);
    }

    public string Format(TranscriptDocumentSource source, string audience)
    {
        var model = Parse(source);
        // With no segments, the cleaned fallback is returned whatever the audience.
        if (!model.IsAudio || model.Segments.Count == 0)
            return model.FallbackText.Trim();

        var detailed = string.Equals(audience, "Teacher", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(audience, "Documentation", StringComparison.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        if (detailed && string.Equals(model.ReviewState, "GeneratedNeedsReview", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine("Transcript not yet reviewed.");
            sb.AppendLine();
        }
        foreach (var segment in model.Segments)
        {
            // The range is shown only when both ends exist. It uses a middle dot and an en dash.
            var range = detailed && !string.IsNullOrWhiteSpace(segment.Start) && !string.IsNullOrWhiteSpace(segment.End)
                ? " · " + segment.Start + "–" + segment.End
                : string.Empty;
            sb.AppendLine($"--- Segment {segment.Index}{range} ---");
            sb.AppendLine();
            sb.AppendLine(segment.Text.Trim());
            sb.AppendLine();
        }
        // The final Trim removes the blank line after the last segment.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Segments whose lines are all blank are dropped without renumbering, so indexes can have
    /// gaps.
    /// </summary>
    private static void AddCurrent(List<TranscriptDocumentSegment> output, SegmentBuilder? current)
    {
        if (current is null) return;
        var text = CollapseBlankLines(current.Lines);
        if (!string.IsNullOrWhiteSpace(text))
            output.Add(new TranscriptDocumentSegment(current.Index, current.Start, current.End, text));
    }

    /// <summary>
    /// Unlike segment parsing, the fallback also drops bracketed timecode lines.
    /// </summary>
    private static string CleanFallback(IEnumerable<string> lines)
        => CollapseBlankLines(lines.Where(line => !IsTechnicalLine(line.Trim()) && !BracketTimecode.IsMatch(line.Trim())));

    /// <summary>
    /// previousBlank starts true, so leading blanks are skipped and each run of blank lines
    /// collapses to one. Example: "", "a", "", "", "b", "" gives "a", blank line, "b", joined with
    /// Environment.NewLine.
    /// </summary>
    private static string CollapseBlankLines(IEnumerable<string> lines)
    {
        var output = new List<string>();
        var previousBlank = true;
        foreach (var original in lines)
        {
            var blank = string.IsNullOrWhiteSpace(original);
            if (blank && previousBlank) continue;
            output.Add(original.TrimEnd());
            previousBlank = blank;
        }
        while (output.Count > 0 && string.IsNullOrWhiteSpace(output[^1])) output.RemoveAt(output.Count - 1);
        return string.Join(Environment.NewLine, output).Trim();
    }

    private static bool IsTechnicalLine(string line)
    {
        // Blank lines are never technical, so callers keep them.
        if (string.IsNullOrWhiteSpace(line)) return false;
        // Matches known metadata prefixes at the start of a line, or key= diagnostic markers
        // anywhere in it, ignoring case.
        return line.StartsWith("AI-generated", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Source audio file:", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Created:", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Language:", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Segments:", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Chunks:", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Warnings:", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Teacher-side Context Manager", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Compact metadata", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("Processing metadata", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("AudioTranscriptionDiagnostics=", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("AudioDiagnosticRequestId=", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("sourceContextItemId=", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("stdoutCharCount=", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("stderrCharCount=", StringComparison.OrdinalIgnoreCase);
    }

    private static int ParseIndex(string value, int fallback) => int.TryParse(value, out var index) && index > 0 ? index : fallback;
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Mutable accumulator for one segment. Parse fills it and AddCurrent turns it into an
    /// immutable TranscriptDocumentSegment.
    /// </summary>
    private sealed class SegmentBuilder
    {
        public SegmentBuilder(int index) { Index = index; Lines = new List<string>(); }
        public int Index { get; }
        public string? Start { get; set; }
        public string? End { get; set; }
        public List<string> Lines { get; }
    }
}
