/*
 * Plain data carriers for audio transcription. A dialog returns the chosen segments together with
 * chunking options and an attempt ID. Segments are cut into chunks, and each chunk travels in one
 * transcription request. Waveform data holds min/max peak buckets for display. All time ranges go
 * through the one shared formatter below.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Models;

public sealed class AudioSegmentSelection
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Index { get; set; }
    public string ContextItemId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    /// <summary>
    /// Clamps to zero when EndTime is not after StartTime, so a reversed or empty range never gives
    /// a negative span.
    /// </summary>
    public TimeSpan Duration => EndTime > StartTime ? EndTime - StartTime : TimeSpan.Zero;
    public string TimeRangeText => FormatTime(StartTime) + " - " + FormatTime(EndTime);

    /// <summary>
    /// Switches layout at one hour: 75.5 s gives 1:15.500, and 3725 s gives 1:02:05.000. The h
    /// specifier is the hours component, not total hours, so a span of a day or more drops its day
    /// part.
    /// </summary>
    public static string FormatTime(TimeSpan value) =>
        value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss\.fff")
            : value.ToString(@"m\:ss\.fff");
}

public sealed class AudioChunk
{
    public string SourceSegmentId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public TimeSpan SourceStartTime { get; set; }
    public TimeSpan SourceEndTime { get; set; }
    public string TempAudioPath { get; set; } = string.Empty;
    public bool HasOverlap { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string TimeRangeText => AudioSegmentSelection.FormatTime(SourceStartTime) + " - " + AudioSegmentSelection.FormatTime(SourceEndTime);
}

public sealed class AudioWaveformData
{
    public TimeSpan Duration { get; init; }
    public int ChannelCount { get; init; }
    public int SampleRate { get; init; }
    public bool IsComplete { get; init; }
    /// <summary>
    /// One min/max pair per bucket; a NormalizationFactor of 1, the default, means no scaling.
    /// </summary>
    public IReadOnlyList<AudioWaveformPeak> PeakBuckets { get; init; } = [];
    public double NormalizationFactor { get; init; } = 1;
    public string SafeError { get; init; } = "";
}

public readonly record struct AudioWaveformPeak(short Minimum, short Maximum);

public sealed class AudioTranscriptionOptions
{
    public bool TranscribeSpeech { get; set; } = true;
    public string Language { get; set; } = "Auto-detect";
    public bool IncludeTimecodes { get; set; } = true;
    /// <summary>
    /// By default the 27 s target stays below the 30 s hard cap, and neighbouring chunks share a
    /// 750 ms overlap.
    /// </summary>
    public TimeSpan TargetChunkLength { get; set; } = TimeSpan.FromSeconds(27);
    public TimeSpan HardMaximumChunkLength { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan Overlap { get; set; } = TimeSpan.FromMilliseconds(750);
}

public sealed class AudioProcessingDialogResult
{
    public List<AudioSegmentSelection> Segments { get; set; } = [];
    public AudioTranscriptionOptions Options { get; set; } = new();
    public string AttemptId { get; set; } = string.Empty;
}

public sealed class AudioTranscriptionRequest
{
    public AudioChunk Chunk { get; set; } = new();
    public string SourceContextItemId { get; set; } = string.Empty;
    public string SourceFileName { get; set; } = string.Empty;
    public string Language { get; set; } = "Auto-detect";
    public string TextInstruction { get; set; } = string.Empty;
    public bool IsTeacherSideContextMaterial { get; set; } = true;
    public int ChunkCount { get; set; }
    public bool IncludeTimecodes { get; set; }
    public string AttemptId { get; set; } = string.Empty;
}
