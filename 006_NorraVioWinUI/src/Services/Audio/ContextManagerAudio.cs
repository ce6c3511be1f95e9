/*
 * Provides the audio side of a context manager. It decides which files count as audio by their
 * extension. It reads metadata with ffprobe and builds waveform peaks by decoding with ffmpeg. It
 * checks transcription workloads against fixed limits, strips metadata lines from transcripts, and
 * appends trace lines to one shared log file. The probe and waveform services follow the same
 * path: check the file, find the tool through AudioToolLocator, start a child process with a list
 * of arguments, read its output, and kill the child on cancellation. Expected problems come back
 * as failure objects, and only cancellation is thrown. The only shared mutable state is the
 * logger's write semaphore.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Audio;

/// <summary>
/// Extension whitelist shared by every other check in this file; comparison is done on the
/// lower-cased invariant form, so ".MP3" matches ".mp3".
/// </summary>
public static class AudioFileSupport
{
    /// <summary>
    /// The extension must include its leading dot, so "mp3" is rejected. Null or whitespace returns
    /// false before ToLowerInvariant is reached.
    /// </summary>
    public static bool IsSupportedAudioExtension(string extension)
        => !string.IsNullOrWhiteSpace(extension)
            && extension.ToLowerInvariant() is ".wav" or ".mp3" or ".m4a" or ".flac" or ".ogg" or ".webm";

    public static bool IsSupportedAudioFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // Any ArgumentException raised while extracting the extension is reported as an
        // unsupported file instead of reaching the caller.
        try
        {
            return IsSupportedAudioExtension(Path.GetExtension(filePath));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The extension must not be null. Unknown extensions come back unchanged, so ".txt" returns
    /// ".txt" and the result is not always a MIME type.
    /// </summary>
    public static string GetMimeType(string extension)
        => extension.ToLowerInvariant() switch
        {
            ".wav" => "audio/wav",
            ".mp3" => "audio/mpeg",
            ".m4a" => "audio/mp4",
            ".flac" => "audio/flac",
            ".ogg" => "audio/ogg",
            ".webm" => "audio/webm",
            _ => extension
        };

    public static string GetDisplayLabel(string filePath)
        => IsSupportedAudioFile(filePath) ? "Audio" : "File";
}

public static class AudioPreviewPlaybackPolicy
{
    /// <summary>
    /// A negative position becomes zero. The upper bound applies only when duration is positive: 95
    /// s with a 90 s duration gives 90 s, but with a zero (unknown) duration it stays 95 s.
    /// </summary>
    public static TimeSpan Clamp(TimeSpan position, TimeSpan duration)
    {
        if (position < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return duration > TimeSpan.Zero && position > duration ? duration : position;
    }

    /// <summary>
    /// Negative seconds rewind. Starting at 3 s and skipping -10 gives -7 s, which Clamp raises to
    /// 0.
    /// </summary>
    public static TimeSpan Skip(TimeSpan position, double seconds, TimeSpan duration)
        => Clamp(position + TimeSpan.FromSeconds(seconds), duration);

    /// <summary>
    /// The label and glyph name the action the button will perform next, so a playing state shows
    /// "Pause".
    /// </summary>
    public static string PlayPauseAccessibleName(bool isPlaying)
        => isPlaying ? "Pause" : "Play";

    public static string PlayPauseGlyph(bool isPlaying)
        => isPlaying ? "\uE769" : "\uE768";
}

public sealed class AudioProbeService
{
    /// <summary>
    /// Checks run in order: the file exists, the extension is supported, then ffprobe is found, and
    /// each miss returns a different failure message. audioProcessAttemptId is used only to tag
    /// trace lines. Cancellation and the 15-second timeout both surface as
    /// OperationCanceledException rather than as a failure result.
    /// </summary>
    public async Task<AudioProbeResult> ProbeAsync(
        string filePath,
        string audioProcessAttemptId = "",
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Failure("Audio file could not be found.");
        }

        if (!AudioFileSupport.IsSupportedAudioFile(filePath))
        {
            return Failure("This audio format is not supported for transcription.");
        }

        // The bare name is tried second, for folders where the tool has no .exe suffix.
        var ffprobePath = AudioToolLocator.FindExecutable("ffprobe.exe") ?? AudioToolLocator.FindExecutable("ffprobe");
        if (string.IsNullOrWhiteSpace(ffprobePath))
        {
            return Failure("Audio can be attached, but preview metadata requires ffprobe.");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ffprobePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each entry as its own argument, so a file path containing spaces
        // needs no quoting.
        foreach (var argument in new[] { "-v", "error", "-show_format", "-show_streams", "-of", "json", filePath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return Failure("Audio metadata probe could not be started.");
            }

            AudioProcessTraceLogger.Trace(
                audioProcessAttemptId,
                "ai_audio_process_child_process_started",
                new Dictionary<string, string>
                {
                    ["process"] = "ffprobe",
                    ["processId"] = process.Id.ToString(CultureInfo.InvariantCulture),
                    ["fileName"] = Path.GetFileName(filePath)
                });

            // Both pipes are drained before waiting for exit, so a full stdout or stderr buffer
            // cannot stall ffprobe.
            var standardErrorTask = process.StandardError.ReadToEndAsync(CancellationToken.None);
            var standardOutputTask = process.StandardOutput.ReadToEndAsync(CancellationToken.None);

            // The timeout is linked with the caller's token, so either one ends the wait and leads
            // into the kill path below.
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                await process.WaitForExitAsync(linkedCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                AudioProcessTraceLogger.Trace(
                    audioProcessAttemptId,
                    "ai_audio_process_child_process_kill_requested",
                    new Dictionary<string, string>
                    {
                        ["process"] = "ffprobe",
                        ["processId"] = process.Id.ToString(CultureInfo.InvariantCulture),
                        ["reason"] = "cancel_or_timeout"
                    });
                await AudioChildProcessTerminator.KillAsync(process, "audio probe");
                AudioProcessTraceLogger.Trace(
                    audioProcessAttemptId,
                    "ai_audio_process_child_process_killed",
                    new Dictionary<string, string>
                    {
                        ["process"] = "ffprobe",
                        ["processId"] = process.Id.ToString(CultureInfo.InvariantCulture),
                        ["reason"] = "cancel_or_timeout"
                    });
                // Rethrown and rethrown again by the outer catch, so a timeout reaches the caller
                // as cancellation.
                throw;
            }

            var output = await standardOutputTask;
            var error = await standardErrorTask;

            // The stderr text goes only to the trace log, where Sanitize flattens it and cuts it
            // to 500 characters. The user sees a generic message.
            AudioProcessTraceLogger.Trace(
                audioProcessAttemptId,
                "ai_audio_process_child_process_exited",
                new Dictionary<string, string>
                {
                    ["process"] = "ffprobe",
                    ["processId"] = process.Id.ToString(CultureInfo.InvariantCulture),
                    ["exitCode"] = process.ExitCode.ToString(CultureInfo.InvariantCulture),
                    ["error"] = error
                });

            if (process.ExitCode != 0)
            {
                return Failure("Audio metadata could not be read.");
            }

            return ParseProbeJson(output, filePath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception or JsonException)
        {
            return Failure("Audio metadata could not be read.");
        }
    }

    /// <summary>
    /// Starts from a success result whose Format is the extension without its dot, then overrides
    /// fields from ffprobe's "format" object and its first audio stream. Missing properties leave
    /// defaults in place.
    /// </summary>
    private static AudioProbeResult ParseProbeJson(string json, string filePath)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var result = new AudioProbeResult
        {
            Success = true,
            Message = "Audio metadata read.",
            Format = Path.GetExtension(filePath).TrimStart('.')
        };

        if (root.TryGetProperty("format", out var format))
        {
            // ffprobe reports duration as a string such as "12.345000", parsed with invariant
            // culture to 12.345 s. Zero or negative values are ignored.
            if (format.TryGetProperty("duration", out var duration)
                && double.TryParse(duration.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                && seconds > 0)
            {
                result.Duration = TimeSpan.FromSeconds(seconds);
            }
            if (format.TryGetProperty("format_name", out var formatName))
            {
                result.Format = formatName.GetString();
            }
        }

        // A stream with no codec_type is treated as audio. With a video stream followed by an
        // audio stream, the video stream is skipped, the audio one is read, and the loop stops.
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                if (stream.TryGetProperty("codec_type", out var codecType)
                    && !string.Equals(codecType.GetString(), "audio", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (stream.TryGetProperty("sample_rate", out var sampleRate)
                    && int.TryParse(sampleRate.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSampleRate))
                {
                    result.SampleRate = parsedSampleRate;
                }
                if (stream.TryGetProperty("codec_name", out var codecName))
                {
                    result.CodecName = codecName.GetString();
                }
                if (stream.TryGetProperty("channels", out var channels))
                {
                    // Unlike sample_rate, channels is read as a JSON number. A non-numeric value
                    // throws InvalidOperationException, which ProbeAsync turns into a failure.
                    result.ChannelCount = channels.GetInt32();
                }
                break;
            }
        }

        // A missing duration still yields Success = true, but with a warning attached.
        if (result.Duration is null)
        {
            result.Warnings.Add("Audio duration is unavailable.");
        }
        return result;
    }

    /// <summary>
    /// The message is also placed in Warnings, so failures show up wherever warnings are listed.
    /// </summary>
    private static AudioProbeResult Failure(string message)
        => new() { Success = false, Message = message, Warnings = [message] };
}

public static class AudioProcessingResourcePolicy
{
    public static readonly TimeSpan MaximumDetectedDuration = TimeSpan.FromHours(12);
    public const int MaximumSelectedSegments = 512;
    public const int MaximumChunks = 1_500;

    /// <summary>
    /// Throws InvalidDataException on the first rule broken. A null detectedDuration skips the
    /// duration check and the per-segment end bound.
    /// </summary>
    public static void Validate(
        TimeSpan? detectedDuration,
        IReadOnlyList<AudioSegmentSelection> segments,
        AudioTranscriptionOptions options)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(options);

        // A known duration must lie in (0, 12 h].
        if (detectedDuration is { } duration
            && (duration <= TimeSpan.Zero || duration > MaximumDetectedDuration))
        {
            throw new InvalidDataException("Audio duration exceeds the supported processing limit.");
        }

        // Between 1 and 512 segments are accepted; an empty selection is rejected too.
        if (segments.Count > MaximumSelectedSegments || segments.Count == 0)
        {
            throw new InvalidDataException("The selected audio segment count exceeds the supported processing limit.");
        }

        // The rules are: hard maximum of at least 5 s, target in (0, hard maximum], and overlap in
        // [0, hard maximum). Keeping overlap below the hard maximum keeps step positive for the
        // division below.
        if (options.HardMaximumChunkLength < TimeSpan.FromSeconds(5)
            || options.TargetChunkLength <= TimeSpan.Zero
            || options.TargetChunkLength > options.HardMaximumChunkLength
            || options.Overlap < TimeSpan.Zero
            || options.Overlap >= options.HardMaximumChunkLength)
        {
            throw new InvalidDataException("The audio chunking configuration is outside the safe processing range.");
        }

        // The chunk estimate uses the hard maximum, not the target. With a hard maximum of 30 s
        // and overlap of 2 s, step is 28 s, and a 100 s segment counts ceil(100/28) = 4 chunks.
        var step = options.HardMaximumChunkLength - options.Overlap;
        long chunkCount = 0;
        var totalDuration = TimeSpan.Zero;
        foreach (var segment in segments)
        {
            if (segment.StartTime < TimeSpan.Zero || segment.EndTime <= segment.StartTime)
            {
                throw new InvalidDataException("An audio segment has an invalid time range.");
            }

            // Allows segments to end up to one second past the detected duration.
            if (detectedDuration is { } available && segment.EndTime > available + TimeSpan.FromSeconds(1))
            {
                throw new InvalidDataException("An audio segment lies outside the detected media duration.");
            }

            totalDuration += segment.Duration;
            chunkCount += (long)Math.Ceiling(segment.Duration.TotalMilliseconds / step.TotalMilliseconds);
        }

        // Every segment can pass on its own while the total still fails, for example many
        // overlapping selections that add up to more than 12 h or 1,500 chunks.
        if (totalDuration > MaximumDetectedDuration || chunkCount > MaximumChunks)
        {
            throw new InvalidDataException("The selected audio workload exceeds the supported processing limit.");
        }
    }
}

public static class AudioProcessTraceLogger
{
    /// <summary>
    /// Serialises appends from concurrent traces within this process so that lines do not
    /// interleave.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    public static string GetLogPath()
        => Path.Combine(GetLogFolder(), "ai-audio-process-trace.log");

    /// <summary>
    /// Called on every trace, so a log folder or file that has been deleted is recreated before the
    /// next append.
    /// </summary>
    public static string EnsureLogFile()
    {
        var logPath = GetLogPath();
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        if (!File.Exists(logPath))
        {
            File.WriteAllText(logPath, string.Empty, Encoding.UTF8);
        }

        return logPath;
    }

    /// <summary>
    /// Each line holds a round-trip UTC timestamp, the event name, the attempt id, and then detail
    /// pairs sorted by key case-insensitively. The line is built outside the lock, so only the file
    /// append is serialised.
    /// </summary>
    public static async Task TraceAsync(
        string attemptId,
        string eventName,
        IReadOnlyDictionary<string, string>? details = null,
        CancellationToken cancellationToken = default)
    {
        var logPath = EnsureLogFile();
        StringBuilder builder = new();
        builder.Append(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        builder.Append(" event=");
        builder.Append(Sanitize(eventName));
        builder.Append(" audioProcessAttemptId=");
        builder.Append(Sanitize(attemptId));

        if (details is not null)
        {
            foreach (var pair in details.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(' ');
                builder.Append(Sanitize(pair.Key));
                builder.Append('=');
                builder.Append(Sanitize(pair.Value));
            }
        }

        builder.AppendLine();

        await WriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await File.AppendAllTextAsync(
                    logPath,
                    builder.ToString(),
                    Encoding.UTF8,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    /// <summary>
    /// Task.Run starts TraceAsync away from the caller's synchronization context before blocking on
    /// it. Only the listed I/O-related exception types are swallowed.
    /// </summary>
    public static void Trace(
        string attemptId,
        string eventName,
        IReadOnlyDictionary<string, string>? details = null)
    {
        try
        {
            Task.Run(() => TraceAsync(attemptId, eventName, details)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Diagnostics must never make audio processing fail.
        }
    }

    private static string GetLogFolder()
    {
        return ApplicationDataPaths.LogsDirectory;
    }

    /// <summary>
    /// Null or whitespace becomes "(none)". CR, LF and tab turn into spaces so that each event
    /// stays on one line. Over 500 characters is cut and marked, so a 600-character value becomes
    /// 503 characters.
    /// </summary>
    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "(none)";

        var normalized = value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\t", " ", StringComparison.Ordinal)
            .Trim();

        return normalized.Length <= 500
            ? normalized
            : normalized[..500] + "...";
    }
}

internal static class AudioToolLocator
{
    /// <summary>
    /// Returns the full path of the first existing candidate in folder order, or null when none
    /// exists.
    /// </summary>
    public static string? FindExecutable(string executableName)
    {
        foreach (var folder in EnumerateCandidateFolders())
        {
            var candidate = Path.Combine(folder, executableName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Folders are searched in this order: the app base folder, its "tools" and "ffmpeg"
    /// subfolders, then each PATH entry. The iterator is lazy, so PATH is read only if the bundled
    /// folders miss.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateFolders()
    {
        yield return AppContext.BaseDirectory;
        yield return Path.Combine(AppContext.BaseDirectory, "tools");
        yield return Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            yield break;
        }

        foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!string.IsNullOrWhiteSpace(entry))
            {
                yield return entry.Trim();
            }
        }
    }

}

public static class AudioTranscriptTextCleaner
{
    /// <summary>
    /// Matches whole lines such as "--- Segment 3 (00:10 - 00:20) ---" or any text between triple
    /// dashes, with or without a parenthesised part.
    /// </summary>
    private static readonly Regex DashedSegmentHeaderRegex = new(
        @"^\s*---\s*(?:Segment\s+\d+|.+?)\s*(?:\([^)]*\))?\s*---\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches lines that start with "Segment" followed by a number, for example "Segment 2 intro".
    /// </summary>
    private static readonly Regex SegmentHeaderRegex = new(
        @"^\s*Segment\s+\d+(\s+.*)?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches a line made only of a bracketed time range such as "[00:01:05.5 - 00:01:10]". \p{Pd}
    /// also accepts dash punctuation like an en dash.
    /// </summary>
    private static readonly Regex BracketTimestampRegex = new(
        @"^\s*\[\s*\d{1,2}:\d{2}(?::\d{2})?(\.\d{1,7})?\s*(?:-|\p{Pd})\s*\d{1,2}:\d{2}(?::\d{2})?(\.\d{1,7})?\s*\]\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Keeps spoken text and blank lines, drops header, timestamp and metadata lines, and collapses
    /// runs of blank lines.
    /// </summary>
    public static string CombineSegmentsToPlainText(string? transcript)
    {
        var cleaned = ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(transcript);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return string.Empty;
        }

        var lines = cleaned
            .Split(["\r\n", "\n"], StringSplitOptions.None)
            .Where(IsSpokenTextLine);

        return string.Join(Environment.NewLine, CollapseBlankLines(lines)).Trim();
    }


    /// <summary>
    /// Unlike CombineSegmentsToPlainText, dashed headers are kept but renumbered in order.
    /// Timestamp and metadata lines are collected into hiddenMetadata instead of being dropped.
    /// </summary>
    public static string BuildTeacherFacingTranscript(string? transcript, out string hiddenMetadata)
    {
        hiddenMetadata = string.Empty;
        var cleaned = ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(transcript);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return string.Empty;
        }

        var hidden = new List<string>();
        var teacherLines = new List<string>();
        var segmentNumber = 0;

        foreach (var raw in cleaned.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.TrimEnd();
            var trimmed = line.Trim();

            if (ShouldHideMetadataLine(trimmed))
            {
                hidden.Add(trimmed);
                continue;
            }

            // This pattern requires parentheses, unlike DashedSegmentHeaderRegex. A line like "---
            // Intro ---" or "Segment 2" therefore stays visible here as ordinary text.
            var dashedHeader = Regex.Match(
                trimmed,
                @"^---\s*(?<name>.+?)\s*\((?<time>[^)]*)\)\s*---$",
                RegexOptions.IgnoreCase);
            if (dashedHeader.Success)
            {
                segmentNumber++;
                var time = dashedHeader.Groups["time"].Value.Trim();
                // "--- Part A (00:00 - 00:30) ---" becomes "Segment 1 - 00:00 - 00:30". Empty
                // parentheses give just "Segment 1".
                teacherLines.Add(string.IsNullOrWhiteSpace(time) ? $"Segment {segmentNumber}" : $"Segment {segmentNumber} - {time}");
                continue;
            }

            if (BracketTimestampRegex.IsMatch(trimmed))
            {
                hidden.Add(trimmed);
                continue;
            }

            teacherLines.Add(line);
        }

        // Repeated hidden lines are kept once, compared case-insensitively, and joined with single
        // spaces.
        hiddenMetadata = string.Join(" ", hidden.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
        var teacherVisible = string.Join(Environment.NewLine, CollapseBlankLines(teacherLines)).Trim();
        // If nothing visible remains, the cleaned input is returned trimmed, so the result is
        // empty only for blank input.
        return string.IsNullOrWhiteSpace(teacherVisible) ? cleaned.Trim() : teacherVisible;
    }

    private static bool IsSpokenTextLine(string line)
    {
        var trimmed = line.Trim();

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // Blank lines are kept here so paragraph breaks survive until CollapseBlankLines
            // reduces them.
            return true;
        }

        if (DashedSegmentHeaderRegex.IsMatch(trimmed)
            || SegmentHeaderRegex.IsMatch(trimmed)
            || BracketTimestampRegex.IsMatch(trimmed)
            || ShouldHideMetadataLine(trimmed))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefixes are matched case-insensitively on the trimmed line. The two diagnostic markers
    /// match anywhere in the line.
    /// </summary>
    private static bool ShouldHideMetadataLine(string trimmed)
    {
        return trimmed.StartsWith("AI-generated audio transcript", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Source audio file:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Created:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Language:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Segments:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Teacher-side Context Manager audio material only", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Warnings:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Compact metadata", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Processing metadata", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("AudioTranscriptionDiagnostics=", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("AudioDiagnosticRequestId=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// previousBlank starts true, so leading blanks are dropped. ["", "a", "", "", "b"] becomes
    /// ["a", "", "b"]. A single trailing blank can remain, and the callers' Trim removes it.
    /// </summary>
    private static IEnumerable<string> CollapseBlankLines(IEnumerable<string> lines)
    {
        var previousBlank = true;
        foreach (var line in lines)
        {
            var blank = string.IsNullOrWhiteSpace(line);
            if (blank && previousBlank)
            {
                continue;
            }

            yield return line;
            previousBlank = blank;
        }
    }
}

public sealed class AudioWaveformService
{
    /// <summary>
    /// Every file is decoded to mono at 8 kHz whatever its source rate, which is enough for drawing
    /// peaks. The bucket count is capped at MaximumBuckets.
    /// </summary>
    private const int DisplaySampleRate = 8_000;
    private const int MaximumBuckets = 1_600;

    /// <summary>
    /// Needs a positive duration from the caller, because samples are spread over buckets by their
    /// expected position.
    /// </summary>
    public async Task<AudioWaveformData> LoadAsync(
        string filePath,
        TimeSpan? duration,
        double targetWidth,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Failure("Audio file could not be found.");
        }

        if (!AudioFileSupport.IsSupportedAudioFile(filePath))
        {
            return Failure("Waveform is unavailable for this audio format.");
        }

        if (duration is not { } effectiveDuration || effectiveDuration <= TimeSpan.Zero)
        {
            return Failure("Audio duration is unavailable, so a waveform cannot be calculated.");
        }

        var ffmpegPath = AudioToolLocator.FindExecutable("ffmpeg.exe")
            ?? AudioToolLocator.FindExecutable("ffmpeg");
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return Failure("Waveform requires the configured ffmpeg decoder.");
        }

        // For ordinary widths the width is raised to at least 320 and capped at 1,600. A width of
        // 100 gives 320, 900.4 gives 901, and 5000 gives 1600.
        var bucketCount = Math.Clamp((int)Math.Ceiling(Math.Max(targetWidth, 320)), 160, MaximumBuckets);
        // Starting values outside any real range let a bucket that received no sample be
        // recognised afterwards.
        var minimums = Enumerable.Repeat(short.MaxValue, bucketCount).ToArray();
        var maximums = Enumerable.Repeat(short.MinValue, bucketCount).ToArray();
        // A 90 s duration gives 720,000 expected samples. The floor of 1 keeps the division in the
        // bucket formula defined.
        var expectedSamples = Math.Max(1, effectiveDuration.TotalSeconds * DisplaySampleRate);
        long sampleIndex = 0;

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // These ffmpeg options drop video, downmix to one channel, resample, and write raw signed
        // 16-bit little-endian samples to stdout.
        foreach (var argument in new[]
        {
            "-v", "error", "-i", filePath,
            "-vn", "-ac", "1", "-ar", DisplaySampleRate.ToString(),
            "-f", "s16le", "pipe:1"
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return Failure("Waveform decoder could not be started.");
            }

            // stderr is drained and discarded so the pipe cannot fill up and stall ffmpeg.
            _ = process.StandardError.ReadToEndAsync(cancellationToken);

            var buffer = new byte[16_384];
            var carry = 0;
            try
            {
                while (true)
                {
                    // New data is written after any carried byte, so the carried byte and the
                    // first new byte form one sample.
                    var read = await process.StandardOutput.BaseStream
                        .ReadAsync(buffer.AsMemory(carry), cancellationToken);
                    if (read <= 0)
                    {
                        break;
                    }

                    read += carry;

                    // Stepping two bytes at a time needs both bytes together. If a read ends on
                    // an odd byte, that byte is moved to the start of the buffer and completed by
                    // the next read.
                    for (var index = 0; index + 1 < read; index += 2)
                    {
                        var sample = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(index, 2));
                        var position = sampleIndex++;
                        // With 10 s expected (80,000 samples) and 800 buckets, sample 40,000 maps
                        // to 40000 / 80000 × 800 = 400. Samples beyond the expected count all
                        // clamp into the last bucket.
                        var bucket = Math.Clamp((int)(position / expectedSamples * bucketCount), 0, bucketCount - 1);
                        minimums[bucket] = Math.Min(minimums[bucket], sample);
                        maximums[bucket] = Math.Max(maximums[bucket], sample);
                    }

                    carry = read % 2;
                    if (carry == 1)
                    {
                        buffer[0] = buffer[read - 1];
                    }
                }

                await process.WaitForExitAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                await AudioChildProcessTerminator.KillAsync(process, "audio waveform");
                throw;
            }

            if (process.ExitCode != 0)
            {
                return Failure("Waveform decoder could not read this audio file.");
            }

            // Buckets that received no sample, such as when decoded audio is shorter than the
            // given duration, become flat (0, 0) peaks.
            var peaks = minimums.Select((minimum, index) =>
                minimum == short.MaxValue
                    ? new AudioWaveformPeak(0, 0)
                    : new AudioWaveformPeak(minimum, maximums[index])).ToArray();
            // The values are cast to int because Math.Abs on short.MinValue would overflow.
            // All-silent audio falls back to 1, so the factor is never zero.
            var maxMagnitude = peaks.Select(value => Math.Max(Math.Abs((int)value.Minimum), Math.Abs((int)value.Maximum))).DefaultIfEmpty(0).Max();
            return new AudioWaveformData
            {
                Duration = duration.Value,
                ChannelCount = 1,
                SampleRate = DisplaySampleRate,
                PeakBuckets = peaks,
                NormalizationFactor = maxMagnitude <= 0 ? 1 : maxMagnitude,
                IsComplete = true
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            return Failure("Waveform could not be loaded.");
        }
    }

    /// <summary>
    /// Only SafeError is set, and the other fields keep their defaults.
    /// </summary>
    private static AudioWaveformData Failure(string message)
        => new() { SafeError = message };
}

public static class ContextItemMediaKindResolver
{
    /// <summary>
    /// Checks in order: a supported extension on FilePath or DisplayName, then an "audio/" MIME
    /// prefix, then a first description line of exactly "Audio" or starting with "Audio -".
    /// </summary>
    public static bool IsAudioContextItem(ContextItem? item)
    {
        if (item is null)
        {
            return false;
        }

        if (HasAudioExtension(item.FilePath) || HasAudioExtension(item.DisplayName))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(item.MimeType)
            && item.MimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return item.DescriptionLine1?.Equals("Audio", StringComparison.OrdinalIgnoreCase) == true
            || item.DescriptionLine1?.StartsWith("Audio -", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Returns the lower-case extension from the path or, failing that, the display name. Items
    /// recognised as audio only by MIME type or description get an empty string.
    /// </summary>
    public static string GetSafeExtension(ContextItem? item)
    {
        return item is null
            ? string.Empty
            : FirstSupportedAudioExtension(item.FilePath) ?? FirstSupportedAudioExtension(item.DisplayName) ?? string.Empty;
    }

    private static bool HasAudioExtension(string? value)
        => FirstSupportedAudioExtension(value) is not null;

    private static string? FirstSupportedAudioExtension(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // An ArgumentException from extracting the extension counts as no audio extension.
        try
        {
            var extension = Path.GetExtension(value);
            return AudioFileSupport.IsSupportedAudioExtension(extension) ? extension.ToLowerInvariant() : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
