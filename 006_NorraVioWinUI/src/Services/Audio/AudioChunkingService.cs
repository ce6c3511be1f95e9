/*
 * Splits each selected time range of a source audio file into consecutive chunks no longer than
 * the hard maximum, and converts each chunk into a temporary file through the conversion service.
 * Quiet points are fetched once for the whole file. Each segment is then walked with a cursor: a
 * remainder short enough becomes one final chunk, and a longer one is cut at the quiet point
 * nearest the target length or at a time boundary. With a positive overlap, each next chunk starts
 * that much before the previous end. ffmpeg silence output is reduced to the midpoints of silent
 * spans by pairing start and end lines.
 */
using System.Globalization;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Audio;

// Creates Gemma-safe temporary chunks using ffmpeg silence/quiet-point hints where available.
public sealed partial class AudioChunkingService
{
    /// <summary>
    /// Shared converter; each chunk is produced by one call to it, in chunk order.
    /// </summary>
    private readonly AudioConversionService _conversionService;

    public AudioChunkingService(AudioConversionService conversionService)
    {
        _conversionService = conversionService;
    }

    public async Task<IReadOnlyList<AudioChunk>> CreateChunksAsync(
        string sourceFilePath,
        IReadOnlyList<AudioSegmentSelection> segments,
        AudioTranscriptionOptions options,
        string audioProcessAttemptId = "",
        Action<string>? reportStatus = null,
        CancellationToken cancellationToken = default)
    {
        var chunks = new List<AudioChunk>();
        // Detected once per source file and reused for every segment, so split choices for all
        // segments draw on the same list.
        var quietPoints = await DetectQuietPointsAsync(sourceFilePath, audioProcessAttemptId, cancellationToken);

        foreach (var segment in segments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Zero-length or reversed selections are rejected instead of producing empty chunks.
            if (segment.EndTime <= segment.StartTime)
            {
                throw new InvalidOperationException("Invalid segment selection.");
            }

            var cursor = segment.StartTime;
            // Restarts at 1 for each segment, unlike the running number chunks.Count + 1 used for
            // status text and the file name.
            var localIndex = 1;
            while (cursor < segment.EndTime)
            {
                var remaining = segment.EndTime - cursor;
                var chunkStart = cursor;
                // A remainder that fits within the hard maximum is taken whole, so the last chunk
                // of a segment may be shorter than the target.
                var chunkEnd = remaining <= options.HardMaximumChunkLength
                    ? segment.EndTime
                    : FindBestSplit(cursor, segment.EndTime, quietPoints, options);
                // Catches a split that does not move forward or that overshoots, and cuts 0.1 s
                // under the hard maximum instead; e.g. start 120 s, maximum 40 s and segment end
                // 300 s give 159.9 s.
                if (chunkEnd <= chunkStart || chunkEnd - chunkStart > options.HardMaximumChunkLength)
                {
                    chunkEnd = TimeSpan.FromSeconds(Math.Min(segment.EndTime.TotalSeconds, chunkStart.TotalSeconds + options.HardMaximumChunkLength.TotalSeconds - 0.1));
                }

                reportStatus?.Invoke($"Preparing audio chunk {chunks.Count + 1}...");
                var tempAudioPath = await _conversionService.CreateGemmaReadyChunkAsync(
                    sourceFilePath,
                    chunkStart,
                    chunkEnd,
                    chunks.Count + 1,
                    audioProcessAttemptId,
                    cancellationToken);
                // The first chunk of a segment never overlaps; later ones do only when an overlap
                // is configured.
                var hasOverlap = localIndex > 1 && options.Overlap > TimeSpan.Zero;
                chunks.Add(new AudioChunk
                {
                    SourceSegmentId = segment.Id,
                    ChunkIndex = localIndex,
                    SourceStartTime = chunkStart,
                    SourceEndTime = chunkEnd,
                    TempAudioPath = tempAudioPath,
                    HasOverlap = hasOverlap,
                    Notes = quietPoints.Count > 0
                        ? "Split plan used ffmpeg silencedetect quiet-point hints where available."
                        : "Silence detection unavailable or found no quiet points; split used safe time boundaries."
                });

                // Reaching the segment end stops here, before the overlap step, so the cursor is
                // never pulled back into a finished segment.
                if (chunkEnd >= segment.EndTime)
                {
                    break;
                }

                // Steps back by the overlap but never before the segment start; e.g. a chunk
                // ending at 39.9 s with a 2 s overlap gives a next cursor of 37.9 s.
                cursor = options.Overlap > TimeSpan.Zero
                    ? TimeSpan.FromSeconds(Math.Max(segment.StartTime.TotalSeconds, chunkEnd.TotalSeconds - options.Overlap.TotalSeconds))
                    : chunkEnd;
                localIndex++;
            }
        }

        return chunks;
    }

    /// <summary>
    /// Picks the end of a chunk that starts at cursor. The window opens at the later of cursor+5 s
    /// and target-4 s, and closes at the earlier of target+4 s and the hard end. With cursor 0,
    /// target 30 s, maximum 40 s and segment end 100 s, the target is 30, the hard end is 39.9 and
    /// the window is 26–34. Quiet points 28 and 33 then give 28, the one closest to the target.
    /// With no quiet point in the window, the result is the earlier of target and hard end.
    /// </summary>
    private static TimeSpan FindBestSplit(
        TimeSpan cursor,
        TimeSpan segmentEnd,
        IReadOnlyList<TimeSpan> quietPoints,
        AudioTranscriptionOptions options)
    {
        var target = cursor + options.TargetChunkLength;
        var hardEnd = TimeSpan.FromSeconds(Math.Min(segmentEnd.TotalSeconds, cursor.TotalSeconds + options.HardMaximumChunkLength.TotalSeconds - 0.1));
        var earliest = TimeSpan.FromSeconds(Math.Max(cursor.TotalSeconds + 5, target.TotalSeconds - 4));
        var preferredLatest = TimeSpan.FromSeconds(Math.Min(hardEnd.TotalSeconds, target.TotalSeconds + 4));

        // FirstOrDefault yields TimeSpan.Zero on an empty window, so a zero value counts as no
        // quiet point found.
        return quietPoints
            .Where(point => point >= earliest && point <= preferredLatest)
            .OrderBy(point => Math.Abs((point - target).TotalMilliseconds))
            .FirstOrDefault() is { } bestQuietPoint && bestQuietPoint != default
            ? bestQuietPoint
            : hardEnd <= target ? hardEnd : target;
    }

    /// <summary>
    /// Pairs each silence_start with the following silence_end and records the midpoint, e.g. 12.5
    /// and 14.1 give 13.3 s. Nothing is added for an end line without a pending start, an
    /// unparsable value, or an end that is not after the start. The pending start is cleared after
    /// every end line, and a second start line before an end replaces the first.
    /// </summary>
    private static IReadOnlyList<TimeSpan> ParseSilenceMidpoints(string output)
    {
        var points = new List<TimeSpan>();
        double? silenceStart = null;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            const string startMarker = "silence_start:";
            const string endMarker = "silence_end:";
            // The search is case-insensitive and can match anywhere in the line, so lines with a
            // log prefix in front of the marker still match.
            var startIndex = line.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
            if (startIndex >= 0)
            {
                silenceStart = ParseFirstDouble(line[(startIndex + startMarker.Length)..]);
                continue;
            }

            var endIndex = line.IndexOf(endMarker, StringComparison.OrdinalIgnoreCase);
            if (endIndex >= 0)
            {
                var silenceEnd = ParseFirstDouble(line[(endIndex + endMarker.Length)..]);
                if (silenceStart is { } start && silenceEnd is { } end && end > start)
                {
                    points.Add(TimeSpan.FromSeconds((start + end) / 2));
                }

                silenceStart = null;
            }
        }

        return points;
    }

    /// <summary>
    /// Reads the first whitespace-separated token after a marker, so "silence_end: 14.1 |
    /// silence_duration: 1.6" yields 14.1. Invariant culture keeps '.' as the decimal separator,
    /// and empty text or a non-numeric token gives null.
    /// </summary>
    private static double? ParseFirstDouble(string text)
    {
        return double.TryParse(
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }
}
