/*
 * Turns per-chunk transcription results into one AudioTranscriptResult and a readable transcript.
 * Merge copies the segments and chunks and gathers warnings, starting with a fixed review notice.
 * It then calls BuildDisplayTranscript, which reads the filled-in result to write a header and the
 * text of successful chunks grouped by segment.
 */
using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Audio;

public sealed class TranscriptMergerService
{
    public AudioTranscriptResult Merge(
        string sourceContextItemId,
        string sourceAudioFileName,
        IReadOnlyList<AudioSegmentSelection> segments,
        IReadOnlyList<AudioChunkTranscript> chunkTranscripts,
        AudioTranscriptionOptions options)
    {
        // WasAutoChunked counts failed chunks too: 2 segments producing 5 chunk results gives
        // true, while one chunk per segment gives false.
        var result = new AudioTranscriptResult
        {
            SourceContextItemId = sourceContextItemId,
            SourceAudioFileName = sourceAudioFileName,
            Language = options.Language,
            WasAutoChunked = chunkTranscripts.Count > segments.Count,
            Segments = segments.ToList(),
            Chunks = chunkTranscripts.ToList(),
            Warnings = new List<string>
            {
                "AI-generated audio transcript - teacher review required."
            }
        };

        // Chunk warnings are added in chunk order, dropping blanks and case-insensitive duplicates
        // of anything already present, the review notice included.
        foreach (var warning in chunkTranscripts.SelectMany(chunk => chunk.Warnings))
        {
            if (!string.IsNullOrWhiteSpace(warning) &&
                !result.Warnings.Any(existing => string.Equals(
                    existing,
                    warning,
                    StringComparison.OrdinalIgnoreCase)))
            {
                result.Warnings.Add(warning);
            }
        }

        // The overlap notice is added once if any chunk reports overlap.
        if (chunkTranscripts.Any(chunk => chunk.Chunk.HasOverlap))
        {
            result.Warnings.Add(
                "Chunk overlap was used. Duplicate wording may remain until overlap deduplication is improved.");
        }

        result.MergedTranscript = BuildDisplayTranscript(result, options);
        return result;
    }

    private static string BuildDisplayTranscript(
        AudioTranscriptResult result,
        AudioTranscriptionOptions options)
    {
        var builder = new StringBuilder();
        builder.AppendLine("AI-generated audio transcript - teacher review required");
        builder.AppendLine($"Source audio file: {result.SourceAudioFileName}");
        builder.AppendLine($"Created: {result.CreatedAt.ToLocalTime():g}");
        builder.AppendLine($"Language: {result.Language}");
        builder.AppendLine($"Segments: {result.Segments.Count}; Chunks: {result.Chunks.Count}");
        builder.AppendLine("Teacher-side Context Manager audio material only. Student voice analysis belongs to Evaluation later.");
        if (result.Warnings.Count > 0)
        {
            builder.AppendLine($"Warnings: {string.Join(" ", result.Warnings.Distinct(StringComparer.OrdinalIgnoreCase))}");
        }
        builder.AppendLine();

        foreach (var segment in result.Segments)
        {
            builder.AppendLine($"--- {segment.DisplayName} ({segment.TimeRangeText}) ---");
            // Chunks are matched to a segment by SourceSegmentId, ignoring case, and ordered by
            // source start time, then chunk index. Chunks whose id matches no segment are never
            // written, and failed chunks are skipped with no placeholder, so a segment whose
            // chunks all failed shows only its heading.
            foreach (var chunk in result.Chunks
                .Where(item => string.Equals(item.Chunk.SourceSegmentId, segment.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Chunk.SourceStartTime)
                .ThenBy(item => item.Chunk.ChunkIndex)
                .ToList())
            {
                if (!chunk.Success)
                {
                    continue;
                }

                if (options.IncludeTimecodes)
                {
                    builder.AppendLine($"[{chunk.Chunk.TimeRangeText}]");
                }
                builder.AppendLine(chunk.TranscriptText.Trim());
                builder.AppendLine();
            }
        }

        // Trim removes the blank line left after the last chunk.
        return builder.ToString().Trim();
    }
}
